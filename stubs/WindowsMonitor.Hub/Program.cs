// Stand-in for the hub, the outside server the agent reports to. It does the hub's part of
// the protocol for local runs: it decodes and stores reports, serves the configuration and
// release files an operator puts into its data folder, and announces the newest release.
// Options: --urls, --api-key KEY, --data DIR.
using System.Security.Cryptography;
using System.Text.Json;
using MessagePack;
using WindowsMonitor.Contracts;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);  // one line a report
var apiKey = builder.Configuration["api-key"] ?? string.Empty;
var data = Path.GetFullPath(builder.Configuration["data"] ?? "hub-data");
var releases = Path.Combine(data, "releases");
var reportsLock = new object();
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-API-Key"] != apiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapPost("/api/metrics", async (HttpRequest request, HttpResponse response, ILogger<Program> logger) =>
{
    SystemMetrics report;
    try
    {
        report = await MessagePackSerializer.DeserializeAsync<SystemMetrics>(request.Body);
    }
    catch (MessagePackSerializationException ex)
    {
        return Results.BadRequest("Undecodable report: " + ex.Message);
    }

    lock (reportsLock)
    {
        Directory.CreateDirectory(data);
        File.AppendAllText(Path.Combine(data, "reports.jsonl"), JsonSerializer.Serialize(report) + "\n");
    }

    logger.LogInformation(
        "Report from {Machine}: CPU {Cpu}%, memory {Used}/{Total} bytes, {Disks} disks, {Services} services, " +
        "{Adapters} adapters, {Processes} processes, {Checks} checks, shutdown {Shutdown}, config {ConfigVersion}",
        report.MachineName, report.CpuUsagePercent, report.MemoryUsedBytes, report.MemoryTotalBytes,
        report.DiskMetrics.Count, report.ServiceStatuses.Count, report.NetworkAdapters?.Count ?? 0,
        report.TopProcesses?.Count ?? 0, report.Checks?.Count ?? 0, report.Shutdown ?? "-",
        request.Headers["X-Agent-Config-Version"].ToString() is { Length: > 0 } version ? version : "-");

    var latest = Directory.Exists(releases)
        ? Directory.GetDirectories(releases).SelectMany(Directory.GetDirectories).SelectMany(Versions)
            .Select(r => r.Version).DefaultIfEmpty().Max()
        : null;
    if (latest is not null)
    {
        response.Headers["X-Latest-Agent-Version"] = latest.ToString();
    }

    return Results.Ok();
});

app.MapGet("/api/agent/config", (string machineName) =>
{
    var file = Path.Combine(data, "config", machineName + ".json");
    return File.Exists(file) ? Results.Content(File.ReadAllText(file), "application/json") : Results.NotFound();
});

app.MapGet("/api/agent/update", (string platform, string package, string version) =>
{
    var current = Version.TryParse(version, out var parsed) ? parsed : new Version(0, 0);
    var release = Versions(Path.Combine(releases, platform, package))
        .Where(r => r.Version > current)
        .MaxBy(r => r.Version);
    var file = release.Directory is null
        ? null
        : Directory.GetFiles(release.Directory).FirstOrDefault(f => !f.EndsWith(".sig", StringComparison.Ordinal));
    if (file is null)
    {
        return Results.NoContent();
    }

    var name = Path.GetFileName(file);
    using var stream = File.OpenRead(file);
    return Results.Json(new
    {
        Version = release.Version.ToString(),
        FileName = name,
        SizeBytes = stream.Length,
        Sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
        Signature = File.Exists(file + ".sig") ? File.ReadAllText(file + ".sig").Trim() : string.Empty,
        DownloadUrl = $"api/agent/download/{platform}/{package}/{release.Version}/{Uri.EscapeDataString(name)}",
    });
});

app.MapGet("/api/agent/download/{platform}/{package}/{version}/{file}",
    (string platform, string package, string version, string file) =>
    {
        var path = Path.Combine(releases, platform, package, version, file);
        return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
    });

app.Run();

// The release folders under DIR/releases/PLATFORM/PACKAGE that are named as a version.
static IEnumerable<(Version Version, string Directory)> Versions(string packageDirectory) =>
    Directory.Exists(packageDirectory)
        ? Directory.GetDirectories(packageDirectory)
            .Select(d => (Parsed: Version.TryParse(Path.GetFileName(d), out var v) ? v : null, Directory: d))
            .Where(r => r.Parsed is not null)
            .Select(r => (r.Parsed!, r.Directory))
        : [];
