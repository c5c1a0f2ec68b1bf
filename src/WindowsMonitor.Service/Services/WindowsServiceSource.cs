using System.ComponentModel;
using System.ServiceProcess;
using Microsoft.Win32;
using WindowsMonitor.Agent;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Snapshots of the local SCM state: running-ness, configured start type
/// (Automatic vs AutomaticDelayed) and presence of trigger info. Configuration
/// is cached per service name for ten minutes instead of re-read from the
/// registry every cycle.
/// </summary>
public class WindowsServiceSource : IServiceSource
{
    // ServiceType flag bits of per-user services: the template and the
    // per-logon instances created from it. These come and go as users sign in
    // and out, so snapshots flag them for downstream consumers.
    private const int UserServiceTemplate = 0x40;
    private const int UserServiceInstance = 0x80;

    public IReadOnlyList<ServiceSnapshot> GetServices()
    {
        // Off Windows there is no SCM, so the result is empty rather than an error.
        if (!OperatingSystem.IsWindows()) return [];

        var snapshots = new List<ServiceSnapshot>();
        foreach (var controller in ServiceController.GetServices())
        {
            // Each enumerated controller holds a handle, so it is disposed right after its
            // snapshot is taken.
            using (controller)
            {
                var snapshot = TrySnapshot(controller);
                if (snapshot != null) snapshots.Add(snapshot);
            }
        }
        return snapshots;
    }

    public ServiceSnapshot? GetService(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;

        using var controller = new ServiceController(name);
        try
        {
            controller.Refresh();
            // A null snapshot becomes an exception so the filter below decides the outcome: the
            // service vanishing yields null, while a service that still exists but cannot be read
            // propagates the error.
            return TrySnapshot(controller) ?? throw new InvalidOperationException(
                $"Service {name} could not be read");
        }
        catch (InvalidOperationException) when (!Exists(name))
        {
            return null; // deleted between request and read
        }
    }

    private static bool Exists(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + name);
        return key != null;
    }

    private ServiceSnapshot? TrySnapshot(ServiceController controller)
    {
        try
        {
            var serviceType = (int)controller.ServiceType;
            var (startType, triggerInfo) = GetConfig(controller);
            return new ServiceSnapshot(controller.ServiceName, controller.DisplayName,
                controller.Status.ToString(), startType, triggerInfo,
                (serviceType & (UserServiceTemplate | UserServiceInstance)) != 0);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // A service deleted or unreadable mid-enumeration is dropped, so one failure does not
            // abort the whole list.
            return null;
        }
    }

    private (string startType, bool triggerInfo) GetConfig(ServiceController controller)
    {
        var name = controller.ServiceName;
        // Lookups ignore case. A start-type change is only picked up once the ten-minute entry
        // expires.
        if (_config.TryGetValue(name, out var cached) && DateTime.UtcNow - cached.cachedAt < ConfigCacheDuration)
            return (cached.startType, cached.triggerInfo);

        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + name);
        var startType = controller.StartType.ToString();
        // DelayedAutostart counts only on top of Automatic and only as a DWORD equal to 1. A
        // missing key or value leaves "Automatic".
        if (startType == "Automatic" && key?.GetValue("DelayedAutostart") is int delayed && delayed == 1)
            startType = "AutomaticDelayed";

        using var triggers = key?.OpenSubKey("TriggerInfo");
        // Only the presence of the TriggerInfo subkey is recorded, not what it contains.
        var triggerInfo = triggers != null;
        // The result is cached even when the registry key was missing.
        _config[name] = (startType, triggerInfo, DateTime.UtcNow);
        return (startType, triggerInfo);
    }

    private readonly Dictionary<string, (string startType, bool triggerInfo, DateTime cachedAt)> _config =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan ConfigCacheDuration = TimeSpan.FromMinutes(10);

    // Services that legitimately idle in their Stopped state, or simply are
    // not server daemons to watch — default excludes baked into the agent.
    public static readonly string[] BuiltInExcludes =
    [
        "gupdate", "gupdatem", "GoogleUpdater*", "edgeupdate", "edgeupdatem",
        "MicrosoftEdgeElevationService", "sppsvc", "RemoteRegistry", "MapsBroker",
        // clr_optimization_* — .NET NGEN queued-work services that start and
        // stop on their own.
        "clr_optimization_*",
        // Optional features and helpers that are often unused on a host.
        "MozillaMaintenance", "WbioSrvc", "tiledatamodelsvc", "WMPNetworkSvc",
        "ShellHWDetection",
        // Trigger-start and updater services that idle Stopped between runs:
        // TrustedInstaller, BITS, UsoSvc and wuauserv (Windows Update and
        // component servicing), CDPSvc (Connected Devices Platform),
        // AdobeARMservice (updater), Intel(R) TPM Provisioning Service.
        "TrustedInstaller", "BITS", "UsoSvc", "wuauserv", "CDPSvc",
        "AdobeARMservice", "Intel(R) TPM Provisioning Service",
    ];
}
