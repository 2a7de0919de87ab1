/*
 * Fetches Kugou lyrics through three chained requests: a song search, a lyric-candidate lookup
 * keyed by the picked row's hash, and a download keyed by the chosen candidate's id and access
 * key. The search rows become candidates with no lines, only so that Rank can pick one. Any step
 * that finds nothing ends in null. A result carries the search row's metadata with External
 * evidence.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// Kugou: its own catalogue. Song search, then the song's lyric candidates (user uploads
/// skipped, closest duration first), then the plain LRC download.
/// </summary>
public sealed class KugouSource(HttpClient client) : HttpLyricsSource(client)
{
    public override string Name => "Kugou";

    public override async Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken ct)
    {
        var search = await JsonAsync(Url("http://mobileservice.kugou.com/api/v3/search/song", ("version", "9108"), ("plat", "0"), ("pagesize", "8"), ("showtype", "0"), ("keyword", TrackMatcher.SearchQuery(track))), ct);
        var rows = Rows(search?["data"]?["info"]).ToArray();
        var selected = Rank(track, rows.Select(row => Song(track, row, new LyricDocument([]))));
        // Rank hands back a candidate rather than a row, so the row is found again by its hash. A
        // null pick, or an id that no row has, gives null on the next line.
        var row = rows.FirstOrDefault(r => S(r["hash"]) == selected?.Id);
        if (row is null) return null;
        var found = await JsonAsync(Url("http://krcs.kugou.com/search", ("ver", "1"), ("man", "yes"), ("client", "pc"), ("hash", S(row["hash"])),
            ("keyword", S(row["singername"]) + " - " + S(row["songname"])), ("duration", ((long)(D(row["duration"]) * 1000)).ToString())), ct);
        // User uploads (ugc) are dropped. The candidate durations are in milliseconds and the
        // row's are in seconds, hence the division: 200500 against 200 differs by 0.5. Ties go to
        // the higher score.
        var best = Rows(found?["candidates"]).Where(c => S(c["product_from"]) != "ugc")
            .OrderBy(c => Math.Abs(D(c["duration"]) / 1000 - D(row["duration"]))).ThenByDescending(c => D(c["score"])).FirstOrDefault();
        if (best is null) return null;
        var download = await JsonAsync(Url("http://lyrics.kugou.com/download", ("ver", "1"), ("client", "pc"), ("id", S(best["id"])), ("accesskey", S(best["accesskey"])), ("fmt", "lrc"), ("charset", "utf8")), ct);
        var content = S(download?["content"]);
        if (D(download?["status"]) != 200 || content.Length == 0) return null;
        // The content is base64 UTF-8 text. A leading byte-order mark is trimmed so that the text
        // starts at its first stamp.
        var doc = Lrc(Encoding.UTF8.GetString(Convert.FromBase64String(content)).TrimStart('\uFEFF'));
        return doc.Lines.Count == 0 ? null : Song(track, row, doc);
    }

    LyricsCandidate Song(Track track, JsonNode row, LyricDocument document) =>
        Candidate(track, "kugou", S(row["hash"]), S(row["songname"]), S(row["singername"]), S(row["album_name"]), D(row["duration"]), document) with { Evidence = LyricsEvidence.External };
}
