// Stand-in data: the small song catalog the lyric-services stand-in (LyricServicesStandIn) answers
// from, in place of the six real services' catalogues.
namespace BrineRia.Stubs.LyricProviders;

/// <summary>
/// One song as the stand-in services know it. Lrc is "[mm:ss.xx]text" lines; Translation uses the
/// same stamps. Services lists which services carry it (lrclib, netease, qq, kugou, lrcmux, soda).
/// </summary>
public sealed record StandInSong(int Id, string Title, string Artist, string Album, double Duration, string Lrc,
    string[] Services, string? Translation = null, bool Instrumental = false);

public static class StandInCatalog
{
    static readonly string[] All = ["lrclib", "netease", "qq", "kugou", "lrcmux", "soda"];

    /// <summary>
    /// Stamps are evenly spaced at first + i × step seconds, so first 12 and step 14 give
    /// [00:12.00], [00:26.00], [00:40.00]. A real synced lyric follows the singing instead.
    /// </summary>
    static string Lines(double first, double step, params string[] texts) =>
        string.Join('\n', texts.Select((t, i) => { var s = first + i * step; return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[{(int)s / 60:00}:{s % 60:00.00}]{t}"); }));

    public static IReadOnlyList<StandInSong> Songs { get; } =
    [
        new(1, "Morning Tide", "Harbor Lights", "Blue Coast", 200,
            Lines(12, 14, "Morning tide is rolling in", "Gulls are calling out my name", "Don't you wait beside the pier",
                "Salt is drying on the glass", "Every wave returns the same", "Harbor lights are fading slow",
                "Hold the rope and pull me near", "Over water, under sky", "Sails are folding into night",
                "Morning tide will carry home", "Nothing lost and nothing sold", "Still the harbor lights remain"),
            All,
            Lines(12, 14, "晨潮涌来", "海鸥呼唤我的名字", "别在码头边等待", "玻璃上的盐正在干去", "每一道浪都同样归来", "港口的灯缓缓熄灭",
                "抓紧绳索拉我靠近", "越过水面，在天空下", "船帆折进夜色", "晨潮会把我带回家", "无所失也无所卖", "港口的灯依旧亮着")),
        new(2, "Paper Moon Parade", "Ana Reyes", "Night Drive", 180,
            Lines(8, 14, "Paper moon above the parade", "Lanterns swinging in the street", "Drums are marching through the rain",
                "Confetti sticking to my feet", "Paper moon is glowing bright", "Trumpets echo down the lane",
                "Every window lit tonight", "Paper moon above the town", "Streamers tangled in the trees",
                "Dancing till the moon comes down", "Paper moon parade goes on"),
            ["lrcmux"]),
        new(3, "Quiet Room", "Still Water", "Rooms", 150, "", ["netease", "lrclib"], Instrumental: true),
        new(4, "Lantern Harbor", "Mira Okafor", "Far Lights", 190,
            Lines(10, 15, "Lantern harbor call me home", "Fishing boats are coming in", "Ropes are coiled along the stone",
                "Lantern light upon the skin", "Tides are turning with the moon", "Nets are mended by the door",
                "Lantern harbor sing the tune", "Waves are washing up the shore"),
            ["qq"]),
    ];
}
