/*
 * Fetches LRCLIB lyrics with a single search request. The rows become candidates with no lines for
 * Rank, and the picked row itself supplies the result. A row flagged instrumental gives an empty
 * document with Instrumental evidence. Otherwise only the row's synced lyrics are used, as
 * UserContribution, and a row without them gives null.
 */
using System.Text.Json.Nodes;
using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// LRCLIB: user-contributed synced lyrics. A record flagged instrumental gives Instrumental
/// evidence with no lines.
/// </summary>
public sealed class LrclibSource(HttpClient client) : HttpLyricsSource(client)
{
    const string Base = "https://lrclib.net";
    public override string Name => "LRCLIB";

    public override async Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken ct)
    {
        var rows = Rows(await JsonAsync(Url(Base + "/api/search", ("q", TrackMatcher.SearchQuery(track))), ct)).ToArray();
        var selected = Rank(track, rows.Select(row => Song(track, row, new LyricDocument([]))));
        var row = rows.FirstOrDefault(r => S(r["id"]) == selected?.Id);
        if (row is null) return null;
        // The instrumental flag is checked first, so such a row never reaches the null for empty
        // synced lyrics below.
        if (row["instrumental"]?.GetValue<bool>() == true) return Song(track, row, new LyricDocument([])) with { Evidence = LyricsEvidence.Instrumental };
        var synced = S(row["syncedLyrics"]);
        return synced.Length == 0 ? null : Song(track, row, LyricParser.Parse(synced)) with { Evidence = LyricsEvidence.UserContribution };
    }

    LyricsCandidate Song(Track track, JsonNode row, LyricDocument document) =>
        Candidate(track, "lrclib", S(row["id"]), S(row["trackName"]), S(row["artistName"]), S(row["albumName"]), D(row["duration"]), document);
}
