/*
 * Holds six short Chinese phrases, exposed as a read-only list.
 */
namespace BrineRia.Core;

public static class MicroAnimationCatalog
{
    public static IReadOnlyList<string> Phrases { get; } = ["歌词跑丢了…", "先听一会儿旋律吧", "这句藏在黑胶纹路里", "正在把歌词捞回来", "换个姿势继续听", "留一点空白给音乐"];
}
