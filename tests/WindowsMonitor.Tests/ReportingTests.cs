using System.Net;
using MessagePack;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;
using WindowsMonitor.Service.Services;

namespace WindowsMonitor.Tests;

public class ReportingTests
{
    internal sealed class TestUpdates : IUpdateCollector
    {
        public List<WindowsUpdate> GetPendingUpdates() => [new() { UpdateId = "u1", KbArticleId = "5031234", Title = "Cumulative Update", Severity = "Critical" }];
    }

    internal sealed class TestHostInfo : IHostInfoCollector
    {
        public HostInfo Collect() => new() { OsName = "Windows Server 2022", CpuModel = "Xeon" };
    }

    private static MetricsReporter Reporter(CaptureHandler handler, MonitorSettings settings, IMetricsSpool? spool = null) =>
        new(NullLogger<MetricsReporter>.Instance, new HttpClient(handler), spool ?? new MetricsSpool(
            NullLogger<MetricsSpool>.Instance, Options.Create(settings)), Options.Create(settings));

    private static MonitorSettings Settings() => new()
    {
        ApiKey = "secret",
        SpoolDirectory = Wait.TempDirectory(),
        StateDirectory = Wait.TempDirectory(),
        EnableEventLogMonitoring = false,
        EnableCertificateMonitoring = false,
        MonitoredServices = ["Spooler"],
        Tags = [" Production ", "production", ""],
    };

    [Fact]
    public async Task A_collected_report_is_posted_as_MessagePack_with_the_api_key()
    {
        var settings = Settings();
        var platform = new TestPlatform();
        platform.Services.Enumerated.Add(new("Spooler", "Print Spooler", "Running", "Automatic", false, false));
        platform.DiskIo.Add(new("c:", 0.004, 0.002, 100, 50, 1.5, 4096, 2048, 80));
        using var monitor = new SystemMonitor(NullLogger<SystemMonitor>.Instance, new FixedOptionsMonitor<MonitorSettings>(settings),
            platform, new TestUpdates(), new TestHostInfo());
        var handler = new CaptureHandler();

        monitor.StartSampling();
        await Task.Delay(1500);
        var collected = await monitor.CollectMetricsAsync();
        monitor.StopSampling();
        await Reporter(handler, settings).ReportMetricsAsync(collected);

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal("secret", request.Headers.GetValues("X-API-Key").Single());
        var sent = MessagePackSerializer.Deserialize<SystemMetrics>(body);
        Assert.Equal(42.5, sent.CpuUsagePercent);
        Assert.Equal(6_000, sent.MemoryUsedBytes);
        var disk = Assert.Single(sent.DiskMetrics);
        Assert.Equal(("C:\\", 750, 75.0, 4.0), (disk.DriveName, disk.UsedBytes, disk.UsagePercent, disk.ReadLatencyMs));
        Assert.Equal("Running", Assert.Single(sent.ServiceStatuses).Status);
        Assert.Equal("5031234", Assert.Single(sent.WindowsUpdates).KbArticleId);
        Assert.Equal("Xeon", sent.HostInfo?.CpuModel);
        Assert.Equal("sqlservr", Assert.Single(sent.TopProcesses!).Name);
        Assert.Equal(["production"], sent.Tags);
    }

    private sealed class ChangingPlatform : TestPlatform
    {
        public Action? WhileReadingVolumes { get; set; }

        public override IReadOnlyList<VolumeUsage> ReadVolumes()
        {
            WhileReadingVolumes?.Invoke();
            WhileReadingVolumes = null;
            return base.ReadVolumes();
        }
    }

    [Fact]
    public async Task A_settings_change_during_a_collection_leaves_the_report_on_one_version()
    {
        var options = new FixedOptionsMonitor<MonitorSettings>(Settings());
        var platform = new ChangingPlatform();
        using var monitor = new SystemMonitor(NullLogger<SystemMonitor>.Instance, options, platform,
            new TestUpdates(), new TestHostInfo());
        var changed = Settings();
        changed.EnableProcessMonitoring = false;
        changed.Tags = ["staging"];
        platform.WhileReadingVolumes = () => options.Listener!(changed, null);

        var collected = await monitor.CollectMetricsAsync();

        Assert.Equal("sqlservr", Assert.Single(collected.TopProcesses!).Name);
        Assert.Equal(["production"], collected.Tags);
    }

    [Fact]
    public void Without_the_memory_counter_used_memory_is_the_machines_not_this_process_heap()
    {
        using var platform = new WindowsPlatform(NullLogger<WindowsPlatform>.Instance);
        GC.Collect(); // the runtime takes the machine's memory load at a collection

        var (used, total) = platform.ReadMemory();

        Assert.InRange(used, Environment.WorkingSet, total);
    }

    [Fact]
    public async Task Undelivered_samples_are_spooled_and_replayed_oldest_first_but_rejected_ones_are_not()
    {
        var settings = Settings();
        var handler = new CaptureHandler { Respond = _ => throw new HttpRequestException("unreachable") };
        var reporter = Reporter(handler, settings);

        await reporter.ReportMetricsAsync(new SystemMetrics { MachineName = "first" });
        handler.Respond = _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        await reporter.ReportMetricsAsync(new SystemMetrics { MachineName = "second" });
        handler.Respond = _ => new HttpResponseMessage(HttpStatusCode.Forbidden);
        await reporter.ReportMetricsAsync(new SystemMetrics { MachineName = "third" });
        Assert.Equal(3, Directory.GetFiles(settings.EffectiveSpoolDirectory, "*.msgpack").Length);

        handler.Requests.Clear();
        handler.Respond = r => new HttpResponseMessage(MessagePackSerializer.Deserialize<SystemMetrics>(
            r.Content!.ReadAsByteArrayAsync().Result).MachineName == "rejected" ? HttpStatusCode.BadRequest : HttpStatusCode.OK);
        await reporter.ReportMetricsAsync(new SystemMetrics { MachineName = "rejected" });

        Assert.Equal(["rejected", "first", "second", "third"],
            handler.Requests.Select(r => MessagePackSerializer.Deserialize<SystemMetrics>(r.Body).MachineName));
        Assert.Empty(Directory.GetFiles(settings.EffectiveSpoolDirectory));
    }

    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void The_spool_drops_samples_past_their_age_and_the_oldest_beyond_its_size()
    {
        var settings = Settings();
        settings.SpoolMaxAgeHours = 2;
        settings.SpoolMaxFiles = 2;
        var clock = new Clock(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var spool = new MetricsSpool(NullLogger<MetricsSpool>.Instance, Options.Create(settings), clock);

        spool.Enqueue([1]);
        clock.Now = clock.Now.AddHours(1);
        spool.Enqueue([2]);
        clock.Now = clock.Now.AddMinutes(1);
        spool.Enqueue([3]);
        Assert.Equal([[2], [3]], spool.Peek(10).Select(spool.Read));

        clock.Now = clock.Now.AddHours(2);  // [2] is past the age now, [3] just not yet
        spool.Enqueue([4]);
        Assert.Equal([[3], [4]], spool.Peek(10).Select(spool.Read));
        clock.Now = clock.Now.AddMinutes(1);
        Assert.Equal([[4]], spool.Peek(10).Select(spool.Read));
    }

    private sealed class LastReport : ISystemMonitor
    {
        public Task<SystemMetrics> CollectMetricsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new SystemMetrics { MachineName = "web01", CpuUsagePercent = 12, Tags = ["lab"] });
        public void StartSampling() { }
        public void StopSampling() { }
        public void CommitCollected() { }
    }

    [Theory]
    [InlineData(false, "ServiceStop")]
    [InlineData(true, "Shutdown")]
    public async Task Stopping_sends_the_last_report_once_more_as_a_shutdown_notice(bool systemShutdown, string kind)
    {
        var settings = Settings();
        var handler = new CaptureHandler();
        var flag = new SystemShutdownFlag();
        using var platform = new WindowsPlatform(NullLogger<WindowsPlatform>.Instance, flag);
        var worker = new Worker(NullLogger<Worker>.Instance, new LastReport(), Reporter(handler, settings),
            new FixedOptionsMonitor<MonitorSettings>(settings), platform, TimeSpan.Zero);

        await worker.StartAsync(CancellationToken.None);
        await Wait.Until(() => handler.Requests.Count == 1);
        if (systemShutdown)
        {
            flag.Set();
        }
        await worker.StopAsync(CancellationToken.None);

        var notice = MessagePackSerializer.Deserialize<SystemMetrics>(handler.Requests.Last().Body);
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal(("web01", 12.0, kind), (notice.MachineName, notice.CpuUsagePercent, notice.Shutdown));
        Assert.Equal(["lab"], notice.Tags);
    }
}
