using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>
/// Collects and reports metrics on the configured interval, then sends a shutdown notice from the
/// last collection when the host stops.
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ISystemMonitor _systemMonitor;
    private readonly IMetricsReporter _metricsReporter;
    private readonly IOptionsMonitor<MonitorSettings> _settings;
    private readonly AgentPlatform _platform;

    /// <summary>
    /// The last report collected; the shutdown notice is built from it.
    /// </summary>
    private SystemMetrics? _lastCollected;

    /// <summary>
    /// Holds the first report behind a boot. The service is started when Windows starts it,
    /// which the service manager does before it considers its own dependencies running, so
    /// CPU, disk I/O and the network rates report zero and the services the machine needs are
    /// seen as stopped.<br/>
    /// Set to zero on a server that is already up.
    /// </summary>
    private readonly TimeSpan _firstReportDelay;
    public static readonly TimeSpan DefaultFirstReportDelay = TimeSpan.FromSeconds(10);

    public Worker(
        ILogger<Worker> logger,
        ISystemMonitor systemMonitor,
        IMetricsReporter metricsReporter,
        IOptionsMonitor<MonitorSettings> settings,
        AgentPlatform platform,
        TimeSpan? firstReportDelay = null)
    {
        _logger = logger;
        _systemMonitor = systemMonitor;
        _metricsReporter = metricsReporter;
        _settings = settings;
        _platform = platform;
        // Null takes the default. An explicit zero is kept, for a machine that is already up.
        _firstReportDelay = firstReportDelay ?? DefaultFirstReportDelay;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Monitoring agent starting...");
        _logger.LogInformation("Reporting interval: {Interval} seconds", _settings.CurrentValue.CollectionIntervalSeconds);
        _logger.LogInformation("API Endpoint: {Endpoint}", _settings.CurrentValue.ApiEndpoint);

        // Sampling starts before the first delay, so rates already have an earlier reading by the
        // first report.
        _systemMonitor.StartSampling();

        try
        {
            // The first report waits for the machine to finish starting. Without this the
            // first number out of a restart is meaningful for nothing: a rate needs a second
            // reading, and the services report whatever they were while this service started.
            var delay = _firstReportDelay;

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(delay, stoppingToken);
                // Read again on every cycle, so an interval change applies from the next report.
                // Floored at 10 seconds: 5 becomes 10.
                delay = TimeSpan.FromSeconds(Math.Max(10, _settings.CurrentValue.CollectionIntervalSeconds));

                try
                {
                    var metrics = await _systemMonitor.CollectMetricsAsync(stoppingToken);
                    // Kept before delivery, so the shutdown notice uses the newest collection even
                    // if sending it failed.
                    _lastCollected = metrics;
                    await _metricsReporter.ReportMetricsAsync(metrics, stoppingToken);

                    // The events behind this report are only cursored once they are stored,
                    // so a reporting outage never makes them vanish.
                    _systemMonitor.CommitCollected();
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Error during metrics reporting");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected when the host is shutting down
        }
        finally
        {
            // In finally, so sampling stops even when the loop exits with an unexpected exception.
            _systemMonitor.StopSampling();
        }

        // Runs after the loop because stoppingToken is already cancelled here. The notice uses its
        // own timeout instead.
        await SendShutdownNoticeAsync();

        _logger.LogInformation("Monitoring agent stopping...");
    }

    /// <summary>
    /// How long a stop is allowed to wait for the hub. Long enough to cover a DNS lookup and
    /// a round-trip; short enough that a hung endpoint cannot hold a reboot - the notice is
    /// not worth stalling the machine over.
    /// </summary>
    public static readonly TimeSpan ShutdownNoticeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Tells the hub that the machine or the service is going down, built from the last
    /// collected report. Skipped when nothing was collected.
    /// </summary>
    private async Task SendShutdownNoticeAsync()
    {
        if (_lastCollected is null)
        {
            // Never reported, so there is nothing to go missing and no machine to name it to.
            return;
        }

        string kind;
        try
        {
            // Null means the platform saw no machine shutdown, so this is reported as a plain
            // service stop.
            kind = _platform.ReadShutdownKind() ?? "ServiceStop";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not tell whether the machine is shutting down");
            kind = "ServiceStop";
        }

        // Bounds the whole send to ShutdownNoticeTimeout, success or not.
        using var timeout = new CancellationTokenSource(ShutdownNoticeTimeout);
        try
        {
            var sent = await _metricsReporter.SendShutdownNoticeAsync(
                ShutdownNotice(_lastCollected, kind, DateTime.UtcNow), timeout.Token);
            if (sent)
            {
                _logger.LogInformation("Shutdown notice sent ({Kind})", kind);
            }
            else
            {
                _logger.LogWarning("The hub did not accept the shutdown notice ({Kind})", kind);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not send the shutdown notice ({Kind}): {Error}", kind, ex.Message);
        }
    }

    /// <summary>
    /// The last report, stamped with the time of the stop and the kind of shutdown.
    /// </summary>
    public static SystemMetrics ShutdownNotice(SystemMetrics previous, string kind, DateTime now)
    {
        // Copies field by field. A SystemMetrics property not listed here is left at its default
        // in the notice.
        return new SystemMetrics
        {
            MachineName = previous.MachineName,
            Timestamp = now,
            CpuUsagePercent = previous.CpuUsagePercent,
            MemoryUsedBytes = previous.MemoryUsedBytes,
            MemoryTotalBytes = previous.MemoryTotalBytes,
            DiskMetrics = previous.DiskMetrics,
            ServiceStatuses = previous.ServiceStatuses,
            WindowsUpdates = previous.WindowsUpdates,
            CpuUsagePercentPeak = previous.CpuUsagePercentPeak,
            MemoryUsedBytesPeak = previous.MemoryUsedBytesPeak,
            HostInfo = previous.HostInfo,
            NetworkAdapters = previous.NetworkAdapters,
            Tags = previous.Tags,
            Shutdown = kind
        };
    }
}
