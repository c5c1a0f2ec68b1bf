using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using WindowsMonitor.Service.Services;

namespace WindowsMonitor.Service;

/// <summary>
/// The Windows service lifetime, told apart from a plain service stop when Windows itself
/// shuts down: the flag is set before the host stops, so the shutdown notice says "Shutdown".
/// </summary>
[SupportedOSPlatform("windows")]
public class AgentServiceLifetime : WindowsServiceLifetime
{
    private readonly SystemShutdownFlag _shutdown;

    public AgentServiceLifetime(
        SystemShutdownFlag shutdown,
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _shutdown = shutdown;
        // Without this the service control manager does not deliver the shutdown notification, and
        // OnShutdown never runs.
        CanShutdown = true;
    }

    protected override void OnShutdown()
    {
        // Must come before the base call, which stops the host. Otherwise the worker can read the
        // kind as "ServiceStop".
        _shutdown.Set();
        base.OnShutdown();
    }
}
