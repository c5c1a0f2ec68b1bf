/*
 * Supplies the Windows readings and sources the agent collects from: CPU load and memory from
 * performance counters, fixed-volume space from DriveInfo, network adapters, and factories for
 * disk I/O, service, event log and certificate sources. The constructor opens and primes the two
 * counters; a counter that fails to open stays null and its reader falls back instead of throwing.
 * Off Windows the counters are never opened and the disk I/O, event log and certificate factories
 * return null. Dispose releases only the two counters; readers returned by the factories are not
 * tracked here.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Windows implementation of <see cref="AgentPlatform"/> — the one place raw
/// OS reads happen. Owns the performance counters (opened once, priming call
/// discarded) and degrades to zeroed CPU readings rather than throwing: a
/// PerfMon hiccup must not abort a collection cycle.
/// </summary>
public sealed class WindowsPlatform : AgentPlatform, IDisposable
{
    private readonly ILogger<WindowsPlatform> _logger;
    private readonly PerformanceCounter? _cpuCounter;
    private readonly PerformanceCounter? _availableMemoryCounter;
    private readonly bool _isWindows = OperatingSystem.IsWindows();
    private readonly SystemShutdownFlag? _shutdown;

    public WindowsPlatform(ILogger<WindowsPlatform> logger, SystemShutdownFlag? shutdown = null)
    {
        _logger = logger;
        _shutdown = shutdown;
        // Leaving both counters null routes ReadCpuPercent to 0 and ReadMemory to the GC figures.
        if (!_isWindows) return; // the OS accessors return safe defaults anyway

        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            // A rate counter's first NextValue returns 0, so this discarded call lets the first
            // ReadCpuPercent return a measured value.
            _cpuCounter.NextValue();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize CPU performance counter. CPU monitoring may not work.");
        }

        try
        {
            _availableMemoryCounter = new PerformanceCounter("Memory", "Available Bytes", true);
            _availableMemoryCounter.NextValue();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize memory performance counter. Memory monitoring may not work.");
        }
    }

    public override double ReadCpuPercent()
    {
        // A counter that failed to open reports 0% rather than throwing.
        if (_cpuCounter == null) return 0;
        try { return _cpuCounter.NextValue(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU usage");
            return 0;
        }
    }

    public override (long UsedBytes, long TotalBytes) ReadMemory()
    {
        var gcInfo = GC.GetGCMemoryInfo();
        if (_availableMemoryCounter == null)
            return (gcInfo.MemoryLoadBytes, gcInfo.TotalAvailableMemoryBytes);

        var totalCapacity = gcInfo.TotalAvailableMemoryBytes;
        // Used is total minus available: with 16 GiB total and 6 GiB available the result is (10
        // GiB, 16 GiB).
        var availableMemory = (long)_availableMemoryCounter.NextValue();
        return (totalCapacity - availableMemory, totalCapacity);
    }

    public override IReadOnlyList<VolumeUsage> ReadVolumes()
    {
        var volumes = new List<VolumeUsage>();
        // Only ready fixed drives are reported; removable, network and not-ready drives are
        // skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            try
            {
                volumes.Add(new VolumeUsage(
                    Name: drive.Name,
                    IoKey: drive.Name.TrimEnd('\\', '/'),
                    TotalBytes: drive.TotalSize,
                    AvailableBytes: drive.AvailableFreeSpace));
            }
            catch (Exception ex)
            {
                // A drive that fails while its sizes are read is logged and left out; the other
                // drives are still reported.
                _logger.LogWarning(ex, "Failed to get metrics for drive {Drive}", drive.Name);
            }
        }
        return volumes;
    }

    public override IReadOnlyList<AdapterReading> ReadNetworkAdapters(bool includeVirtual) =>
        WindowsNetworkAdapters.ReadSystemAdapters(includeVirtual);

    /// <summary>
    /// Disk counter messages are logged under this platform's logger category.
    /// </summary>
    public override IDiskIoReader? CreateDiskIoReader() =>
        _isWindows ? new WindowsDiskCounters(_logger) : null;

    public override IServiceSource CreateServiceSource() => new WindowsServiceSource();

    public override bool SupportsAutomaticServices => _isWindows;

    public override IReadOnlyList<string> BuiltInServiceExcludes => WindowsServiceSource.BuiltInExcludes;

    public override IEventLogSource? CreateEventLogSource() =>
        _isWindows ? new WindowsEventLogSource() : null;

    public override ICertificateSource? CreateCertificateSource(MonitorSettings settings) =>
        _isWindows ? new WindowsCertificateSource() : null;

    public override bool CertificatesNeedPrivateKey => true;

    /// <summary>
    /// "Shutdown" once a system shutdown has been signalled, otherwise null.
    /// </summary>
    public override string? ReadShutdownKind() =>
        _shutdown?.IsShuttingDown is true ? "Shutdown" : null;

    public void Dispose()
    {
        _cpuCounter?.Dispose();
        _availableMemoryCounter?.Dispose();
    }
}
