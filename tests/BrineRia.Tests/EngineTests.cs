using BrineRia.Core;
using BrineRia.Sources;
using BrineRia.Stubs.LyricProviders;

namespace BrineRia.Tests;

public class EngineTests
{
    static readonly Track Tide = new("Morning Tide", "Harbor Lights", "Blue Coast", 200.4);
    readonly LyricServicesStandIn standIn = new();
    readonly LyricsEngine engine;

    public EngineTests() => engine = LyricsEngine.Create(new HttpClient(standIn));

    [Fact]
    public async Task ASongSeveralServicesCarryIsSelectedWithItsTranslation()
    {
        var result = await engine.FindAsync(Tide, CancellationToken.None);
        Assert.Equal("selected", result.Decision.Reason);
        var winner = result.Decision.Winner!;
        Assert.Equal(12, winner.Document.Normalized.Count);
        Assert.Equal("晨潮涌来", winner.Document.Normalized[0].Translation);
        Assert.NotEmpty(winner.Document.Normalized[0].Words!);
        Assert.All(result.Sources, s => Assert.Equal("candidate", s.Status));

        // A repeat lookup is served from the cache and hands back the same winner; force skips the
        // cache and reaches the services again.
        var again = await engine.FindAsync(Tide, CancellationToken.None);
        Assert.True(again.Cached);
        Assert.Equal(winner, again.Decision.Winner);
        var requests = standIn.Requests.Count;
        var forced = await engine.FindAsync(Tide, CancellationToken.None, force: true);
        Assert.False(forced.Cached);
        Assert.True(standIn.Requests.Count > requests);
    }

    public static TheoryData<string> SourceNames => ["LRCLIB", "NetEase", "QQ", "Kugou", "LRCMux", "Soda"];

    [Theory]
    [MemberData(nameof(SourceNames))]
    public async Task EverySourceFindsTheSongOnItsService(string name)
    {
        // An engine holding a single source shows what that source finds by itself, with no other
        // catalogue to agree with it.
        var engine = new LyricsEngine([name switch
        {
            "LRCLIB" => new LrclibSource(new HttpClient(standIn)), "NetEase" => new NetEaseSource(new HttpClient(standIn)),
            "QQ" => new QqSource(new HttpClient(standIn)), "Kugou" => new KugouSource(new HttpClient(standIn)),
            "LRCMux" => new LrcMuxSource(new HttpClient(standIn)), _ => new SodaSource(new HttpClient(standIn)),
        }]);
        var result = await engine.FindAsync(Tide, CancellationToken.None);
        var candidate = Assert.Single(result.Sources).Candidate!;
        Assert.Equal((name, "Morning Tide", 12), (candidate.Provider, candidate.Title, candidate.Document.Lines.Count));
        Assert.Equal("Don't you wait beside the pier", candidate.Document.Lines[2].Text);
        // Only these two services carry a translation for the third line.
        if (name is "NetEase" or "QQ") Assert.Equal("别在码头边等待", candidate.Document.Lines[2].Translation);
        Assert.Equal(name switch { "LRCLIB" => LyricsEvidence.UserContribution, "LRCMux" or "Soda" => LyricsEvidence.TimedLyrics, _ => LyricsEvidence.External }, candidate.Evidence);
        // A lone user contribution has no agreeing catalogue; every other source stands alone.
        Assert.Equal(name == "LRCLIB" ? "no_verified_candidate" : "selected", result.Decision.Reason);
    }

    [Fact]
    public async Task AnExplicitInstrumentalTitleEndsWithoutRequests()
    {
        // The title alone marks the track as instrumental, so no service is asked at all.
        var result = await engine.FindAsync(Tide with { Title = "Morning Tide (Instrumental)" }, CancellationToken.None);
        Assert.Equal("instrumental_recording", result.Decision.Reason);
        Assert.Empty(standIn.Requests);
    }

    [Fact]
    public async Task AnUnknownSongEndsWithoutWinnerAfterTheLrcMuxFallback()
    {
        var result = await engine.FindAsync(new Track("Nobody Knows This", "Nobody", "", 210), CancellationToken.None);
        Assert.Null(result.Decision.Winner);
        Assert.All(result.Sources, s => Assert.Equal("no_candidate", s.Status));
        Assert.Contains(result.Sources, s => s.Provider == "LRCMux");
        // A finished lookup with no winner is cached too, unlike one where a source failed.
        Assert.True((await engine.FindAsync(new Track("Nobody Knows This", "Nobody", "", 210), CancellationToken.None)).Cached);
    }

    [Fact]
    public async Task AFailingServiceIsReportedAsAnErrorRetriedAndNotCached()
    {
        var lantern = new Track("Lantern Harbor", "Mira Okafor", "Far Lights", 190);
        standIn.SetDown("qq");
        var failed = await engine.FindAsync(lantern, CancellationToken.None);
        Assert.Null(failed.Decision.Winner);
        Assert.Equal(("error", "network_or_tls_failure"), failed.Sources.Where(s => s.Provider == "QQ").Select(s => (s.Status, s.Error)).Single());
        // Two requests to the downed service mean one failed attempt is retried once before the
        // source reports an error.
        Assert.Equal(2, standIn.CountFor("qq"));

        standIn.SetDown("qq", false);
        var found = await engine.FindAsync(lantern, CancellationToken.None);
        // The failed lookup was not cached, so once the service is back the same track is looked
        // up afresh.
        Assert.False(found.Cached);
        Assert.Equal("QQ", found.Decision.Winner!.Provider);
    }

    [Fact]
    public async Task ALookupOverrideSearchesUnderItsTitle()
    {
        // The search uses the override's title and artist, not the channel-style title of the
        // track.
        var result = await engine.FindAsync(new Track("Tide (Live Session) | Some Channel", "Some Channel", "Blue Coast", 200, LyricsLookup: new("Morning Tide", "Harbor Lights")), CancellationToken.None);
        Assert.Equal("Morning Tide", result.Decision.Winner!.Title);
        Assert.Contains(standIn.Requests, r => r.StartsWith("lrclib /api/search?q=Morning", StringComparison.Ordinal));
    }

    [Fact]
    public async Task LrcMuxAloneGivesWordTimedLinesFromItsUpstream()
    {
        var result = await engine.FindAsync(new Track("Paper Moon Parade", "Ana Reyes", "Night Drive", 180), CancellationToken.None);
        var winner = result.Decision.Winner!;
        Assert.Equal(("LRCMux", "lrclib"), (winner.Provider, winner.Platform));
        var first = winner.Document.Lines[0];
        Assert.Equal((8.0, 22.0), (first.Start, first.End));
        Assert.Equal(["Paper ", "moon ", "above ", "the ", "parade"], first.Words!.Select(w => w.Text));
        // The line runs from 8.0 to 22.0 and holds five words, so an even split gives 14.0 / 5 =
        // 2.8 each; the second word starts at 10.8.
        Assert.Equal(8.0 + 14.0 / 5, first.Words![1].Start, 3);
    }

    [Fact]
    public async Task NetEasePureMusicMarkerEndsAsInstrumental()
    {
        // Here NetEase answers with a pure-music marker, which ends the lookup as instrumental.
        var result = await engine.FindAsync(new Track("Quiet Room", "Still Water", "Rooms", 150), CancellationToken.None);
        Assert.Equal("instrumental_recording", result.Decision.Reason);
        var netEase = result.Sources.Single(s => s.Provider == "NetEase").Candidate!;
        Assert.Equal(LyricsEvidence.Instrumental, netEase.Evidence);
    }
}
