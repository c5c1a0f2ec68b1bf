using System.Text.Json;
using WindowsMonitor.Contracts;
using Microsoft.Extensions.Logging;

namespace WindowsMonitor.Agent;

/// <summary>
/// One event as read from a log. The message is produced lazily because rendering it
/// is the expensive part, and most events are filtered out or grouped before anyone
/// asks for their text.
/// </summary>
public record RawEvent(
    string LogName,
    long RecordId,
    string Source,
    int EventId,
    int Level,
    DateTime TimeCreatedUtc,
    Func<string?> Message);

/// <summary>
/// Which events to drop from the report: a source, optionally narrowed to one event id
/// (e.g. <c>Microsoft-Windows-All-User-Install-Agent/0</c>).
/// </summary>
public record EventFilter(string? Source, int? EventId)
{
    /// <summary>
    /// Parses <c>"Source"</c>, <c>"Source/Id"</c> or a bare <c>"Id"</c>.
    /// Returns null for blank input.
    /// </summary>
    public static EventFilter? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        text = text.Trim();
        var slash = text.LastIndexOf('/');
        // slash > 0 keeps a leading "/5" from being split, and LastIndexOf lets a source that
        // itself contains slashes keep them: "A/B/7" gives source "A/B" and id 7. A non-numeric
        // suffix makes the whole text a source.
        if (slash > 0 && int.TryParse(text[(slash + 1)..], out var slashId))
        {
            return new EventFilter(text[..slash].Trim(), slashId);
        }

        if (int.TryParse(text, out var id))
        {
            return new EventFilter(null, id);
        }

        return new EventFilter(text, null);
    }

    /// <summary>
    /// A null part matches anything, so a bare id excludes that id from every source.
    /// </summary>
    public bool Matches(string? source, int eventId) =>
        (Source is null || string.Equals(Source, source, StringComparison.OrdinalIgnoreCase))
        && (EventId is null || EventId == eventId);
}

/// <summary>
/// The requested event log does not exist on this machine.
/// </summary>
public class LogNotFoundException : Exception
{
    public LogNotFoundException(string logName, Exception? inner = null)
        : base($"Log {logName} does not exist", inner)
    {
    }
}

/// <summary>
/// Collects new error and critical events since the previous cycle and groups identical ones.
///
/// Each log keeps a record-id watermark; a cycle reads only what is newer than it, so nothing
/// is counted twice. A log seen for the first time reports nothing but starts counting from
/// then, so the first cycle does not dump the whole history.
/// </summary>
public class EventLogCollector
{
    public const int MessageMaxLength = 1000;

    /// <summary>A log that fills up between cycles is read up to this in one pass; older records are skipped.</summary>
    private const int MaxRecordsPerLog = 10_000;
    private readonly IEventLogSource _source;
    private readonly IReadOnlyList<string> _logs;
    private readonly IReadOnlyList<EventFilter> _excludes;
    private readonly int _maxEntries;
    private readonly string? _statePath;
    private readonly ILogger _logger;
    private readonly Dictionary<string, long> _positions;
    private readonly HashSet<string> _missingLogs = new(StringComparer.OrdinalIgnoreCase);
    // Where the next cycle would start, per log. Collect works these out but
    // only Commit writes them down, so a crash before the report is delivered
    // makes the next run re-read what this one found.
    private Dictionary<string, long>? _pending;

    public EventLogCollector(
        IEventLogSource source,
        IEnumerable<string> logs,
        IEnumerable<string> excludes,
        int maxEntries,
        string? statePath,
        ILogger logger)
    {
        _source = source;
        _logs = logs.Where(l => !string.IsNullOrWhiteSpace(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _excludes = excludes.Select(EventFilter.Parse).OfType<EventFilter>().ToList();
        // Entries per report are kept between 1 and 200 whatever is configured.
        _maxEntries = Math.Clamp(maxEntries, 1, 200);
        _statePath = statePath;
        _logger = logger;
        _positions = LoadState();
    }

    /// <summary>
    /// Reads what is new in every configured log and groups it.
    /// </summary>
    public EventLogSummary Collect()
    {
        var summary = new EventLogSummary();
        var groups = new Dictionary<(string LogName, string Source, int EventId, int Level), EventLogEntry>();
        // Starts from the saved positions, so a log that fails to read, or is no longer
        // configured, keeps its old watermark.
        var pending = new Dictionary<string, long>(_positions, StringComparer.OrdinalIgnoreCase);

        foreach (var log in _logs)
        {
            try
            {
                CollectLog(log, summary, groups, pending);
                // Cleared on success, so a log that disappears again is warned about again.
                _missingLogs.Remove(log);
            }
            catch (LogNotFoundException)
            {
                // Reported once; a log that appears mid-run is picked up then.
                if (_missingLogs.Add(log))
                {
                    _logger.LogWarning("Event log {Log} does not exist; skipping it", log);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read event log {Log}", log);
            }
        }

        // Only the latest Collect is kept; Commit after two Collects stores the second one's
        // positions.
        _pending = pending;
        // Counts cover every matching event, but only the newest _maxEntries groups are listed.
        summary.Entries = groups.Values
            .OrderByDescending(e => e.TimeCreated)
            .Take(_maxEntries)
            .ToList();

        return summary;
    }

    /// <summary>
    /// Remembers where the range just read ended, only once that read has been
    /// given somewhere to go. Collect works positions out without persisting
    /// them, so a crash between the two re-reads the same range on the next
    /// run instead of losing it.
    /// </summary>
    public void Commit()
    {
        if (_pending is null)
        {
            return;
        }
        foreach (var (log, position) in _pending)
        {
            _positions[log] = position;
        }
        // Cleared so a repeated Commit without a new Collect writes nothing.
        _pending = null;
        SaveState();
    }

    private void CollectLog(
        string log,
        EventLogSummary summary,
        Dictionary<(string LogName, string Source, int EventId, int Level), EventLogEntry> groups,
        Dictionary<string, long> pending)
    {
        // A log with no records reads as 0.
        var newest = _source.NewestRecordId(log) ?? 0;

        // A newest id below the watermark means the log was cleared or recreated and its ids
        // restarted.
        if (!pending.TryGetValue(log, out var from) || newest < from)
        {
            // First sight of this log (none at all in the state file), or
            // recreated and restarting from record 1: skip history and count
            // from now.
            pending[log] = newest;
            return;
        }

        long? highest = null;
        var read = 0;
        foreach (var e in _source.ReadNewestFirst(log, from))
        {
            // The first event is the newest, so this is set even when the loop stops at the cap or
            // the event is excluded; skipped and filtered records still move the watermark.
            highest ??= e.RecordId;
            // Events arrive newest first, so stopping here keeps the newest
            // ones and skips the older rest of this interval; the warning
            // says so rather than dropping them quietly.
            if (++read > MaxRecordsPerLog)
            {
                _logger.LogWarning(
                    "More than {Max} new errors in event log {Log}; older ones in this interval are skipped",
                    MaxRecordsPerLog, log);
                break;
            }
            if (_excludes.Any(f => f.Matches(e.Source, e.EventId)))
            {
                continue;
            }

            // Level 1 is Critical; everything else delivered here counts as an error.
            if (e.Level == 1)
            {
                summary.CriticalCount++;
            }
            else
            {
                summary.ErrorCount++;
            }

            var key = (log, e.Source, e.EventId, e.Level);
            // Events arrive newest first, so each group keeps the time, message and record id of
            // its newest occurrence.
            if (groups.TryGetValue(key, out var existing))
            {
                existing.Count++;
            }
            else
            {
                groups[key] = new EventLogEntry
                {
                    LogName = log,
                    Source = Truncate(e.Source, 255) ?? string.Empty,
                    EventId = e.EventId,
                    Level = e.Level == 1 ? "Critical" : "Error",
                    TimeCreated = e.TimeCreatedUtc,
                    Message = Truncate(SafeMessage(e)?.Trim(), MessageMaxLength),
                    Count = 1,
                    RecordId = e.RecordId,
                };
            }
        }

        // Move up to the newest record read; when nothing newer was read,
        // move up to the newest record in the log.
        if (highest > from)
        {
            pending[log] = highest.Value;
        }
        else if (newest > from)
        {
            pending[log] = newest;
        }
    }

    private string? SafeMessage(RawEvent e)
    {
        try
        {
            return e.Message();
        }
        catch (Exception ex)
        {
            // The provider's DLL is missing or the message is unrepresentable for it;
            // the event is still kept, just without its text.
            _logger.LogDebug(ex, "No message for event {Source}/{EventId}", e.Source, e.EventId);
            return null;
        }
    }

    private static string? Truncate(string? value, int max) =>
        value is not null && value.Length > max ? value[..(max - 1)] + "…" : value;

    private Dictionary<string, long> LoadState()
    {
        try
        {
            if (_statePath is not null && File.Exists(_statePath))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_statePath));
                if (loaded is not null)
                {
                    // Rebuilt with a case-insensitive comparer, because the deserialized
                    // dictionary compares log names by exact case.
                    return new Dictionary<string, long>(loaded, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception ex)
        {
            // An empty state makes every log count as first seen, so each one starts from its
            // current end.
            _logger.LogWarning(ex, "Could not read event log positions from {Path}; starting at the end of each log", _statePath);
        }

        return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

    private void SaveState()
    {
        if (_statePath is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // Writing to a side file and then replacing the old one means a failed write leaves
            // the previous positions intact.
            var temp = _statePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_positions));
            File.Move(temp, _statePath, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save event log positions to {Path}", _statePath);
        }
    }
}
