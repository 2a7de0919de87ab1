/*
 * Builds a bilingual support dialog. The constructor sets every text for English or Chinese, fills
 * three QR images, and then either shows one fixed placeholder supporter or starts a background
 * download of the supporters list. The downloaded JSON is parsed into name/note pairs and passed
 * back to the UI thread, where RenderSupporters turns them into themed badges. Two copy buttons
 * put fixed values on the clipboard, briefly change their caption and show a fading toast.
 * Cancellation sources for the download, the current toast and each button's caption reset are all
 * cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace BrineRia.App;

public partial class SupportWindow : Window
{
    public const string EvmAddress = "0x1111222233334444555566667777888899990000";
    public const string QqGroupId = "100000000";
    public const string QqGroupJoinUrl = "https://qm.qq.com/q/EXAMPLE";
    public const string SupportersUrl = "https://raw.githubusercontent.com/example-dev/BrineRia/main/docs/support/supporters.json";

    private readonly bool english;
    private readonly HttpClient? httpClient;
    /// <summary>
    /// Cancelled on Closed so an in-flight supporters request stops, and so the catch filters can
    /// tell a close apart from a timeout.
    /// </summary>
    private readonly CancellationTokenSource windowCts = new();
    /// <summary>
    /// Holds the pending caption-restore timer for each copy button. An entry is replaced and
    /// disposed on the next click of that button, or disposed when the window closes.
    /// </summary>
    private readonly Dictionary<Button, CancellationTokenSource> copyResetTimers = new();
    /// <summary>
    /// Timer of the toast now showing. A new toast cancels it so the older delay cannot hide the
    /// newer message.
    /// </summary>
    private CancellationTokenSource? toastCts;

    /// <summary>
    /// Without a client, LoadSupportersAsync creates its own with an 8-second timeout.
    /// </summary>
    public SupportWindow(bool isEnglish, HttpClient? client = null, bool skipNetwork = false)
    {
        english = isEnglish;
        httpClient = client;
        InitializeComponent();
        // SourceInitialized is raised once the window handle exists, which chrome changes need.
        // The current dark-mode flag is passed along.
        SourceInitialized += (_, _) => BrineRia.App.Themes.ThemeManager.ApplyWindowChrome(this, BrineRia.App.Themes.ThemeManager.IsDarkActive);
        // Cancelling before disposing lets pending Task.Delay calls and the download end with
        // OperationCanceledException, which each of them swallows.
        Closed += (_, _) =>
        {
            windowCts.Cancel();
            windowCts.Dispose();
            toastCts?.Cancel();
            toastCts?.Dispose();
            foreach (var timer in copyResetTimers.Values)
            {
                timer.Cancel();
                timer.Dispose();
            }
            copyResetTimers.Clear();
        };
        ApplyLanguage();
        LoadQrCodes();
        // With skipNetwork no request is made and a single fixed entry is shown instead.
        if (skipNetwork)
        {
            RenderSupporters(new[] { ("BrineRia Community", isEnglish ? "Thank you for keeping open-source music alive!" : "感谢每一位支持开源项目的音乐同好") });
        }
        else
        {
            // Fire-and-forget: LoadSupportersAsync catches its own expected failures, so the
            // returned task is discarded.
            _ = LoadSupportersAsync();
        }
    }

    private void ApplyLanguage()
    {
        Title = english ? "Support BrineRia" : "支持 BrineRia";
        HeaderTitle.Text = english ? "Support BrineRia" : "支持 BrineRia";
        HeaderSubtitle.Text = english
            ? "BrineRia is a free passion project built with love. If it brightens your listening, feel free to buy me a coffee or join the user group."
            : "BrineRia 是免费开源、为爱发电的独立项目。如果它陪你度过了好时光，欢迎请作者喝杯咖啡，或加入用户群交流反馈。";

        WeChatBadge.Text = english ? "WeChat Pay" : "微信支付";
        WeChatHint.Text = english ? "Scan with WeChat" : "打开微信扫一扫赞赏";
        WeChatSubHint.Text = english ? "Any amount is appreciated" : "随心打赏，不设门槛";

        QqGroupBadge.Text = english ? "QQ User Group" : "QQ 用户交流群";
        QqGroupHint.Text = english ? "Feedback · Updates · Chat" : "交流反馈 · 抢先体验";
        QqGroupIdLabel.Text = english ? $"Group {QqGroupId}" : $"群号 {QqGroupId}";
        CopyQqGroupBtn.Content = english ? "Copy Group ID" : "复制群号";

        EvmQrImage.Tag = english ? "Supports EVM networks · USDT" : "支持 EVM 网络 USDT";
        EvmOnlyNotice.Text = english ? "EVM networks · USDT only" : "仅支持 EVM 网络 USDT";
        CopyEvmBtn.Content = english ? "Copy Address" : "复制地址";

        SupportersHeader.Text = english ? "Supporters Wall" : "鸣谢名单 · Supporters";
        GitHubStarBtn.Content = english ? "Star on GitHub ↗" : "GitHub Star 支持 ↗";
        SupportersStatusText.Text = english ? "Loading supporters…" : "正在加载鸣谢名单…";

        // Shows a shortened address made of the first six characters, an ellipsis and the last
        // four, so the label is always 11 characters long.
        EvmAddressLabel.Text = EvmAddress[..6] + "…" + EvmAddress[^4..];
    }

    private void LoadQrCodes()
    {
        WeChatQrImage.Source = TryLoadPackImage("pack://application:,,,/BrineRia.App;component/WeChatSupport.jpg");
        // If the bundled QQ image is missing, a QR code generated from the join link is shown
        // instead.
        QqGroupQrImage.Source = TryLoadPackImage("pack://application:,,,/BrineRia.App;component/qq-group-qr.png")
            ?? QrCodeRenderer.RenderBitmap(QqGroupJoinUrl, 180);
        EvmQrImage.Source = QrCodeRenderer.RenderBitmap(EvmAddress, 180);
    }

    private static BitmapSource? TryLoadPackImage(string packUri)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(packUri, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so load errors surface inside this try
            // and no stream stays open.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    private async Task LoadSupportersAsync()
    {
        try
        {
            var ct = windowCts.Token;
            // A local client is created only when none was injected, and it is disposed by using
            // at the end. An injected client is left for its owner to dispose.
            using var fallbackClient = httpClient == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(8) } : null;
            var client = httpClient ?? fallbackClient!;
            var json = await client.GetStringAsync(SupportersUrl, ct);
            using var doc = JsonDocument.Parse(json);
            var list = new List<(string Name, string? Note)>();
            var root = doc.RootElement;
            // Accepts either a bare array or an object whose supporters property is an array.
            // Anything else leaves entries at default (Undefined), which gives an empty list.
            var entries = root.ValueKind == JsonValueKind.Array ? root : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("supporters", out var supporters) && supporters.ValueKind == JsonValueKind.Array ? supporters : default;
            if (entries.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in entries.EnumerateArray())
                {
                    // Items may be plain name strings or objects with a name and an optional note.
                    // Blank names and other value kinds are skipped, so ["Ann", {"name":" "}, 5]
                    // yields only Ann.
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var str = item.GetString();
                        if (!string.IsNullOrWhiteSpace(str))
                        {
                            list.Add((str.Trim(), null));
                        }
                    }
                    else if (item.ValueKind == JsonValueKind.Object)
                    {
                        var name = item.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString() : null;
                        var note = item.TryGetProperty("note", out var noteElement) && noteElement.ValueKind == JsonValueKind.String ? noteElement.GetString() : null;
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            list.Add((name.Trim(), note?.Trim()));
                        }
                    }
                }
            }

            // Returns without touching the UI if the window closed while the response was being
            // parsed.
            if (ct.IsCancellationRequested) return;
            // Rendering must run on the UI thread. IsLoaded is false once the window has closed,
            // so a late result is dropped.
            await Dispatcher.InvokeAsync(() => { if (IsLoaded) { RenderSupporters(list); } });
        }
        catch (OperationCanceledException) when (windowCts.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException)
        {
            // HTTP or JSON failures, and a request that timed out (TaskCanceledException while the
            // window is open), show the same thank-you text as an empty list, not an error.
            if (!windowCts.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() => { if (IsLoaded) { RenderSupporters(Array.Empty<(string, string?)>()); } });
            }
        }
    }

    private void RenderSupporters(IReadOnlyList<(string Name, string? Note)> supporters)
    {
        // Clears earlier badges so a second call replaces the wall rather than appending to it.
        SupportersWrap.Children.Clear();

        // An empty list, which is also what a failed download passes, shows the thank-you text
        // instead of badges.
        if (supporters.Count == 0)
        {
            SupportersStatusText.Text = english
                ? "Thanks to everyone supporting BrineRia — your name will shine on both Windows & Mac!"
                : "感谢每一位支持 BrineRia 的朋友 · 鸣谢名单将同步展示在 Windows 与 Mac 双端";
            SupportersStatusText.Visibility = Visibility.Visible;
            return;
        }

        SupportersStatusText.Visibility = Visibility.Collapsed;

        // At most 24 badges are shown, so with 30 supporters the last six are left out.
        foreach (var (name, note) in supporters.Take(24))
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(1)
            };
            // Resource references rather than fixed brushes let the badges follow a later theme
            // switch.
            badge.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            badge.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
            var label = string.IsNullOrWhiteSpace(note) ? "♥ " + name : "♥ " + name + " · " + note;
            var tb = new TextBlock { Text = label, FontSize = 11.5 };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            badge.Child = tb;
            SupportersWrap.Children.Add(badge);
        }
    }

    private void OnCopyQqGroupClick(object sender, RoutedEventArgs e)
    {
        InteractionMotion.Rebound(CopyQqGroupBtn, 0.94);
        // The caption change and success toast happen only when the clipboard write succeeded.
        // Otherwise only a retry toast is shown.
        if (TryCopyClipboard(QqGroupId))
        {
            FlashButtonFeedback(CopyQqGroupBtn, english ? "Copied ✓" : "已复制 ✓", english ? "Copy Group ID" : "复制群号");
            ShowToast(english ? $"Copied QQ Group ID {QqGroupId}" : $"已复制 QQ 群号 {QqGroupId}");
        }
        else
        {
            ShowToast(english ? "Clipboard busy, please retry" : "剪贴板被占用，请重试");
        }
    }

    private void OnCopyEvmClick(object sender, RoutedEventArgs e)
    {
        InteractionMotion.Rebound(CopyEvmBtn, 0.94);
        // Same flow as the QQ button: the caption feedback only appears after a successful copy.
        if (TryCopyClipboard(EvmAddress))
        {
            FlashButtonFeedback(CopyEvmBtn, english ? "Copied ✓" : "已复制 ✓", english ? "Copy Address" : "复制地址");
            ShowToast(english ? "Copied USDT (EVM) address" : "已复制 USDT (EVM) 地址");
        }
        else
        {
            ShowToast(english ? "Clipboard busy, please retry" : "剪贴板被占用，请重试");
        }
    }

    private async void FlashButtonFeedback(Button button, string feedbackText, string originalText)
    {
        // A click during the previous two-second window cancels its timer, so the caption is
        // restored two seconds after the latest click. For example, clicks at 0 s and 1.5 s
        // restore the caption at 3.5 s, not at 2 s.
        if (copyResetTimers.Remove(button, out var prevCts))
        {
            prevCts.Cancel();
            prevCts.Dispose();
        }

        var cts = new CancellationTokenSource();
        copyResetTimers[button] = cts;
        var ct = cts.Token;

        button.Content = feedbackText;

        try
        {
            await Task.Delay(2000, ct);
            // Skips the restore if the window has closed in the meantime.
            if (!ct.IsCancellationRequested && IsLoaded)
            {
                button.Content = originalText;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static bool TryCopyClipboard(string text)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // That case becomes false so callers can ask the user to retry.
            Clipboard.SetText(text);
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    private void OnGitHubClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the shell so the default browser opens it. A
            // Win32Exception, such as when nothing is registered to open it, is ignored.
            Process.Start(new ProcessStartInfo("https://github.com/example-dev/BrineRia") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    private async void ShowToast(string message)
    {
        // The sound plays on every call, even when a toast is already visible.
        InteractionSoundEngine.Play(InteractionSoundCue.Landed);

        // Cancels the previous toast's hide timer so it cannot fade out this message early.
        toastCts?.Cancel();
        toastCts?.Dispose();
        toastCts = new CancellationTokenSource();
        var ct = toastCts.Token;

        CopyToastText.Text = "✓  " + message;
        // Clearing the running opacity animation first lets the fade-in start from the current
        // value. It also lets a direct Opacity assignment take effect, since an active animation
        // would override it.
        CopyToast.BeginAnimation(UIElement.OpacityProperty, null);
        if (InteractionMotion.AnimationsAllowed)
            CopyToast.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        else
            CopyToast.Opacity = 1;

        try
        {
            // The toast stays visible for 1.7 s after the fade-in starts, then fades out over 180
            // ms unless a newer toast or a close cancelled it.
            await Task.Delay(1700, ct);
            if (ct.IsCancellationRequested || !IsLoaded) return;
            CopyToast.BeginAnimation(UIElement.OpacityProperty, null);
            if (InteractionMotion.AnimationsAllowed)
                CopyToast.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
            else
                CopyToast.Opacity = 0;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnTitleDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down; otherwise it throws.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
