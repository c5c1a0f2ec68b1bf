using System.Diagnostics;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>
/// Builds per-adapter throughput for the heartbeat: adapter counters are running totals since
/// boot, so the average rate of an interval is the delta between the interval's first and
/// last reading. The peak is the highest rate observed on ANY completed poll during the
/// interval - a spike between two heartbeats would otherwise be invisible (and an average
/// could hide a much larger burst). An adapter appearing later simply starts a new interval
/// at its first observed reading.
/// </summary>
public class NetworkSampler
{
    /// <summary>
    /// Maximum number of adapters reported per heartbeat. The cap keeps the payload bounded
    /// if the system ever reports a pathological number.
    /// </summary>
    public const int MaxAdapters = 32;

    /// <summary>
    /// Largest link speed that is physically plausible, as reported by the adapter.
    /// </summary>
    public const long MaxPlausibleLinkSpeed = 1_000_000_000_000L;

    private readonly Func<IReadOnlyList<AdapterReading>> _read;
    private readonly Func<double> _secondsNow;

    /// <summary>
    /// Adapter id to interval state; taken from reading (poll) thread and collect thread.
    /// </summary>
    private readonly Dictionary<string, AdapterState> _adapters = new();

    private readonly object _lock = new();

    /// <param name="read">
    /// Reads every adapter's cumulative counters. Any exception propagates, and the caller
    /// retries on the next poll.
    /// </param>
    public NetworkSampler(Func<IReadOnlyList<AdapterReading>> read, Func<double>? secondsNow = null)
    {
        _read = read;
        // Stopwatch ticks converted to seconds are monotonic, so a wall-clock change can't distort
        // rates.
        _secondsNow = secondsNow ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    /// <summary>
    /// Reads the counters and folds the rate since the previous reading into the peak. Only
    /// succeeds if the read succeeds; the caller keeps its state otherwise and retries on the
    /// next poll.
    /// </summary>
    public void Sample()
    {
        // The read happens before taking the lock, so a slow counter read doesn't block Collect.
        // If it throws, no state changes.
        var readings = _read();
        var now = _secondsNow();

        lock (_lock)
        {
            var seen = new HashSet<string>();
            // Only the first MaxAdapters readings are tracked. Any beyond that count as unseen
            // below and are removed.
            foreach (var reading in readings.Take(MaxAdapters))
            {
                seen.Add(reading.Id);

                if (!_adapters.TryGetValue(reading.Id, out var state))
                {
                    // The first reading only sets a baseline, and a rate needs a second one.
                    _adapters[reading.Id] = new AdapterState(reading, now);
                    continue;
                }

                // Rates are folded into the peak right away, so a heartbeat sent at any
                // point carries the highest rate seen so far.
                var elapsed = now - state.Last.Time;
                // Guards against dividing by zero when two polls share a timestamp.
                if (elapsed > 0)
                {
                    // A counter that went backwards, such as after an adapter reset, counts as
                    // zero rather than a negative rate. For example, 1,000,000 bytes over 2 s
                    // gives 500,000 B/s.
                    var received = Math.Max(0, reading.BytesReceived - state.Last.Reading.BytesReceived) / elapsed;
                    var sent = Math.Max(0, reading.BytesSent - state.Last.Reading.BytesSent) / elapsed;

                    state.PeakReceived = Math.Max(state.PeakReceived, received);
                    state.PeakSent = Math.Max(state.PeakSent, sent);
                }

                // Advances even when elapsed is zero, so the next rate is measured from the newest
                // reading.
                state.Last = (reading, now);
            }

            // An adapter that vanished is dropped; if it returns, a fresh interval starts at
            // its first reading.
            foreach (var gone in _adapters.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                _adapters.Remove(gone);
            }
        }
    }

    /// <summary>
    /// Produces per-adapter averages and peaks since the previous Collect and starts the
    /// interval at the latest reading. Adapters not sampled at least twice are omitted.
    /// </summary>
    public List<NetworkAdapterMetrics> Collect()
    {
        lock (_lock)
        {
            var items = new List<NetworkAdapterMetrics>();

            foreach (var state in _adapters.Values)
            {
                var (first, firstTime) = state.IntervalStart;
                var (last, lastTime) = state.Last;

                var elapsed = lastTime - firstTime;
                // An adapter read only once since the last Collect is skipped without being reset,
                // so it is reported once it has a second reading.
                if (elapsed <= 0)
                {
                    continue;
                }

                items.Add(new NetworkAdapterMetrics
                {
                    Name = last.Name,
                    BytesReceivedPerSecond = Math.Round(Math.Max(0, last.BytesReceived - first.BytesReceived) / elapsed, 1),
                    BytesSentPerSecond = Math.Round(Math.Max(0, last.BytesSent - first.BytesSent) / elapsed, 1),
                    BytesReceivedPerSecondPeak = Math.Round(state.PeakReceived, 1),
                    BytesSentPerSecondPeak = Math.Round(state.PeakSent, 1),
                    LinkSpeedBitsPerSecond = last.LinkSpeedBitsPerSecond,
                    Errors = Delta(first.Errors, last.Errors),
                    Discards = Delta(first.Discards, last.Discards),
                });

                // Start a new interval at the latest reading.
                state.IntervalStart = state.Last;
                // Peaks restart at zero, so the next heartbeat's peak comes only from polls after
                // this Collect.
                state.PeakReceived = 0;
                state.PeakSent = 0;
            }

            // Deterministic order - beyond aesthetics, it keeps heartbeat diffs readable.
            return items.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Null when either counter is unavailable. A decrease is reported as 0.
    /// </summary>
    private static long? Delta(long? first, long? last) =>
        first is null || last is null ? null : Math.Max(0, last.Value - first.Value);

    /// <summary>
    /// Accumulation state of a single adapter.
    /// </summary>
    private sealed class AdapterState
    {
        public AdapterState(AdapterReading reading, double time)
        {
            IntervalStart = (reading, time);
            Last = (reading, time);
        }

        /// <summary>
        /// Interval counters start: average and errors are relative to this point.
        /// </summary>
        public (AdapterReading Reading, double Time) IntervalStart { get; set; }

        public (AdapterReading Reading, double Time) Last { get; set; }

        /// <summary>
        /// Highest instantaneous receive rate seen this interval.
        /// </summary>
        public double PeakReceived { get; set; }

        public double PeakSent { get; set; }
    }
}
