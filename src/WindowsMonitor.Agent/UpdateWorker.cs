using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// Self-update: asks the hub for a newer release (at start when one was announced, whenever a
/// report announces one, and every UpdateCheckIntervalHours), downloads it into the work
/// directory, and hands it to the installer only when its size, SHA-256 and signature all
/// match. A release that fails verification, or that did not stick after its install, is
/// marked failed and never tried again.
/// </summary>
public class UpdateWorker : BackgroundService
{
    private readonly IUpdateSource _source;
    private readonly IUpdateInstaller _installer;
    private readonly UpdateConfirmation _confirmation;
    private readonly MonitorSettings _settings;
    private readonly ILogger<UpdateWorker> _logger;

    public UpdateWorker(IUpdateSource source, IUpdateInstaller installer, UpdateConfirmation confirmation,
        IOptions<MonitorSettings> settings, ILogger<UpdateWorker> logger)
    {
        _source = source;
        _installer = installer;
        _confirmation = confirmation;
        _settings = settings.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_settings.EnableSelfUpdate)
        {
            _logger.LogInformation("Self-update is disabled (MonitorSettings:EnableSelfUpdate)");
            return;
        }

        var state = new UpdateState(_settings.EffectiveStateDirectory);
        // Runs before any check, so a rolled-back version is already marked failed when an offer
        // is judged.
        Reconcile(state);

        // Starts at zero. Each announcement adds a count, so one raised during a check is not
        // lost: the next wait returns at once.
        using var announced = new SemaphoreSlim(0);
        Action<string> wake = _ => announced.Release();
        _confirmation.NewerVersionAnnounced += wake;
        try
        {
            // Never shorter than an hour. A configured 0 or a negative value becomes 1.
            var interval = TimeSpan.FromHours(Math.Max(1, _settings.UpdateCheckIntervalHours));
            // At start, check right away only if a newer version was noted on disk. Otherwise wait
            // for an announcement or the interval.
            var check = state.ReadLatestVersion() is { } latest && AgentInfo.IsNewer(latest, AgentInfo.Version);
            while (!stoppingToken.IsCancellationRequested)
            {
                if (check)
                {
                    try
                    {
                        await CheckAsync(state, stoppingToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogWarning("Update check failed: {Message}", ex.Message);
                    }
                }

                check = true;
                // Both a timeout and a release lead to a check. Only the stop throws out of the
                // loop.
                await announced.WaitAsync(interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected when the host is shutting down
        }
        finally
        {
            _confirmation.NewerVersionAnnounced -= wake;
        }
    }

    /// <summary>
    /// An update left pending by the installer either stuck (this is its version: cleared
    /// once confirmed) or was rolled back (another version runs: marked failed).
    /// </summary>
    private void Reconcile(UpdateState state)
    {
        var pending = state.ReadPending();
        if (pending is null)
        {
            return;
        }

        if (pending.Version != AgentInfo.Version)
        {
            _logger.LogWarning("The update to {Version} did not stick ({Running} is running); it will not be tried again",
                pending.Version, AgentInfo.Version);
            state.MarkFailed(pending.Version);
            state.ClearPending();
        }
        else if (File.Exists(state.ConfirmedPath(pending.Version)))
        {
            state.ClearPending();
        }
    }

    private async Task CheckAsync(UpdateState state, CancellationToken cancellationToken)
    {
        var offer = await _source.GetOfferAsync(AgentInfo.Platform, _settings.ServiceName, cancellationToken);
        // Versions marked failed are skipped for good, even when offered again.
        if (offer is null || !AgentInfo.IsNewer(offer.Version, AgentInfo.Version) || state.HasFailed(offer.Version))
        {
            return;
        }

        // Not marked failed, so the release can still install once a key is configured.
        var publicKey = ReleaseSignature.PublicKeyFor(_settings);
        if (publicKey is null)
        {
            _logger.LogWarning("Release {Version} is offered, but no update public key is configured or built in; not installing it",
                offer.Version);
            return;
        }

        state.SecureWorkDirectory();
        var staged = state.StagedFile(offer.Version, offer.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        _logger.LogInformation("Downloading release {Version} ({Size} bytes)", offer.Version, offer.SizeBytes);
        await _source.DownloadAsync(offer, staged, cancellationToken);

        // The cheapest checks come first, and only the first mismatch is named. The signature is
        // checked only after size and hash match.
        var mismatch = new FileInfo(staged).Length != offer.SizeBytes ? "size"
            : !string.Equals(ReleaseSignature.Sha256Of(staged), offer.Sha256, StringComparison.OrdinalIgnoreCase) ? "SHA-256"
            : !ReleaseSignature.Verify(staged, offer.Signature, publicKey) ? "signature"
            : null;
        if (mismatch is not null)
        {
            File.Delete(staged);
            // Any mismatch deletes the download and bars that version permanently.
            state.MarkFailed(offer.Version);
            _logger.LogWarning("Release {Version} refused: its {Mismatch} does not match; it will not be tried again",
                offer.Version, mismatch);
            return;
        }

        _logger.LogInformation("Release {Version} verified; installing", offer.Version);
        _installer.Install(staged, offer.Version, _settings, state);
    }
}
