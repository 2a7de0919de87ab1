namespace BrineRia.App;

/// <summary>行级歌词展示对象。</summary>
public sealed record LyricView(string DisplayText, double Time)
{
}
