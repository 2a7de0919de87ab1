using BrineRia.Platform;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Status = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;

namespace BrineRia.Tests;

/// <summary>
/// The real SmtcService on the SMTC stand-in. One class, so the process-wide manager is never
/// shared between tests running at once.
/// </summary>
public sealed class SmtcServiceTests : IDisposable
{
    static GlobalSystemMediaTransportControlsSessionManager Host => GlobalSystemMediaTransportControlsSessionManager.Host;
    readonly SmtcService service = new();
    readonly List<PlaybackSnapshot?> changes = [];

    public SmtcServiceTests()
    {
        Host.Reset();
        service.Changed += changes.Add;
    }

    /// <summary>
    /// The service is disposed before the reset, so it no longer listens while the sessions are
    /// cleared.
    /// </summary>
    public void Dispose() { service.Dispose(); Host.Reset(); }

    static GlobalSystemMediaTransportControlsSession Player(string app, string title, Status status = Status.Playing, IRandomAccessStreamReference? artwork = null, params string[] next)
    {
        var session = new GlobalSystemMediaTransportControlsSession(app);
        // The first track lasts 200 seconds and every queued track 180.
        session.Load(artwork, [(title, "Harbor Lights", "Blue Coast", 200), .. next.Select(t => (t, "Harbor Lights", "Blue Coast", 180.0))]);
        session.SetPlayback(status);
        Host.Add(session);
        return session;
    }

    [Fact]
    public async Task APlayingKnownPlayerIsReportedWithCleanedTrackPositionRateAndArtwork()
    {
        var artwork = new InMemoryStreamReference([1, 2, 3, 4]);
        // The padding and "(Official Audio)" are expected to be stripped from the reported title.
        var spotify = Player("Spotify.exe", " Morning Tide (Official Audio) ", artwork: artwork);
        spotify.SetPosition(42);
        spotify.SetPlayback(Status.Playing, 1.5);
        await service.StartAsync();
        var now = service.Current!;
        Assert.Equal(("Spotify.exe", "Morning Tide", "spotify", 200.0), (now.AppId, now.Track.Title, now.Track.Platform, now.Track.Duration));
        Assert.Equal((true, 42.0, 1.5), (now.Playing, now.Position, now.Rate));
        Assert.Equal([1, 2, 3, 4], now.ArtworkBytes);

        spotify.SetPlayback(Status.Paused);
        Assert.False(service.Current!.Playing);
        Assert.Same(service.Current, changes[^1]);
        // Pausing keeps the same track, so the artwork is not opened a second time.
        Assert.Equal(1, artwork.Opens);
    }

    [Fact]
    public async Task BlacklistedAppsAndNonMusicTabsArePassedOver()
    {
        // Zoom is blacklisted and the Meet tab is not music, so the paused Spotify session wins
        // over both playing ones.
        Player("Zoom.exe", "Meeting audio");
        Player("chrome.exe", "Weekly sync - Google Meet");
        Player("Spotify.exe", "Morning Tide", Status.Paused);
        await service.StartAsync();
        Assert.Equal("Spotify.exe", service.Current!.AppId);

        // The playing YouTube tab takes over, with " - YouTube" dropped and the track marked as a
        // music video.
        Player("msedge.exe", "Evening Tide - YouTube");
        var tab = service.Current!;
        Assert.Equal(("msedge.exe", "Evening Tide", "youtube", true), (tab.AppId, tab.Track.Title, tab.Track.Platform, tab.Track.IsMusicVideo));
    }

    [Fact]
    public async Task SelectionChoosesAsPlayerCatalogSays()
    {
        Player("vlc.exe", "Video Tide");
        var spotify = Player("Spotify.exe", "Morning Tide", Status.Paused);
        await service.StartAsync();
        Assert.Equal("Spotify.exe", service.Current!.AppId);
        // Under "all" the playing VLC session wins; under "auto" VLC is passed over, so removing
        // Spotify leaves nothing.
        await service.SelectAsync("all");
        Assert.Equal("vlc.exe", service.Current!.AppId);
        await service.SelectAsync("spotify");
        Assert.Equal("Spotify.exe", service.Current!.AppId);
        await service.SelectAsync("vlc");
        Assert.Equal("vlc.exe", service.Current!.AppId);
        // No player matches "apple", so Changed is raised with null.
        await service.SelectAsync("apple");
        Assert.Null(service.Current);
        Assert.Null(changes[^1]);
        await service.SelectAsync("auto");
        Host.Remove(spotify);
        Assert.Null(service.Current);
    }

    [Fact]
    public async Task ControlsReachTheSession()
    {
        var spotify = Player("Spotify.exe", "Morning Tide", next: "Evening Tide");
        await service.StartAsync();
        Assert.True(await service.SeekAsync(30));
        Assert.Equal(30, service.Current!.Position);
        Assert.True(await service.ToggleAsync());
        Assert.False(service.Current!.Playing);
        Assert.True(await service.NextAsync());
        Assert.Equal(("Evening Tide", 0.0), (service.Current!.Track.Title, service.Current.Position));
        Assert.True(await service.PreviousAsync());
        Assert.Equal("Morning Tide", service.Current!.Track.Title);
        // There is nothing before the first track.
        Assert.False(await service.PreviousAsync());

        spotify.Controls.IsPlaybackPositionEnabled = false;
        Assert.False(await service.SeekAsync(60));
        Assert.False(await service.SeekAsync(double.NaN));
        // A refused seek leaves the position at 0, where the previous-track step put it.
        Assert.Equal(0, service.Current!.Position);
    }

    [Fact]
    public async Task ArtworkIsReadOncePerKeyAndAFailingThumbnailCachesNull()
    {
        var broken = new InMemoryStreamReference([9], fails: true);
        var spotify = Player("Spotify.exe", "Morning Tide", artwork: broken, next: "Evening Tide");
        await service.StartAsync();
        spotify.SetPosition(10);
        spotify.SetPlayback(Status.Playing);
        Assert.Null(service.Current!.ArtworkBytes);
        // The failure is cached as null, so later position and playback changes don't reopen the
        // thumbnail.
        Assert.Equal(1, broken.Opens);
        await spotify.TrySkipNextAsync();
        Assert.Equal("Evening Tide", service.Current!.Track.Title);
        // A new track is a new key, so its artwork is read once more.
        Assert.Equal(2, broken.Opens);
    }

    [Fact]
    public async Task SessionEventsFiringTogetherKeepTheArtworkCacheWhole()
    {
        // Events come from many threads at once here, so the plain changes list is left out.
        service.Changed -= changes.Add;
        var errors = new List<string>();
        service.Error += e => { lock (errors) errors.Add(e); };
        var players = Enumerable.Range(0, 8).Select(i => Player("Spotify.exe", $"Tide {i}", Status.Paused, new InMemoryStreamReference([(byte)i]))).ToArray();
        await service.StartAsync();
        // Every session flips between playing and paused on each round of eight, from many threads
        // at once.
        Parallel.For(0, 50000, i => players[i % 8].SetPlayback(i / 8 % 2 == 0 ? Status.Playing : Status.Paused));
        Assert.Empty(errors);
        foreach (var p in players) p.SetPlayback(Status.Paused);
        players[5].SetPlayback(Status.Playing);
        // Once the storm ends, the playing session must still show its own artwork, not another
        // session's.
        Assert.Equal([5], service.Current!.ArtworkBytes);
    }
}
