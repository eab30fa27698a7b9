using System;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Matches <c>{Controller}/{Action}</c> keys against configured patterns. <c>*</c> is a wildcard for
/// any character sequence; a pattern with no wildcard must equal the key exactly.
/// </summary>
internal static class RateLimitPatternMatcher
{
    /// <summary>
    /// One compiled regex per distinct wildcard pattern, shared across threads; keys compare
    /// case-insensitively, matching the IgnoreCase regex.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Compiled =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="endpointKey"/> matches <paramref name="pattern"/>.</summary>
    public static bool IsMatch(string pattern, string endpointKey)
    {
        // Blank patterns or keys never match, so an empty member entry cannot pull every endpoint
        // into a group.
        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(endpointKey))
        {
            return false;
        }

        var canonical = pattern.Trim();

        // Patterns without a wildcard skip the regex and compare case-insensitively as whole
        // strings.
        if (canonical.IndexOf('*') < 0)
        {
            return string.Equals(canonical, endpointKey, StringComparison.OrdinalIgnoreCase);
        }

        return Compiled.GetOrAdd(canonical, ToRegex).IsMatch(endpointKey);
    }

    /// <summary>
    /// How precisely a pattern names its endpoints: literal characters outweigh wildcards, and an exact
    /// pattern outranks every wildcard pattern. Used to pick the most specific pattern when several match.
    /// </summary>
    public static int Specificity(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return 0;
        }

        var canonical = pattern.Trim();
        var literal = 0;

        for (var i = 0; i < canonical.Length; i++)
        {
            if (canonical[i] != '*')
            {
                literal++;
            }
        }

        // Exact patterns get 1000 added, e.g. "Account/New" scores 1011 and beats any wildcard
        // pattern of under 1000 literal characters.
        if (canonical.IndexOf('*') >= 0) return literal;
        return 1000 + literal;
    }

    private static Regex ToRegex(string pattern)
    {
        var builder = new StringBuilder("^");

        foreach (var ch in pattern)
        {
            // Every other character is escaped, so "." or "+" in a key are literal and only "*"
            // widens the match.
            builder.Append(ch == '*' ? ".*" : Regex.Escape(ch.ToString()));
        }

        // Anchored at both ends so a pattern must cover the whole key, not a substring of it.
        builder.Append('$');

        return new Regex(builder.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
