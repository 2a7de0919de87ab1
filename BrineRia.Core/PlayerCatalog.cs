/*
 * Decides which media sessions are accepted, using a session's source id, its title and the user's
 * player selection. Identify returns the first catalogued profile with a token that appears
 * anywhere in the id, ignoring case, so array order settles overlaps. Allows first drops
 * blacklisted apps and browser events judged non-music. It then applies the selection: "all"
 * admits everything left, and "auto" admits catalogued players not marked manual-only plus
 * browsers whose title yields a web platform other than bilibili. Any other value must equal a
 * profile id or that web platform.
 */
namespace BrineRia.Core;

public sealed record PlayerProfile(string Id, string Label, string Group, string[] Tokens, bool ManualOnly = false);
public static class PlayerCatalog
{
    /// <summary>
    /// Tokens are matched as case-insensitive substrings of the session id. Profiles with
    /// ManualOnly set to true do not pass the catalogued-player branch of the "auto" selection.
    /// </summary>
    public static readonly PlayerProfile[] Players =
    [
        // 第一组：七款主流播放器（默认自动）
        new("spotify","Spotify","主流播放器",["spotify"]),new("apple","Apple Music","主流播放器",["applemusic","appleinc.applemusic"]),
        new("youtube","YouTube Music","主流播放器",["youtube","th-ch","ytmdesktop"]),new("netease","网易云音乐","主流播放器",["cloudmusic","netease"]),new("qq","QQ 音乐","主流播放器",["qqmusic"]),new("soda","汽水音乐","主流播放器",["sodamusic","汽水"]),new("kugou","酷狗音乐","主流播放器",["kugou"]),
        // 第二组：九款国内与开源播放器
        new("kuwo","酷我音乐","国内与开源播放器",["kuwo"]),new("migu","咪咕音乐","国内与开源播放器",["migu"]),new("bodian","波点音乐","国内与开源播放器",["bodian"]),new("qianqian","千千音乐","国内与开源播放器",["qianqian","ttplayer"]),new("lx","洛雪音乐（LX Music）","国内与开源播放器",["lx-music","lxmusic"]),new("yesplay","YesPlayMusic","国内与开源播放器",["yesplaymusic"]),new("alger","AlgerMusicPlayer","国内与开源播放器",["algermusic"]),new("listen1","Listen 1","国内与开源播放器",["listen1","listen 1"]),new("splayer","SPlayer","国内与开源播放器",["splayer"]),
        // 第三组：十六款海外 / 发烧友 / 自建库
        new("tidal","TIDAL","海外、发烧友与自建库",["tidal"]),new("amazon","Amazon Music","海外、发烧友与自建库",["amazonmusic","amazon.music"]),new("deezer","Deezer","海外、发烧友与自建库",["deezer"]),new("qobuz","Qobuz","海外、发烧友与自建库",["qobuz"]),new("plexamp","Plexamp","海外、发烧友与自建库",["plexamp"]),new("cider","Cider","海外、发烧友与自建库",["cider"]),new("soundcloud","SoundCloud","海外、发烧友与自建库",["soundcloud"]),new("bandcamp","Bandcamp","海外、发烧友与自建库",["bandcamp"]),new("foobar","foobar2000","海外、发烧友与自建库",["foobar2000"]),new("audirvana","Audirvana","海外、发烧友与自建库",["audirvana"]),new("roon","Roon","海外、发烧友与自建库",["roon"]),new("vox","VOX","海外、发烧友与自建库",["vox"]),new("feishin","Feishin","海外、发烧友与自建库",["feishin"]),new("supersonic","Supersonic","海外、发烧友与自建库",["supersonic"]),new("aimp","AIMP","海外、发烧友与自建库",["aimp"]),new("musicbee","MusicBee","海外、发烧友与自建库",["musicbee"]),
        // 第四组：视频播放器与媒体中心（系统默认排除，可自助勾选）
        new("vlc","VLC","视频与媒体（仅手动）",["vlc"],true),new("potplayer","PotPlayer","视频与媒体（仅手动）",["potplayer"],true),new("mpv","mpv","视频与媒体（仅手动）",["mpv"],true),new("bilibili","Bilibili 桌面端","视频与媒体（仅手动）",["bilibili","哔哩"],true)
    ];
    /// <summary>
    /// Entries are checked by substring, so any id containing one, such as "Zoom.exe" containing
    /// "zoom", is refused by Allows whatever the selection.
    /// </summary>
    private static readonly string[] Blacklist = ["zoom","msteams","microsoftteams","microsoft.teams","wemeetapp","wechat","weixin","discord","slack","obs"];
    public static bool IsBlacklisted(string id) => Blacklist.Any(b => id.Contains(b, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// This is a case-insensitive substring test against browser process and package names. The
    /// array is built anew on each call.
    /// </summary>
    public static bool IsBrowser(string id) => new[] { "msedge", "chrome", "firefox", "brave", "arc.exe", "arc_", "thebrowsercompany.arc" }
        .Any(s => id.Contains(s, StringComparison.OrdinalIgnoreCase));
    public static PlayerProfile? Identify(string id) => Players.FirstOrDefault(p => p.Tokens.Any(t => id.Contains(t, StringComparison.OrdinalIgnoreCase)));
    public static bool Allows(string id, string title, string selection)
    {
        // && binds tighter than ||, so this reads as blacklisted, or a browser with a non-music
        // title. Being a browser alone does not cause rejection here.
        if (IsBlacklisted(id) || IsBrowser(id) && MediaMetadataSanitizer.IsLikelyNonMusicBrowserEvent(title))
            return false;
        var p = Identify(id);
        // "all" accepts every session that passed the check above, whether or not Identify found a
        // profile.
        if (selection == "all") return true;
        // A specific selection such as "spotify" accepts only that profile's sessions, or a
        // browser whose title WebPlatform returns the same string.
        if (selection != "auto")
            return p?.Id == selection || (IsBrowser(id) && MediaMetadataSanitizer.WebPlatform(title) == selection);
        // Under "auto", a catalogued player passes unless it is manual-only.
        if (p is not null && !p.ManualOnly) return true;
        // Otherwise only a browser with a recognised web platform passes, and bilibili is left
        // out, like the manual-only Bilibili profile in the catalog.
        return IsBrowser(id) && MediaMetadataSanitizer.WebPlatform(title) is { } platform && platform != "bilibili";
    }
}
