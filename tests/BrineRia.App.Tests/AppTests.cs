using System.Net;
using System.Text;
using System.Text.Json;
using BrineRia.App;
using BrineRia.App.Overlays;

namespace BrineRia.App.Tests;

/// <summary>Answers every request with one fixed status and body, in place of the release and announcement feeds.</summary>
sealed class FeedHandler(HttpStatusCode status, string body) : HttpMessageHandler
{
    public List<Uri?> Requests { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request.RequestUri);
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}

public class UpdateServiceTests
{
    const string Release = """
        {"tag_name":"v0.9.1","name":"0.9.1","body":"notes","html_url":"https://example.test/r",
         "assets":[{"name":"BrineRia-Windows-win-x64-portable.zip","browser_download_url":"https://example.test/p.zip"},
                   {"name":"Foo-Setup.exe","browser_download_url":"https://example.test/foo.exe"},
                   {"name":"BrineRia-Windows-Setup.exe","browser_download_url":"https://example.test/setup.exe"}]}
        """;

    [Fact]
    public async Task LatestReleaseIsNewerThanThisBuildAndPicksTheInstaller()
    {
        var checks = 0;
        var service = new UpdateService(new HttpClient(new FeedHandler(HttpStatusCode.OK, Release)), () => checks++);
        var latest = await service.GetLatestAsync(CancellationToken.None);
        Assert.Equal(("v0.9.1", "https://example.test/setup.exe"), (latest!.TagName, latest.DownloadUrl));
        Assert.Equal(1, checks);
        Assert.Equal("0.9.0", UpdateService.CurrentVersion);
        Assert.True(UpdateService.IsNewer(UpdateService.CurrentVersion, latest));
        Assert.False(UpdateService.IsNewer(UpdateService.CurrentVersion, latest with { TagName = "v0.9.0" }));
        Assert.Null(await new UpdateService(new HttpClient(new FeedHandler(HttpStatusCode.NotFound, ""))).GetLatestAsync(CancellationToken.None));
    }

    [Fact]
    public void AssetChoiceFallsBackFromInstallerToPortableToGenericExe()
    {
        static string? Pick(string assets) => UpdateService.ParseReleaseJson(JsonDocument.Parse($$"""{"tag_name":"v1","assets":{{assets}}}""").RootElement).DownloadUrl;
        Assert.Equal("p", Pick("""[{"name":"x-win-x64.exe","browser_download_url":"g"},{"name":"BrineRia-Windows-win-x64-portable.zip","browser_download_url":"p"}]"""));
        Assert.Equal("g", Pick("""[{"name":"x-win-x64.exe","browser_download_url":"g"},{"name":"notes.txt","browser_download_url":"n"}]"""));
        Assert.Null(Pick("""[{"name":"BrineRia-Windows-Setup.exe"}]"""));
        Assert.Throws<JsonException>(() => UpdateService.ParseReleaseJson(JsonDocument.Parse("""{"name":"no tag"}""").RootElement));
    }

    [Fact]
    public async Task AnnouncementIsParsedAndFallsBackWhenDisabledOrBroken()
    {
        var feed = """{"id":"a1","title_en":"Hello","body_en":"Body","highlights_en":[" one ","",2],"url":"https://example.test/a"}""";
        var info = await new UpdateService(new HttpClient(new FeedHandler(HttpStatusCode.OK, feed))).GetAnnouncementAsync(CancellationToken.None);
        Assert.Equal(("a1", "Hello", "Hello", "Body"), (info.Id, info.TitleZh, info.TitleEn, info.SummaryEn));
        Assert.Equal(["one"], info.HighlightsEn!);
        foreach (var broken in new[] { """{"enabled":false,"title_en":"x"}""", "not json", """{"id":"x"}""" })
            Assert.Same(UpdateService.FallbackAnnouncement, await new UpdateService(new HttpClient(new FeedHandler(HttpStatusCode.OK, broken))).GetAnnouncementAsync(CancellationToken.None));
    }
}

public class AppSettingsTests
{
    [Fact]
    public void LoadClampsStoredValuesAndFallsBackToDefaults()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineRia", "settings.json");

        var defaults = AppSettings.Load();
        Assert.Equal((PlayerStopBehavior.Keep, MissingLyricsAnimationStyle.VinylSeek, AppearanceStylePreset.Custom, "auto"),
            (defaults.StopBehavior, defaults.MissingLyricsStyle, defaults.StylePreset, defaults.PlayerSelection));
        defaults.EnglishLanguage = true;
        defaults.Save();
        Assert.True(AppSettings.Load().EnglishLanguage);
        // Enums are stored as numbers, so existing members keep their positions.
        Assert.Contains("\"StylePreset\": 8", File.ReadAllText(file));

        File.WriteAllText(file, """{"FontSize":100,"AnimationSpeed":0.1,"LyricOpacity":0.1,"CapsuleBackgroundOpacity":3,"TimeOffsetSeconds":-30,"BackgroundCapsuleEnabled":false,"CapsulePreset":0}""");
        var loaded = AppSettings.Load();
        Assert.Equal((40.0, 0.5, 0.3, 1.0, -10.0, CapsuleBackgroundPreset.Transparent),
            (loaded.FontSize, loaded.AnimationSpeed, loaded.LyricOpacity, loaded.CapsuleBackgroundOpacity, loaded.TimeOffsetSeconds, loaded.CapsulePreset));

        File.WriteAllText(file, "{ broken");
        Assert.Equal(22, AppSettings.Load().FontSize);
    }
}

public class DefaultPlayerLauncherTests
{
    [Theory]
    [InlineData("none")]
    [InlineData("")]
    [InlineData("no-such-player")]
    public void RefusesNoneBlankAndUnknownPlayers(string id)
    {
        Assert.False(DefaultPlayerLauncher.TryLaunch(id, out var label, english: true));
        Assert.Null(label);
        Assert.Equal("none", DefaultPlayerLauncher.DetectAll()[0].Id);
    }
}

public class QrAndSoundTests
{
    [Fact]
    public void Version3MHasItsFinderPatternsAndRefusesLongPayloads()
    {
        var grid = QrCodeRenderer.EncodeVersion3M("https://qm.qq.com/q/EXAMPLE");
        Assert.Equal((29, 29), (grid.GetLength(0), grid.GetLength(1)));
        foreach (var (row, col) in new[] { (0, 0), (0, 22), (22, 0) })
        {
            Assert.True(grid[row, col] && grid[row + 6, col + 6] && grid[row + 3, col + 3]);
            Assert.False(grid[row + 1, col + 1]);
        }
        Assert.True(grid[21, 8]); // the dark module
        Assert.Throws<ArgumentException>(() => QrCodeRenderer.EncodeVersion3M(new string('汉', 15)));
    }

    [Fact]
    public void CueWavesArePcmRiffAndCached()
    {
        var wave = InteractionSoundEngine.SynthesizeWave(InteractionSoundCue.Landed);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wave, 0, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(wave, 8, 4));
        Assert.Equal(wave.Length - 8, BitConverter.ToInt32(wave, 4));
        Assert.Same(wave, InteractionSoundEngine.SynthesizeWave(InteractionSoundCue.Landed));
    }
}

public class TaskbarAndSnapTests
{
    [Fact]
    public void SlotSitsLeftOfCentredIconsOrBeforeTheTray()
    {
        Assert.Equal(new TaskbarSlot(12, 0, 456, 48, true), TaskbarLocator.ComputeSlot(0, 0, 1280, 48, true, false, true, null, 480, 1120, true));
        // Pixels at 150% become DIP; a long free stretch is capped at 520.
        Assert.Equal(new TaskbarSlot(12, 1392, 520, 48, false), TaskbarLocator.ComputeSlot(0, 2088, 3840, 72, true, false, false, 1.5, 1800, 3500, true));
        Assert.Equal(new TaskbarSlot(710, 1032, 398, 48, true), TaskbarLocator.ComputeSlot(0, 1032, 1920, 48, true, false, true, null, 300, 1120, false));
        Assert.Equal(1032 - 48, TaskbarLocator.ComputeSlot(0, 1032, 1920, 48, true, true, true, null, 480, 1120, true).Top);
        Assert.Equal(new TaskbarSlot(0, 12, 62, 48, true), TaskbarLocator.ComputeSlot(0, 0, 62, 1080, false, false, true, null, 0, 900, true));
        Assert.Equal(0, TaskbarLocator.ComputeSlot(0, 0, 400, 48, true, false, true, null, 5, 390, true).Width);
    }

    static NativeWindowRect Rect(int left, int top, int width, int height) => new() { Left = left, Top = top, Right = left + width, Bottom = top + height };

    [Fact]
    public void CapsuleSnapsToEdgesAndCentreUnlessAltAndStaysInside()
    {
        var area = Rect(0, 0, 1920, 1040);
        var insets = new NativeWindowInsets(10, 20, 10, 20);
        var edge = WindowClickThroughHelper.SnapFreeWindowRect(Rect(3, 300, 420, 120), area, 15, 4, false, insets);
        Assert.Equal((-6, 300, true, false), (edge.Rect.Left, edge.Rect.Top, edge.SnappedEdge, edge.SnappedCenterX));
        var centre = WindowClickThroughHelper.SnapFreeWindowRect(Rect(760, 500, 420, 120), area, 15, 4, false, insets);
        Assert.Equal((750, true, false), (centre.Rect.Left, centre.SnappedCenterX, centre.SnappedEdge));
        Assert.Equal(420, centre.Rect.Width);
        var alt = WindowClickThroughHelper.SnapFreeWindowRect(Rect(760, 500, 420, 120), area, 15, 4, true, insets);
        Assert.Equal((760, false), (alt.Rect.Left, alt.SnappedCenterX));
        var outside = WindowClickThroughHelper.SnapFreeWindowRect(Rect(1800, 1000, 420, 120), area, 15, 4, true, insets);
        Assert.Equal((1920 - 4 - 400 - 10, 1040 - 4 - 80 - 20), (outside.Rect.Left, outside.Rect.Top));
    }
}
