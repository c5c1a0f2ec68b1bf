using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Tests;

/// <summary>
/// These tests use /bin/sh scripts and Unix file modes.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public class CheckTests
{
    /// <summary>
    /// Waits until there is one result per check, or `expected` when given, then stops the runner.
    /// Duplicate check names would make ToDictionary throw.
    /// </summary>
    private static async Task<Dictionary<string, WindowsMonitor.Contracts.CheckResult>> Run(
        List<CheckDefinition> checks, string? scriptDirectory = null, int expected = -1)
    {
        using var runner = new CheckRunner(checks, enableScriptChecks: true, scriptDirectory ?? Wait.TempDirectory(),
            NullLogger.Instance);
        runner.Start();
        await Wait.Until(() => runner.Results().Count == (expected < 0 ? checks.Count : expected));
        runner.Stop();
        return runner.Results().ToDictionary(r => r.Name);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port, which is released at once so nothing listens on it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task A_tcp_check_is_ok_on_a_listening_port_and_critical_on_a_closed_one()
    {
        // The listener stays open during Run so "open" and "slow" can connect. It is stopped only
        // afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // WarningMs = 0 turns any measured connect time into a warning. A "ping" check with no
        // host is expected to be critical.
        var results = await Run([
            new() { Name = "open", Type = "tcp", Host = "127.0.0.1", Port = port },
            new() { Name = "slow", Type = "tcp", Host = "127.0.0.1", Port = port, WarningMs = 0 },
            new() { Name = "closed", Type = "tcp", Host = "127.0.0.1", Port = FreePort() },
            new() { Name = "odd", Type = "ping" },
        ]);
        listener.Stop();

        Assert.Equal(CheckStatuses.Ok, results["open"].Status);
        Assert.NotNull(results["open"].Value);
        Assert.Equal(CheckStatuses.Warning, results["slow"].Status);
        Assert.Equal(CheckStatuses.Critical, results["closed"].Status);
        Assert.Equal(CheckStatuses.Critical, results["odd"].Status);
    }

    [Fact]
    public async Task An_http_check_wants_the_expected_status_and_body()
    {
        var url = $"http://127.0.0.1:{FreePort()}/health/";
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Every request gets status 200 and the same body, so only the check definitions differ.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync("status: healthy"u8.ToArray());
                context.Response.Close();
            }
        });

        var results = await Run([
            new() { Name = "body", Type = "http", Url = url, BodyContains = "healthy" },
            new() { Name = "missing", Type = "http", Url = url, BodyContains = "degraded" },
            new() { Name = "status", Type = "http", Url = url, ExpectedStatus = 204 },
        ]);

        Assert.Equal(CheckStatuses.Ok, results["body"].Status);
        // Both failures report the actual status 200 in their message.
        Assert.Equal((CheckStatuses.Critical, "HTTP 200, but the response does not contain 'degraded'"),
            (results["missing"].Status, results["missing"].Message));
        Assert.Equal((CheckStatuses.Critical, "HTTP 200, expected 204"), (results["status"].Status, results["status"].Message));
    }

    [Fact]
    public async Task A_script_check_runs_only_a_trusted_script_in_its_directory_and_maps_the_exit_code()
    {
        var directory = Wait.TempDirectory();
        void Script(string name, string body, UnixFileMode mode)
        {
            var path = Path.Combine(directory, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, mode);
        }
        const UnixFileMode Trusted = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        // "80%" arrives as $1. Only the first output line becomes the message, and exit 1 maps to
        // Warning while exit 3 maps to Critical.
        Script("queue.sh", "echo \"queue at $1\"\necho more\nexit 1", Trusted);
        Script("fails.sh", "exit 3", Trusted);
        // Other-writable makes the script refused even though it would exit 0.
        Script("open.sh", "exit 0", Trusted | UnixFileMode.OtherWrite);
        Script("slow.sh", "sleep 30", Trusted);

        // "../queue.sh" resolves outside the directory and is refused. "slow" sleeps 30 s against
        // a 1 s timeout.
        var results = await Run([
            new() { Name = "queue", Type = "script", Script = "queue.sh", Arguments = "80%" },
            new() { Name = "fails", Type = "script", Script = "fails.sh" },
            new() { Name = "open", Type = "script", Script = "open.sh" },
            new() { Name = "outside", Type = "script", Script = "../queue.sh" },
            new() { Name = "slow", Type = "script", Script = "slow.sh", TimeoutSeconds = 1 },
        ], directory);

        Assert.Equal((CheckStatuses.Warning, "queue at 80%"), (results["queue"].Status, results["queue"].Message));
        Assert.Equal(CheckStatuses.Critical, results["fails"].Status);
        Assert.Contains("writable by group or others", results["open"].Message);
        Assert.Contains("outside the script directory", results["outside"].Message);
        Assert.Equal((CheckStatuses.Critical, "Timed out after 1 s"), (results["slow"].Status, results["slow"].Message));
    }

    [Fact]
    public async Task Script_checks_do_not_run_unless_enabled()
    {
        using var runner = new CheckRunner([new() { Name = "s", Type = "script", Script = "x.sh" }, new() { Name = "t", Type = "tcp" }],
            enableScriptChecks: false, Wait.TempDirectory(), NullLogger.Instance);
        runner.Start();
        // The extra 200 ms gives a late script result time to appear before asserting that only
        // "t" reported.
        await Wait.Until(() => runner.Results().Count == 1);
        await Task.Delay(200);

        Assert.Equal("t", Assert.Single(runner.Results()).Name);
    }

    [Fact]
    public void A_group_writable_directory_is_not_trusted_unless_it_is_sticky()
    {
        var directory = Wait.TempDirectory();
        const UnixFileMode Open = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute;

        File.SetUnixFileMode(directory, Open);
        Assert.Contains("writable by group or others", ScriptTrust.Problem(directory));
        // With the sticky bit, the same group-writable directory is accepted.
        File.SetUnixFileMode(directory, Open | UnixFileMode.StickyBit);
        Assert.Null(ScriptTrust.Problem(directory));
        Assert.Contains("does not exist", ScriptTrust.Problem(Path.Combine(directory, "absent.sh")));
    }
}
