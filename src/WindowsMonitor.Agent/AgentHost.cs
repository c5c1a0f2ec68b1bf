using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Polly;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// Explicit registration of the agent's services and hosted work. Everything
/// platform-specific is supplied by the OS-specific project (Windows or
/// Linux), so this composition is fully shared.
/// </summary>
public static class AgentHost
{
    /// <summary>
    /// Wires up monitoring and returns the validated settings. Validation
    /// happens before anything is built into the container.
    /// </summary>
    public static MonitorSettings AddMonitoringAgent(this IHostApplicationBuilder builder)
    {
        // Validation runs first so a bad configuration throws before any service is registered.
        // The instance it returns is also what the HTTP client setup below reads.
        var settings = Validate(builder.Configuration);

        var services = builder.Services;
        services.Configure<MonitorSettings>(builder.Configuration.GetSection("MonitorSettings"));

        services.AddSingleton<ISystemMonitor, SystemMonitor>();

        // Metrics that could not be delivered, persisted locally.
        services.AddSingleton<IMetricsSpool, MetricsSpool>();

        // Settings the server pushed. They take effect without a restart.
        services.AddSingleton<RemoteSettingsStore>();
        // The post-configure step layers server-pushed values over the bound section. The
        // change-token source lets IOptionsMonitor rebuild MonitorSettings, and so rerun that
        // step, whenever it signals a change.
        services.AddSingleton<IPostConfigureOptions<MonitorSettings>, RemoteSettingsPostConfigure>();
        services.AddSingleton<IOptionsChangeTokenSource<MonitorSettings>, RemoteSettingsChangeTokenSource>();
        services.AddHttpClient(RemoteConfigWorker.HttpClientName, client =>
        {
            // Reads the startup-validated instance captured here, not the options monitor, so a
            // remotely pushed TimeoutSeconds does not change this client.
            client.Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds);
        });
        // Fetches the server's per-agent configuration.
        services.AddHostedService<RemoteConfigWorker>();

        // Only transport failures, timeouts and server errors (5xx) are
        // retried; a 429 is not, since retrying promptly after one just spends
        // the remaining attempts on answers that will be rate-limited anyway.
        // Three retries with jittered exponential backoff.
        services.AddHttpClient<IMetricsReporter, MetricsReporter>()
            .AddResilienceHandler("metrics-pipeline", pipeline =>
            {
                // Up to four attempts in all; before jitter the waits grow roughly 2 s, 4 s, 8 s.
                // An unsuccessful response below 500 is returned at once.
                pipeline.AddRetry(new Microsoft.Extensions.Http.Resilience.HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(2),
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    ShouldHandle = static args => ValueTask.FromResult(
                        args.Outcome.Exception is HttpRequestException or TaskCanceledException
                        || args.Outcome.Result?.IsSuccessStatusCode == false && (int)args.Outcome.Result.StatusCode >= 500),
                });
            });
        services.AddHostedService<Worker>();

        return settings;
    }

    /// <summary>
    /// Binds and validates the agent settings: the API key is required, the
    /// endpoint must be a well-formed URI using HTTPS (or HTTP on localhost
    /// for development only), and the timing settings must be within range.
    /// </summary>
    public static MonitorSettings Validate(IConfiguration configuration)
    {
        // Get returns null when the section is absent or empty; that case throws rather than
        // running on defaults.
        var settings = configuration.GetSection("MonitorSettings").Get<MonitorSettings>()
            ?? throw new InvalidOperationException("MonitorSettings section is missing from configuration");

        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new InvalidOperationException($"MonitorSettings:{nameof(MonitorSettings.ApiKey)} is required but not configured");
        }

        if (string.IsNullOrWhiteSpace(settings.ApiEndpoint))
        {
            throw new InvalidOperationException($"MonitorSettings:{nameof(MonitorSettings.ApiEndpoint)} is required but not configured");
        }

        if (!Uri.TryCreate(settings.ApiEndpoint, UriKind.Absolute, out var endpoint))
        {
            throw new InvalidOperationException($"MonitorSettings:{nameof(MonitorSettings.ApiEndpoint)} is not a valid URI: {settings.ApiEndpoint}");
        }

        // HTTPS is required for remote endpoints; plain HTTP is only acceptable
        // for localhost development (the loopback addresses are not routable
        // off this machine, so the API key never crosses the network).
        if (endpoint.Scheme != Uri.UriSchemeHttps
            && endpoint.Host is not ("localhost" or "127.0.0.1"))
        {
            throw new InvalidOperationException(
                $"MonitorSettings:{nameof(MonitorSettings.ApiEndpoint)} must use HTTPS for remote endpoints. " +
                "HTTP is only allowed for localhost development.");
        }

        // Only a minimum is enforced; there is no upper bound.
        if (settings.CollectionIntervalSeconds < 10)
        {
            throw new InvalidOperationException($"MonitorSettings:{nameof(MonitorSettings.CollectionIntervalSeconds)} must be at least 10 seconds");
        }

        // Both bounds are inclusive, so 5 and 300 pass. This value also becomes the remote-config
        // client's timeout.
        if (settings.TimeoutSeconds < 5
            || settings.TimeoutSeconds > 300)
        {
            throw new InvalidOperationException($"MonitorSettings:{nameof(MonitorSettings.TimeoutSeconds)} must be between 5 and 300 seconds");
        }

        return settings;
    }

    /// <summary>
    /// The informational version with the SourceLink commit suffix trimmed to
    /// a seven-character short hash.
    /// </summary>
    public static string? AgentVersion(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is null)
        {
            return null;
        }

        // Keeps the '+' and the seven characters after it. "1.0.0+" followed by a 40-character
        // hash becomes "1.0.0+" plus seven characters; a suffix of seven or fewer is returned
        // unchanged.
        var sha = informational.IndexOf('+');
        return sha >= 0 && informational.Length > sha + 8
            ? informational[..(sha + 8)]
            : informational;
    }
}
