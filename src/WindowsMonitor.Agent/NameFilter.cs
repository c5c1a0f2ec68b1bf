/*
 * Matches names against patterns case-insensitively, treating each * as any run of characters and
 * everything else literally.
 */
using System.Text.RegularExpressions;

namespace WindowsMonitor.Agent;

/// <summary>
/// Pattern entries: exact name case-insensitively, or any number of <c>*</c> wildcards.
/// </summary>
public static class NameFilter
{
    public static bool Matches(string name, IEnumerable<string> patterns) =>
        patterns.Any(p => Matches(name, p));

    public static bool Matches(string name, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        // The pattern is trimmed but the name is not.
        if (!pattern.Contains('*'))
        {
            return string.Equals(name, pattern.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // Each segment is escaped, so only * is special: " web*srv " becomes ^web.*srv$.
        var regex = "^" + string.Join(".*",
            pattern.Trim().Split('*').Select(Regex.Escape)) + "$";

        return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
    }
}
