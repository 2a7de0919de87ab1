/*
 * Holds the data passed between lyric sources and the selector. Each source reports a SourceResult
 * that may carry a LyricsCandidate, and a SelectionDecision names the winning candidate together
 * with a reason and a string-to-string map of rejections.
 */
using System.Text.Json.Serialization;

namespace BrineRia.Core;

public sealed record LyricsCandidate
{
    /// <summary>
    /// System.Text.Json builds the record through this constructor and binds JSON properties to its
    /// parameters by name, so the parameter names must keep matching the property names.
    /// MatcherScore, Isrc, LiveIdentityVerified and Evidence default to 0, null, false and
    /// TimedLyrics.
    /// </summary>
    [JsonConstructor]
    public LyricsCandidate(string Provider, string Platform, string Id, string Title, string Artist, string Album, double Duration, LyricDocument Document, int MatcherScore = 0, string? Isrc = null, bool LiveIdentityVerified = false, LyricsEvidence Evidence = LyricsEvidence.TimedLyrics)
    {
        this.Provider = Provider;
        this.Platform = Platform;
        this.Id = Id;
        this.Title = Title;
        this.Artist = Artist;
        this.Album = Album;
        this.Duration = Duration;
        this.Document = Document;
        this.MatcherScore = MatcherScore;
        this.Isrc = Isrc;
        this.LiveIdentityVerified = LiveIdentityVerified;
        this.Evidence = Evidence;
    }

    /// <summary>
    /// This eleven-argument overload fixes Evidence to TimedLyrics for callers that pass every
    /// other value positionally.
    /// </summary>
    public LyricsCandidate(string Provider, string Platform, string Id, string Title, string Artist, string Album, double Duration, LyricDocument Document, int MatcherScore, string? Isrc, bool LiveIdentityVerified)
        : this(Provider, Platform, Id, Title, Artist, Album, Duration, Document, MatcherScore, Isrc, LiveIdentityVerified, LyricsEvidence.TimedLyrics)
    {
    }

    /// <summary>
    /// All properties are init-only, so a changed candidate is made with a with-expression, which
    /// copies all twelve values into a new instance.
    /// </summary>
    public string Provider { get; init; }
    public string Platform { get; init; }
    public string Id { get; init; }
    public string Title { get; init; }
    public string Artist { get; init; }
    public string Album { get; init; }
    public double Duration { get; init; }
    public LyricDocument Document { get; init; }
    public int MatcherScore { get; init; }
    public string? Isrc { get; init; }
    public bool LiveIdentityVerified { get; init; }
    public LyricsEvidence Evidence { get; init; }

    /// <summary>
    /// Allows positional deconstruction into twelve variables, in the same order as the main
    /// constructor's parameters.
    /// </summary>
    public void Deconstruct(out string Provider, out string Platform, out string Id, out string Title, out string Artist, out string Album, out double Duration, out LyricDocument Document, out int MatcherScore, out string? Isrc, out bool LiveIdentityVerified, out LyricsEvidence Evidence)
    {
        Provider = this.Provider;
        Platform = this.Platform;
        Id = this.Id;
        Title = this.Title;
        Artist = this.Artist;
        Album = this.Album;
        Duration = this.Duration;
        Document = this.Document;
        MatcherScore = this.MatcherScore;
        Isrc = this.Isrc;
        LiveIdentityVerified = this.LiveIdentityVerified;
        Evidence = this.Evidence;
    }
}
/// <summary>
/// Winner is the chosen candidate and Reason explains the choice. Rejected maps string keys to
/// string explanations.
/// </summary>
public sealed record SelectionDecision(LyricsCandidate Winner, string Reason, IReadOnlyDictionary<string, string> Rejected);
/// <summary>
/// Candidate is nullable, so readers must check it before use. Status and the optional Error
/// describe the outcome, and ElapsedMs stays 0 when no timing is passed.
/// </summary>
public sealed record SourceResult(string Provider, LyricsCandidate? Candidate, string Status, string? Error = null, double ElapsedMs = 0);
