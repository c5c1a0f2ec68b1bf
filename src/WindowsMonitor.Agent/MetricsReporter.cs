using System.Net;
using System.Net.Http.Headers;
using MessagePack;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>
/// Posts each sample to the hub as MessagePack and decides per answer whether to buffer it in the
/// spool, drop it, or go on to replay the backlog.
/// </summary>
public class MetricsReporter : IMetricsReporter
{
    private readonly ILogger<MetricsReporter> _logger;
    private readonly HttpClient _httpClient;
    private readonly IMetricsSpool _spool;
    private readonly MonitorSettings _settings;
    private readonly RemoteSettingsStore? _remoteSettings;
    private readonly IReportDeliveredHandler? _deliveredHandler;

    /// <summary>
    /// The agent build the hub says is newest, from the X-Latest-Agent-Version header of the last
    /// successful post. Null until the first success. It is passed on to the delivered handler.
    /// </summary>
    private string? _latestAgentVersion;

    public MetricsReporter(
        ILogger<MetricsReporter> logger,
        HttpClient httpClient,
        IMetricsSpool spool,
        IOptions<MonitorSettings> settings,
        RemoteSettingsStore? remoteSettings = null,
        IReportDeliveredHandler? deliveredHandler = null)
    {
        _logger = logger;
        _httpClient = httpClient;
        _spool = spool;
        _settings = settings.Value;
        _remoteSettings = remoteSettings;
        _deliveredHandler = deliveredHandler;
        // This sets the timeout on the injected client for every request. HttpClient throws if
        // Timeout is changed after its first request, so the client must not have been used yet.
        _httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);
    }

    /// <summary>
    /// Sends one sample. Delivered and rejected samples are never buffered (a rejected one
    /// would be rejected again forever), and the backlog is then drained, because the hub
    /// answered. An unreachable hub buffers the sample for later and leaves the backlog alone.
    /// </summary>
    public async Task ReportMetricsAsync(SystemMetrics metrics, CancellationToken cancellationToken = default)
    {
        var payload = MessagePackSerializer.Serialize(metrics, cancellationToken: cancellationToken);

        _logger.LogInformation("Sending metrics to {Endpoint} (MessagePack size: {Size} bytes)", _settings.ApiEndpoint, payload.Length);

        var result = await SendAsync(payload, cancellationToken);
        switch (result.Outcome)
        {
            // An unreachable hub would fail the replay too, so the method returns before draining.
            case SendOutcome.RetryLater:
                LogHttpFailure(result);
                _spool.Enqueue(payload);
                _logger.LogWarning("{Reason}; sample buffered ({Count} samples waiting)", result.Reason, _spool.Count);
                return;
            case SendOutcome.Rejected:
                LogHttpFailure(result);
                _logger.LogWarning("API rejected the sample; it is not buffered, since sending it again won't help");
                // Falls through to replay: a rejection still proves the hub is answering.
                break;
            case SendOutcome.Delivered:
                _logger.LogInformation("Metrics reported successfully");
                // This may be null or left over from an earlier post, since a success without the
                // header keeps the previous value.
                _deliveredHandler?.OnReportDelivered(_latestAgentVersion);
                break;
        }

        await ReplayBufferedAsync(cancellationToken);
    }

    /// <summary>
    /// One single non-buffered POST of the stop sample. Unlike the periodic loop there is no
    /// spool and no replay. Returns false on any outcome except delivered.
    /// </summary>
    public async Task<bool> SendShutdownNoticeAsync(SystemMetrics notice, CancellationToken cancellationToken)
    {
        var payload = MessagePackSerializer.Serialize(notice, cancellationToken: cancellationToken);
        var result = await SendAsync(payload, cancellationToken);
        if (result.Outcome != SendOutcome.Delivered)
        {
            LogHttpFailure(result);
        }

        return result.Outcome == SendOutcome.Delivered;
    }

    /// <summary>
    /// Sends the oldest buffered samples oldest-first, stopping at the first failure so the rest
    /// stays in place for the next tick.
    /// </summary>
    private async Task ReplayBufferedAsync(CancellationToken cancellationToken)
    {
        // A batch size of zero or less still replays one sample per tick.
        var pending = _spool.Peek(Math.Max(1, _settings.SpoolReplayBatchSize));
        if (pending.Count == 0)
        {
            return;
        }

        var delivered = 0;
        var rejected = 0;
        string? rejection = null;
        SendResult? stoppedBy = null;

        foreach (var file in pending)
        {
            byte[] payload;
            try
            {
                payload = _spool.Read(file);
            }
            catch (IOException e)
            {
                // An unreadable file is removed, or it would stay first in line and block every
                // later sample.
                _logger.LogWarning(e, "Discarding unreadable buffered sample {File}", file);
                _spool.Remove(file);
                continue;
            }

            var result = await SendAsync(payload, cancellationToken);
            if (result.Outcome == SendOutcome.RetryLater)
            {
                // The failing file is not removed, so it is retried first next time.
                stoppedBy = result;
                break;
            }

            if (result.Outcome == SendOutcome.Rejected)
            {
                rejected++;
                rejection ??= result.Reason;
            }
            else
            {
                delivered++;
            }

            // Delivered and rejected samples both leave the spool; only RetryLater keeps one.
            _spool.Remove(file);
        }

        if (rejected > 0)
        {
            _logger.LogWarning("Discarded {Rejected} buffered samples the API rejected (first: {Reason})", rejected, rejection);
        }

        if (stoppedBy is { } stop)
        {
            LogHttpFailure(stop);
            // The remaining figure is the whole spool, not just what is left of this batch.
            _logger.LogWarning("Replay stopped: {Reason}; {Delivered} buffered samples sent, {Remaining} waiting", stop.Reason, delivered, _spool.Count);
        }
        else
        {
            _logger.LogInformation("Replayed {Delivered} buffered samples, {Remaining} remaining", delivered, _spool.Count);
        }
    }

    private void LogHttpFailure(SendResult result)
    {
        // Network errors and timeouts carry no status code and are logged inside SendAsync
        // instead.
        if (result.StatusCode is { } statusCode)
        {
            _logger.LogWarning("Failed to report metrics. Status: {StatusCode}, Response: {Response}", statusCode, result.Response);
        }
    }

    private async Task<SendResult> SendAsync(byte[] payload, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _settings.ApiEndpoint);
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-msgpack");

            // With no key configured the header is omitted, not sent empty.
            if (!string.IsNullOrEmpty(_settings.ApiKey))
            {
                request.Headers.Add("X-API-Key", _settings.ApiKey);
            }

            var appliedVersion = _remoteSettings?.Version;
            if (appliedVersion is not null)
            {
                // Tells the hub which remote settings version this agent has applied.
                request.Headers.Add("X-Agent-Config-Version", appliedVersion);
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                // The hub tells every caller which agent build it considers newest.
                if (response.Headers.TryGetValues("X-Latest-Agent-Version", out var latestAgentVersions))
                {
                    _latestAgentVersion = latestAgentVersions.FirstOrDefault();
                }

                return new SendResult(SendOutcome.Delivered, "Delivered");
            }

            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            // For a 250-character body the excerpt is the first 200 characters plus "...", 203 in
            // all.
            var bodyExcerpt = responseBody.Length > 200 ? responseBody[..200] + "..." : responseBody;

            // A malformed, oversized or wrongly typed payload fails the same way every time, so
            // it is rejected rather than buffered.
            return response.StatusCode switch
            {
                HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.UnsupportedMediaType =>
                    new SendResult(SendOutcome.Rejected, $"HTTP {(int)response.StatusCode}: {bodyExcerpt}", response.StatusCode, bodyExcerpt),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    new SendResult(SendOutcome.RetryLater, $"API refused the key (HTTP {(int)response.StatusCode}); check MonitorSettings:ApiKey", response.StatusCode, bodyExcerpt),
                _ =>
                    new SendResult(SendOutcome.RetryLater, $"API unavailable (HTTP {(int)response.StatusCode})", response.StatusCode, bodyExcerpt),
            };
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(e, "Network error while reporting metrics to {Endpoint}", _settings.ApiEndpoint);
            return new SendResult(SendOutcome.RetryLater, "API unreachable (network error)");
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout, not a cancellation by the caller.
            _logger.LogError(e, "Timeout while reporting metrics to {Endpoint}", _settings.ApiEndpoint);
            return new SendResult(SendOutcome.RetryLater, "API unreachable (timeout)");
        }
    }

    private readonly record struct SendResult(
        SendOutcome Outcome,
        string Reason,
        HttpStatusCode? StatusCode = null,
        string? Response = null);
}
