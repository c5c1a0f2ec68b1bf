namespace WindowsMonitor.Agent.Configuration;

/// <summary>
/// Bound from the "MonitorSettings" section. AgentHost.Validate enforces the endpoint, key and
/// timing ranges on top of these defaults.
/// </summary>
public class MonitorSettings
{
    // API Configuration
    public string ApiEndpoint { get; set; } = "http://localhost:5000/api/metrics";
    /// <summary>
    /// Empty by default, so Validate rejects any configuration that does not supply a key.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    // Monitoring Settings
    public int CollectionIntervalSeconds { get; set; } = 60;
    /// <summary>
    /// Validate requires 5 to 300 inclusive. It is also the HTTP timeout of the remote-config
    /// client.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public bool EnableCpuMonitoring { get; set; } = true;
    public bool EnableMemoryMonitoring { get; set; } = true;
    public bool EnableDiskMonitoring { get; set; } = true;
    public bool EnableServiceMonitoring { get; set; } = true;
    /// <summary>
    /// Explicit additions to service monitoring: any service whose name or
    /// display name matches is always reported, regardless of start type.
    /// </summary>
    public List<string> MonitoredServices { get; set; } = new();

    /// <summary>
    /// Report every service configured for automatic startup on the host
    /// (on by default — critical services ship with AutoStart). A stopped
    /// automatic service raises an alert.
    /// </summary>
    public bool MonitorAutomaticServices { get; set; } = true;

    /// <summary>
    /// Excludes matching services from MonitorAutomaticServices; matched
    /// against name and display name, wildcards supported.
    /// </summary>
    public List<string> ExcludedServices { get; set; } = new();

    /// <summary>
    /// After a reboot, an automatic service that is not yet running reports
    /// as "pending" (and counts as OK) until it has been down for this many
    /// minutes; after the grace, a stopped automatic service is an alert.
    /// 0 disables the grace period.
    /// </summary>
    public int AutomaticServiceStartupGraceMinutes { get; set; } = 10;

    public int WindowsUpdateCheckIntervalMinutes { get; set; } = 60;
    public bool EnableWindowsUpdateMonitoring { get; set; } = false;

    /// <summary>
    /// Report pending package updates (os-release derived: apt/dnf/zypper/pacman)
    /// alongside the metrics. On by default — unlike the Windows-only Windows
    /// Update watch, this is the Linux patch posture operators need.
    /// </summary>
    public bool EnablePackageUpdateMonitoring { get; set; } = true;
    public int PackageUpdateCheckIntervalMinutes { get; set; } = 60;

    public bool EnableNetworkMonitoring { get; set; } = true;
    public bool IncludeVirtualNetworkAdapters { get; set; } = false;
    public bool EnableDiskIoMonitoring { get; set; } = true;
    public bool EnableProcessMonitoring { get; set; } = true;
    public int TopProcessCount { get; set; } = 5;
    public List<string> ExcludedProcesses { get; set; } = new();
    /// <summary>
    /// Map a raw process name to a friendlier display name in telemetry,
    /// process picture and cross-host top lists - e.g. "postgres": "PostgreSQL"
    /// so the Linux backend reads like its Windows twin. Win32-only: on Linux
    /// the backend groups by the raw comm, where a rename would split the
    /// grouping. Applied after the Chrome/Edge sub-process collapse.
    /// </summary>
    public Dictionary<string, string> ProcessNameAliases { get; set; } = new();
    public bool EnableEventLogMonitoring { get; set; } = true;
    // Windows event logs, or journald unit names on Linux.
    public List<string>? EventLogs { get; set; }
    public List<string> EventLogExcludes { get; set; } = new();
    public int MaxEventLogEntries { get; set; } = 50;

    public bool EnableCertificateMonitoring { get; set; } = true;
    // Windows certificate-store names, or certificate directories on Linux.
    public List<string>? CertificateStores { get; set; }
    public List<string> CertificatePaths { get; set; } = new();
    public int CertificateCheckIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// Suppress expired-certificate alerts once the certificate has been dead
    /// for longer than this many days - stale clutter from decommissioned or
    /// renamed hosts, which re-read-binding scans surface indefinitely.
    /// 0 disables the ignore.
    /// </summary>
    public int IgnoreCertificatesExpiredDaysAgo { get; set; } = 30;

    /// <summary>
    /// Off by default; CheckRunner drops script checks unless this is set.
    /// </summary>
    public bool EnableScriptChecks { get; set; }
    public string? ScriptDirectory { get; set; }
    public List<CheckDefinition> Checks { get; set; } = new();

    // Metadata handed to the backend for grouping/filtering the host list.
    public List<string> Tags { get; set; } = new();

    public bool EnableRemoteConfig { get; set; }
    public int RemoteConfigIntervalMinutes { get; set; } = 5;

    public bool EnableSelfUpdate { get; set; } = true;
    // PEM or base64 P-256 (ECDSA) public key that verifies signed releases.
    public string? UpdatePublicKey { get; set; }
    public int UpdateCheckIntervalHours { get; set; } = 24;
    public int UpdateRollbackMinutes { get; set; } = 10;
    public string? StateDirectory { get; set; }
    /// <summary>
    /// The effective spool and script directories fall back to this, not to
    /// EffectiveStateDirectory, so setting StateDirectory alone moves neither.
    /// </summary>
    public static string DefaultStateDirectory =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WindowsMonitor")
            : "/var/lib/linuxmonitor";
    public string ServiceName { get; set; } = "WindowsMonitor";

    /// <summary>
    /// A null list and an empty list both mean the platform defaults.
    /// </summary>
    public IReadOnlyList<string> EffectiveEventLogs =>
        EventLogs is { Count: > 0 }
            ? EventLogs
            : DefaultEventLogs;

    // Windows store names, plus on Linux the "files" marker when
    // certificate file paths are configured (the default storeLabel for
    // CertificatePaths; predictions group by (host, type, name)).
    public IReadOnlyList<string> EffectiveCertificateStores =>
        (CertificateStores is { Count: > 0 } ? (IEnumerable<string>)CertificateStores : DefaultCertificateStores)
        .Concat(!OperatingSystem.IsWindows() && CertificatePaths.Count > 0 ? new[] { "files" } : Array.Empty<string>())
        .ToList();

    /// <summary>
    /// A whitespace-only value counts as unset, as it does for the state and spool directories.
    /// </summary>
    public string EffectiveScriptDirectory =>
        string.IsNullOrWhiteSpace(ScriptDirectory)
            ? OperatingSystem.IsWindows()
                ? Path.Combine(DefaultStateDirectory, "checks")
                : "/etc/linuxmonitor/checks"
            : ScriptDirectory;

    public string EffectiveStateDirectory =>
        string.IsNullOrWhiteSpace(StateDirectory)
            ? DefaultStateDirectory
            : StateDirectory;

    public string? SpoolDirectory { get; set; }
    public int SpoolMaxFiles { get; set; } = 10080;
    public int SpoolMaxMegabytes { get; set; } = 100;
    public int SpoolReplayBatchSize { get; set; } = 100;
    public int SpoolMaxAgeHours { get; set; } = 166;

    public string EffectiveSpoolDirectory =>
        string.IsNullOrWhiteSpace(SpoolDirectory)
            ? Path.Combine(DefaultStateDirectory, "spool")
            : SpoolDirectory;

    /// <summary>
    /// Evaluated once, at type initialisation, for the OS the process runs on.
    /// </summary>
    public static readonly string[] DefaultEventLogs = OperatingSystem.IsWindows()
        ? new[] { "System", "Application" }
        : new[] { "System" };

    public static readonly string[] DefaultCertificateStores = OperatingSystem.IsWindows()
        ? new[] { "My", "WebHosting", "Remote Desktop" }
        : new[] { "nginx", "apache", "postfix", "dovecot", "letsencrypt" };
}

public class CheckDefinition
{
    /// <summary>
    /// An empty Type reaches CheckRunner's unknown-type branch and reports Critical.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? Host { get; set; }
    /// <summary>
    /// Only tcp checks read Host and Port.
    /// </summary>
    public int Port { get; set; }
    public string? Url { get; set; }
    /// <summary>
    /// Null means any 2xx passes; a value requires that exact status.
    /// </summary>
    public int? ExpectedStatus { get; set; }
    public string? BodyContains { get; set; }
    public bool IgnoreCertificateErrors { get; set; }
    /// <summary>
    /// CheckRunner floors both of these at one second.
    /// </summary>
    public int IntervalSeconds { get; set; } = 60;
    public int TimeoutSeconds { get; set; } = 10;
    /// <summary>
    /// Milliseconds of elapsed time for tcp and http checks. A null threshold never raises the
    /// status.
    /// </summary>
    public double? WarningMs { get; set; }
    public double? CriticalMs { get; set; }
    /// <summary>
    /// Days before expiry at which an https certificate turns an Ok http result into Warning.
    /// </summary>
    public int CertificateWarningDays { get; set; } = 14;
    /// <summary>
    /// Resolved under the script directory; a path outside it is refused.
    /// </summary>
    public string? Script { get; set; }
    public string? Arguments { get; set; }
}
