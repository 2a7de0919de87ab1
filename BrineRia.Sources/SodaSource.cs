/*
 * Fetches lyrics from one JSON API in two steps: a track search ranked by the base class, then a
 * POST for the chosen track's details and lyric. Every request adds fixed client parameters and
 * random per-process identifiers. Each request also reports its outcome to a shared
 * EmptyResponseCircuit, which stops requests for 30 minutes after three consecutive empty 200
 * responses.
 */
using System.Text.Json.Nodes;
using BrineRia.Core;

namespace BrineRia.Sources;

public sealed class SodaSource(HttpClient client) : HttpLyricsSource(client)
{
    const string Base = "https://api.qishui.com";
    /// <summary>
    /// Generated once per process and shared by all instances, so every request carries the same
    /// identifiers.
    /// </summary>
    static readonly string Device = $"738{Random.Shared.Next(10000000, 100000000)}{Random.Shared.Next(10000000, 100000000)}";
    static readonly string Install = $"739{Random.Shared.Next(10000000, 100000000)}{Random.Shared.Next(10000000, 100000000)}";
    static readonly EmptyResponseCircuit Circuit = new();
    /// <summary>
    /// A thread-safe streak counter whose times are milliseconds from Environment.TickCount64.
    /// </summary>
    public sealed class EmptyResponseCircuit
    {
        readonly object gate = new();
        int consecutive;
        long blockedUntil;
        public bool AllowsRequest(long nowMs) { lock (gate) return nowMs >= blockedUntil; }
        public void Observe(int? status, int size, long nowMs)
        {
            lock (gate)
            {
                // Observations during a block are ignored, so the streak starts from zero once the
                // block ends.
                if (nowMs < blockedUntil) return;
                // Any other outcome, including a failure with a null status, resets the streak.
                // For example, 200/0, 200/0, 404, 200/0 leaves the count at 1.
                consecutive = status == 200 && size == 0 ? consecutive + 1 : 0;
                if (consecutive != 3) return;
                consecutive = 0;
                // 1,800,000 ms is 30 minutes.
                blockedUntil = nowMs + 1_800_000;
            }
        }
    }
    public override string Name => "Soda";

    static string Endpoint(string path, params (string, string)[] query)
    {
        List<(string, string)> values = [("aid", "386088"), ("app_name", "luna_pc"),
            ("device_id", Device), ("install_id", Install), ("did", Device), ("iid", Install),
            ("device_platform", "PC"), ("device_type", "pc"), ("version_code", "2.1.0"), ("version_name", "2.1.0")];
        values.AddRange(query);
        return Url(Base + path, [.. values]);
    }

    async Task<JsonNode?> LoadAsync(string endpoint, CancellationToken ct, HttpContent? content = null)
    {
        // While blocked this returns null instead of throwing, so FetchAsync finds no rows and
        // returns null.
        if (!Circuit.AllowsRequest(Environment.TickCount64)) return null;
        var observed = false;
        // The observed flag keeps a failing status, which the callback already reported, from
        // being counted twice. Other exceptions, such as network errors, reset the streak, and
        // cancellations are not recorded.
        try { return await JsonAsync(endpoint, ct, content, "https://api.qishui.com/", "LunaPC/2.1.0(12292405)",
            (status, size) => { observed = true; Circuit.Observe((int)status, size, Environment.TickCount64); }); }
        catch when (!observed && !ct.IsCancellationRequested) { Circuit.Observe(null, 0, Environment.TickCount64); throw; }
    }

    public override async Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken ct)
    {
        var result = await LoadAsync(Endpoint("/luna/pc/search/track", ("q", track.Title + " " + track.Artist),
            ("cursor", ""), ("search_id", ""), ("search_method", "input")), ct);
        // Only result items typed as track are kept, and each gets an empty document because only
        // metadata is scored at this stage.
        var songs = Rows(result?["result_groups"]).SelectMany(group => Rows(group["data"]))
            .Where(item => S(item["meta"]?["item_type"]) == "track").Select(item => item["entity"]?["track"])
            .OfType<JsonNode>().Select(row => Song(track, row, new LyricDocument(Array.Empty<LyricLine>(), 0)));
        var selected = Rank(track, songs);
        if (selected?.Id is not { Length: > 0 } id) return null;
        using var body = new FormUrlEncodedContent(new Dictionary<string, string> { ["track_id"] = id, ["media_type"] = "track", ["queue_type"] = "" });
        var detail = await LoadAsync(Endpoint("/luna/pc/track_v2"), ct, body);
        var row = detail?["track"];
        // The detail must describe the same id that was requested.
        if (row == null || S(row["id"]) != id) return null;
        var lyric = detail?["lyric"]; var raw = S(lyric?["content"]);
        // A "krc" lyric goes through the rich parser, and any other type is parsed as plain LRC.
        var doc = S(lyric?["type"]).Equals("krc", StringComparison.OrdinalIgnoreCase) ? LyricParser.ParseRich(raw, true) : LyricParser.Parse(raw);
        var candidate = Song(track, row, doc);
        // The score is checked again with the detail metadata, and at least one lyric line is
        // required.
        return candidate.MatcherScore >= 82 && doc.Lines.Count > 0 ? candidate : null;
    }

    /// <summary>
    /// The duration arrives in milliseconds and is divided by 1000 to give seconds.
    /// </summary>
    LyricsCandidate Song(Track track, JsonNode row, LyricDocument document) =>
        Candidate(track, "soda", S(row["id"]), S(row["name"]), Artists(row["artists"]), S(row["album"]?["name"]), D(row["duration"]) / 1000, document);
}
