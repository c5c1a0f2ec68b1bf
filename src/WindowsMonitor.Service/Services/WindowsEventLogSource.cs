using System.Diagnostics.Eventing.Reader;
using WindowsMonitor.Agent;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Reads a Windows event log through <see cref="EventLogReader"/>, newest first
/// and lazily: records are decoded (and their message resolved) only as the
/// caller pulls them, so a restart tail-skip costs almost nothing, and nothing
/// is ever decoded twice.
/// </summary>
public class WindowsEventLogSource : IEventLogSource
{
    /// <summary>
    /// An iterator: the query opens on the first MoveNext, so a missing log throws while
    /// enumerating, not at the call.
    /// </summary>
    public IEnumerable<RawEvent> ReadNewestFirst(string logName, long afterRecordId)
    {
        /* Critical and Error only, filtered in the query: security, DNS and
         * similar operational logs are almost entirely informational chatter,
         * so pulling it and rejecting it in code would decode the whole log
         * every restart just to keep a few records. The query also filters on
         * afterRecordId. */
        var query = new EventLogQuery(logName, PathType.LogName,
            $"*[System[(Level=1 or Level=2) and EventRecordID > {afterRecordId}]]")
        {
            ReverseDirection = true
        };

        using var reader = new EventLogReader(query);
        EventRecord? record;
        while ((record = reader.ReadEvent()) != null)
        {
            // Each record is disposed once the consumer moves on, after its fields were copied
            // into the RawEvent.
            using (record)
            {
                yield return new RawEvent(
                    LogName: logName,
                    RecordId: record.RecordId ?? 0,
                    Source: record.ProviderName ?? "",
                    EventId: record.Id,
                    Level: record.Level ?? 2,
                    TimeCreatedUtc: (record.TimeCreated ?? DateTime.Now).ToUniversalTime(),
                    Message: record.FormatDescription);
            }
        }
    }

    public long? NewestRecordId(string logName)
    {
        try
        {
            return ReadNewestRecordId(logName);
        }
        catch (EventLogNotFoundException ex)
        {
            // Re-thrown as the agent's own exception type.
            throw new LogNotFoundException(logName, ex);
        }
    }

    private static long? ReadNewestRecordId(string logName)
    {
        using var reader = new EventLogReader(
            new EventLogQuery(logName, PathType.LogName) { ReverseDirection = true });
        using var newest = reader.ReadEvent();
        // Null for an empty log.
        return newest?.RecordId;
    }
}
