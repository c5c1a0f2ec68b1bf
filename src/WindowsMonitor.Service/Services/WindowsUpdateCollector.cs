/*
 * Reports Windows Updates that are neither installed nor hidden by querying the Windows Update
 * Agent through late-bound COM, and caches the result between checks. GetPendingUpdates decides
 * whether to return the cached list or run a fresh query. A fresh query runs on a thread-pool
 * task, and the caller waits at most QueryTimeout for it. CollectUpdatesFromWua walks the search
 * result and builds WindowsUpdate records, with MapSeverity normalizing the severity text. After a
 * timeout or a failure, the previous list is returned and the check time is not advanced, so the
 * next call tries again.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Collects Windows Updates that are available but not yet installed.
/// Uses the Windows Update Agent COM interface via dynamic invocation.
/// </summary>
public class WindowsUpdateCollector : IUpdateCollector
{
    private readonly ILogger<WindowsUpdateCollector> _logger;
    private readonly IOptionsMonitor<MonitorSettings> _settingsMonitor;
    /// <summary>
    /// Captured once at construction; off Windows, GetPendingUpdates returns an empty list without
    /// touching COM.
    /// </summary>
    private readonly bool _isWindows;

    private List<WindowsUpdate> _cachedUpdates = [];
    /// <summary>
    /// MinValue makes the first call always query, because the elapsed time exceeds any configured
    /// interval.
    /// </summary>
    private DateTime _lastCheck = DateTime.MinValue;

    /// <summary>
    /// Timeout for Windows Update COM queries.
    /// The searcher can take 30-60s under load.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);

    public WindowsUpdateCollector(
        ILogger<WindowsUpdateCollector> logger,
        IOptionsMonitor<MonitorSettings> settings)
    {
        _logger = logger;
        _settingsMonitor = settings;
        _isWindows = OperatingSystem.IsWindows();
    }

    /// <summary>
    /// Reads CurrentValue on every access, so changed settings take effect on the next call without
    /// a restart.
    /// </summary>
    private MonitorSettings Settings => _settingsMonitor.CurrentValue;

    /// <summary>
    /// Returns the pending Windows Updates.
    /// Results are cached for the configured interval
    /// because the COM query can take 30-60 seconds.
    /// </summary>
    public List<WindowsUpdate> GetPendingUpdates()
    {
        if (!_isWindows || !Settings.EnableWindowsUpdateMonitoring)
        {
            return [];
        }

        var intervalMinutes = Settings.WindowsUpdateCheckIntervalMinutes;
        // With a 60-minute interval and a last check at 10:00, a call at 10:30 returns the cache,
        // while a call at 11:01 queries again. An interval of zero or less never satisfies this
        // test, so every call queries.
        if (DateTime.UtcNow - _lastCheck < TimeSpan.FromMinutes(intervalMinutes))
        {
            _logger.LogDebug(
                "Returning cached Windows Updates ({Count} updates)",
                _cachedUpdates.Count);
            return _cachedUpdates;
        }

        _logger.LogInformation("Checking for pending Windows Updates...");

        try
        {
            // Run the COM query with a timeout to prevent hanging
            var task = Task.Run(() => CollectUpdatesFromWua());

            // On timeout the background task keeps running and its result is discarded. _lastCheck
            // stays unchanged, so the next call starts another query.
            if (task.Wait(QueryTimeout))
            {
                // Exceptions thrown inside CollectUpdatesFromWua surface from Wait as an
                // AggregateException, which is handled by the catch below.
                _cachedUpdates = task.Result;
                _lastCheck = DateTime.UtcNow;

                _logger.LogInformation(
                    "Found {Count} pending Windows Updates",
                    _cachedUpdates.Count);
            }
            else
            {
                _logger.LogWarning(
                    "Windows Update query timed out after {Timeout} seconds",
                    QueryTimeout.TotalSeconds);
            }
        }
        catch (Exception ex)
        {
            // The cache and timestamp are left as they were, so the stale list is returned and the
            // next call retries.
            _logger.LogError(ex, "Failed to query Windows Updates");
        }

        return _cachedUpdates;
    }

    /// <summary>
    /// Collects updates from the Windows Update Agent COM interface.
    /// </summary>
    private List<WindowsUpdate> CollectUpdatesFromWua()
    {
        var updates = new List<WindowsUpdate>();

        // A null result means the agent's ProgID is not registered, and the method then yields an
        // empty list.
        var searcherType = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (searcherType == null)
        {
            _logger.LogWarning("Windows Update Agent not available on this system");
            return updates;
        }

        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? searchResult = null;

        try
        {
            session = Activator.CreateInstance(searcherType);
            // Null-conditional because CreateInstance may return null, which the searcher check
            // then treats as a failure.
            searcher = session?.CreateUpdateSearcher();

            if (searcher == null)
            {
                _logger.LogWarning("Failed to create Windows Update Searcher");
                return updates;
            }

            // Query for updates that are not installed and not hidden
            searchResult = searcher.Search("IsInstalled=0 AND IsHidden=0");

            if (searchResult == null)
            {
                return updates;
            }

            // Count comes back as a dynamic value, so it is cast to int for the loop bound.
            var count = (int)searchResult.Updates.Count;
            _logger.LogDebug("Windows Update Agent returned {Count} updates", count);

            for (int i = 0; i < count; i++)
            {
                // A per-item try means one unreadable update is logged with its index and skipped
                // instead of losing the whole list.
                try
                {
                    var update = searchResult.Updates.Item(i);

                    string updateId = update.Identity.UpdateID?.ToString() ?? string.Empty;
                    string title = update.Title?.ToString() ?? string.Empty;
                    string msrcSeverity = update.MsrcSeverity?.ToString() ?? string.Empty;

                    // Map MSRC severity to our severity classification
                    var severity = MapSeverity(msrcSeverity);

                    // Extract KB article IDs
                    var kbArticleId = string.Empty;
                    try
                    {
                        // Only the first KB ID is kept; the ID stays empty when there are none or
                        // when reading the property throws.
                        dynamic? kbArticles = update.KBArticleIDs;
                        if (kbArticles != null && kbArticles.Count > 0)
                        {
                            kbArticleId = kbArticles.Item(0)?.ToString() ?? string.Empty;
                        }
                    }
                    catch
                    {
                        // KB IDs unavailable — non-critical
                    }

                    updates.Add(new WindowsUpdate
                    {
                        UpdateId = updateId,
                        KbArticleId = kbArticleId,
                        Title = title,
                        Severity = severity,
                    });

                    // The message prefixes "KB" to the stored ID, which itself carries no prefix.
                    _logger.LogDebug(
                        "Found update: KB{Kb} - {Title} ({Severity})",
                        kbArticleId, title, severity);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to process update at index {Index}", i);
                }
            }
        }
        finally
        {
            // Release COM objects
            if (searchResult != null) Marshal.ReleaseComObject(searchResult);
            // Released in reverse order of creation; the finally block also runs on the early
            // returns above.
            if (searcher != null) Marshal.ReleaseComObject(searcher);
            if (session != null) Marshal.ReleaseComObject(session);
        }

        return updates;
    }

    /// <summary>
    /// Maps MSRC severity strings to our Critical/Important/Moderate/Low/Unspecified classification.
    /// </summary>
    private static string MapSeverity(string msrcSeverity)
    {
        // A missing or empty severity maps to Unspecified rather than throwing on
        // ToLowerInvariant.
        if (string.IsNullOrEmpty(msrcSeverity))
        {
            return "Unspecified";
        }

        // Matching ignores case, so "IMPORTANT" becomes "Important", and any unrecognized text
        // falls back to Unspecified.
        return msrcSeverity.ToLowerInvariant() switch
        {
            "critical" => "Critical",
            "important" => "Important",
            "moderate" => "Moderate",
            "low" => "Low",
            _ => "Unspecified",
        };
    }
}
