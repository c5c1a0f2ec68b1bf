using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// The hub's release endpoints: <c>GET api/agent/update</c> answers the newest release for
/// this platform and package (204 or 404 when there is none), and the offer's download URL
/// serves the file. Both are derived from the metrics endpoint, as every agent API is.
/// </summary>
public class HubUpdateSource : IUpdateSource
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly MonitorSettings _settings;

    public HubUpdateSource(IHttpClientFactory httpClientFactory, IOptions<MonitorSettings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
    }

    public async Task<UpdateOffer?> GetOfferAsync(string platform, string package, CancellationToken cancellationToken)
    {
        // Each value is escaped, so a '&' or '=' inside it cannot alter the query.
        var url = AgentApi.Resolve(_settings.ApiEndpoint,
            "api/agent/update?platform=" + Uri.EscapeDataString(platform)
            + "&package=" + Uri.EscapeDataString(package)
            + "&version=" + Uri.EscapeDataString(AgentInfo.Version));

        using var response = await SendAsync(url, HttpCompletionOption.ResponseContentRead, cancellationToken);
        // Checked before EnsureSuccessStatusCode, so "no release" yields a null offer rather than
        // an exception.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<UpdateOffer>(cancellationToken);
    }

    public async Task DownloadAsync(UpdateOffer offer, string target, CancellationToken cancellationToken)
    {
        // An absolute http(s) URL is taken as is; anything else is relative to the hub.
        var url = Uri.TryCreate(offer.DownloadUrl, UriKind.Absolute, out var absolute)
                  && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
            ? absolute
            : AgentApi.Resolve(_settings.ApiEndpoint, offer.DownloadUrl);

        // The body is written beside the target, which is replaced only after the whole body has
        // been copied.
        var temporary = target + ".tmp";
        // Headers-only completion streams the body to disk instead of buffering it in memory.
        using (var response = await SendAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(temporary);
            await response.Content.CopyToAsync(file, cancellationToken);
        }

        File.Move(temporary, target, overwrite: true);
    }

    private async Task<HttpResponseMessage> SendAsync(Uri url, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The key goes only to the hub itself, never to another host or scheme a download URL names.
        if (Uri.Compare(url, AgentApi.BaseUri(_settings.ApiEndpoint), UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
        {
            request.Headers.Add("X-API-Key", _settings.ApiKey);
        }
        // Uses the remote-config named client, so these requests share its TimeoutSeconds limit.
        return await _httpClientFactory.CreateClient(RemoteConfigWorker.HttpClientName).SendAsync(request, completion, cancellationToken);
    }
}
