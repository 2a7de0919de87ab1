/*
 * Records describing a track and its timed lyrics; LyricDocument checks lyric timings for
 * anomalies and returns lines shifted by Offset and sorted by start.
 */
namespace BrineRia.Core;

public sealed record Track(string Title, string Artist, string Album, double Duration, bool IsMusicVideo = false, string Platform = "unknown", string? NativeId = null, string? Isrc = null, LocalLyricsLookup? LyricsLookup = null);

public sealed record LocalLyricsLookup(string Title, string Artist);

public sealed record LyricWord(double Start, double End, string Text);
public sealed record LyricLine(
    double Start,
    string Text,
    double? End = null,
    IReadOnlyList<LyricWord>? Words = null,
    string? Translation = null);

public sealed record LyricDocument(
    IReadOnlyList<LyricLine> Lines,
    double Offset = 0,
    bool? RawBackwardStarts = null)
{
    internal static bool BackwardStarts(IEnumerable<double> starts)
    {
        var previous = double.NegativeInfinity;
        foreach (var start in starts)
        {
            // A start may dip up to 0.25 below the previous one: after 10.0, 9.8 passes but 9.7
            // counts as backward.
            if (previous - start > 0.25)
                return true;
            previous = start;
        }
        return false;
    }

    public bool HasTimingAnomaly
    {
        get
        {
            // A supplied RawBackwardStarts overrides scanning Lines in their stored order.
            if (RawBackwardStarts ?? BackwardStarts(Lines.Select(line => line.Start)))
                return true;
            var ordered = Lines.OrderBy(line => line.Start).ToArray();
            var overlaps = ordered.Zip(ordered.Skip(1))
                .Count(pair => (pair.First.End ?? pair.First.Start) - pair.Second.Start > 0.25);
            // Lines without End use Start; 12 sorted lines need at least 3 overlapping neighbours.
            return overlaps >= 3 && overlaps * 4 >= ordered.Length;
        }
    }

    /// <summary>
    /// Offset 0.5 turns start 10.5 into 10.0, also for End and word times.
    /// </summary>
    public IReadOnlyList<LyricLine> Normalized => Lines
        .Select(l => l with { Start = l.Start - Offset, End = l.End is null ? null : l.End.Value - Offset, Words = l.Words?.Select(w => w with { Start = w.Start - Offset, End = w.End - Offset }).ToArray() })
        .OrderBy(l => l.Start)
        .ToArray();
}
