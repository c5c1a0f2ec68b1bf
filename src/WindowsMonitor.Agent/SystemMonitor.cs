using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>
/// Collects machine metrics. A 1-second background timer keeps updated readings so that
/// a freshly restarted agent reports real CPU load immediately instead of zero, and so that
/// short spikes within a reporting interval are captured (average and peak per interval).
/// </summary>
public class SystemMonitor : ISystemMonitor, IDisposable
{
    private readonly ILogger<SystemMonitor> _logger;
    private readonly AgentPlatform _platform;
    private readonly IUpdateCollector _updateCollector;
    private readonly IHostInfoCollector _hostInfoCollector;
    private readonly IDisposable? _settingsSubscription;
    private readonly object _collectorsLock = new();

    private volatile Collectors _collectors;
    private Collectors Current => _collectors;
    private bool _sampling;
    private readonly object _sampleLock = new();
    private double _peakCpuUsage;
    private long _peakMemoryUsed;
    private double _cpuUsageSum;
    private double _memoryUsedSum;
    private int _sampleCount;
    private Timer? _samplingTimer;
    private bool _disposed;
    private DateTime _nextCertificateCheck = DateTime.MinValue;

    public SystemMonitor(
        ILogger<SystemMonitor> logger,
        IOptionsMonitor<MonitorSettings> settings,
        AgentPlatform platform,
        IUpdateCollector updateCollector,
        IHostInfoCollector hostInfoCollector)
    {
        _logger = logger;
        _platform = platform;
        _updateCollector = updateCollector;
        _hostInfoCollector = hostInfoCollector;
        _collectors = Build(settings.CurrentValue);
        _settingsSubscription = settings.OnChange(Rebuild);
    }

    /// <summary>
    /// Everything the monitor watches, built from one version of the settings. Carried as
    /// a unit so that a sampling timer running against it does not change when the operator
    /// saves new values.
    /// </summary>
    private sealed class Collectors : IDisposable
    {
        public required MonitorSettings Settings { get; init; }
        public NetworkSampler? NetworkSampler { get; init; }
        public DiskIoSampler? DiskIoSampler { get; init; }
        public IDiskIoReader? DiskCounters { get; init; }
        public ProcessSampler? ProcessSampler { get; init; }
        public required ServiceStatusCollector ServiceCollector { get; init; }
        public EventLogCollector? EventLogCollector { get; init; }
        public CertificateCollector? CertificateCollector { get; init; }
        public CheckRunner? CheckRunner { get; init; }

        public void Dispose()
        {
            CheckRunner?.Dispose();
            DiskCounters?.Dispose();
        }
    }

    private Collectors Build(MonitorSettings settings)
    {
        // A sampler without readings comes nowhere near a collector, so the column it
        // cannot fill does not appear at all.
        IDiskIoReader? counters = settings.EnableDiskIoMonitoring ? _platform.CreateDiskIoReader() : null;
        IEventLogSource? eventLog = settings.EnableEventLogMonitoring ? _platform.CreateEventLogSource() : null;
        ICertificateSource? certificates = settings.EnableCertificateMonitoring
            ? _platform.CreateCertificateSource(settings)
            : null;

        return new Collectors
        {
            Settings = settings,
            NetworkSampler = settings.EnableNetworkMonitoring
                ? new NetworkSampler(() => _platform.ReadNetworkAdapters(settings.IncludeVirtualNetworkAdapters))
                : null,
            ProcessSampler = settings.EnableProcessMonitoring
                ? new ProcessSampler(_platform.ReadProcesses, settings.TopProcessCount, settings.ExcludedProcesses,
                    settings.ProcessNameAliases)
                : null,
            ServiceCollector = new ServiceStatusCollector(
                _platform.CreateServiceSource(),
                settings.EnableServiceMonitoring ? settings.MonitoredServices : [],
                _platform.SupportsAutomaticServices && settings.EnableServiceMonitoring && settings.MonitorAutomaticServices,
                settings.ExcludedServices,
                TimeSpan.FromMinutes(settings.AutomaticServiceStartupGraceMinutes),
                _logger,
                builtInExcludes: _platform.BuiltInServiceExcludes),
            DiskCounters = counters,
            DiskIoSampler = counters is not null ? new DiskIoSampler(counters.Read) : null,
            EventLogCollector = eventLog is not null
                ? new EventLogCollector(eventLog, settings.EffectiveEventLogs, settings.EventLogExcludes,
                    settings.MaxEventLogEntries,
                    Path.Combine(settings.EffectiveStateDirectory, "eventlog-positions.json"), _logger)
                : null,
            CheckRunner = settings.Checks.Count > 0
                ? new CheckRunner(settings.Checks, settings.EnableScriptChecks, settings.EffectiveScriptDirectory,
                    _logger)
                : null,
            CertificateCollector = certificates is not null
                ? new CertificateCollector(certificates, settings.EffectiveCertificateStores,
                    settings.IgnoreCertificatesExpiredDaysAgo, _logger,
                    requirePrivateKey: _platform.CertificatesNeedPrivateKey)
                : null
        };
    }

    private void Rebuild(MonitorSettings settings)
    {
        // The timer and the settings subscription run concurrently. Building, disposing and
        // swapping have to happen as one step or the timer samples a collector that is
        // already gone.
        lock (_collectorsLock)
        {
            var next = Build(settings);

            // The new set is started before the swap, so the timer keeps sampling the
            // previous collectors until the new ones are primed.
            if (_sampling)
            {
                StartCollectors(next);
            }

            var previous = _collectors;
            _collectors = next;
            _nextCertificateCheck = DateTime.MinValue;
            previous.Dispose();

            _logger.LogInformation("Settings changed: collectors rebuilt");
        }
    }

    /// <summary>
    /// Brings a collector set to the point where its readings are meaningful. Used at
    /// startup, when the collectors begin when the timer does, and when they are replaced
    /// while the timer keeps sampling the previous set.
    ///
    /// The per-second timer covers the high-frequency numbers; the prime here covers the
    /// one-second baseline before its first tick, which is what keeps delta rates accurate
    /// until they stabilize.
    /// </summary>
    private void StartCollectors(Collectors c)
    {
        // Process baseline lets the first per-second calculation use delta CPU, not instantaneous.
        Try("Process sampling", () => c.ProcessSampler?.Prime());

        // The folder is created, never replaced - operators put their checks there.
        // Only when a check can actually run: someone who leaves checking off does not
        // get a folder the policy would call out.
        if (c.Settings.EnableScriptChecks && c.Settings.Checks.Any(check =>
                string.Equals(check.Type, "script", StringComparison.OrdinalIgnoreCase)))
        {
            Try("Script folder", () => ScriptTrust.EnsureDirectory(c.Settings.EffectiveScriptDirectory));
        }

        c.CheckRunner?.Start();
    }

    public void StartSampling()
    {
        _logger.LogInformation("Starting 1-second metrics sampling");

        lock (_collectorsLock)
        {
            _sampling = true;
            StartCollectors(_collectors);
        }

        // Everything the prime stages now has a reading behind it, so the first timer
        // tick already computes rates.
        _samplingTimer = new Timer(SampleCallback, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public void StopSampling()
    {
        _logger.LogInformation("Stopping metrics sampling");
        _samplingTimer?.Dispose();
        _samplingTimer = null;

        lock (_collectorsLock)
        {
            _sampling = false;
            _collectors.CheckRunner?.Stop();
        }
    }

    private void SampleCallback(object? state)
    {
        try
        {
            var cpu = GetCpuUsage();
            var (memUsed, _) = GetMemoryUsage();

            SampleNetwork();
            SampleDiskIo();

            lock (_sampleLock)
            {
                _cpuUsageSum += cpu;
                _memoryUsedSum += memUsed;
                _sampleCount++;
                if (cpu > _peakCpuUsage) _peakCpuUsage = cpu;
                if (memUsed > _peakMemoryUsed) _peakMemoryUsed = memUsed;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during metrics sampling");
        }
    }

    private void SampleNetwork()
    {
        try
        {
            Current.NetworkSampler?.Sample();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Network sampling failed");
        }
    }

    private void SampleDiskIo()
    {
        try
        {
            Current.DiskIoSampler?.Sample();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Disk I/O sampling failed");
        }
    }

    private double GetCpuUsage()
    {
        try
        {
            return Math.Round(_platform.ReadCpuPercent(), 2);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU usage");
            return 0;
        }
    }

    public Task<SystemMetrics> CollectMetricsAsync(CancellationToken cancellationToken = default)
    {
        double cpuUsage, cpuUsagePeak;
        long memoryUsed, memoryUsedPeak;
        // One collector set for the whole report: a rebuild meanwhile must not mix two.
        var current = Current;

        lock (_sampleLock)
        {
            if (_sampleCount > 0)
            {
                cpuUsage = Math.Round(_cpuUsageSum / _sampleCount, 2);
                memoryUsed = (long)(_memoryUsedSum / _sampleCount);
                cpuUsagePeak = _peakCpuUsage;
                memoryUsedPeak = _peakMemoryUsed;
            }
            else
            {
                cpuUsage = cpuUsagePeak = GetCpuUsage();
                (memoryUsed, _) = GetMemoryUsage();
                memoryUsedPeak = memoryUsed;
            }

            _cpuUsageSum = 0;
            _memoryUsedSum = 0;
            _sampleCount = 0;
            _peakCpuUsage = 0;
            _peakMemoryUsed = 0;
        }

        var (_, totalMemory) = GetMemoryUsage();

        return Task.FromResult(new SystemMetrics
        {
            MachineName = Environment.MachineName,
            Timestamp = DateTime.UtcNow,
            CpuUsagePercent = cpuUsage,
            MemoryUsedBytes = Math.Min(memoryUsed, totalMemory),
            MemoryTotalBytes = totalMemory,
            CpuUsagePercentPeak = cpuUsagePeak,
            MemoryUsedBytesPeak = Math.Min(memoryUsedPeak, totalMemory),
            DiskMetrics = GetDiskMetrics(current),
            ServiceStatuses = Try("Service status", current.ServiceCollector.Collect) ?? [],
            WindowsUpdates = Try("Pending updates", _updateCollector.GetPendingUpdates) ?? [],
            HostInfo = CollectHostInfo(),
            NetworkAdapters = current.NetworkSampler?.Collect(),
            TopProcesses = current.ProcessSampler is not null
                ? Try("Process", current.ProcessSampler.Collect)
                : null,
            EventLog = current.EventLogCollector is not null
                ? Try("Event log", current.EventLogCollector.Collect)
                : null,
            Certificates = CollectCertificatesIfDue(current),
            Checks = current.CheckRunner?.Results(),
            Tags = NormalizedTags(current)
        });
    }

    /// <summary>
    /// Tags are arbitrary operator labels. A stuck value in the appsettings file would
    /// send an unbounded list forever, which also means an unbounded row.
    /// </summary>
    private List<string> NormalizedTags(Collectors current) =>
        current.Settings.Tags.Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToLowerInvariant())
            .Distinct()
            .Take(20)
            .ToList();

    /// <summary>
    /// Called once a report went through. On a failed send the position stays where it
    /// is and the events are read again next time.
    /// </summary>
    public void CommitCollected()
    {
        Try("Event log position", () => Current.EventLogCollector?.Commit());
    }

    private List<CertificateInfo>? CollectCertificatesIfDue(Collectors current)
    {
        if (current.CertificateCollector is null || DateTime.UtcNow < _nextCertificateCheck)
        {
            return null;
        }

        _nextCertificateCheck = DateTime.UtcNow.AddMinutes(Math.Max(5, current.Settings.CertificateCheckIntervalMinutes));
        return Try("Certificate", current.CertificateCollector.Collect);
    }

    /// <summary>
    /// Optional sections never take the whole report down. Logging the failure keeps a
    /// silently empty service list from looking like a healthy machine.
    /// </summary>
    private T? Try<T>(string what, Func<T> collect) where T : class
    {
        try
        {
            return collect();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{What} collection failed", what);
            return null;
        }
    }

    private void Try(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{What} failed", what);
        }
    }

    private HostInfo? CollectHostInfo()
    {
        try
        {
            return _hostInfoCollector.Collect();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect host info");
            return null;
        }
    }

    private (long used, long total) GetMemoryUsage()
    {
        try
        {
            return _platform.ReadMemory();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get memory usage");
            return (0, 0);
        }
    }

    private List<DiskMetrics> GetDiskMetrics(Collectors current)
    {
        var metrics = new List<DiskMetrics>();

        // Read once from the sampler: computing from cached values here would derive a
        // second, independent rate on a different cadence.
        var io = current.DiskIoSampler is not null
            ? Try("Disk I/O", current.DiskIoSampler.Collect)
            : null;

        IReadOnlyList<VolumeUsage> volumes;

        try
        {
            volumes = _platform.ReadVolumes();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate drives");
            return metrics;
        }

        foreach (var volume in volumes)
        {
            var used = volume.TotalBytes - volume.AvailableBytes;
            var percent = volume.TotalBytes > 0 ? Math.Round((double)used / volume.TotalBytes * 100, 2) : 0;

            var disk = new DiskMetrics
            {
                DriveName = volume.Name,
                UsedBytes = used,
                TotalBytes = volume.TotalBytes,
                UsagePercent = percent
            };

            // Present only when a source exists, so a backend cannot mistake a platform
            // without counters for a disk that reports zero load.
            if (io is not null && io.TryGetValue(volume.IoKey, out var ioStats))
            {
                disk.ReadLatencyMs = ioStats.ReadLatencyMs;
                disk.WriteLatencyMs = ioStats.WriteLatencyMs;
                disk.ReadLatencyMsPeak = ioStats.ReadLatencyMsPeak;
                disk.WriteLatencyMsPeak = ioStats.WriteLatencyMsPeak;
                disk.QueueLength = ioStats.QueueLength;
                disk.QueueLengthPeak = ioStats.QueueLengthPeak;
                disk.ReadBytesPerSecond = ioStats.ReadBytesPerSecond;
                disk.WriteBytesPerSecond = ioStats.WriteBytesPerSecond;
                disk.IdlePercent = ioStats.IdlePercent;
            }

            metrics.Add(disk);

            _logger.LogDebug("Disk {Drive}: {Used}/{Total} bytes ({Percent}%)",
                volume.Name, used, volume.TotalBytes, percent);
        }

        return metrics;
    }

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        _samplingTimer?.Dispose();
        _settingsSubscription?.Dispose();
        _collectors.Dispose();
    }
}
