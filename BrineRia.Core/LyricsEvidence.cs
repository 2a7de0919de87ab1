namespace BrineRia.Core;

/// <summary>
/// What a candidate's lyrics rest on. TimelineAgreement and NativeInstrumentalMarker are the
/// engine's names for External and Instrumental and carry the same values.
/// </summary>
public enum LyricsEvidence
{
    TimedLyrics,
    External,
    Instrumental,
    UserContribution,
    TimelineAgreement = External,
    NativeInstrumentalMarker = Instrumental
}
