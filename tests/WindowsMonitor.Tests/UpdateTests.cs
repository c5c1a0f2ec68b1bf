/*
 * Exercises the agent's self-update path end to end without a network. Agent serves a signed offer
 * and release bytes from a capturing HTTP handler, and HubUpdateSource fetches them through the
 * named client. UpdateWorker verifies and stages the release, then hands it to RecordingInstaller,
 * which records the install instead of running one. UpdateConfirmation passes announced versions
 * to the worker and confirms a pending update once a report is delivered. Tests seed and inspect
 * the shared UpdateState files to drive start-up behaviour.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Service.Services;

namespace WindowsMonitor.Tests;

public class UpdateTests
{
    /// <summary>
    /// Reads the staged file's bytes when Install is called, so a test sees exactly what was
    /// downloaded and staged.
    /// </summary>
    private sealed class RecordingInstaller : IUpdateInstaller
    {
        public List<(string File, string Version, byte[] Content)> Installs { get; } = [];

        public void Install(string stagedFile, string version, MonitorSettings settings, UpdateState state) =>
            Installs.Add((stagedFile, version, File.ReadAllBytes(stagedFile)));
    }

    /// <summary>
    /// Bundles everything Agent wires up, so tests can seed state, inspect requests and drive
    /// confirmation and the worker together.
    /// </summary>
    private sealed record Hub(MonitorSettings Settings, UpdateState State, RecordingInstaller Installer, CaptureHandler Handler,
        UpdateConfirmation Confirmation, UpdateWorker Worker);

    /// <summary>An agent whose hub offers release 99.0.0, signed by <paramref name="signingKey"/>.</summary>
    private static Hub Agent(byte[] release, string signingKey, string publicKey, string downloadUrl = "/api/agent/download/agent.zip")
    {
        var directory = Wait.TempDirectory();
        var file = Path.Combine(directory, "agent.zip");
        File.WriteAllBytes(file, release);
        // The offer carries the release length, its SHA-256 and a signature made with signingKey;
        // passing a key that does not match publicKey makes verification fail.
        var offer = new UpdateOffer("99.0.0", "agent.zip", release.Length, ReleaseSignature.Sha256Of(file),
            ReleaseSignature.Sign(file, signingKey), downloadUrl);
        // Only the offer query path gets JSON; any other request gets the release bytes, so both
        // relative and absolute download URLs are served.
        var handler = new CaptureHandler
        {
            Respond = request => request.RequestUri!.AbsolutePath == "/api/agent/update"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(offer) }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) },
        };
        var settings = new MonitorSettings
        {
            ApiKey = "secret",
            ApiEndpoint = "https://hub.example.com/api/metrics",
            StateDirectory = Path.Combine(directory, "state"),
            UpdatePublicKey = publicKey,
        };
        var services = new ServiceCollection();
        // Registers the named client that the source resolves, with the capture handler as its
        // primary handler, so every request is recorded.
        services.AddHttpClient(RemoteConfigWorker.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => handler);
        var source = new HubUpdateSource(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            Options.Create(settings));
        var installer = new RecordingInstaller();
        var confirmation = new UpdateConfirmation(Options.Create(settings), NullLogger<UpdateConfirmation>.Instance);
        var worker = new UpdateWorker(source, installer, confirmation, Options.Create(settings), NullLogger<UpdateWorker>.Instance);
        // Built on the same effective state directory as the worker, so files the test writes are
        // the ones the worker reads.
        return new Hub(settings, new UpdateState(settings.EffectiveStateDirectory), installer, handler, confirmation, worker);
    }

    /// <summary>
    /// A relative URL is resolved against the hub endpoint's host and gets the API key; an absolute
    /// URL elsewhere is fetched as given, without it.
    /// </summary>
    [Theory]
    [InlineData("/api/agent/download/agent.zip", "https://hub.example.com/api/agent/download/agent.zip", true)]
    [InlineData("http://downloads.example.net/agent.zip", "http://downloads.example.net/agent.zip", false)]
    public async Task An_announced_release_that_verifies_is_downloaded_and_installed(string downloadUrl, string fetched, bool keySent)
    {
        // A matching key pair, so the signature verifies.
        var (privateKey, publicKey) = ReleaseSignature.GenerateKeys();
        var agent = Agent([1, 2, 3], privateKey, publicKey, downloadUrl);

        agent.Confirmation.OnReportDelivered("99.0.0");  // before the start, so that only the start's check sees it
        await agent.Worker.StartAsync(CancellationToken.None);
        await Wait.Until(() => agent.Installer.Installs.Count == 1);
        await agent.Worker.StopAsync(CancellationToken.None);

        var (file, version, content) = agent.Installer.Installs[0];
        // The staged path is derived from the offered version and file name.
        Assert.Equal(("99.0.0", agent.State.StagedFile("99.0.0", "agent.zip")), (version, file));
        Assert.Equal([1, 2, 3], content);
        // Requests[0] is the offer query and Requests[1] the download.
        Assert.Equal("secret", agent.Handler.Requests[0].Request.Headers.GetValues("X-API-Key").Single());
        Assert.Equal(fetched, agent.Handler.Requests[1].Request.RequestUri!.ToString());
        Assert.Equal(keySent, agent.Handler.Requests[1].Request.Headers.Contains("X-API-Key"));  // the key goes to the hub only
    }

    [Fact]
    public async Task A_release_with_a_wrong_signature_is_deleted_marked_failed_and_not_installed()
    {
        // Two separately generated key pairs, so the signature cannot verify.
        var agent = Agent([1, 2, 3], ReleaseSignature.GenerateKeys().PrivateKeyPem, ReleaseSignature.GenerateKeys().PublicKeyPem);
        Directory.CreateDirectory(agent.State.Directory);
        File.WriteAllText(agent.State.LatestVersionPath, "99.0.0");  // announced before a restart

        await agent.Worker.StartAsync(CancellationToken.None);
        await Wait.Until(() => agent.State.HasFailed("99.0.0"));
        agent.Confirmation.OnReportDelivered("99.0.1");  // another announcement does not retry it
        // Offer query and download from the start's check, then one more offer query for the new
        // announcement; the offer is still 99.0.0, already failed, so nothing is downloaded again.
        await Wait.Until(() => agent.Handler.Requests.Count == 3);
        // Gives any extra request time to appear before the count is checked.
        await Task.Delay(200);
        await agent.Worker.StopAsync(CancellationToken.None);

        Assert.Equal(3, agent.Handler.Requests.Count);

        Assert.Empty(agent.Installer.Installs);
        Assert.False(File.Exists(agent.State.StagedFile("99.0.0", "agent.zip")));
    }

    [Fact]
    public async Task A_pending_update_of_another_version_did_not_stick_and_is_marked_failed_at_start()
    {
        var agent = Agent([1], ReleaseSignature.GenerateKeys().PrivateKeyPem, ReleaseSignature.GenerateKeys().PublicKeyPem);
        // The pending record targets 98.0.0 while another version is running, which is what marks
        // it failed at start.
        agent.State.WritePending(new UpdateState.Pending("98.0.0", AgentInfo.Version, DateTime.UtcNow));

        await agent.Worker.StartAsync(CancellationToken.None);
        await Wait.Until(() => agent.State.HasFailed("98.0.0"));
        await agent.Worker.StopAsync(CancellationToken.None);

        Assert.Null(agent.State.ReadPending());
        // The Windows installer throws PlatformNotSupportedException in this run, and the throw
        // leaves no pending record behind.
        Assert.Throws<PlatformNotSupportedException>(() => new WindowsUpdateInstaller(NullLogger<WindowsUpdateInstaller>.Instance)
            .Install("agent.zip", "98.0.0", agent.Settings, agent.State));
        Assert.Null(agent.State.ReadPending());
    }

    [Fact]
    public void The_first_delivered_report_confirms_the_running_update_and_notes_a_newer_release()
    {
        var agent = Agent([1], ReleaseSignature.GenerateKeys().PrivateKeyPem, ReleaseSignature.GenerateKeys().PublicKeyPem);
        // The pending update targets the running version, so the first delivered report confirms
        // it.
        agent.State.WritePending(new UpdateState.Pending(AgentInfo.Version, "0.9.0", DateTime.UtcNow));
        string? announced = null;
        agent.Confirmation.NewerVersionAnnounced += v => announced = v;

        // One call both confirms the running update and announces 99.0.0 as newer, storing it as
        // the latest version.
        agent.Confirmation.OnReportDelivered("99.0.0");

        Assert.True(File.Exists(agent.State.ConfirmedPath(AgentInfo.Version)));
        Assert.Equal(("99.0.0", "99.0.0"), (announced, agent.State.ReadLatestVersion()));
    }
}
