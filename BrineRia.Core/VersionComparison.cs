namespace BrineRia.Core;

public static class VersionComparison
{
    /// <summary>
    /// Negative when current is older than latest, zero when equal, positive when newer. A leading
    /// "v" and "+build" metadata are ignored, missing parts count as 0 ("1.2" equals "1.2.0"), and a
    /// pre-release ranks below its release ("1.0.0-beta.2" is older than "1.0.0").
    /// </summary>
    public static int Compare(string current, string latest)
    {
        var (leftCore, leftPre) = Split(current);
        var (rightCore, rightPre) = Split(latest);
        for (var i = 0; i < Math.Max(leftCore.Length, rightCore.Length); i++)
        {
            var order = Number(leftCore, i).CompareTo(Number(rightCore, i));
            if (order != 0) return order;
        }
        if (leftPre is null || rightPre is null) return (leftPre is null ? 1 : 0) - (rightPre is null ? 1 : 0);
        // Pre-release identifiers compare one by one: numbers numerically and below words, words
        // ordinally, and a shorter list that is a prefix of the other ranks lower.
        var left = leftPre.Split('.');
        var right = rightPre.Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var leftNumeric = long.TryParse(left[i], out var l);
            var rightNumeric = long.TryParse(right[i], out var r);
            var order = leftNumeric && rightNumeric ? l.CompareTo(r)
                : leftNumeric != rightNumeric ? (leftNumeric ? -1 : 1)
                : string.CompareOrdinal(left[i], right[i]);
            if (order != 0) return Math.Sign(order);
        }
        return left.Length.CompareTo(right.Length);
    }

    static (string[] Core, string? PreRelease) Split(string version)
    {
        var text = version.Trim().TrimStart('v', 'V');
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        var dash = text.IndexOf('-');
        return dash >= 0 ? (text[..dash].Split('.'), text[(dash + 1)..]) : (text.Split('.'), null);
    }

    static long Number(string[] parts, int index) => index < parts.Length && long.TryParse(parts[index], out var value) ? value : 0;
}
