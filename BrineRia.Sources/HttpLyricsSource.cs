/*
 * Base for lyric sources that query HTTP JSON APIs. JsonAsync fetches a size-capped response and
 * parses it, and small helpers read loosely typed JSON fields. Candidate scores a hit against the
 * requested track, and Ranked filters and orders the hits so a subclass's FetchAsync can pick one.
 * Lrc and Translated turn LRC text into a LyricDocument and attach translation lines by start
 * time.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using BrineRia.Core;

namespace BrineRia.Sources;

public abstract class HttpLyricsSource(HttpClient client) : ILyricsSource
{
    public abstract string Name { get; }
    public abstract Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken cancellationToken);

    /// <summary>
    /// Sends a GET, or a POST when content is given, and returns parsed JSON. The observe callback
    /// gets the status with size 0 before a failing status throws, and the status with the body
    /// length once the body is read. When a callback is set, an empty 200 body gives an empty
    /// JsonObject instead of a parse error.
    /// </summary>
    protected async Task<JsonNode?> JsonAsync(string url, CancellationToken ct, HttpContent? content = null, string? referer = null, string? userAgent = null, Action<HttpStatusCode, int>? observe = null)
    {
        using var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = content };
        request.Headers.TryAddWithoutValidation("User-Agent", userAgent ?? "BrineRia/0.9.0 (Windows)");
        if (referer != null) request.Headers.Referrer = new Uri(referer);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) observe?.Invoke(response.StatusCode, 0);
        response.EnsureSuccessStatusCode();
        // The 4 MiB limit is checked against the declared length first and checked again while
        // streaming, because Content-Length may be absent.
        if (response.Content.Headers.ContentLength is > 4 * 1024 * 1024) throw new InvalidDataException("Response too large");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192]; int count;
        while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            if (bytes.Length + count > 4 * 1024 * 1024) throw new InvalidDataException("Response too large");
            bytes.Write(buffer, 0, count);
        }
        observe?.Invoke(response.StatusCode, (int)bytes.Length);
        if (observe != null && response.StatusCode == HttpStatusCode.OK && bytes.Length == 0) return new JsonObject();
        var text = Encoding.UTF8.GetString(bytes.ToArray()).Trim();
        // Text that does not start with { or [ is treated as a wrapper such as a callback call,
        // and the JSON is taken between the first '(' and the last ')'. For example, cb({"a":1});
        // yields {"a":1}.
        if (!text.StartsWith('{') && !text.StartsWith('[')) { var start = text.IndexOf('('); var end = text.LastIndexOf(')'); if (start < 0 || end <= start) throw new InvalidDataException("Invalid response envelope"); text = text[(start + 1)..end]; }
        return JsonNode.Parse(text) ?? throw new InvalidDataException("Empty response");
    }

    /// <summary>
    /// Keys and values are both URL-encoded, so Url("/s", ("q", "a b")) gives "/s?q=a+b".
    /// </summary>
    protected static string Url(string baseUrl, params (string, string)[] query) =>
        baseUrl + "?" + string.Join('&', query.Select(p => WebUtility.UrlEncode(p.Item1) + "=" + WebUtility.UrlEncode(p.Item2)));

    protected static string S(JsonNode? n) => n?.ToString() ?? "";
    /// <summary>
    /// Missing or non-numeric values give 0, and the invariant culture makes "3.5" parse the same
    /// under every locale.
    /// </summary>
    protected static double D(JsonNode? n) => double.TryParse(S(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    /// <summary>
    /// Non-array nodes, null included, give an empty sequence, and null array elements are skipped.
    /// </summary>
    protected static IEnumerable<JsonNode> Rows(JsonNode? n) => n is JsonArray a ? a.OfType<JsonNode>() : [];
    protected static string Artists(JsonNode? n) => string.Join(", ", Rows(n).Select(a => S(a["name"])));
    protected static LyricsCandidate? Rank(Track track, IEnumerable<LyricsCandidate> candidates) => Ranked(track, candidates).FirstOrDefault();

    /// <summary>
    /// Keeps candidates that score at least 82 and are not rejected on identity. If any of those
    /// share the album and lie within 2 seconds of the track's duration, only they go on. After
    /// duplicates are collapsed, a lead under 6 points between the first two returns an empty list.
    /// For example, scores 90 and 86 give no result, while 92 and 85 keep the list.
    /// </summary>
    protected static IReadOnlyList<LyricsCandidate> Ranked(Track track, IEnumerable<LyricsCandidate> candidates)
    {
        var trusted = candidates
            .Where(c => c.MatcherScore >= 82 && TrackMatcher.IdentityRejection(track, c.Title, c.Artist, c.Album, c.Duration) is null)
            .ToArray();
        var sameAlbum = trusted.Where(c => TrackMatcher.AlbumMatches(c.Album, track) && Math.Abs(c.Duration - track.Duration) <= 2).ToArray();
        var ranked = TrackMatcher.CollapseRecordingDuplicates(track, sameAlbum.Length != 0 ? sameAlbum : trusted);
        return ranked is [var winner, var runner, ..] && winner.MatcherScore - runner.MatcherScore < 6 ? [] : ranked;
    }

    /// <summary>
    /// Parses LRC after rewriting "[mm:ss:xx]" stamps to "[mm:ss.xx]", the form LyricParser reads.
    /// </summary>
    protected static LyricDocument Lrc(string text) =>
        LyricParser.Parse(System.Text.RegularExpressions.Regex.Replace(text, @"\[(\d{1,3}):(\d{2}):(\d{1,3})\]", "[$1:$2.$3]"));

    /// <summary>
    /// Gives each line the translation whose LRC line starts at the same time (within 50 ms).
    /// </summary>
    protected static LyricDocument Translated(LyricDocument doc, string? translationLrc)
    {
        // A null or blank translation returns the document unchanged.
        if (string.IsNullOrWhiteSpace(translationLrc)) return doc;
        // Blank translation lines are dropped so an empty timed line can never become a line's
        // translation.
        var translations = Lrc(translationLrc).Lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).ToArray();
        // The first translation within 50 ms wins, and lines without a match keep their existing
        // Translation.
        return doc with { Lines = doc.Lines.Select(line => translations.FirstOrDefault(t => Math.Abs(t.Start - line.Start) <= 0.05) is { } t
            ? line with { Translation = t.Text } : line).ToArray() };
    }

    /// <summary>
    /// The score uses only title, artist and duration, and the album is passed through unscored.
    /// </summary>
    protected LyricsCandidate Candidate(Track track, string platform, string id, string title, string artist, string? album, double duration, LyricDocument doc) =>
        new(Name, platform, id, title, artist, album, duration, doc, TrackMatcher.Score(track, title, artist, duration));
}
