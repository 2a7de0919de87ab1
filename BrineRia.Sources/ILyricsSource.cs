using BrineRia.Core;

namespace BrineRia.Sources;

/// <summary>
/// One lyric service. Name is the provider name the engine and the selection compare.
/// </summary>
public interface ILyricsSource
{
    string Name { get; }
    Task<LyricsCandidate?> FetchAsync(Track track, CancellationToken cancellationToken);
}
