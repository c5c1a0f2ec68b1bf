using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Tests;

/// <summary>A platform whose readings the test sets.</summary>
public class TestPlatform : AgentPlatform
{
    /// <summary>
    /// One volume is present by default; tests may replace or add to this list.
    /// </summary>
    public List<VolumeUsage> Volumes { get; } = [new("C:\\", "C:", 1000, 250)];
    public List<DiskIoReading> DiskIo { get; } = [];
    public TestServiceSource Services { get; } = new();

    public override double ReadCpuPercent() => 42.5;
    public override (long UsedBytes, long TotalBytes) ReadMemory() => (6_000, 8_000);
    public override IReadOnlyList<VolumeUsage> ReadVolumes() => Volumes;
    public override IReadOnlyList<AdapterReading> ReadNetworkAdapters(bool includeVirtual) => [];
    public override IReadOnlyList<ProcessReading> ReadProcesses() => [new(10, "sqlservr", TimeSpan.Zero, 500)];
    /// <summary>
    /// The reader calls back into DiskIo on every Read, so readings a test adds after the reader is
    /// created are still seen.
    /// </summary>
    public override IDiskIoReader CreateDiskIoReader() => new DiskIoReader(() => DiskIo);
    public override IServiceSource CreateServiceSource() => Services;
    public override bool SupportsAutomaticServices => true;
    public override IReadOnlyList<string> BuiltInServiceExcludes => ["gupdate"];
    public override IEventLogSource CreateEventLogSource() => new TestEventLogSource();
    public override ICertificateSource CreateCertificateSource(MonitorSettings settings) => new TestCertificateSource();
    public override bool CertificatesNeedPrivateKey => true;

    private sealed class DiskIoReader(Func<IReadOnlyList<DiskIoReading>> read) : IDiskIoReader
    {
        public IReadOnlyList<DiskIoReading> Read() => read();
        /// <summary>
        /// The readings belong to the platform, so disposing the reader releases nothing.
        /// </summary>
        public void Dispose() { }
    }
}

public class TestServiceSource : IServiceSource
{
    public List<ServiceSnapshot> Enumerated { get; } = [];
    public List<ServiceSnapshot> Hidden { get; } = [];
    /// <summary>
    /// Counts calls to GetServices, so a test can check whether a full enumeration took place.
    /// </summary>
    public int Enumerations { get; private set; }

    public IReadOnlyList<ServiceSnapshot> GetServices()
    {
        Enumerations++;
        return Enumerated;
    }

    /// <summary>
    /// Also finds Hidden services, which GetServices never returns, so a test can look up a service
    /// by name that enumeration does not list. Names match case-insensitively.
    /// </summary>
    public ServiceSnapshot? GetService(string name) =>
        Enumerated.Concat(Hidden).FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

public class TestEventLogSource : IEventLogSource
{
    public List<RawEvent> Events { get; } = [];

    /// <summary>
    /// Returns only records newer than afterRecordId, highest id first. The query is lazy, so
    /// events added before it is enumerated are included.
    /// </summary>
    public IEnumerable<RawEvent> ReadNewestFirst(string logName, long afterRecordId) =>
        Events.Where(e => e.LogName == logName && e.RecordId > afterRecordId).OrderByDescending(e => e.RecordId);

    /// <summary>
    /// The log name "Missing" stands for an absent log. A known log with no events gives null,
    /// because Max over nullable values of an empty sequence is null.
    /// </summary>
    public long? NewestRecordId(string logName) =>
        logName == "Missing" ? throw new LogNotFoundException(logName)
            : Events.Where(e => e.LogName == logName).Max(e => (long?)e.RecordId);
}

public class TestCertificateSource : ICertificateSource
{
    public Dictionary<string, List<X509Certificate2>> Stores { get; } = new();
    /// <summary>
    /// Binding keys match case-insensitively; store names use the default case-sensitive comparer.
    /// </summary>
    public Dictionary<string, List<string>> Bindings { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Copies, since the collector disposes what it reads.
    public IReadOnlyList<X509Certificate2> Read(string storeName) =>
        Stores.TryGetValue(storeName, out var certificates)
            ? certificates.Select(c => X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null)).ToList()
            : throw new InvalidOperationException("No such store");

    public IReadOnlyDictionary<string, List<string>> ReadBindings() => Bindings;
}

/// <summary>Answers every request with <see cref="Respond"/> and keeps what was sent.</summary>
public class CaptureHandler : HttpMessageHandler
{
    public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => new HttpResponseMessage(HttpStatusCode.OK);
    public List<(HttpRequestMessage Request, byte[] Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is captured when the request is sent, so assertions can check it after the call
        // has finished.
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        // Requests may be sent concurrently, so adds to the list are serialised.
        lock (Requests)
        {
            Requests.Add((request, body));
        }

        return Respond(request);
    }
}

public sealed class FixedOptionsMonitor<T>(T value) : IOptionsMonitor<T>
{
    public T CurrentValue => value;
    public T Get(string? name) => value;
    public Action<T, string?>? Listener { get; private set; }

    /// <summary>
    /// Only the last listener is kept, so a test can invoke it to simulate a change. Null is
    /// returned because there is nothing to unregister.
    /// </summary>
    public IDisposable? OnChange(Action<T, string?> listener)
    {
        Listener = listener;
        return null;
    }
}

public static class Wait
{
    /// <summary>
    /// Polls every 50 ms and fails the test once the deadline (10 s by default) has passed with the
    /// condition still false.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Every call creates a new, unique directory, which is left in place afterwards.
    /// </summary>
    public static string TempDirectory() => Directory.CreateTempSubdirectory("wm-test-").FullName;
}
