/*
 * Reads per-volume disk latency, operation rates, queue length, byte rates and idle time from the
 * LogicalDisk performance counters for each drive-letter instance. Read first rediscovers
 * instances when the refresh deadline has passed, then samples every cached VolumeCounters once
 * and returns one DiskIoReading per volume. RefreshInstances disposes volumes that are no longer
 * listed and opens and primes new ones, so a newly found drive reports measured values from its
 * first cycle. The _volumes dictionary is the shared state between these methods, and each
 * VolumeCounters is disposed when it leaves it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Agent;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Disk I/O counters from the LogicalDisk performance category. Opening the
/// counter instances is expensive and object IDs can change on hotplug, so
/// instances are re-discovered at most every five minutes.
/// </summary>
public sealed partial class WindowsDiskCounters : IDiskIoReader, IDisposable
{
    private static readonly TimeSpan InstanceRefresh = TimeSpan.FromMinutes(5);

    private readonly ILogger _logger;
    /// <summary>
    /// Keys are drive instances such as "C:", compared case-insensitively so a listed "c:" still
    /// matches a stored "C:".
    /// </summary>
    private readonly Dictionary<string, VolumeCounters> _volumes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first Read discover instances immediately.
    /// </summary>
    private DateTime _nextRefresh = DateTime.MinValue;

    public WindowsDiskCounters(ILogger logger) => _logger = logger;

    public IReadOnlyList<DiskIoReading> Read()
    {
        // On other platforms no counters are ever opened and the result is empty.
        if (!OperatingSystem.IsWindows()) return [];

        if (DateTime.UtcNow >= _nextRefresh) RefreshInstances();

        var readings = new List<DiskIoReading>(_volumes.Count);
        foreach ((var drive, var counters) in _volumes)
        {
            try
            {
                readings.Add(new DiskIoReading(drive,
                    counters.ReadLatency.NextValue(), counters.WriteLatency.NextValue(),
                    counters.Reads.NextValue(), counters.Writes.NextValue(),
                    counters.Queue.NextValue(),
                    counters.ReadBytes.NextValue(), counters.WriteBytes.NextValue(),
                    counters.Idle.NextValue()));
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Disk counters for {Drive} unavailable", drive);
                // A volume whose counters fail is released and dropped; if the drive is still
                // listed, the next refresh opens and primes it again.
                counters.Dispose();
                _volumes.Remove(drive);
                // Removing an entry inside the foreach invalidates the dictionary enumerator, so
                // the loop stops here; volumes after this one get no reading this cycle but stay
                // cached.
                break; // enumeration invalidated; finish this cycle
            }
        }
        return readings;
    }

    private void RefreshInstances()
    {
        // The deadline is set before any work, so a failed discovery is retried only after the
        // next five-minute window rather than on every Read.
        _nextRefresh = DateTime.UtcNow + InstanceRefresh;
        try
        {
            var category = new PerformanceCounterCategory("LogicalDisk");
            var instances = category.GetInstanceNames()
                .Where(i => DriveLetter().IsMatch(i)) // drive letters; skip "_Total"
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // ToList copies the stale keys first so entries can be removed inside the loop.
            foreach (var gone in _volumes.Keys.Where(k => !instances.Contains(k)).ToList())
            {
                _volumes[gone].Dispose();
                _volumes.Remove(gone);
            }

            // Adding to _volumes here is allowed because the loop enumerates the separate
            // instances set.
            foreach (var newInstance in instances.Where(i => !_volumes.ContainsKey(i)))
            {
                var counters = new VolumeCounters(newInstance);
                try
                {
                    // Priming also tests the instance: a drive that vanished after
                    // GetInstanceNames fails now instead of during Read.
                    counters.Prime();
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
                {
                    // Gone or unreadable since it was listed: release it and go on with the others.
                    _logger.LogDebug(ex, "Disk counters for {Drive} unavailable", newInstance);
                    counters.Dispose();
                    continue;
                }
                _volumes[newInstance.ToUpperInvariant()] = counters;
            }
        }
        catch (Exception ex)
        {
            // Failures outside the per-instance catch, such as the category being unreadable,
            // leave the cached volumes as they are until the next deadline.
            _logger.LogWarning(ex, "Failed to read LogicalDisk counter instances; disk I/O metrics unavailable");
        }
    }

    public void Dispose()
    {
        foreach (var c in _volumes.Values) c.Dispose();
        _volumes.Clear();
    }

    [GeneratedRegex("^[A-Za-z]:$")]
    private static partial Regex DriveLetter();

    /// <summary>
    /// Owns the eight counters of one LogicalDisk instance and disposes them together.
    /// </summary>
    private sealed class VolumeCounters : IDisposable
    {
        public readonly PerformanceCounter ReadLatency, WriteLatency;       // seconds/op
        public readonly PerformanceCounter Reads, Writes, Queue;            // ops/sec, op count
        public readonly PerformanceCounter ReadBytes, WriteBytes, Idle;     // bytes/sec, percent

        public VolumeCounters(string instance)
        {
            ReadLatency = Create("Avg. Disk sec/Read", instance);
            WriteLatency = Create("Avg. Disk sec/Write", instance);
            Reads = Create("Disk Reads/sec", instance);
            Writes = Create("Disk Writes/sec", instance);
            Queue = Create("Current Disk Queue Length", instance);
            ReadBytes = Create("Disk Read Bytes/sec", instance);
            WriteBytes = Create("Disk Write Bytes/sec", instance);
            Idle = Create("% Idle Time", instance);
        }

        private IEnumerable<PerformanceCounter> All =>
            [ReadLatency, WriteLatency, Reads, Writes, Queue, ReadBytes, WriteBytes, Idle];

        private static PerformanceCounter Create(string counter, string instance) =>
            new("LogicalDisk", counter, instance, readOnly: true);

        // First NextValue() after opening returns 0 (needs a second sample);
        // priming here means the next collection cycle reads real data.
        public void Prime()
        {
            // The sampled values are discarded; only the side effect of taking a first sample
            // matters.
            foreach (var c in All) c.NextValue();
        }

        public void Dispose()
        {
            foreach (var c in All) c.Dispose();
        }
    }
}
