using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// The platform-specific half of the agent. Everything that differs between
/// Windows and Linux — how CPU, memory, volumes and network adapters are read,
/// how services are enumerated, which event-log and certificate sources exist —
/// lives behind this class. Everything else is shared, so the two agents
/// cannot drift apart.
/// </summary>
public abstract class AgentPlatform
{
    public abstract double ReadCpuPercent();

    /// <summary>Used and total physical memory, in bytes.</summary>
    public abstract (long UsedBytes, long TotalBytes) ReadMemory();

    /// <summary>One entry per local fixed volume.</summary>
    public abstract IReadOnlyList<VolumeUsage> ReadVolumes();

    /// <summary>
    /// When includeVirtual is false, virtual adapters are expected to be left out.
    /// </summary>
    public abstract IReadOnlyList<AdapterReading> ReadNetworkAdapters(bool includeVirtual);

    /// <summary>The running processes; by default sampled from the system's process list.</summary>
    public virtual IReadOnlyList<ProcessReading> ReadProcesses() => ProcessSampler.ReadSystemProcesses();

    public abstract IDiskIoReader CreateDiskIoReader();

    public abstract IServiceSource CreateServiceSource();

    /// <summary>
    /// Whether services on this platform have an automatic start type.
    /// </summary>
    public abstract bool SupportsAutomaticServices { get; }

    /// <summary>
    /// Built-in services dropped from every report.
    /// </summary>
    public abstract IReadOnlyList<string> BuiltInServiceExcludes { get; }

    /// <summary>The kind of the last shutdown where the platform reports one; null otherwise.</summary>
    public virtual string? ReadShutdownKind() => null;

    public abstract IEventLogSource CreateEventLogSource();

    /// <summary>
    /// The settings are passed in so the source can be built from the agent configuration. The
    /// collector calls ReadBindings once per collection and Read once per configured store, and
    /// treats an exception from either as that data being unavailable.
    /// </summary>
    public abstract ICertificateSource CreateCertificateSource(MonitorSettings settings);
    /// <summary>
    /// Whether certificates without a usable private key are left out of the
    /// certificate report on this platform.
    /// </summary>
    public abstract bool CertificatesNeedPrivateKey { get; }
}
