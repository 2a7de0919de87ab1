using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BrineRia.App.Controls;
using BrineRia.App.Overlays;
using BrineRia.Core;
using BrineRia.Platform;
using BrineRia.Sources;

namespace BrineRia.App;

/// <summary>
/// The "Lyrics" page: the playing song from SmtcService, its lyrics from LyricsEngine, the rows
/// that sweep with the song, and the overlay of the current display mode.
/// </summary>
public sealed partial class MainWindow
{
    private readonly DispatcherTimer frameTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly VinylDeckControl vinylDeck = new();
    private readonly StackPanel lyricList = new() { Margin = new Thickness(0, 120, 0, 160) };
    private readonly ScrollViewer lyricScroll = new() { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden };
    private readonly MissingLyricsArtControl missingArt = new();
    private readonly List<SweepLyricLineControl> rows = [];
    private TextBlock statusText = new();
    private SmtcService? smtc;
    private LyricsEngine? engine;
    private CancellationTokenSource? lookupCts;
    private PlaybackSnapshot? current;
    private Track? lookedUpTrack;
    private IReadOnlyList<LyricLine> lines = [];
    private bool lookupFinished;
    private int activeIndex = -1;
    private string? lastAppId;
    private DateTime lastFrame = DateTime.UtcNow;
    private string currentLyricPreview = "";

    private FrameworkElement BuildLyricsPage()
    {
        var page = new Grid { Margin = new Thickness(24, 20, 24, 16) };
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var deck = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        deck.Children.Add(vinylDeck);
        var controls = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        controls.Children.Add(ActionButton("上一首", "Previous", () => _ = smtc?.PreviousAsync()));
        controls.Children.Add(ActionButton("播放/暂停", "Play/Pause", () => _ = smtc?.ToggleAsync()));
        controls.Children.Add(ActionButton("下一首", "Next", () => _ = smtc?.NextAsync()));
        controls.Children.Add(ActionButton("分享卡片", "Share card", OpenShareCard));
        deck.Children.Add(controls);
        statusText = Label("", 12, "TextSecondaryBrush");
        statusText.TextAlignment = TextAlignment.Center;
        statusText.Margin = new Thickness(0, 8, 0, 0);
        deck.Children.Add(statusText);
        page.Children.Add(deck);

        lyricScroll.Content = lyricList;
        var lyricsArea = new Grid();
        lyricsArea.Children.Add(lyricScroll);
        lyricsArea.Children.Add(missingArt);
        Grid.SetColumn(lyricsArea, 1);
        page.Children.Add(lyricsArea);
        missingArt.RetryClicked += () =>
        {
            if (current is not null)
            {
                StartLookup(current.Track, force: true);
            }
        };

        frameTimer.Tick += (_, _) => OnFrame();
        RefreshLyricsLanguage();
        return page;
    }

    /// <summary>
    /// Starts following the player chosen in the settings, on one HttpClient and LyricsEngine for
    /// the window's lifetime; changes and errors are handled on the UI thread.
    /// </summary>
    private async Task StartWatchingAsync()
    {
        engine = LyricsEngine.Create(http!);
        smtc = new SmtcService();
        smtc.Changed += snapshot => Dispatcher.BeginInvoke(() => OnPlayback(snapshot));
        smtc.Error += message => Dispatcher.BeginInvoke(() => statusText.Text = message);
        try
        {
            await smtc.SelectAsync(settings.PlayerSelection);
            await smtc.StartAsync();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            statusText.Text = ex.Message;
        }
    }

    private void OnPlayback(PlaybackSnapshot? snapshot)
    {
        current = snapshot;
        if (snapshot is null)
        {
            // The session ended: the page goes idle; the overlay follows the stop behaviour.
            lookupCts?.Cancel();
            lookedUpTrack = null;
            lookupFinished = false;
            ShowLines([]);
            vinylDeck.UpdateState("", "", false, settings.EnglishLanguage);
            UpdateOverlayVisibility();
            return;
        }

        if (snapshot.AppId != lastAppId)
        {
            lastAppId = snapshot.AppId;
            var player = PlayerCatalog.Identify(snapshot.AppId) ?? PlayerCatalog.Players.FirstOrDefault(p => p.Id == snapshot.Track.Platform);
            _ = analytics.CaptureAsync("player_active", new Dictionary<string, object?> { ["player_name"] = player?.Label ?? snapshot.AppId });
        }

        var track = snapshot.Track;
        vinylDeck.UpdateState(track.Title, track.Artist, snapshot.Playing, settings.EnglishLanguage, snapshot.ArtworkBytes);
        if (lookedUpTrack is null || lookedUpTrack.Title != track.Title || lookedUpTrack.Artist != track.Artist
            || lookedUpTrack.Album != track.Album || lookedUpTrack.Duration != track.Duration)
        {
            StartLookup(track, force: false);
        }
        UpdateOverlayVisibility();
    }

    /// <summary>
    /// Cancels the previous lookup and finds lyrics for the track. A winner's lines become the
    /// rows; no winner shows the missing-lyrics art with its retry.
    /// </summary>
    private async void StartLookup(Track track, bool force)
    {
        lookupCts?.Cancel();
        var cts = new CancellationTokenSource();
        lookupCts = cts;
        lookedUpTrack = track;
        lookupFinished = false;
        ShowLines([]);
        var clock = Stopwatch.StartNew();
        try
        {
            var result = await engine!.FindAsync(track, cts.Token, force);
            if (cts.IsCancellationRequested)
            {
                return;
            }

            var winner = result.Decision.Winner;
            _ = analytics.CaptureAsync("lyrics_match_result", new Dictionary<string, object?>
            {
                ["outcome"] = result.Decision.Reason,
                ["provider"] = winner?.Provider,
                ["latency_ms"] = (int)clock.ElapsedMilliseconds
            });
            lookupFinished = true;
            ShowLines(winner?.Document.Normalized ?? []);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Replaces the rows; with no lines the missing-lyrics art shows instead.</summary>
    private void ShowLines(IReadOnlyList<LyricLine> next)
    {
        lines = next;
        rows.Clear();
        lyricList.Children.Clear();
        foreach (var line in next)
        {
            var row = new SweepLyricLineControl(line.Start, line.Text, line.Translation ?? "", settings.BilingualEnabled);
            row.SeekRequested += start => _ = smtc?.SeekAsync(start - settings.TimeOffsetSeconds);
            rows.Add(row);
            lyricList.Children.Add(row);
        }
        activeIndex = -1;
        ApplyRowStates(animate: false);
        lyricScroll.ScrollToTop();
        RefreshLyricsLanguage();
    }

    /// <summary>The missing-lyrics art: idle with no song, "not found" after a lookup without lyrics.</summary>
    private void RefreshLyricsLanguage()
    {
        missingArt.Visibility = lines.Count == 0 && (current is null || lookupFinished) ? Visibility.Visible : Visibility.Collapsed;
        missingArt.Configure(settings.MissingLyricsStyle, current is null && !auditMode, settings.EnglishLanguage);
        if (current is null && !auditMode)
        {
            vinylDeck.UpdateState("", "", false, settings.EnglishLanguage);
        }
    }

    private void UpdateFrameTimer()
    {
        var shown = IsVisible || taskbarOverlay?.IsVisible == true || floatingOverlay?.IsVisible == true;
        if (shown && !auditMode && !frameTimer.IsEnabled)
        {
            lastFrame = DateTime.UtcNow;
            frameTimer.Start();
        }
        else if (!shown)
        {
            frameTimer.Stop();
        }
    }

    /// <summary>
    /// The song's position now: the snapshot's position plus, while playing, the time since it was
    /// captured times the rate, plus the user's time offset.
    /// </summary>
    private double PlaybackPosition(PlaybackSnapshot snapshot)
        => snapshot.Position + (snapshot.Playing ? (DateTimeOffset.UtcNow - snapshot.CapturedAt).TotalSeconds * snapshot.Rate : 0) + settings.TimeOffsetSeconds;

    private void OnFrame()
    {
        var now = DateTime.UtcNow;
        var delta = (now - lastFrame).TotalSeconds;
        lastFrame = now;
        if (current is { Playing: true })
        {
            vinylDeck.StepEq(delta * settings.AnimationSpeed);
        }
        if (current is null)
        {
            // With no session the overlay keeps the last line (Keep) or stays hidden (Hide).
            return;
        }

        if (lines.Count == 0)
        {
            var phrases = MicroAnimationCatalog.Phrases;
            CurrentOverlayUpdate(phrases[(int)(now.TimeOfDay.TotalSeconds / 4) % phrases.Count], null, 0, null);
            return;
        }

        ShowPosition(PlaybackPosition(current));
    }

    /// <summary>
    /// Finds the active line and its progress, updates the rows (their visual state when the
    /// active line changes, the sweep every frame) and the overlay.
    /// </summary>
    private void ShowPosition(double position)
    {
        var active = -1;
        for (var i = 0; i < lines.Count && lines[i].Start <= position; i++)
        {
            active = i;
        }

        var progress = active < 0 ? 0 : LineProgress(lines[active], active + 1 < lines.Count ? lines[active + 1].Start : null, position);
        if (active != activeIndex)
        {
            activeIndex = active;
            ApplyRowStates(animate: true);
            if (active >= 0)
            {
                var row = rows[active];
                var offset = row.TranslatePoint(new Point(0, 0), lyricList).Y + lyricList.Margin.Top;
                lyricScroll.ScrollToVerticalOffset(Math.Max(0, offset - lyricScroll.ViewportHeight / 2 + row.ActualHeight / 2));
            }
            currentLyricPreview = active >= 0 ? lines[active].Text : "";
            RefreshPreviewCards();
        }
        if (active >= 0)
        {
            rows[active].UpdateSweepProgress(progress);
        }

        var line = active >= 0 ? lines[active] : null;
        var next = active + 1 < lines.Count ? lines[active + 1].Text : null;
        CurrentOverlayUpdate(line?.Text ?? "♪", line?.Translation, progress, next);
    }

    /// <summary>
    /// Progress through a line: by its words when it has them (characters sung so far), else by
    /// its span to End or to the next line's start.
    /// </summary>
    private static double LineProgress(LyricLine line, double? nextStart, double position)
    {
        if (line.Words is { Count: > 0 } words)
        {
            var total = words.Sum(w => w.Text.Length);
            var sung = words.Sum(w => w.Text.Length * Math.Clamp((position - w.Start) / Math.Max(0.01, w.End - w.Start), 0, 1));
            return total == 0 ? 0 : sung / total;
        }

        var end = line.End ?? nextStart ?? line.Start + 5;
        return end <= line.Start ? 1 : Math.Clamp((position - line.Start) / (end - line.Start), 0, 1);
    }

    /// <summary>Every row's look by its distance from the active row, with the font size, accent and opacity.</summary>
    private void ApplyRowStates(bool animate)
    {
        var accent = Themes.ThemeManager.CreateLyricAccentBrush(settings);
        for (var i = 0; i < rows.Count; i++)
        {
            var distance = activeIndex < 0 ? 99 : Math.Abs(i - activeIndex);
            rows[i].ApplyVisualState(distance, 0, settings.FontSize, accent, settings.LyricOpacity, animate);
        }
    }

    /// <summary>The share card with the track and its lines around the active one.</summary>
    private void OpenShareCard()
    {
        var track = current?.Track;
        var from = Math.Max(0, activeIndex - 1);
        var candidates = lines.Skip(from).Take(12).Select(l => l.Text).ToArray();
        var card = new ShareCardWindow(track?.Title ?? "", track?.Artist ?? "", candidates, settings.EnglishLanguage, track?.Album, current?.ArtworkBytes) { Owner = this };
        card.Show();
        _ = analytics.CaptureAsync("feature_used", new Dictionary<string, object?> { ["feature"] = "share_card" });
    }

    /// <summary>
    /// Fills the page with a fixed demo track, its lines and the given artwork, part way through
    /// the third line, with no player and no network.
    /// </summary>
    public void LoadAuditDemoSession(byte[] artworkPng)
    {
        var demo = new Track("稻香 (Vinyl Studio Session)", "周杰伦", "魔杰座", 223);
        string[] texts = ["对这个世界如果你有太多的抱怨", "跌倒了就不敢继续往前走", "请你打开电视看看", "多少人为生命在努力勇敢的走下去", "我们是不是该知足", "珍惜一切就算没有拥有"];
        string?[] translations = [null, null, "Please turn on the TV and take a look", null, null, null];
        current = new PlaybackSnapshot("audit.demo", demo, true, 0, DateTimeOffset.UtcNow, 1, artworkPng);
        lookedUpTrack = demo;
        lookupFinished = true;
        ShowLines(texts.Select((text, i) => new LyricLine(12 + i * 6.5, text, 12 + (i + 1) * 6.5, null, translations[i])).ToArray());
        vinylDeck.UpdateState(demo.Title, demo.Artist + " · " + demo.Album, true, settings.EnglishLanguage, artworkPng);
        vinylDeck.SetStaticVisualFrame(38, 9, 12, 6);
        ShowPosition(12 + 2.64 * 6.5);
    }
}
