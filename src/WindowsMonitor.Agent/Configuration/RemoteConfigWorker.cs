/*
 * Runs a polling loop that fetches this machine's configuration bundle from the hub and passes it
 * to the settings store. Each pass calls FetchAsync, which returns null for a 404, returns a
 * version and settings object on success, or throws. The store's Update decides whether the bundle
 * is new. Failures are logged as warnings and the loop goes on, and the wait between passes ends
 * the loop when the host stops.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// Polls <c>GET /api/agent/config</c> and hands new bundles to the
/// <see cref="RemoteSettingsStore"/>. A hub without the endpoint answers 404, which means
/// "keep using the local settings" and is logged only once; the last bundle survives in the
/// store's file across 404s and restarts.
/// </summary>
public class RemoteConfigWorker : BackgroundService
{
    public const string HttpClientName = "agent-api";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly RemoteSettingsStore _store;
    private readonly MonitorSettings _local;
    private readonly ILogger<RemoteConfigWorker> _logger;

    public RemoteConfigWorker(IHttpClientFactory httpClientFactory, RemoteSettingsStore store,
        IOptions<MonitorSettings> settings, ILogger<RemoteConfigWorker> logger)
    {
        _httpClientFactory = httpClientFactory;
        _store = store;
        _local = settings.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_local.EnableRemoteConfig)
        {
            _logger.LogInformation("Remote configuration is disabled (MonitorSettings:EnableRemoteConfig)");
            return;
        }

        // Clamped to between one minute and one day: a configured 0 gives 1 minute, and 5000 gives
        // 1440 minutes.
        var interval = TimeSpan.FromMinutes(Math.Clamp(_local.RemoteConfigIntervalMinutes, 1, 24 * 60));
        // This flag is local to this run, so the 404 notice appears again only after a restart.
        var unsupportedLogged = false;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var bundle = await FetchAsync(stoppingToken);

                if (bundle is null)
                {
                    if (!unsupportedLogged)
                    {
                        _logger.LogInformation(
                            "The hub doesn't offer remote configuration; using local settings " +
                            "(set MonitorSettings:EnableRemoteConfig to false to stop asking)");
                        unsupportedLogged = true;
                    }
                }
                else if (_store.Update(bundle.Value.Version, bundle.Value.Settings))
                {
                    // Update returns false when the version equals the stored one, so polling an
                    // unchanged bundle logs nothing.
                    _logger.LogInformation("Applied remote configuration {Version}", bundle.Value.Version);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // The filter lets a cancellation caused by shutdown escape. Any other failure,
                // including a cancellation while the service is still running, is logged and
                // retried on the next pass.
                _logger.LogWarning("Could not fetch the remote configuration: {Message}", ex.Message);
            }

            // The first fetch runs at once; on shutdown this delay throws and ends the loop.
            await Task.Delay(interval, stoppingToken);
        }
    }

    /// <returns>The version and the settings object of the bundle, or <c>null</c> when the
    /// hub doesn't serve configuration.</returns>
    private async Task<(string Version, JsonObject Settings)?> FetchAsync(CancellationToken cancellationToken)
    {
        var url = AgentApi.Resolve(_local.ApiEndpoint,
            "api/agent/config?machineName=" + Uri.EscapeDataString(Environment.MachineName));

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-API-Key", _local.ApiKey);

        using var response = await _httpClientFactory.CreateClient(HttpClientName)
            .SendAsync(request, cancellationToken);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        // Thrown rather than returned, so a key without the needed scope is warned about on every
        // pass.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("The API key may not fetch configuration (use an ingest or full key)");
        }

        response.EnsureSuccessStatusCode();

        var document = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken)
            ?? throw new InvalidOperationException("Empty configuration response");
        var version = document["version"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Configuration without version");

        // A missing or non-object settings node becomes an empty object, which still replaces the
        // stored settings when the version is new.
        return (version, document["settings"] as JsonObject ?? new JsonObject());
    }
}
