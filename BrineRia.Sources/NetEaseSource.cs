/*
 * Fetches NetEase lyrics in two requests sent with the site's referer: a song search, then the
 * lyric request for the picked row's id. The search rows become candidates with no lines for Rank.
 * Either flag, or an lrc that opens with the marker line, gives an empty document with
 * Instrumental evidence. Otherwise word-timed YRC is parsed first and LRC is the fallback. The
 * tlyric translation is attached to whichever document was kept.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// NetEase Cloud Music: its own catalogue. Word-timed YRC is preferred over LRC; the pure-music
/// and no-lyric markers give Instrumental evidence.
/// </summary>
public sealed class NetEaseSource(HttpClient client) : HttpLyricsSource(client)
{
    const string Base = "https://music.163.com";
    const string Referer = "https://music.163.com/";
    public override string Name => "NetEase";

    public override async Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken ct)
    {
        var search = await JsonAsync(Url(Base + "/api/search/pc", ("s", TrackMatcher.SearchQuery(track)), ("type", "1"), ("limit", "10"), ("offset", "0")), ct, referer: Referer);
        var rows = Rows(search?["result"]?["songs"]).ToArray();
        var selected = Rank(track, rows.Select(row => Song(track, row, new LyricDocument([]))));
        var row = rows.FirstOrDefault(r => S(r["id"]) == selected?.Id);
        if (row is null) return null;
        var lyric = await JsonAsync(Url(Base + "/api/song/lyric", ("id", S(row["id"])), ("lv", "-1"), ("kv", "-1"), ("tv", "-1"), ("yv", "-1")), ct, referer: Referer);
        var lrc = S(lyric?["lrc"]?["lyric"]);
        if (lyric?["pureMusic"]?.GetValue<bool>() == true || lyric?["nolyric"]?.GetValue<bool>() == true || lrc.StartsWith("[99:00.00]纯音乐", StringComparison.Ordinal))
            return Song(track, row, new LyricDocument([])) with { Evidence = LyricsEvidence.Instrumental };
        // Zero-length word records are spacers; left in, they would fail the word fit check.
        var yrc = Regex.Replace(S(lyric?["yrc"]?["lyric"]), @"\(\d+,0,\d+\)", "");
        // The ParseRich result is used only when it has at least one line. An empty YRC, or one
        // that yields no lines, falls back to the LRC text.
        var doc = yrc.Length > 0 && LyricParser.ParseRich(yrc, false) is { Lines.Count: > 0 } rich ? rich : Lrc(lrc);
        return doc.Lines.Count == 0 ? null : Song(track, row, Translated(doc, S(lyric?["tlyric"]?["lyric"])));
    }

    /// <summary>
    /// Search durations are in milliseconds, hence the division: 200000 becomes 200 seconds.
    /// </summary>
    LyricsCandidate Song(Track track, JsonNode row, LyricDocument document) =>
        Candidate(track, "netease", S(row["id"]), S(row["name"]), Artists(row["artists"]), S(row["album"]?["name"]), D(row["duration"]) / 1000, document) with { Evidence = LyricsEvidence.External };
}
