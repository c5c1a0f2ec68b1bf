namespace WindowsMonitor.Service.Services;

/// <summary>A flag that, once set, tells that the system is shutting down.</summary>
public sealed class SystemShutdownFlag
{
    /// <summary>
    /// Volatile, so a Set on one thread is seen by readers on all threads; nothing clears it.
    /// </summary>
    private volatile bool _shuttingDown;

    public bool IsShuttingDown => _shuttingDown;

    public void Set() => _shuttingDown = true;
}
