using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// Applies the server's per-machine setting overrides onto the local configuration.
/// Only the keys listed in Allowed can be set remotely.
public static class RemoteSettingsApplier
{
    public static readonly string[] Allowed =
    [
        "CollectionIntervalSeconds", "EnableCpuMonitoring", "EnableMemoryMonitoring", "EnableDiskMonitoring",
        "EnableServiceMonitoring", "MonitoredServices",
        "MonitorAutomaticServices", "ExcludedServices", "AutomaticServiceStartupGraceMinutes",
        "EnableWindowsUpdateMonitoring", "WindowsUpdateCheckIntervalMinutes",
        "EnablePackageUpdateMonitoring", "PackageUpdateCheckIntervalMinutes",
        "EnableNetworkMonitoring", "IncludeVirtualNetworkAdapters", "EnableDiskIoMonitoring",
        "EnableProcessMonitoring", "TopProcessCount", "ExcludedProcesses", "ProcessNameAliases",
        "EnableEventLogMonitoring", "EventLogs", "EventLogExcludes", "MaxEventLogEntries",
        "EnableCertificateMonitoring", "CertificateStores", "CertificateCheckIntervalMinutes",
        "IgnoreCertificatesExpiredDaysAgo", "Checks"
    ];

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Returns the applied keys and the rejected ones (an invalid value is
    /// reported rather than failing the whole apply). Local script checks always
    /// survive: the server cannot add one, and a remote push without them would
    /// lose them.</summary>
    public static (List<string> Applied, List<string> Ignored) Apply(MonitorSettings target, JsonObject overrides)
    {
        var applied = new List<string>();
        var ignored = new List<string>();

        foreach (var (name, node) in overrides)
        {
            var propertyName = Allowed.FirstOrDefault(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            var property = propertyName == null ? null : typeof(MonitorSettings).GetProperty(propertyName);
            if (property == null) { ignored.Add(name + " (not remotely settable)"); continue; }

            try
            {
                var value = node is null ? null : JsonSerializer.Deserialize(node, property.PropertyType, Options);

                if (value is List<CheckDefinition> remoteChecks)
                {
                    // Only network checks are remotely settable; checks of any other
                    // type are dropped and reported.
                    var removed = remoteChecks.RemoveAll(c =>
                        !string.Equals(c.Type, "tcp", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(c.Type, "http", StringComparison.OrdinalIgnoreCase));
                    if (removed > 0)
                    {
                        ignored.Add($"{removed} check(s) other than tcp/http (script checks are local only)");
                    }

                    // Agent-agnostic config may send scripts, but they must never
                    // actually run elsewhere — force the local definitions to win.
                    remoteChecks.ForEach(c => { c.Script = null; c.Arguments = null; });
                    var localScripts = target.Checks
                        .Where(c => string.Equals(c.Type, "script", StringComparison.OrdinalIgnoreCase)).ToList();
                    remoteChecks.RemoveAll(c => localScripts.Any(l => string.Equals(l.Name, c.Name, StringComparison.OrdinalIgnoreCase)));
                    remoteChecks.AddRange(localScripts);
                }

                if (propertyName == nameof(MonitorSettings.CollectionIntervalSeconds)
                    && value is int seconds && seconds < 10)
                {
                    ignored.Add("CollectionIntervalSeconds (below 10)");
                    continue;
                }

                // A null for a value-type or non-nullable setting is bad data the
                // server should never send (and must not be logged as "applied").
                if (value is null && (property.PropertyType.IsValueType
                        || new NullabilityInfoContext().Create(property).WriteState == NullabilityState.NotNull))
                {
                    ignored.Add(propertyName + " (null)");
                    continue;
                }

                property.SetValue(target, value);
                applied.Add(propertyName);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                ignored.Add(propertyName + " (invalid value)");
            }
        }

        return (applied, ignored);
    }
}
