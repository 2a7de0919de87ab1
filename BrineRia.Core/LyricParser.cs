/*
 * Parses timed lyric text into a LyricDocument. Parse handles lines carrying one or more
 * [mm:ss.xx] stamps, optional inline <mm:ss.xx> word ticks and an [offset:ms] tag. ParseRich
 * handles [startMs,durationMs] line records followed by word records, in either KRC angle-bracket
 * form or YRC parenthesis form. Both parsers sort lines by start and pass line starts in their
 * unsorted input order to LyricDocument.BackwardStarts.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace BrineRia.Core;

public static partial class LyricParser {
    /// <summary>
    /// Minutes take one to three digits; seconds take exactly two digits plus an optional fraction
    /// of up to three digits.
    /// </summary>
    [GeneratedRegex(@"\[(\d{1,3}):(\d{2}(?:\.\d{1,3})?)\]")]
    private static partial Regex Stamp();
    [GeneratedRegex(@"<(\d{1,3}):(\d{2}(?:\.\d{1,3})?)>")]
    private static partial Regex InlineStamp();
    [GeneratedRegex(@"\[offset:([+-]?\d+)\]", RegexOptions.IgnoreCase)]
    private static partial Regex OffsetTag();
    [GeneratedRegex(@"^\[(\d+),(\d+)\](.*)$")]
    private static partial Regex RichLine();
    [GeneratedRegex(@"<(\d+),(\d+),\d+>([^<]*)")]
    private static partial Regex KrcWord();
    [GeneratedRegex(@"\((\d+),(\d+),\d+\)([^\(]*)")]
    private static partial Regex YrcWord();
    /// <summary>
    /// Converts the minute and second groups to seconds; [01:02.50] gives 1 * 60 + 2.5 = 62.5.
    /// </summary>
    private static double Time(Match m) => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
        + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
    public static LyricDocument Parse(string text) {
        var offsetMatch = OffsetTag().Match(text);
        // Only the first offset tag in the text counts, converted from milliseconds; [offset:-250]
        // gives -0.25. It is stored on the document and not added to any start.
        var offset = offsetMatch.Success ? double.Parse(offsetMatch.Groups[1].Value,
            CultureInfo.InvariantCulture) / 1000.0 : 0;
        var lines = new List<LyricLine>();
        var rawStarts = new List<double>();
        // Lines without a numeric stamp are skipped, including metadata tags such as [ar:...].
        foreach (var raw in text.Replace("\r", "").Split('\n')) {
            var stamps = Stamp().Matches(raw);
            if (stamps.Count == 0) {
                continue;
            }
            // Only stamps directly adjacent to one another at the start of the line are gathered.
            // For [00:10.00][01:20.00]Hi, the starts are 10 and 80 and the content is Hi; a later
            // stamp that is not adjacent ends the group and stays in the content. Only the first
            // start of each line goes into rawStarts.
            var index = stamps[0].Index + stamps[0].Length;
            var starts = new List<double> { Time(stamps[0]) };
            rawStarts.Add(starts[0]);
            foreach (Match stamp in stamps.Cast<Match>().Skip(1)) {
                if (stamp.Index != index) {
                    break;
                }
                starts.Add(Time(stamp));
                index += stamp.Length;
            }
            var content = raw[index..].Trim();
            // Inline ticks like `<mm:ss.xx>` time the words; left literal, the renderer
            // would show them as visible text. A word needs a following tick that is
            // not earlier than its own.
            var ticks = InlineStamp().Matches(content);
            var words = new List<LyricWord>();
            for (var i = 0; i < ticks.Count; i++) {
                var tick = ticks[i];
                var next = i + 1 < ticks.Count ? ticks[i + 1] : null;
                // A word's text runs from its tick to the next tick. For
                // <00:01.00>Hel<00:01.50>lo<00:02.00>, the words are Hel from 1 to 1.5 and lo from
                // 1.5 to 2; text after the last tick has no end time and is not made into a word.
                var t = content[(tick.Index + tick.Length)..(next?.Index ?? content.Length)];
                if (t.Length > 0 && next is not null && Time(next) >= Time(tick)) {
                    words.Add(new LyricWord(Time(tick), Time(next), t));
                }
            }
            var visible = InlineStamp().Replace(content, "");
            // Repeated bracket groups share the same words; each start gets its own
            // copy, shifted by its distance from the first start.
            foreach (var start in starts) {
                var delta = start - starts[0];
                var shifted = words.Select(w => w with { Start = w.Start + delta, End = w.End + delta }).ToArray();
                // The line end is the last tick shifted by delta, and is set only when there are
                // at least two ticks; otherwise it is null.
                lines.Add(new LyricLine(start, visible, ticks.Count > 1
                    ? Time(ticks[^1]) + delta : null, shifted));
            }
        }
        return new LyricDocument(lines.OrderBy(l => l.Start).ToArray(), offset, LyricDocument.BackwardStarts(rawStarts));
    }
    public static LyricDocument ParseRich(string text, bool krc) {
        var lines = new List<LyricLine>();
        foreach (var raw in text.Replace("\r", "").Split('\n')) {
            var m = RichLine().Match(raw);
            if (!m.Success) {
                continue;
            }
            // Both numbers are milliseconds; [10000,2000] gives start 10 and duration 2.
            var start = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
            var duration = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / 1000.0;
            // The third number of each word record is ignored, and a word's text runs up to the
            // next < or ( character.
            var words = (krc ? KrcWord() : YrcWord()).Matches(m.Groups[3].Value).Select(w => {
                var t = double.Parse(w.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0
                    + (krc ? start : 0); // KRC offsets are line-relative; YRC is absolute
                return new LyricWord(t, t + double.Parse(w.Groups[2].Value,
                    CultureInfo.InvariantCulture) / 1000, w.Groups[3].Value);
            }).ToArray();
            // Lines that match the header but contain no word records are dropped entirely.
            if (words.Length == 0) {
                continue;
            }
            // Records outside the line's own [start, start+duration] are corrupt;
            // emit the line word-less rather than clamping them. A small epsilon
            // absorbs ms rounding of record edges.
            var wordsFit = words.All(w => w.Start >= start && w.End >= w.Start
                && w.End <= start + duration + 0.002);
            // The visible text is the concatenated word texts, kept even when the words are
            // rejected.
            lines.Add(new LyricLine(start,
                string.Concat(words.Select(w => w.Text)), start + duration, wordsFit ? words : null));
        }
        // Rich formats carry no offset tag, so the offset is always zero.
        return new LyricDocument(lines.OrderBy(l => l.Start).ToArray(), 0,
            LyricDocument.BackwardStarts(lines.Select(l => l.Start)));
    }
}
