using Microsoft.Extensions.Logging;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>One service as the service manager reports it; status and start type as text
/// (e.g. "Running", "AutomaticDelayed").</summary>
public record ServiceSnapshot(
    string Name,
    string DisplayName,
    string Status,
    string StartType,
    bool HasTriggerInfo,
    bool IsPerUserService);

/// <summary>
/// Builds the service list of the heartbeat: every automatic service (unless excluded) plus
/// the services asked for by name. A stopped automatic service is an alert, except while
/// the machine is still starting up.
/// </summary>
public class ServiceStatusCollector
{
    public const string NotFound = "NotFound";
    public const string StartPending = "StartPending";

    private readonly IServiceSource _source;
    private readonly IReadOnlyList<string> _monitored;
    private readonly bool _monitorAutomatic;
    private readonly IReadOnlyList<string> _excluded;
    private readonly TimeSpan _startupGrace;
    private readonly ILogger _logger;

    public ServiceStatusCollector(
        IServiceSource source,
        IEnumerable<string> monitored,
        bool monitorAutomatic,
        IEnumerable<string> excluded,
        TimeSpan startupGrace,
        ILogger logger,
        IEnumerable<string>? builtInExcludes = null)
    {
        _source = source;
        _monitored = monitored.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).ToList();
        _monitorAutomatic = monitorAutomatic;
        _excluded = excluded.Concat(builtInExcludes ?? []).ToList();
        _startupGrace = startupGrace;
        _logger = logger;
    }

    public List<ServiceStatus> Collect()
    {
        if (_monitored.Count == 0 && !_monitorAutomatic)
        {
            return [];
        }

        var statuses = new Dictionary<string, ServiceStatus>(StringComparer.OrdinalIgnoreCase);
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var service in _source.GetServices())
        {
            var configured = _monitored.Where(m => Matches(service, m)).ToList();
            matched.UnionWith(configured);

            if (configured.Count > 0 || _monitorAutomatic && IsWatchedAutomatic(service))
            {
                statuses[service.Name] = Describe(service, configured.Count > 0);
            }
        }

        // A plain name that matched nothing may still be installed (the enumeration leaves
        // some kinds out), so it is asked for directly.
        foreach (var name in _monitored.Where(m => !m.Contains('*') && !matched.Contains(m)))
        {
            if (_source.GetService(name) is { } service)
            {
                statuses[service.Name] = Describe(service, configured: true);
            }
            else
            {
                _logger.LogDebug("Monitored service {Service} is not installed", name);
                statuses[name] = new ServiceStatus { ServiceName = name, Status = NotFound, IsConfigured = true };
            }
        }

        return statuses.Values.OrderBy(s => s.ServiceName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool Matches(ServiceSnapshot service, string pattern) =>
        NameFilter.Matches(service.Name, pattern) || NameFilter.Matches(service.DisplayName, pattern);

    private static bool IsAutomatic(ServiceSnapshot service) =>
        service.StartType is "Automatic" or "AutomaticDelayed";

    /// <summary>Per-user and trigger-started services stop on their own by design.</summary>
    private bool IsWatchedAutomatic(ServiceSnapshot service) =>
        IsAutomatic(service) && !service.IsPerUserService && !service.HasTriggerInfo
        && !_excluded.Any(e => Matches(service, e));

    private ServiceStatus Describe(ServiceSnapshot service, bool configured)
    {
        var status = service.Status;
        if (status != "Running" && IsAutomatic(service)
            && TimeSpan.FromMilliseconds(Environment.TickCount64) < _startupGrace)
        {
            status = StartPending;
        }

        return new ServiceStatus
        {
            ServiceName = service.Name,
            DisplayName = service.DisplayName,
            Status = status,
            StartType = service.StartType,
            IsConfigured = configured,
        };
    }
}
