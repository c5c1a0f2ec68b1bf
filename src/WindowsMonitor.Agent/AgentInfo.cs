using System.Reflection;

namespace WindowsMonitor.Agent;

/// <summary>The running agent's version, as stamped by the build.</summary>
public static class AgentInfo
{
    /// e.g. "1.2.0"; "0.0.0" when the build stamped no version.
    public static string Version { get; } = (typeof(AgentInfo).Assembly
                                                 .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                                 ?.InformationalVersion ?? "0.0.0")
        .Split('+')[0]; // strip any commit metadata, not needed for update announcements

    /// True when candidate parses as a version greater than current, or current
    /// does not parse.
    public static bool IsNewer(string candidate, string current) =>
        System.Version.TryParse(candidate, out var parsed)
        && (!System.Version.TryParse(current, out var existing) || parsed > existing);

    /// win-x64 / linux-x64 / linux-arm64 style platform identifier.
    public static string Platform =>
        (OperatingSystem.IsWindows() ? "win" : "linux") + "-"
        + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
}
