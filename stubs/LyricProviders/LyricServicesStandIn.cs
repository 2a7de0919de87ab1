// Stand-in for the six lyric services (LRCLIB, NetEase, QQ Music, Kugou, LRCMux, Soda): an
// HttpMessageHandler that answers, by host and path, the requests the sources make, from the songs
// of StandInCatalog, in each service's own reply shape. Nothing leaves the machine.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrineRia.Stubs.LyricProviders;

public sealed class LyricServicesStandIn(IReadOnlyList<StandInSong>? songs = null) : HttpMessageHandler
{
    readonly IReadOnlyList<StandInSong> songs = songs ?? StandInCatalog.Songs;
    readonly HashSet<string> down = [];
    readonly object gate = new();

    /// <summary>Every request seen, as "service path?query".</summary>
    public List<string> Requests { get; } = [];

    /// <summary>
    /// Sets a service down or up again. A down service's requests fail as a lost connection does.
    /// </summary>
    public void SetDown(string service, bool isDown = true) { lock (gate) { if (isDown) down.Add(service); else down.Remove(service); } }

    public int CountFor(string service) { lock (gate) return Requests.Count(r => r.StartsWith(service + " ", StringComparison.Ordinal)); }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        var service = uri.Host switch
        {
            "lrclib.net" => "lrclib",
            "music.163.com" => "netease",
            "c.y.qq.com" => "qq",
            "mobileservice.kugou.com" or "krcs.kugou.com" or "lyrics.kugou.com" => "kugou",
            "api.lrcmux.dev" => "lrcmux",
            "api.qishui.com" => "soda",
            _ => "",
        };
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        if (request.Content is FormUrlEncodedContent content)
        {
            var form = System.Web.HttpUtility.ParseQueryString(await content.ReadAsStringAsync(ct));
            foreach (var key in form.AllKeys) query[key] = form[key];
        }
        lock (gate)
        {
            Requests.Add($"{service} {uri.AbsolutePath}{uri.Query}");
            if (down.Contains(service)) throw new HttpRequestException("The connection was lost (stand-in service down).");
        }
        var reply = Answer(service, uri.Host + uri.AbsolutePath, query);
        if (reply is null) return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = Json(new { title = "Not Found", status = 404, detail = "no lyrics found" }) };
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = reply as HttpContent ?? Json(reply) };
    }

    static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    object? Answer(string service, string route, System.Collections.Specialized.NameValueCollection q)
    {
        string P(string key) => q[key] ?? "";
        // Every search reply comes from Search, which keeps a song only when its whole title,
        // letters and digits only, lies inside the query. The real LRCLIB, NetEase, QQ and Kugou
        // searches rank matches by title, artist and more. Here, a query that drops or misspells
        // the title finds nothing.
        return route switch
        {
            "lrclib.net/api/search" => Search(service, P("q")).Select(Lrclib).ToArray(),
            "music.163.com/api/search/pc" => new { code = 200, result = new { songCount = Search(service, P("s")).Count(), songs = Search(service, P("s")).Select(s => new { id = s.Id, name = s.Title, duration = (long)(s.Duration * 1000), artists = new[] { new { id = s.Id, name = s.Artist } }, album = new { id = s.Id, name = s.Album } }) } },
            "music.163.com/api/song/lyric" => Find(service, P("id"), s => s.Id.ToString()) is { } n ? NetEaseLyric(n) : new { code = 200, uncollected = true },
            "c.y.qq.com/soso/fcgi-bin/client_search_cp" => Jsonp(P("format"), new { code = 0, data = new { song = new { list = Search(service, P("w")).Select(s => new { songmid = "mid" + s.Id, songname = s.Title, albumname = s.Album, singer = new[] { new { name = s.Artist } }, interval = (int)s.Duration }) } } }),
            "c.y.qq.com/lyric/fcgi-bin/fcg_query_lyric_new.fcg" => Jsonp(P("format"), Find(service, P("songmid"), s => "mid" + s.Id) is { } s2
                ? new { retcode = 0, code = 0, subcode = 0, lyric = Base64(QqText(s2.Lrc)), trans = s2.Translation is null ? "" : Base64(QqText(s2.Translation)) }
                : (object)new { retcode = -1901, code = -1901, subcode = -1901 }),
            "mobileservice.kugou.com/api/v3/search/song" => new { status = 1, errcode = 0, data = new { info = Search(service, P("keyword")).Select(s => new { hash = "H" + s.Id, songname = s.Title, singername = s.Artist, filename = $"{s.Artist} - {s.Title}", album_name = s.Album, duration = (int)s.Duration }) } },
            "krcs.kugou.com/search" => new { status = 200, info = "OK", candidates = (Find(service, P("hash"), s => "H" + s.Id) is { } k ? new[] { k } : [])
                .Select(s => new { id = s.Id.ToString(), accesskey = "K" + s.Id, song = s.Title, singer = s.Artist, duration = (long)(s.Duration * 1000), score = 60, product_from = "official" }) },
            "lyrics.kugou.com/download" => Find(service, P("id"), s => s.Id.ToString()) is { } d && P("accesskey") == "K" + d.Id
                ? new { status = 200, info = "OK", charset = "utf8", fmt = "lrc", content = Base64("\uFEFF" + d.Lrc) }
                : new { status = 404, info = "not found", charset = "utf8", fmt = "lrc", content = "" },
            "api.lrcmux.dev/get" => songs.FirstOrDefault(s => s.Services.Contains(service) && Norm(s.Title) == Norm(P("title")) && Norm(s.Artist) == Norm(P("artist"))) is { } m ? LrcMux(m) : null,
            "api.qishui.com/luna/pc/search/track" => new { result_groups = new[] { new { data = Search(service, P("q")).Select(s => new { meta = new { item_type = "track" }, entity = new { track = SodaTrack(s) } }) } } },
            "api.qishui.com/luna/pc/track_v2" => Find(service, P("track_id"), s => "70" + s.Id) is { } t
                ? new { track = SodaTrack(t), lyric = new { type = "krc", content = string.Join('\n', Timed(t).Select(l => $"[{l.Start},{l.Duration}]" + string.Concat(l.Words.Select(w => $"<{w.Start - l.Start},{w.Duration},0>{w.Text}")))) } }
                : new { },
            _ => null,
        };
    }

    /// <summary>
    /// Songs of this service whose title, with letters and digits only, appears in the query.
    /// </summary>
    IEnumerable<StandInSong> Search(string service, string query) =>
        songs.Where(s => s.Services.Contains(service) && Norm(query).Contains(Norm(s.Title), StringComparison.Ordinal));

    StandInSong? Find(string service, string key, Func<StandInSong, string> id) => songs.FirstOrDefault(s => s.Services.Contains(service) && id(s) == key);

    static string Norm(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    static object Jsonp(string format, object value) => format == "json" ? value : new StringContent($"callback({JsonSerializer.Serialize(value)})");

    /// <summary>QQ writes lyric text with XML entities, e.g. an apostrophe as &amp;#39;.</summary>
    static string QqText(string lrc) => Regex.Replace(lrc, @"(?m)^(\[[^\]]*\])(.*)$", m => m.Groups[1].Value + WebUtility.HtmlEncode(m.Groups[2].Value));

    static object Lrclib(StandInSong s) => new { id = s.Id, trackName = s.Title, name = s.Title, artistName = s.Artist, albumName = s.Album, duration = s.Duration, instrumental = s.Instrumental,
        plainLyrics = s.Instrumental ? null : string.Join('\n', Timed(s).Select(l => l.Text)), syncedLyrics = s.Instrumental ? null : s.Lrc };

    static object NetEaseLyric(StandInSong s) => s.Instrumental
        ? new { code = 200, pureMusic = true, nolyric = true, lrc = new { version = 1, lyric = "[99:00.00]纯音乐，请欣赏\n" } }
        : new { code = 200, lrc = new { version = 3, lyric = s.Lrc }, tlyric = new { version = 1, lyric = s.Translation ?? "" },
            yrc = new { version = 2, lyric = string.Join('\n', Timed(s).Select(l => $"[{l.Start},{l.Duration}]" + string.Concat(l.Words.Select(w => $"({w.Start},{w.Duration},0){w.Text}")))) } };

    static object LrcMux(StandInSong s) => new
    {
        track = new { cover = new { }, isrc = $"XX00000000{s.Id:00}", title = s.Title, artist = s.Artist, album = s.Album, duration = (int)s.Duration },
        meta = new { source = new { id = s.Services.FirstOrDefault(x => x is "lrclib" or "netease" or "kugou") ?? "lrclib", name = "stand-in" }, level = s.Instrumental ? "none" : "word", instrumental = s.Instrumental },
        lines = Timed(s).Select(l => new { text = l.Text, start = l.Start, end = l.Start + l.Duration, words = l.Words.Select(w => new { text = w.Text, start = w.Start, end = w.Start + w.Duration }) }),
    };

    static object SodaTrack(StandInSong s) => new { id = "70" + s.Id, name = s.Title, duration = (long)(s.Duration * 1000), artists = new[] { new { id = "1", name = s.Artist } }, album = new { id = "2", name = s.Album } };

    /// <summary>
    /// The song's lines in milliseconds: each lasts until the next starts (the last 4 s), and its
    /// words share that span evenly, each keeping its trailing space.
    /// </summary>
    static List<(long Start, long Duration, string Text, List<(long Start, long Duration, string Text)> Words)> Timed(StandInSong s)
    {
        var lines = Regex.Matches(s.Lrc, @"(?m)^\[(\d+):(\d+(?:\.\d+)?)\](.*)$")
            .Select(m => ((long)Math.Round((int.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)) * 1000), m.Groups[3].Value.Trim())).ToArray();
        return lines.Select((l, i) =>
        {
            // The fixed 4 s for the last line and the even split of words differ from the real
            // NetEase and Soda replies, which time each word as sung. For example, a line at 12000
            // ms, with the next line at 26000 ms and five words, gives 2800 ms per word starting
            // at 12000, 14800, 17600, 20400 and 23200.
            var duration = i + 1 < lines.Length ? lines[i + 1].Item1 - l.Item1 : 4000;
            var words = Regex.Matches(l.Item2, @"\S+\s*").Select(m => m.Value).ToArray();
            var each = duration / Math.Max(1, words.Length);
            return (l.Item1, duration, l.Item2, words.Select((w, j) => (l.Item1 + j * each, each, w)).ToList());
        }).ToList();
    }
}
