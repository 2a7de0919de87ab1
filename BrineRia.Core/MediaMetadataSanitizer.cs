using System.Text.RegularExpressions;

namespace BrineRia.Core;

/// <summary>
/// Tidies the title and artist that the media session reports and recognises web players from a
/// browser tab's title.
/// </summary>
public static class MediaMetadataSanitizer
{
    /// <summary>
    /// A web player's suffix on a browser tab's title, with the PlayerCatalog id it names.
    /// </summary>
    static readonly (Regex Suffix, string Platform)[] WebPlayers =
    [
        (new(@"\s*[-–|]\s*YouTube(?:\s+Music)?\s*$", RegexOptions.IgnoreCase), "youtube"),
        (new(@"\s*[-_|]\s*(?:哔哩哔哩|bilibili)\b.*$", RegexOptions.IgnoreCase), "bilibili"),
        (new(@"\s*[-–|•·]\s*Spotify\s*$", RegexOptions.IgnoreCase), "spotify"),
        (new(@"\s*[-–|]\s*(?:[^-–|]*\bon\s+)?SoundCloud\s*$", RegexOptions.IgnoreCase), "soundcloud"),
        (new(@"\s*[-–|]\s*网易云音乐\s*$"), "netease"),
        (new(@"\s*[-–|_]\s*QQ\s*音乐.*$", RegexOptions.IgnoreCase), "qq"),
        (new(@"\s*[-–|]\s*Apple\s+Music\s*$", RegexOptions.IgnoreCase), "apple"),
    ];

    static readonly Regex VideoNoise = new(
        @"\s*[\(\[（【]\s*(?:official\s+)?(?:music\s+video|video|audio|lyrics?\s+video|lyrics?|mv|m/v|visualizer|hd|4k|官方\s*mv|高清\s*mv)\s*[\)\]）】]",
        RegexOptions.IgnoreCase);

    static readonly Regex NonMusic = new(
        @"\b(?:google\s+meet|zoom\s+meeting|microsoft\s+teams|webinar|video\s+call|voice\s+call|incoming\s+call|live\s*stream|notification\s+sound)\b|腾讯会议|视频会议|视频通话|语音通话|直播中|正在直播|提示音",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The PlayerCatalog id of the web player a browser tab's title shows, or null.
    /// </summary>
    public static string? WebPlatform(string title) =>
        WebPlayers.FirstOrDefault(p => p.Suffix.IsMatch(title)).Platform;

    /// <summary>
    /// True for browser media that is plainly not music: a call, a meeting, a live stream or a
    /// notification sound.
    /// </summary>
    public static bool IsLikelyNonMusicBrowserEvent(string title) => NonMusic.IsMatch(title);

    /// <summary>
    /// Trims, drops a web player's suffix and video noise from the title and " - Topic" from the
    /// artist. An unknown player takes the web platform the title names; video sites mark the
    /// track as a music video. Unless keepAll, a likely non-music event gets a blank title.
    /// </summary>
    public static Track Clean(Track raw, bool keepAll)
    {
        var title = raw.Title.Trim();
        var web = WebPlatform(title);
        foreach (var (suffix, _) in WebPlayers) title = suffix.Replace(title, "");
        title = VideoNoise.Replace(title, "").Trim();
        var artist = Regex.Replace(raw.Artist.Trim(), @"\s+-\s+Topic$", "", RegexOptions.IgnoreCase);
        var platform = raw.Platform == "unknown" && web is not null ? web : raw.Platform;
        return raw with
        {
            Title = !keepAll && IsLikelyNonMusicBrowserEvent(title) ? "" : title,
            Artist = artist,
            Album = raw.Album.Trim(),
            Platform = platform,
            IsMusicVideo = raw.IsMusicVideo || (raw.Platform == "unknown" && web is "youtube" or "bilibili"),
        };
    }
}
