/*
 * Holds three shared string constants for check status values, from OK to Critical.
 */
namespace WindowsMonitor.Agent;

public static class CheckStatuses
{
    public const string Ok = "OK";
    public const string Warning = "Warning";
    public const string Critical = "Critical";
}
