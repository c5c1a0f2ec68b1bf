/*
 * Builds the host description sent with reports. OS, build, CPU, processor count, domain and agent
 * version are read once on first use and cached. Boot time, pending-reboot state and how the
 * previous boot ended are read on each call to Collect. On Windows the values come from the
 * registry and environment; elsewhere the Windows-only values stay null. Read failures are logged
 * at debug level and become null values instead of exceptions.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using WindowsMonitor.Agent;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Service.Services;

public class HostInfoCollector : IHostInfoCollector
{
    // HKLM only; WOW64 redirection differences don't matter for these values.
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private readonly ILogger<HostInfoCollector> _logger;
    /// <summary>
    /// Lazy in its default thread-safe mode, so ReadStatic runs once even if Collect is called from
    /// several threads.
    /// </summary>
    private readonly Lazy<HostInfo> _static;

    /// <summary>
    /// Cache for LastShutdown: the last result, the boot time it was read for, and whether that
    /// boot was older than ShutdownSettleTime when it was read.
    /// </summary>
    private ShutdownInfo? _lastShutdown;
    private DateTime? _lastShutdownBoot;
    private bool _lastShutdownSettled;

    public HostInfoCollector(ILogger<HostInfoCollector> logger)
    {
        _logger = logger;
        _static = new Lazy<HostInfo>(ReadStatic);
    }

    public HostInfo Collect()
    {
        HostInfo host = _static.Value;
        (bool? rebootPending, List<string>? rebootReasons) = ReadRebootPending();
        DateTime lastBoot = LastBootTimeUtc();

        return new HostInfo
        {
            OsName = host.OsName,
            OsVersion = host.OsVersion,
            OsBuild = host.OsBuild,
            AgentVersion = host.AgentVersion,
            CpuModel = host.CpuModel,
            LogicalProcessorCount = host.LogicalProcessorCount,
            Domain = host.Domain,
            LastBootTime = lastBoot,
            RebootPending = rebootPending,
            RebootPendingReasons = rebootReasons,
            LastShutdown = LastShutdown(lastBoot)
        };
    }

    // How the previous boot ended is read again on every cycle until the current boot is
    // older than ShutdownSettleTime; after that the settled result is kept for this boot.
    private ShutdownInfo? LastShutdown(DateTime boot)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // The boot time is recomputed from the tick count on every call and can differ slightly,
        // so any boot within 2 minutes of the cached one counts as the same boot. For example, a
        // cached 08:00:00 and a new 08:00:01 reuse the result, while a reboot gives a much later
        // time and forces a reread.
        if (_lastShutdownSettled && _lastShutdownBoot is { } settled &&
            Math.Abs((boot - settled).TotalMinutes) < 2)
            return _lastShutdown;

        try
        {
            _lastShutdown = WindowsShutdownHistory.Read(boot);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read how the previous boot ended");
            _lastShutdown = null;
        }

        _lastShutdownBoot = boot;
        // A failed read also settles once the boot is old enough, so null is then kept until the
        // next boot.
        _lastShutdownSettled = DateTime.UtcNow - boot > ShutdownSettleTime;

        if (_lastShutdownSettled)
            _logger.LogInformation(
                "Previous shutdown: {Kind} at {Time} ({Process}, {User}, {Reason})",
                _lastShutdown?.Kind ?? "unknown", _lastShutdown?.Time, _lastShutdown?.Process, _lastShutdown?.User, _lastShutdown?.Reason);

        return _lastShutdown;
    }

    private static readonly TimeSpan ShutdownSettleTime = TimeSpan.FromMinutes(15);

    private HostInfo ReadStatic()
    {
        var host = new HostInfo
        {
            AgentVersion = AgentHost.AgentVersion(typeof(HostInfoCollector).Assembly),
            LogicalProcessorCount = Environment.ProcessorCount,
            Domain = Try(() => IPGlobalProperties.GetIPGlobalProperties().DomainName)
        };

        if (!OperatingSystem.IsWindows())
        {
            host.OsName = RuntimeInformation.OSDescription;
            host.OsBuild = Environment.OSVersion.Version.ToString();
            return host;
        }

        host.OsName = Try(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "ProductName", null) as string);
        host.OsVersion = Try(() =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "DisplayVersion", null) as string
            ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "ReleaseId", null) as string);
        host.OsBuild = Try(() =>
        {
            string? build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "CurrentBuild", null) as string;
            object? ubr = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "UBR", null);
            // For example, CurrentBuild 22631 with UBR 3447 gives 22631.3447. Without UBR the
            // result is just the build, and without CurrentBuild it is null.
            return build is null ? null : ubr is null ? build : $"{build}.{ubr}";
        });
        // Only the first processor's name is read, with surrounding whitespace trimmed.
        host.CpuModel = Try(() =>
            (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null)
                as string)?.Trim());

        _logger.LogInformation(
            "Host: {Os} {Version} build {Build}, {Cpu} x{Cores}, agent {Agent}",
            host.OsName, host.OsVersion, host.OsBuild, host.CpuModel, host.LogicalProcessorCount, host.AgentVersion);

        return host;
    }

    private (bool? Pending, List<string>? Reasons) ReadRebootPending()
    {
        if (!OperatingSystem.IsWindows())
            return (null, null);

        try
        {
            var reasons = new List<string>();
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using (RegistryKey? cbs = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                if (cbs is not null) reasons.Add("ComponentBasedServicing");

            using (RegistryKey? wu = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                if (wu is not null) reasons.Add("WindowsUpdate");

            using (RegistryKey? smss = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                if (smss?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 })
                    reasons.Add("PendingFileRenameOperations");

            // When no reason is found, the result is false with an empty list. Null means unknown,
            // from a failure or a non-Windows system.
            return (reasons.Count > 0, reasons);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read pending reboot state");
            return (null, null);
        }
    }

    private static DateTime LastBootTimeUtc()
    {
        // TickCount64 is milliseconds since system start, so subtracting it from now gives the
        // boot moment. Truncation then turns a time such as 08:00:00.734 into 08:00:00.
        DateTime boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Truncate to whole seconds so the server-side comparison is stable.
        return new DateTime(boot.Ticks - (boot.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
    }

    private T? Try<T>(Func<T?> read)
    {
        // Any exception becomes default, which is null for the string values read here.
        try { return read(); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read host info value");
            return default;
        }
    }
}
