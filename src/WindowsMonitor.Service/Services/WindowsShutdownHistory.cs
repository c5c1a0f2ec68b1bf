using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

using WindowsMonitor.Contracts;

namespace WindowsMonitor.Service.Services;

/// <summary>A shutdown-related event read from the Windows System log.</summary>
public record ShutdownEvent(int Id, string Provider, DateTime TimeUtc, IReadOnlyList<object> Properties);

/// <summary>
/// Classifies the end of the <i>previous</i> system run from the Windows System event log.
///
/// <para><b>Planned</b> ends come from the <i>User32</i> event <c>1074</c>; its verb tells a restart from a
/// power-off, otherwise a shutdown followed by the boot within minutes counts as a restart. A clean
/// <i>EventLog</i> stop <c>6006</c> without a <c>1074</c> counts as a shutdown.</para>
///
/// <para><b>Unexpected</b> ends are <c>41</c> (Kernel-Power; a non-zero bug check marks a crash) and
/// <c>6008</c> (the previous shutdown was unexpected, with its last-alive time).</para>
/// </summary>
public static class WindowsShutdownHistory
{
    private const string KernelPower = "Microsoft-Windows-Kernel-Power";
    /// <summary>
    /// ReadEvents is lazy, so Take(MaxEvents) also stops reading the log after 500 records when no
    /// 6005 ends the walk first.
    /// </summary>
    private const int MaxEvents = 500;
    private static readonly char[] BackslashOrSlash = ['\\', '/'];

    /// <summary>A planned end followed by a boot within this gap is taken for a restart when its verb is unknown.</summary>
    private static readonly TimeSpan RestartGap = TimeSpan.FromMinutes(15);

    /// <summary>The classified end of the run that started at this UTC boot time, or <c>null</c> when it cannot be determined.</summary>
    public static ShutdownInfo? Read(DateTime bootUtc) =>
        Classify(ReadEvents(new EventLogQuery("System", PathType.LogName,
            "*[System[(EventID=41 or EventID=1074 or EventID=6005 or EventID=6006 or EventID=6008)]]")
        { ReverseDirection = true }), bootUtc);

    private static IEnumerable<ShutdownEvent> ReadEvents(EventLogQuery query)
    {
        using var reader = new EventLogReader(query);
        // ReadEvent returns null after the last record. Each record is disposed once its values
        // are copied out.
        for (EventRecord? record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
        {
            using (record)
            {
                var properties = record.Properties.Select(p => p.Value).ToList();
                // A record without a creation time takes the current time, so it always sorts as
                // after the boot.
                yield return new ShutdownEvent(record.Id, record.ProviderName ?? "",
                    (record.TimeCreated ?? DateTime.Now).ToUniversalTime(), properties);
            }
        }
    }

    /// <summary>The classification over events read newest first; pure, testable.</summary>
    public static ShutdownInfo? Classify(IEnumerable<ShutdownEvent> newestFirst, DateTime bootUtc)
    {
        ShutdownInfo? pending = null;       // a dirty end reported after the boot
        ShutdownEvent? afterStop = null;    // the newest clean EventLog stop before the boot
        // Events at or after the boot are the 41 and 6008 logged while the new run starts. The
        // first older event ends the walk once one of them was seen.
        foreach (var e in newestFirst.Take(MaxEvents))
        {
            if (e.TimeUtc >= bootUtc)       // the run that started this boot
            {
                if (e.Id is 41 && e.Provider == KernelPower)
                {
                    var code = Number(e.Properties.ElementAtOrDefault(0));
                    // Keeps a last-alive time from a 6008 read earlier. A zero bug check means
                    // power was lost without a crash code.
                    pending = new ShutdownInfo
                    {
                        Kind = code != 0 ? "Crash" : "Unexpected",
                        Time = pending?.Time, Reason = code != 0 ? $"Bug check 0x{code:X8}" : null
                    };
                }
                else if (e.Id is 6008 && e.Provider == "EventLog")
                {
                    // In newest-first order a 6008 can come before or after the 41. Merging keeps
                    // the 41's kind and reason and takes the 6008's time.
                    pending = pending is not null
                        ? new ShutdownInfo { Kind = pending.Kind, Time = LastAliveUtc(e.Properties), Reason = pending.Reason }
                        : new ShutdownInfo { Kind = "Unexpected", Time = LastAliveUtc(e.Properties) };
                }
                continue;
            }
            if (pending is not null) return pending;
            if (e.Id is 6006 && e.Provider == "EventLog")
            {
                // Only the newest 6006 is kept. It becomes "Shutdown" only if no 1074 is met
                // before the 6005 that started that run.
                afterStop ??= e;
            }
            else if (e.Id is 1074 && e.Provider == "User32")
            {
                return Planned(e, bootUtc);    // a planned shutdown or restart
            }
            else if (e.Id is 6005 && e.Provider == "EventLog")
            {
                // A 6005 marks the start of the run being classified. Anything older belongs to an
                // earlier run.
                break;                          // the start of an earlier run: keep what we already read
            }
        }
        if (pending is not null) return pending;
        // Null when no dirty end, 1074 or 6006 was found, for example when no events precede the
        // boot.
        return afterStop is null ? null
            : new ShutdownInfo { Kind = "Shutdown", Time = afterStop.TimeUtc };
    }

    private static ShutdownInfo Planned(ShutdownEvent e, DateTime bootUtc)
    {
        // Reason text is shown as written; only a reason without a title is given none.
        static string? Text(ShutdownEvent e, int index) =>
            e.Properties.ElementAtOrDefault(index) is string text ? text : null;

        // A 1074 carries the process in property 0, the reason in 2, the verb in 4, the comment in
        // 5 and the user in 6.
        var verb = Text(e, 4)?.Trim().ToLowerInvariant() ?? "";
        // For an unknown verb, an event at 10:00 with a boot at 10:05 is a Restart, and with a
        // boot at 11:00 a PowerOff.
        var kind = verb switch
        {
            "restart" => "Restart",
            "power off" or "shutdown" => "PowerOff",
            _ => bootUtc - e.TimeUtc < RestartGap ? "Restart" : "PowerOff"
        };
        var program = Text(e, 0)?.Trim();
        if (program is not null)
        {
            // "C:\Windows\System32\winlogon.exe (HOST)" becomes "winlogon.exe". A value that
            // starts with " (" keeps its suffix because quirk must be above 0.
            var quirk = program.LastIndexOf(" (", StringComparison.Ordinal);
            if (quirk > 0 && program.EndsWith(')')) program = program[..quirk];
            program = program.Split(BackslashOrSlash).Last();
        }
        var reason = Text(e, 2);
        if (reason is not null && reason.StartsWith("No title for this reason", StringComparison.OrdinalIgnoreCase)) reason = null;
        return new ShutdownInfo
        {
            Kind = kind,
            Time = e.TimeUtc,
            User = Limit(Text(e, 6)), Process = Limit(program), Reason = Limit(reason), Comment = Limit(Text(e, 5), 500)
        };
    }

    /// <summary>The last-alive time a <c>6008</c> records (its unparsed <c>USER_DATA</c> blob holds the SYSTEMTIME).</summary>
    private static DateTime? LastAliveUtc(IReadOnlyList<object> properties)
    {
        // The SYSTEMTIME sits at byte offset 16 as eight 16-bit words: year, month, day of week,
        // day, hour, minute, second, milliseconds. The day of week (word 2) is skipped.
        var data = properties.OfType<byte[]>().FirstOrDefault(b => b.Length >= 32);
        int Word(int index) => BitConverter.ToUInt16(data!, 16 + index * 2);
        // Out-of-range words make the DateTime constructor throw ArgumentOutOfRangeException, an
        // ArgumentException, which gives null.
        try { return data is null ? null : new DateTime(Word(0), Word(1), Word(3), Word(4), Word(5), Word(6), Word(7), DateTimeKind.Utc); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Any other type, or a missing property, gives 0, which classifies a 41 as "Unexpected" rather
    /// than "Crash".
    /// </summary>
    private static long Number(object? value) => value switch
    {
        uint u => u, int i => i, ulong u => (long)u, long l => l, _ => 0
    };

    /// <summary>Trimmed and capped, without control characters.</summary>
    private static string? Limit(string? value, int max = 255)
    {
        // Comment is capped at 500 characters and every other field at 255.
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        value = new string(value.Where(c => !char.IsControl(c)).ToArray());
        return value.Length > max ? value[..max] : value;
    }
}
