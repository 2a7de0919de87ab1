namespace BrineRia.Core;

/// <summary>
/// What a candidate's lyrics rest on.
/// </summary>
public enum LyricsEvidence
{
    TimedLyrics,
    External,
    Instrumental,
    UserContribution
}
