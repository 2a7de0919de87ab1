/*
 * Builds a lyric share card for one track and keeps a rendered PNG ready to copy or save. The
 * constructor fills in fallback title and artist text, then adds a checkbox for each candidate
 * line. Every line or template change re-renders through ShareCardRenderer and stores the bytes in
 * currentPng, which the copy and save handlers reuse. The updatingPreview flag suppresses the
 * checkbox event raised when the six-line cap reverts a tick. toastCts lets a newer confirmation
 * cancel the pending fade-out of an older one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;

namespace BrineRia.App;

public partial class ShareCardWindow : Window
{
    private readonly string trackTitle;
    private readonly string trackArtist;
    private readonly string? trackAlbum;
    private readonly byte[]? artworkBytes;
    private readonly bool english;
    private readonly List<(CheckBox box, string line)> lineItems = new();
    private byte[] currentPng = Array.Empty<byte>();
    private bool updatingPreview;
    private CancellationTokenSource? toastCts;

    public ShareCardWindow(string title, string artist, IReadOnlyList<string> candidateLines, bool isEnglish,
        string? album = null, byte[]? artwork = null)
    {
        trackTitle = string.IsNullOrWhiteSpace(title) ? "BrineRia" : title;
        trackArtist = string.IsNullOrWhiteSpace(artist) ? "Vinyl Studio Hi-Fi" : artist;
        trackAlbum = string.IsNullOrWhiteSpace(album) ? null : album.Trim();
        artworkBytes = artwork;
        english = isEnglish;
        InitializeComponent();
        SourceInitialized += (_, _) => Themes.ThemeManager.ApplyWindowChrome(this, Themes.ThemeManager.IsDarkActive);
        ApplyLanguage();
        TrackBadge.Text = trackAlbum == null ? $"· {trackTitle} — {trackArtist}" : $"· {trackTitle} — {trackArtist} · 《{trackAlbum}》";

        // Only the first 12 non-blank candidates are kept: 15 lines with two blanks give 12 items.
        // If none remain, a single fallback line in the chosen language is shown so the card is
        // never empty.
        var lines = candidateLines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(12).ToArray();
        if (lines.Length == 0) lines = new[] { isEnglish ? "Softly glowing across your desktop" : "晚风轻轻吹过黑胶纹路" };
        LinesCheckHost.Children.Clear();
        lineItems.Clear();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var border = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand
            };
            // The first four lines, or all of them if there are fewer, start ticked. IsChecked is
            // set in the initializer before the handlers are attached, so construction raises no
            // selection events, and the single RefreshPreview call at the end renders the initial
            // state.
            var check = new CheckBox
            {
                IsChecked = i < Math.Min(4, lines.Length),
                Content = new TextBlock { Text = line, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 }
            };
            check.Checked += OnLineSelectionChanged;
            check.Unchecked += OnLineSelectionChanged;
            border.Child = check;
            lineItems.Add((check, line));
            LinesCheckHost.Children.Add(border);
        }
        RefreshPreview();
    }

    private void ApplyLanguage()
    {
        Title = english ? "Share Lyrics Card" : "分享歌词卡片";
        HeaderTitle.Text = english ? "Share Lyrics Card" : "生成歌词分享卡";
        PreviewHint.Text = english ? "Live Card Preview (1200 × 800 PNG)" : "实时卡片预览（1200 × 800 PNG）";
        TemplateLabel.Text = english ? "Card Template" : "卡片风格模板";
        ThemeVinylRadio.Content = english ? "Vinyl Night" : "黑胶暗夜";
        ThemeAlabasterRadio.Content = english ? "Alabaster" : "暖雪花石";
        ThemeSodaRadio.Content = english ? "Soda Mist" : "汽水雾青";
        LinesLabel.Text = english ? "Select 1–6 Lyric Lines" : "勾选 1–6 句歌词";
        CopyBtn.Content = english ? "Copy Image to Clipboard" : "复制图片到剪贴板";
        SaveBtn.Content = english ? "Save PNG…" : "保存为 PNG…";
    }

    /// <summary>
    /// Vinyl Night is the fallback whenever neither of the other two radio buttons is checked.
    /// </summary>
    private ShareCardTheme SelectedTheme =>
        ThemeAlabasterRadio.IsChecked == true ? ShareCardTheme.WarmAlabaster :
        ThemeSodaRadio.IsChecked == true ? ShareCardTheme.SodaMist : ShareCardTheme.VinylNight;

    /// <summary>
    /// Take(6) also caps the rendered lines, in case more than six boxes are ever ticked.
    /// </summary>
    private string[] SelectedLines => lineItems.Where(x => x.box.IsChecked == true).Select(x => x.line).Take(6).ToArray();

    private void OnLineSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Returns early for the Unchecked event raised by the cap's own revert below, so that
        // revert plays no sound and causes no re-render.
        if (updatingPreview) return;
        // Cap at six lines: keep the preview card within its visual capacity.
        if (lineItems.Count(x => x.box.IsChecked == true) > 6 && sender is CheckBox box)
        {
            // Unticking the seventh box re-enters this handler through Unchecked, and the flag
            // makes that call return at once. The preview needs no refresh because the seventh
            // line was never rendered.
            updatingPreview = true;
            box.IsChecked = false;
            updatingPreview = false;
            StatusFeedback.Text = english ? "Select up to 6 lines" : "最多选择 6 句歌词";
            return;
        }
        StatusFeedback.Text = "";
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        RefreshPreview();
    }

    private void OnTemplateChanged(object sender, RoutedEventArgs e)
    {
        // Template events that arrive before initialization finishes are ignored. The constructor
        // renders the first preview itself.
        if (!IsInitialized) return;
        InteractionSoundEngine.Play(InteractionSoundCue.Step);
        RefreshPreview();
    }

    public void RefreshPreview()
    {
        var lines = SelectedLines;
        // With nothing ticked, the card shows a note symbol as a placeholder. The count hint still
        // reads the real selection and reports 0.
        if (lines.Length == 0) lines = new[] { "♪" };
        currentPng = ShareCardRenderer.RenderPng(trackTitle, trackArtist, trackAlbum, lines, SelectedTheme, artworkBytes);
        PreviewImage.Source = ShareCardRenderer.Decode(currentPng);
        SelectedCountHint.Text = english ? $"{SelectedLines.Length} of 6 lines selected" : $"已选择 {SelectedLines.Length} / 6 句歌词";
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        InteractionMotion.Rebound(CopyBtn, 0.94);
        // currentPng starts as an empty array, so a render happens before use if no preview has
        // been produced yet.
        if (currentPng.Length == 0) RefreshPreview();
        Clipboard.SetImage(ShareCardRenderer.Decode(currentPng));
        ShowCompletionToast(english ? "Copied image to clipboard" : "已复制高清卡片到剪贴板");
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        InteractionMotion.Rebound(SaveBtn, 0.94);
        if (currentPng.Length == 0) RefreshPreview();
        // Invalid filename characters are stripped from the title. For example, "A/B:C" suggests
        // "BrineRia-ABC.png" on Windows.
        var dialog = new SaveFileDialog
        {
            Filter = "PNG Image|*.png",
            FileName = "BrineRia-" + SanitizeFileName(trackTitle) + ".png"
        };
        if (dialog.ShowDialog(this) != true) return;
        File.WriteAllBytes(dialog.FileName, currentPng);
        ShowCompletionToast(english ? "Saved PNG card" : "已保存高清 PNG 分享卡");
    }

    private async void ShowCompletionToast(string message)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Landed);
        // Cancelling the previous toast's delay stops its fade-out from hiding this new message.
        // That older call ends quietly in the catch below.
        toastCts?.Cancel();
        toastCts?.Dispose();
        toastCts = new CancellationTokenSource();
        var token = toastCts.Token;
        CompletionToastText.Text = "✓  " + message;
        if (InteractionMotion.AnimationsAllowed)
            CompletionToast.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        else CompletionToast.Opacity = 1;
        try
        {
            await System.Threading.Tasks.Task.Delay(1800, token);
            // Skips the fade if the window has closed during the 1.8-second wait.
            if (!IsLoaded) return;
            if (InteractionMotion.AnimationsAllowed)
                CompletionToast.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
            else CompletionToast.Opacity = 0;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Removes the characters the platform forbids in file names and trims the result. A title made
    /// only of such characters or spaces becomes "lyrics".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return string.IsNullOrEmpty(safe) ? "lyrics" : safe;
    }

    private void OnTitleDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only called while the left button is held down, which is the state it
        // expects.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
