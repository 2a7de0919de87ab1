using System.Net;
using System.Text.Json.Nodes;
using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// LRCMux: an aggregator that resolves the track itself and answers with word-timed lines from
/// an upstream service, named as the candidate's platform. No upstream song id is exposed. "No lyrics found" (404) is no result.
/// </summary>
public sealed class LrcMuxSource(HttpClient client) : HttpLyricsSource(client)
{
    const string Base = "https://api.lrcmux.dev";
    public override string Name => "LRCMux";

    public override async Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken ct)
    {
        JsonNode? reply;
        try
        {
            reply = await JsonAsync(Url(Base + "/get", ("title", track.Title), ("artist", track.Artist), ("album", track.Album),
                ("duration", ((int)Math.Round(track.Duration)).ToString()), ("format", "json")), ct);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
        var lines = Rows(reply?["lines"]).Select(line => new LyricLine(D(line["start"]) / 1000, S(line["text"]),
            line["end"] is null ? null : D(line["end"]) / 1000,
            line["words"] is JsonArray words ? words.OfType<JsonNode>().Select(w => new LyricWord(D(w["start"]) / 1000, D(w["end"]) / 1000, S(w["text"]))).ToArray() : null)).ToArray();
        var info = reply?["track"];
        var candidate = Candidate(track, S(reply?["meta"]?["source"]?["id"]), "", S(info?["title"]), S(info?["artist"]), S(info?["album"]), D(info?["duration"]),
            new LyricDocument(lines.OrderBy(l => l.Start).ToArray())) with { Isrc = S(info?["isrc"]) is { Length: > 0 } isrc ? isrc : null };
        return lines.Length > 0 ? Rank(track, [candidate]) : null;
    }
}
