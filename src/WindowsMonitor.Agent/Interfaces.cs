using WindowsMonitor.Contracts;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>Reads a host's configured Windows services.</summary>
public interface IServiceSource
{
    /// <summary>All configured services, excluding driver services (KMDF/WDM/kernel).</summary>
    IReadOnlyList<ServiceSnapshot> GetServices();

    /// <summary>One service by short name; null when it is not installed/configured.</summary>
    ServiceSnapshot? GetService(string name);
}

/// <summary>Reads an event log's records newest-first (descending record IDs).</summary>
public interface IEventLogSource
{
    IEnumerable<RawEvent> ReadNewestFirst(string logName, long afterRecordId);
    long? NewestRecordId(string logName);
}

/// <summary>Reads a host's store/directory certificates, and IIS bindings where present.</summary>
public interface ICertificateSource
{
    IReadOnlyList<System.Security.Cryptography.X509Certificates.X509Certificate2> Read(string storeName);

    /// <summary>Thumbprint -> configuration paths (IIS bindings on Windows). Empty where unavailable.</summary>
    IReadOnlyDictionary<string, List<string>> ReadBindings();
}

/// <summary>
/// Readings give latency in seconds per operation; DiskIoSampler multiplies by 1000 to get
/// milliseconds.
/// </summary>
public interface IDiskIoReader : IDisposable
{
    IReadOnlyList<DiskIoReading> Read();
}

public interface IUpdateCollector
{
    List<WindowsUpdate> GetPendingUpdates();
}

public interface IHostInfoCollector
{
    HostInfo Collect();
}

public interface IUpdateSource
{
    Task<UpdateOffer?> GetOfferAsync(string platform, string package, CancellationToken cancellationToken);
    Task DownloadAsync(UpdateOffer offer, string target, CancellationToken cancellationToken);
}

/// <summary>
/// Installs a staged agent package and restarts the agent.
/// </summary>
public interface IUpdateInstaller
{
    void Install(string stagedFile, string version, MonitorSettings settings, UpdateState state);
}

public interface IMetricsSpool
{
    int Count { get; }
    void Enqueue(byte[] payload);
    IReadOnlyList<string> Peek(int max);
    byte[] Read(string file);
    void Remove(string file);
}

public enum SendOutcome { Delivered, RetryLater, Rejected }

public interface IReportDeliveredHandler
{
    void OnReportDelivered(string latestAgentVersion);
}

public interface IMetricsReporter
{
    Task ReportMetricsAsync(SystemMetrics metrics, CancellationToken cancellationToken = default);
    Task<bool> SendShutdownNoticeAsync(SystemMetrics notice, CancellationToken cancellationToken);
}

public interface ISystemMonitor
{
    Task<SystemMetrics> CollectMetricsAsync(CancellationToken cancellationToken = default);
    void StartSampling();
    void StopSampling();

    // After a reporter dequeued (and a backend accepted) the payload.
    void CommitCollected();
}
