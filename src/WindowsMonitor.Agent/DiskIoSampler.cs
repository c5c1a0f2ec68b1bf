namespace WindowsMonitor.Agent;

/// <summary>One sample of one drive's I/O counters. Latencies are in seconds per operation,
/// as the counters report them.</summary>
public record DiskIoReading(
    string Drive,
    double ReadLatencySeconds,
    double WriteLatencySeconds,
    double ReadsPerSecond,
    double WritesPerSecond,
    double QueueLength,
    double ReadBytesPerSecond,
    double WriteBytesPerSecond,
    double IdlePercent);

/// <summary>One drive's I/O over an interval, in the units the report carries.</summary>
public record DiskIoStats(
    double ReadLatencyMs,
    double WriteLatencyMs,
    double ReadLatencyMsPeak,
    double WriteLatencyMsPeak,
    double QueueLength,
    double QueueLengthPeak,
    double ReadBytesPerSecond,
    double WriteBytesPerSecond,
    double IdlePercent);

/// <summary>
/// Builds per-drive disk I/O for the heartbeat from the 1-second samples of an interval.
/// A latency average is weighted by the operations behind each sample, so an idle second
/// with a stale latency figure does not pull it around; the peak is the highest sample.
/// </summary>
public class DiskIoSampler
{
    private readonly Func<IReadOnlyList<DiskIoReading>> _read;

    /// <summary>Drive to interval totals; taken from the sampling timer and the collect thread.</summary>
    private readonly Dictionary<string, Totals> _drives = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards _drives, which Sample and Collect reach from different threads.
    /// </summary>
    private readonly object _lock = new();

    public DiskIoSampler(Func<IReadOnlyList<DiskIoReading>> read)
    {
        _read = read;
    }

    public void Sample()
    {
        // Read outside the lock so a slow counter read does not hold up Collect.
        var readings = _read();

        lock (_lock)
        {
            foreach (var reading in readings)
            {
                // Drive keys are case-insensitive, so "c:" and "C:" share totals.
                if (!_drives.TryGetValue(reading.Drive, out var totals))
                {
                    _drives[reading.Drive] = totals = new Totals();
                }

                totals.Add(reading);
            }
        }
    }

    /// <summary>
    /// The stats of every drive sampled since the previous Collect, which starts a new interval.
    /// </summary>
    public Dictionary<string, DiskIoStats> Collect()
    {
        lock (_lock)
        {
            // Only drives sampled at least once appear. Clearing here makes the next Collect cover
            // just later samples.
            var stats = _drives.ToDictionary(d => d.Key, d => d.Value.Stats(), StringComparer.OrdinalIgnoreCase);
            _drives.Clear();
            return stats;
        }
    }

    /// <summary>
    /// Created only on a first Add, so _samples is at least 1 whenever Stats divides by it.
    /// </summary>
    private sealed class Totals
    {
        private int _samples;
        private double _reads, _readLatencyByReads, _readLatencyPeak;
        private double _writes, _writeLatencyByWrites, _writeLatencyPeak;
        private double _queue, _queuePeak, _readBytes, _writeBytes, _idle;

        public void Add(DiskIoReading r)
        {
            _samples++;
            _reads += r.ReadsPerSecond;
            // Weighted by operation count. Samples of 5 ms at 100 reads/s and 50 ms at 0 reads/s
            // average 5 ms, not 27.5.
            _readLatencyByReads += r.ReadLatencySeconds * 1000 * r.ReadsPerSecond;
            // The peak considers every sample, idle ones included.
            _readLatencyPeak = Math.Max(_readLatencyPeak, r.ReadLatencySeconds * 1000);
            _writes += r.WritesPerSecond;
            _writeLatencyByWrites += r.WriteLatencySeconds * 1000 * r.WritesPerSecond;
            _writeLatencyPeak = Math.Max(_writeLatencyPeak, r.WriteLatencySeconds * 1000);
            _queue += r.QueueLength;
            _queuePeak = Math.Max(_queuePeak, r.QueueLength);
            _readBytes += r.ReadBytesPerSecond;
            _writeBytes += r.WriteBytesPerSecond;
            _idle += r.IdlePercent;
        }

        /// <summary>
        /// With no reads or writes in the interval, the average latency is reported as 0.
        /// </summary>
        public DiskIoStats Stats() => new(
            ReadLatencyMs: Round(_reads > 0 ? _readLatencyByReads / _reads : 0),
            WriteLatencyMs: Round(_writes > 0 ? _writeLatencyByWrites / _writes : 0),
            ReadLatencyMsPeak: Round(_readLatencyPeak),
            WriteLatencyMsPeak: Round(_writeLatencyPeak),
            QueueLength: Round(_queue / _samples),
            QueueLengthPeak: Round(_queuePeak),
            ReadBytesPerSecond: Round(_readBytes / _samples),
            WriteBytesPerSecond: Round(_writeBytes / _samples),
            IdlePercent: Round(_idle / _samples));

        private static double Round(double value) => Math.Round(value, 2);
    }
}
