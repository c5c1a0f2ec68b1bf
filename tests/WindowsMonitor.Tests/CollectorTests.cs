using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using WindowsMonitor.Agent;
using WindowsMonitor.Contracts;
using WindowsMonitor.Service.Services;

namespace WindowsMonitor.Tests;

public class CollectorTests
{
    private static RawEvent Event(long id, string source, int eventId, int level = 2, string log = "System") =>
        new(log, id, source, eventId, level, new DateTime(2026, 1, 1).AddMinutes(id), () => $"{source} message {id}");

    [Fact]
    public void New_events_are_grouped_and_the_position_is_kept_only_once_committed()
    {
        var source = new TestEventLogSource();
        source.Events.Add(Event(1, "Disk", 7));
        var statePath = Path.Combine(Wait.TempDirectory(), "positions.json");
        EventLogCollector Collector() =>
            new(source, ["System", "Missing"], ["Noisy", "Disk/153"], 50, statePath, NullLogger.Instance);
        var collector = Collector();

        Assert.Empty(collector.Collect().Entries);  // first sight: history is skipped
        collector.Commit();
        source.Events.AddRange([Event(2, "Disk", 7), Event(3, "Disk", 7), Event(4, "Kernel-Power", 41, level: 1),
            Event(5, "Noisy", 1), Event(6, "Disk", 153)]);
        var summary = collector.Collect();

        Assert.Equal((1, 2), (summary.CriticalCount, summary.ErrorCount));
        Assert.Equal([("Kernel-Power", 1, "Critical"), ("Disk", 2, "Error")],
            summary.Entries.Select(e => (e.Source, e.Count, e.Level)));
        Assert.Equal("Disk message 3", summary.Entries[1].Message);

        // Not committed: a restart reads the same range again; committed, it does not.
        Assert.Equal(2, Collector().Collect().Entries.Count);
        collector.Commit();
        Assert.Empty(Collector().Collect().Entries);
    }

    private static X509Certificate2 Certificate(string subject, DateTimeOffset notAfter)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(subject[3..]);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(notAfter.AddYears(-1), notAfter);
    }

    [Fact]
    public void Certificates_are_reported_once_with_their_bindings_and_long_expired_ones_are_ignored()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var web = Certificate("CN=web.example.com", now.AddDays(20));
        var recentlyExpired = Certificate("CN=old.example.com", now.AddDays(-5));
        var longExpired = Certificate("CN=gone.example.com", now.AddDays(-60));
        var publicOnly = X509CertificateLoader.LoadCertificate(Certificate("CN=pub.example.com", now.AddDays(90)).RawData);
        var source = new TestCertificateSource();
        source.Stores["My"] = [web, recentlyExpired, longExpired, publicOnly];
        source.Stores["Remote Desktop"] = [web];
        source.Bindings[web.Thumbprint] = ["https 0.0.0.0:443"];

        var collected = new CertificateCollector(source, ["My", "Remote Desktop", "Absent"], 30, NullLogger.Instance, () => now)
            .Collect();

        Assert.Equal(["CN=old.example.com", "CN=web.example.com"], collected.Select(c => c.Subject));
        Assert.Equal("My", collected[1].Store);
        Assert.Equal(["https 0.0.0.0:443"], collected[1].Bindings);
        Assert.Equal(["web.example.com"], collected[1].DnsNames);
        var rdp = CertificateCollector.Describe("Remote Desktop", web, source.Bindings);
        Assert.Equal(["https 0.0.0.0:443", "RDP"], rdp.Bindings);
    }

    [Fact]
    public void Disk_io_averages_latency_by_operations_and_keeps_the_peaks_per_interval()
    {
        var readings = new List<DiskIoReading>
        {
            new("C:", 0.010, 0.004, 100, 10, 2, 1000, 500, 60),
        };
        var sampler = new DiskIoSampler(() => readings);
        sampler.Sample();
        readings[0] = new("C:", 0.040, 0.008, 0, 30, 4, 3000, 1500, 80);  // an idle read side
        sampler.Sample();

        var stats = sampler.Collect()["c:"];

        Assert.Equal(new DiskIoStats(10, 7, 40, 8, 3, 4, 2000, 1000, 70), stats);
        Assert.Empty(sampler.Collect());
    }

    private static ServiceSnapshot Service(string name, string status = "Running", string startType = "Automatic",
        bool trigger = false, bool perUser = false) =>
        new(name, name + " display", status, startType, trigger, perUser);

    [Fact]
    public void Service_monitoring_reports_automatic_and_named_services_and_what_is_missing()
    {
        var source = new TestServiceSource();
        source.Enumerated.AddRange([
            Service("Spooler"), Service("W32Time", status: "Stopped", startType: "AutomaticDelayed"),
            Service("gupdate", status: "Stopped"), Service("Excluded1"), Service("TriggerSvc", trigger: true),
            Service("OneSyncSvc_1a2b", perUser: true), Service("SQLAgent", status: "Stopped", startType: "Manual"),
            Service("Manual2", startType: "Manual")]);
        source.Hidden.Add(Service("Driverish", startType: "Manual"));
        ServiceStatusCollector Collector(TimeSpan grace, bool automatic = true, string[]? monitored = null) =>
            new(source, monitored ?? ["SQLAgent display", "Driverish", "NotInstalled", "Nope*"], automatic,
                ["Excl*"], grace, NullLogger.Instance, builtInExcludes: ["gupdate"]);

        var statuses = Collector(TimeSpan.Zero).Collect();

        Assert.Equal([
                ("Driverish", "Running", true), ("NotInstalled", ServiceStatusCollector.NotFound, true),
                ("Spooler", "Running", false), ("SQLAgent", "Stopped", true), ("W32Time", "Stopped", false)],
            statuses.Select(s => (s.ServiceName, s.Status, s.IsConfigured!.Value)));
        Assert.Equal(ServiceStatusCollector.StartPending,
            Collector(TimeSpan.FromDays(365_000)).Collect().Single(s => s.ServiceName == "W32Time").Status);
        var enumerations = source.Enumerations;
        Assert.Empty(Collector(TimeSpan.Zero, automatic: false, monitored: []).Collect());
        Assert.Equal(enumerations, source.Enumerations);
    }

    private static ShutdownEvent Logged(int id, string provider, DateTime time, params object[] properties) =>
        new(id, provider, time, properties);

    [Fact]
    public void The_previous_run_is_classified_from_the_events_around_the_boot()
    {
        var boot = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        var lastAlive = new byte[32];
        new ushort[] { 2026, 3, 0, 1, 7, 55, 10, 0 }.Select(BitConverter.GetBytes).SelectMany(b => b).ToArray()
            .CopyTo(lastAlive, 16);

        var planned = WindowsShutdownHistory.Classify([
            Logged(6006, "EventLog", boot.AddMinutes(-3)),
            Logged(1074, "User32", boot.AddMinutes(-4), @"C:\Windows\system32\svchost.exe (WEB01)", "WEB01",
                "No title for this reason could be found", "0x80020010", "restart", "", @"NT AUTHORITY\SYSTEM"),
        ], boot);
        var crash = WindowsShutdownHistory.Classify([
            Logged(6008, "EventLog", boot.AddMinutes(1), lastAlive),
            Logged(41, "Microsoft-Windows-Kernel-Power", boot.AddMinutes(1), 0x9FL),
            Logged(1074, "User32", boot.AddDays(-2)),
        ], boot);
        var clean = WindowsShutdownHistory.Classify([
            Logged(6006, "EventLog", boot.AddHours(-2)),
            Logged(6005, "EventLog", boot.AddHours(-30)),
            Logged(1074, "User32", boot.AddHours(-31)),
        ], boot);

        Assert.Equal(("Restart", "svchost.exe", null, @"NT AUTHORITY\SYSTEM"), (planned!.Kind, planned.Process, planned.Reason, planned.User));
        Assert.Equal(("Crash", "Bug check 0x0000009F", new DateTime(2026, 3, 1, 7, 55, 10)), (crash!.Kind, crash.Reason, crash.Time!.Value));
        Assert.Equal(("Shutdown", boot.AddHours(-2)), (clean!.Kind, clean.Time!.Value));
        Assert.Null(WindowsShutdownHistory.Classify([], boot));
    }
}
