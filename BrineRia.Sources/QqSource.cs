/*
 * Fetches QQ Music lyrics in two requests: a JSON-format song search, then the lyric query for the
 * picked row's songmid. The search rows become candidates with no lines for Rank. A nonzero
 * retcode or an empty lyric gives null. Otherwise the lyric and its translation are decoded from
 * base64 and from HTML entities, then parsed.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// QQ Music: its own catalogue. Lyric and translation arrive as base64 LRC holding XML entities.
/// </summary>
public sealed class QqSource(HttpClient client) : HttpLyricsSource(client)
{
    const string Base = "https://c.y.qq.com";
    public override string Name => "QQ";

    public override async Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken ct)
    {
        var search = await JsonAsync(Url(Base + "/soso/fcgi-bin/client_search_cp", ("w", TrackMatcher.SearchQuery(track)), ("p", "1"), ("n", "10"), ("format", "json")), ct);
        var rows = Rows(search?["data"]?["song"]?["list"]).ToArray();
        var selected = Rank(track, rows.Select(row => Song(track, row, new LyricDocument([]))));
        var row = rows.FirstOrDefault(r => S(r["songmid"]) == selected?.Id);
        if (row is null) return null;
        var lyric = await JsonAsync(Url(Base + "/lyric/fcgi-bin/fcg_query_lyric_new.fcg", ("songmid", S(row["songmid"])), ("g_tk", "5381"), ("format", "json")), ct, referer: "https://y.qq.com/");
        if (D(lyric?["retcode"]) != 0 || S(lyric?["lyric"]).Length == 0) return null;
        var doc = Lrc(Decode(S(lyric?["lyric"])));
        // An empty translation also passes through Decode, because an empty base64 string decodes
        // to an empty string.
        return doc.Lines.Count == 0 ? null : Song(track, row, Translated(doc, Decode(S(lyric?["trans"]))));
    }

    /// <summary>
    /// The order matters. The bytes are first read as UTF-8 text, and only then do entities become
    /// characters, so It&amp;#39;s becomes It's.
    /// </summary>
    static string Decode(string base64) => WebUtility.HtmlDecode(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));

    LyricsCandidate Song(Track track, JsonNode row, LyricDocument document) =>
        Candidate(track, "qq", S(row["songmid"]), S(row["songname"]), Artists(row["singer"]), S(row["albumname"]), D(row["interval"]), document) with { Evidence = LyricsEvidence.External };
}
