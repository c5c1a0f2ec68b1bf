using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// Keeps samples the hub could not take on disk until a POST succeeds again.
/// </summary>
/// <remarks>
/// <para>
/// Every file is one already-serialized sample, so replaying needs no knowledge of the contract
/// and no knowledge of what changed in the model since it was written: bytes go out as read.
/// </para>
/// <para>
/// Files are named <c>{ticks:D19}-{guid}.msgpack</c>. Ticks are zero-padded, so ordinal name order
/// is buffering order; the random suffix keeps two samples taken in the same instant apart.
/// Writes go through a <c>.tmp</c> file and a move, so a crash mid-write never leaves a truncated
/// sample behind, and leftover <c>.tmp</c> files are never counted or replayed.
/// </para>
/// <para>
/// Thread-safety: every directory operation except reading a sample runs under one lock.
/// </para>
/// </remarks>
public class MetricsSpool : IMetricsSpool
{
    /// <summary>
    /// Only files with this extension are counted, peeked or replayed; .tmp files never are.
    /// </summary>
    private const string Extension = ".msgpack";
    /// <summary>
    /// 19 digits hold any non-negative long, so D19 gives every stamp the same width.
    /// </summary>
    private const int TicksLength = 19;

    private readonly ILogger<MetricsSpool> _logger;
    private readonly string _directory;
    private readonly int _maxFiles;
    private readonly long _maxBytes;
    private readonly TimeSpan? _maxAge;
    private readonly TimeProvider _time;
    private readonly object _lock = new();

    public MetricsSpool(ILogger<MetricsSpool> logger, IOptions<MonitorSettings> settings, TimeProvider? time = null)
    {
        _logger = logger;
        _time = time ?? TimeProvider.System;

        var monitorSettings = settings.Value;
        _directory = monitorSettings.EffectiveSpoolDirectory;
        _maxFiles = Math.Max(1, monitorSettings.SpoolMaxFiles);
        // Megabytes become bytes in long arithmetic, so large settings cannot overflow int. For
        // example, 50 gives 52,428,800.
        _maxBytes = Math.Max(1, monitorSettings.SpoolMaxMegabytes) * 1024L * 1024L;
        // A value of zero or less turns age expiry off.
        _maxAge = monitorSettings.SpoolMaxAgeHours > 0 ? TimeSpan.FromHours(monitorSettings.SpoolMaxAgeHours) : null;

        // Sweep BEFORE Count reads the directory, so the expiry drop is reflected in the log
        // line below, not just in the directory.
        Directory.CreateDirectory(_directory);
        // These .tmp files are writes interrupted by a crash. The sweep runs outside the lock
        // because nothing else can reach the spool during construction.
        foreach (var partial in Directory.EnumerateFiles(_directory, "*.tmp"))
        {
            TryDelete(partial);
        }

        lock (_lock)
        {
            DropExpired(SortedFiles());
        }

        var buffered = Count;
        if (buffered > 0)
        {
            var oldest = Peek(1).Select(BufferedAt).FirstOrDefault();
            _logger.LogInformation("{Count} buffered samples waiting in {Directory}, oldest from {Oldest:u}", buffered, _directory, oldest);
        }
    }

    /// <inheritdoc />
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return Directory.EnumerateFiles(_directory, "*" + Extension).Count();
            }
        }
    }

    /// <inheritdoc />
    public void Enqueue(byte[] payload)
    {
        lock (_lock)
        {
            // Time comes from the TimeProvider so expiry and ordering follow an injected clock.
            var name = _time.GetUtcNow().UtcTicks.ToString("D19", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
            var temporary = Path.Combine(_directory, name + ".tmp");
            var final = Path.Combine(_directory, name + Extension);

            File.WriteAllBytes(temporary, payload);
            // The final name appears only after the bytes are fully written.
            File.Move(temporary, final);

            // Limits run after the write, so the new sample counts. A single payload larger than
            // the byte cap is deleted straight away as well.
            EnforceLimits();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> Peek(int max)
    {
        lock (_lock)
        {
            var files = SortedFiles();
            // A sample the hub has not seen for longer than the horizon is dropped before it is
            // ever offered for replay, so the backlog can never be asked to replay into a read
            // the hub will refuse anyway.
            DropExpired(files);
            return files.Take(max).Select(f => f.FullName).ToList();
        }
    }

    /// <inheritdoc />
    public byte[] Read(string file)
    {
        // This runs without the lock. A file deleted meanwhile throws FileNotFoundException, an
        // IOException, which the reporter treats as unreadable.
        return File.ReadAllBytes(file);
    }

    /// <inheritdoc />
    public void Remove(string file)
    {
        lock (_lock)
        {
            TryDelete(file);
        }
    }

    /// <summary>
    /// When a sample was taken, decoded from its file name; null for anything not named by
    /// this spool.
    /// </summary>
    public static DateTime? BufferedAt(string file)
    {
        var name = Path.GetFileName(file);
        // NumberStyles.None rejects signs and whitespace. Out-of-range ticks return null instead
        // of letting the DateTime constructor throw.
        if (name.Length < TicksLength
            || !long.TryParse(name.AsSpan(0, TicksLength), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
        {
            return null;
        }

        return new DateTime(ticks, DateTimeKind.Utc);
    }

    private List<FileInfo> SortedFiles()
    {
        // Ordinal order of fixed-width stamps is buffering order, so index 0 is always the oldest.
        return new DirectoryInfo(_directory).GetFiles("*" + Extension)
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
    }

    private void EnforceLimits()
    {
        var files = SortedFiles();
        DropExpired(files);

        var totalBytes = files.Sum(f => f.Length);
        var dropped = 0;
        // Oldest files go first until both caps hold. Sizes are the lengths captured when the list
        // was built.
        while (files.Count > 0 && (files.Count > _maxFiles || totalBytes > _maxBytes))
        {
            totalBytes -= files[0].Length;
            TryDelete(files[0].FullName);
            files.RemoveAt(0);
            dropped++;
        }

        if (dropped > 0)
        {
            _logger.LogWarning("Offline buffer full: dropped {Count} oldest samples", dropped);
        }
    }

    /// <summary>
    /// Removes every leading file (they are in buffering order) whose own stamped time is older
    /// than the retention horizon: a sample past it is dropped, not replayed, because the hub
    /// no longer accepts a read that old, so keeping it buys nothing and only stalls the backlog.
    /// </summary>
    private void DropExpired(List<FileInfo> files)
    {
        if (_maxAge is not { } maxAge)
        {
            return;
        }

        var cutoff = _time.GetUtcNow().UtcDateTime - maxAge;
        var expired = 0;
        while (expired < files.Count) // Bounded by the buffer count: can never spin.
        {
            // A file whose time cannot be read is kept: the drop must never throw away a
            // sample it cannot prove is stale.
            if (BufferedAt(files[expired].Name) is not { } at || at >= cutoff)
            {
                break;
            }

            expired++;
        }

        if (expired == 0)
        {
            return;
        }

        foreach (var file in files.Take(expired))
        {
            TryDelete(file.FullName);
        }

        // Trimming the caller's list keeps Peek and EnforceLimits from working on files that were
        // just deleted.
        files.RemoveRange(0, expired);

        _logger.LogWarning(
            "Dropped {Count} buffered samples older than {Hours} hours unsent: the hub no longer accepts them",
            expired,
            maxAge.TotalHours);
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException e)
        {
            // The file stays and is tried again later.
            _logger.LogWarning(e, "Could not delete buffered sample {File}", path);
        }
    }
}
