using System.ComponentModel;
using System.Diagnostics;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>One process's snapshot for the sampler. Decoupled from <see cref="Process"/> so
/// the sampling logic is unit-testable with fabricated reads.</summary>
public record ProcessReading(
    int ProcessId,
    string Name,
    TimeSpan TotalProcessorTime,
    long WorkingSetBytes);

/// <summary>
/// Builds the top-processes list for the heartbeat. CPU% needs a pair of samples, so the
/// FIRST Collect without a baseline (no <see cref="Prime"/> call) has no CPU ranking and
/// delivers working-set ordered items only.
///
/// Each <see cref="Collect"/> publishes the CPU% averaged over the time since the previous
/// baseline. Averages are what you want for dashboards - a short sample misses both the start
/// and the peak of a burst depending on luck, while the interval average is the same
/// regardless of where the heartbeat falls.
/// </summary>
public class ProcessSampler
{
    /// <summary>Upper bound on <c>TopCount</c>.</summary>
    public const int MaxTopCount = 20;

    private readonly Func<IReadOnlyList<ProcessReading>> _read;
    private readonly Func<double> _secondsNow;
    private readonly int _processorCount;
    private readonly int _topCount;
    private readonly IReadOnlyList<string> _excluded;
    private readonly Dictionary<string, string> _aliases;

    private Dictionary<int, ProcessReading>? _previous;
    private double _previousTime;

    /// <param name="processorCount">
    /// Divides the processor time delta by wall time times this count into a 0-100
    /// percentage (machine-wide scale, so one saturated core on an 8-core box reads ~12%).
    /// Injectable for tests.
    /// </param>
    public ProcessSampler(
        Func<IReadOnlyList<ProcessReading>> read,
        int topCount,
        IEnumerable<string>? excluded = null,
        IDictionary<string, string>? aliases = null,
        int? processorCount = null,
        Func<double>? secondsNow = null)
    {
        _read = read;
        // Values outside 1 to MaxTopCount are clamped, so 0 gives one item per ranking.
        _topCount = Math.Clamp(topCount, 1, MaxTopCount);
        _excluded = excluded?.ToList() ?? [];
        _aliases = new Dictionary<string, string>(aliases ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);
        // At least 1, so the CPU formula never divides by zero.
        _processorCount = Math.Max(1, processorCount ?? Environment.ProcessorCount);
        _secondsNow = secondsNow ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    /// <summary>
    /// Takes a baseline without producing a list, so the first list does carry CPU%.
    /// </summary>
    public void Prime()
    {
        // ToDictionary throws if the read ever returns a repeated pid.
        _previous = _read().ToDictionary(p => p.ProcessId);
        _previousTime = _secondsNow();
    }

    /// <summary>
    /// Produces the top processes and starts a fresh baseline to measure against on the next
    /// call. Both orderings draw from one filtered, aliased universe, so the CPU list and the
    /// memory list agree on what a process is called.
    /// </summary>
    public List<ProcessInfo> Collect()
    {
        var now = _secondsNow();
        // Pid 0 and excluded names are dropped before ranking. Exclusion matches the raw process
        // name, not the alias.
        var current = _read()
            .Where(p => p.ProcessId != 0 && !NameFilter.Matches(p.Name, _excluded))
            .ToList();

        // Without Prime, _previous is null and _previousTime is 0, so every CPU figure in the
        // first Collect is 0.
        var elapsed = now - _previousTime;
        var previous = _previous;

        // The baseline is replaced before ranking, so each Collect measures from the previous
        // Collect or Prime. For example, 0.8 s of CPU over 2 s on 4 cores gives 0.8 / (2 × 4) ×
        // 100 = 10%.
        _previous = current.ToDictionary(p => p.ProcessId);
        _previousTime = now;

        var sampled = current
            .Select(p => (
                Process: p,
                Cpu: previous is not null && elapsed > 0 && previous.TryGetValue(p.ProcessId, out var old)
                        // Skip reused ids showing a counter that went backwards.
                        && p.TotalProcessorTime >= old.TotalProcessorTime
                    ? (p.TotalProcessorTime - old.TotalProcessorTime).TotalSeconds
                        / (elapsed * _processorCount) * 100
                    // A process without a baseline reading has no CPU figure yet.
                    : 0))
            // Clamp so a counter glitch cannot show an impossible value.
            .Select(p => (p.Process, Cpu: Math.Clamp(p.Cpu, 0, 100)))
            .ToList();

        // Zero-CPU processes are left to the memory ranking. The combined list holds at most 2 ×
        // topCount items, or fewer when the groups overlap.
        var byCpu = sampled
            .Where(p => p.Cpu > 0)
            .OrderByDescending(p => p.Cpu)
            .Take(_topCount);

        // Memory ranking also fully orders the "no baseline" case where every CPU is 0.
        // Computed over the same sampled universe, NOT a second _read() - between two
        // process enumerations a pid can exit and be recycled into a different process.
        var byMemory = sampled
            .OrderByDescending(p => p.Process.WorkingSetBytes)
            .Take(_topCount);

        var items = byCpu.Concat(byMemory)
            // Dedupe by pid only: one process appears in both groups. Process names are NOT
            // unique, so a name-based dedupe here would silently drop real processes that
            // happen to share a process name.
            .DistinctBy(p => p.Process.ProcessId)
            .Select(p =>
            {
                // The alias is applied first, then the name is capped.
                var name = Truncate(
                    _aliases.TryGetValue(p.Process.Name, out var aliased) ? aliased : p.Process.Name,
                    255);

                // The alias lookup ignores case, and a missing alias keeps the process name.
                return new ProcessInfo
                {
                    Name = name,
                    ProcessId = p.Process.ProcessId,
                    CpuPercent = Math.Round(p.Cpu, 2),
                    WorkingSetBytes = p.Process.WorkingSetBytes,
                };
            })
            .OrderByDescending(p => p.CpuPercent)
            .ThenByDescending(p => p.WorkingSetBytes);

        // The final order is CPU descending, then working set descending, so in the no-baseline
        // case it is pure memory order.
        return items.ToList();
    }

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];

    /// <summary>Snapshot of running processes, for <see cref="ProcessSampler"/>. Processes
    /// that exit or deny access while their counters are read are skipped.</summary>
    public static IReadOnlyList<ProcessReading> ReadSystemProcesses()
    {
        var items = new List<ProcessReading>();

        foreach (var process in Process.GetProcesses())
        {
            // Disposed even when reading a counter throws, so skipped processes don't leak
            // handles.
            using (process)
            {
                try
                {
                    items.Add(new ProcessReading(
                        process.Id,
                        process.ProcessName,
                        process.TotalProcessorTime,
                        process.WorkingSet64));
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
                    or NotSupportedException or UnauthorizedAccessException)
                {
                    // Exited between enumeration and read, or not accessible.
                }
            }
        }

        return items;
    }
}
