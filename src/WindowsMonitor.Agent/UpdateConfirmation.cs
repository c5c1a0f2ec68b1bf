using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// Runs after a report was actually delivered:
///  - A newer release announced by the server is noted on disk and raised through
///    NewerVersionAnnounced.
///  - On the first delivery after a self-update, the update is confirmed by writing
///    a confirmation marker. Waiting for delivery is deliberate: the new version
///    has then proved it can reach the server.
public class UpdateConfirmation : IReportDeliveredHandler
{
    private readonly UpdateState _state;
    private readonly string _currentVersion;
    private readonly ILogger<UpdateConfirmation> _logger;
    /// <summary>
    /// 0 until the first delivery, then 1. It is swapped atomically, so concurrent deliveries run
    /// Confirm only once.
    /// </summary>
    private int _confirmed;
    private string? _announced;

    public UpdateConfirmation(IOptions<MonitorSettings> settings, ILogger<UpdateConfirmation> logger)
    {
        _state = new UpdateState(settings.Value.EffectiveStateDirectory);
        _currentVersion = AgentInfo.Version;
        _logger = logger;
    }

    public event Action<string>? NewerVersionAnnounced;

    public void OnReportDelivered(string? latestAgentVersion)
    {
        // Only the first delivery in this process tries to confirm. A failed attempt is logged and
        // not retried.
        if (Interlocked.Exchange(ref _confirmed, 1) == 0)
        {
            Confirm();
        }

        // The same version reported again is not re-announced. A different, still newer version
        // is.
        if (latestAgentVersion == null || latestAgentVersion == _announced || !AgentInfo.IsNewer(latestAgentVersion, _currentVersion))
        {
            return;
        }

        _announced = latestAgentVersion;
        try
        {
            // A failure to write the note must not escape the delivery callback.
            Directory.CreateDirectory(_state.Directory);
            File.WriteAllText(_state.LatestVersionPath, latestAgentVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not note release {Version}: {Message}", latestAgentVersion, ex.Message);
        }

        // Raised even when writing the note failed, so the update worker still wakes.
        NewerVersionAnnounced?.Invoke(latestAgentVersion);
    }

    private void Confirm()
    {
        try
        {
            var pending = _state.ReadPending();
            if (pending is not null && pending.Version == _currentVersion)
            {
                // Reconcile treats an existing marker as proof that this version stuck. Its
                // content is only a round-trip UTC timestamp.
                File.WriteAllText(_state.ConfirmedPath(_currentVersion), DateTime.UtcNow.ToString("O"));
                _logger.LogInformation("Update to {Version} confirmed (first report delivered)", _currentVersion);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not confirm the update to {Version}", _currentVersion);
        }
    }
}
