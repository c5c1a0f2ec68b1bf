using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>
/// Runs the configured health checks, each on its own interval, and keeps the latest result
/// of each for the heartbeat. A tcp check connects, an http check GETs a URL (and reads the
/// server certificate's expiry on https), a script check runs a trusted script from the
/// script directory and maps its exit code (0 OK, 1 Warning, else Critical).
/// </summary>
public sealed class CheckRunner : IDisposable
{
    /// <summary>
    /// Fixed at construction. Each loop owns one index into _checks and the matching _latest slot,
    /// so slots are written without a lock.
    /// </summary>
    private readonly IReadOnlyList<CheckDefinition> _checks;
    private readonly string _scriptDirectory;
    private readonly ILogger _logger;
    private readonly CheckResult?[] _latest;
    private CancellationTokenSource? _stop;

    public CheckRunner(IEnumerable<CheckDefinition> checks, bool enableScriptChecks, string scriptDirectory, ILogger logger)
    {
        _logger = logger;
        _scriptDirectory = Path.GetFullPath(scriptDirectory);

        // Script checks run only where the operator turned them on.
        var all = checks.ToList();
        // Type matching is case-insensitive, so "Script" or "SCRIPT" checks are dropped too when
        // the switch is off.
        _checks = all.Where(c => enableScriptChecks || !IsType(c, "script")).ToList();
        if (_checks.Count < all.Count)
        {
            _logger.LogInformation("{Count} script check(s) not run: MonitorSettings:EnableScriptChecks is off",
                all.Count - _checks.Count);
        }

        // Sized to the filtered list. A null slot means that check has not finished a run yet, and
        // Results skips it.
        _latest = new CheckResult?[_checks.Count];
    }

    /// <summary>Runs every check now and then on its interval, until Stop.</summary>
    public void Start()
    {
        // Cancels any earlier loops first, so calling Start twice does not run each check twice.
        Stop();
        var stop = _stop = new CancellationTokenSource();
        for (var i = 0; i < _checks.Count; i++)
        {
            var index = i;
            // Each loop captures this run's token rather than the field, so a later Stop or Start
            // cannot affect it.
            _ = Task.Run(() => LoopAsync(index, stop.Token));
        }
    }

    public void Stop()
    {
        _stop?.Cancel();
        _stop = null;
    }

    /// <summary>The latest result of each check that has run.</summary>
    public List<CheckResult> Results() => _latest.OfType<CheckResult>().ToList();

    public void Dispose() => Stop();

    private async Task LoopAsync(int index, CancellationToken stop)
    {
        var check = _checks[index];
        // Floors the interval at one second so a zero or negative setting cannot become a busy
        // loop.
        var interval = TimeSpan.FromSeconds(Math.Max(1, check.IntervalSeconds));
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // RunAsync throws only once stop is cancelled; every other failure comes back as a
                // Critical result, so a failing check never ends its loop.
                var result = await RunAsync(check, stop);
                _latest[index] = result;
                _logger.LogDebug("Check {Name}: {Status} {Message}", result.Name, result.Status, result.Message);
                await Task.Delay(interval, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Stopped.
        }
    }

    private async Task<CheckResult> RunAsync(CheckDefinition check, CancellationToken stop)
    {
        var result = new CheckResult { Name = check.Name, Type = check.Type, CheckedAt = DateTime.UtcNow };
        var started = Stopwatch.GetTimestamp();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The per-run timeout is linked to stop, so either one cancels the work. The catch below
        // tells them apart by checking stop. It is also floored at one second.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, check.TimeoutSeconds)));

        try
        {
            switch (check.Type.ToLowerInvariant())
            {
                case "tcp":
                    using (var client = new TcpClient())
                    {
                        // A null Host becomes an empty string; the resulting connect failure is
                        // reported as Critical.
                        await client.ConnectAsync(check.Host ?? string.Empty, check.Port, timeout.Token);
                    }

                    Timed(result, check, started, $"Connected to {check.Host}:{check.Port}");
                    break;
                case "http":
                    await HttpAsync(check, result, started, timeout.Token);
                    break;
                case "script":
                    await ScriptAsync(check, result, timeout.Token);
                    break;
                default:
                    Fail(result, $"Unknown check type '{check.Type}'");
                    break;
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // Only the timeout fired; a stop cancellation is left to propagate to LoopAsync.
            Fail(result, $"Timed out after {check.TimeoutSeconds} s");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Excludes cancellation so a stop request propagates instead of being recorded as a
            // failure.
            Fail(result, ex.Message);
        }

        // DurationMs is set for every outcome, failures included, whereas Value is set only by
        // Timed.
        result.DurationMs = Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds, 1);
        return result;
    }

    private static async Task HttpAsync(CheckDefinition check, CheckResult result, long started, CancellationToken token)
    {
        DateTime? expires = null;
        // A fresh handler per run. Its validation callback records the certificate expiry as a
        // side effect and fires only on https.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            {
                expires = certificate?.NotAfter.ToUniversalTime();
                return check.IgnoreCertificateErrors || errors == SslPolicyErrors.None;
            },
        };
        // No client timeout; the linked token from RunAsync is the only limit.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await client.GetAsync(check.Url, token);
        // The body is read only when a BodyContains test needs it.
        var body = check.BodyContains is null ? null : await response.Content.ReadAsStringAsync(token);
        var code = (int)response.StatusCode;

        // With ExpectedStatus set, only that exact code passes; otherwise any 2xx passes.
        if (check.ExpectedStatus is { } expected ? code != expected : !response.IsSuccessStatusCode)
        {
            Fail(result, $"HTTP {code}, expected {check.ExpectedStatus?.ToString() ?? "2xx"}");
            return;
        }

        // An ordinal, case-sensitive match.
        if (body is not null && !body.Contains(check.BodyContains!, StringComparison.Ordinal))
        {
            Fail(result, $"HTTP {code}, but the response does not contain '{check.BodyContains}'");
            return;
        }

        Timed(result, check, started, $"HTTP {code}");
        result.CertificateExpiresAt = expires;
        // Example with CertificateWarningDays 14: a certificate expiring in 10 days turns an Ok
        // result into Warning. An expired one makes any result Critical, and a latency Critical is
        // never lowered.
        if (expires is { } notAfter && notAfter < DateTime.UtcNow.AddDays(check.CertificateWarningDays))
        {
            var expired = notAfter < DateTime.UtcNow;
            result.Message += $"; certificate {(expired ? "expired" : "expires")} {notAfter:u}";
            result.Status = expired ? CheckStatuses.Critical
                : result.Status == CheckStatuses.Ok ? CheckStatuses.Warning
                : result.Status;
        }
    }

    private async Task ScriptAsync(CheckDefinition check, CheckResult result, CancellationToken token)
    {
        // The path is normalised before the containment test, so ".." segments are already
        // collapsed. A rooted Script replaces the directory, and the relative-path test catches
        // it.
        var path = Path.GetFullPath(Path.Combine(_scriptDirectory, check.Script ?? string.Empty));
        var relative = Path.GetRelativePath(_scriptDirectory, path);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
        {
            Fail(result, $"Not run: {check.Script} is outside the script directory {_scriptDirectory}");
            return;
        }

        if (ScriptTrust.Problem(path) is { } problem)
        {
            Fail(result, "Not run: " + problem);
            return;
        }

        // .ps1 files run through PowerShell (powershell.exe on Windows, pwsh elsewhere), while
        // anything else is executed directly. Arguments are appended unparsed.
        var start = string.Equals(Path.GetExtension(path), ".ps1", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{path}\" {check.Arguments}")
            : new ProcessStartInfo(path, check.Arguments ?? string.Empty);
        // Redirecting output requires UseShellExecute to be off.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.CreateNoWindow = true;

        using var process = Process.Start(start)!;
        try
        {
            // Output is drained before waiting for exit, so a script that fills the pipe buffer
            // cannot block.
            var output = await process.StandardOutput.ReadToEndAsync(token);
            await process.WaitForExitAsync(token);
            result.Status = process.ExitCode switch
            {
                0 => CheckStatuses.Ok,
                1 => CheckStatuses.Warning,
                _ => CheckStatuses.Critical,
            };
            // Only the first line of output becomes the message; empty output leaves it null.
            var firstLine = output.Split('\n')[0].Trim();
            result.Message = firstLine.Length > 0 ? firstLine : null;
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree on timeout or stop, then rethrows so RunAsync can
            // classify the cancellation.
            process.Kill(entireProcessTree: true);
            throw;
        }
    }

    /// <summary>Value is the elapsed time; the status comes from the check's thresholds.</summary>
    private static void Timed(CheckResult result, CheckDefinition check, long started, string message)
    {
        var ms = Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds, 1);
        result.Value = ms;
        // A null threshold never matches, because a lifted comparison with null is false. With
        // both thresholds null the result is always Ok.
        result.Status = ms >= check.CriticalMs ? CheckStatuses.Critical
            : ms >= check.WarningMs ? CheckStatuses.Warning
            : CheckStatuses.Ok;
        result.Message = $"{message} in {ms} ms";
    }

    /// <summary>
    /// Any failure is Critical, and Value stays unset.
    /// </summary>
    private static void Fail(CheckResult result, string message)
    {
        result.Status = CheckStatuses.Critical;
        result.Message = message;
    }

    private static bool IsType(CheckDefinition check, string type) =>
        string.Equals(check.Type, type, StringComparison.OrdinalIgnoreCase);
}
