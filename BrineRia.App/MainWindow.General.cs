using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrineRia.App;

/// <summary>
/// The "General" page and the app's services: language, interaction sounds, updates and their
/// alert, the announcement, the support window, usage events, close-to-tray and the player to
/// launch at start.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Each tick sends a heartbeat event and retries the update check.
    /// </summary>
    private readonly DispatcherTimer heartbeatTimer = new() { Interval = TimeSpan.FromHours(1) };
    private UpdateService? updates;
    private ReleaseInfo? latestRelease;

    private FrameworkElement BuildGeneralPage()
    {
        var page = Page("通用", "General", out var body);

        var basics = SectionBody(Section("语言与声音", "Language and sounds", body));
        basics.Children.Add(ChoiceRow("界面语言", "Language", new[] { (false, "简体中文", "简体中文 (Chinese)"), (true, "English", "English") },
            () => settings.EnglishLanguage, english =>
            {
                settings.EnglishLanguage = english;
                SaveSettings();
                ApplyLanguage();
                ApplyOverlayAppearance();
            }, out _));
        basics.Children.Add(Toggle("交互音效", "Interaction sounds", settings.InteractionSoundsEnabled, value =>
        {
            settings.InteractionSoundsEnabled = value;
            SaveSettings();
            InteractionSoundEngine.SetEnabledWithFeedback(value);
        }));

        var updatesSection = SectionBody(Section("更新与公告", "Updates and announcements", body));
        updatesSection.Children.Add(Toggle("自动检查更新", "Check for updates automatically", settings.AutoUpdateEnabled, value =>
        {
            settings.AutoUpdateEnabled = value;
            SaveSettings();
            // Turning the switch on checks at once. Turning it off only stops later checks.
            CheckForUpdateIfDue();
        }));
        var buttons = new WrapPanel();
        buttons.Children.Add(ActionButton("查看公告", "Announcement", OpenAnnouncement));
        buttons.Children.Add(ActionButton("支持作者", "Support", () =>
        {
            // In audit mode the support window is told to skip the network.
            new SupportWindow(settings.EnglishLanguage, http, skipNetwork: auditMode) { Owner = this }.Show();
            _ = analytics.CaptureAsync("support_window_opened");
        }));
        updatesSection.Children.Add(buttons);

        var privacy = SectionBody(Section("隐私与窗口", "Privacy and window", body));
        privacy.Children.Add(Toggle("发送匿名使用统计", "Send anonymous usage events", settings.AnonymousAnalyticsEnabled, value =>
        {
            settings.AnonymousAnalyticsEnabled = value;
            // The analytics switch takes effect at once, before the setting is saved.
            analytics.IsEnabled = value;
            SaveSettings();
        }));
        privacy.Children.Add(Toggle("关闭窗口时最小化到托盘", "Close to the tray", settings.MinimizeToTrayOnClose, value =>
        {
            settings.MinimizeToTrayOnClose = value;
            SaveSettings();
        }));

        var launch = SectionBody(Section("启动时打开播放器", "Player to open at start", body));
        // Audit mode detects no players, so the list falls back to the single "none" choice.
        var players = (auditMode ? [] : DefaultPlayerLauncher.DetectAll())
            .Select(p => (p.Id, p.LabelZh + (p.IsInstalled ? "（已安装）" : ""), p.LabelEn + (p.IsInstalled ? " (installed)" : ""))).ToList();
        if (players.Count == 0)
        {
            players.Add(("none", "不自动启动", "Do not auto-launch"));
        }
        launch.Children.Add(ChoiceRow("播放器", "Player", players, () => settings.DefaultLaunchPlayer, value =>
        {
            settings.DefaultLaunchPlayer = value;
            SaveSettings();
        }, out _));
        return page;
    }

    /// <summary>
    /// At start, outside audit mode: the tray icon, the hourly heartbeat, the chosen player's
    /// launch and, when on, the update check.
    /// </summary>
    private void StartGeneralServices()
    {
        // http must be set by this point, because the service is created with it unchecked.
        updates = new UpdateService(http!, () => _ = analytics.CaptureAsync("update_checked"));
        trayIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "BrineRia", Visible = true };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // The menu texts start empty, and Localize fills them in the current language.
        var open = menu.Items.Add("", null, (_, _) => ShowMain());
        var exit = menu.Items.Add("", null, (_, _) => ExitApp());
        Localize(text => open.Text = text, "打开 BrineRia", "Open BrineRia");
        Localize(text => exit.Text = text, "退出", "Exit");
        trayIcon.ContextMenuStrip = menu;
        trayIcon.DoubleClick += (_, _) => ShowMain();

        heartbeatTimer.Tick += (_, _) =>
        {
            _ = analytics.CaptureAsync("app_active_heartbeat");
            CheckForUpdateIfDue();
        };
        heartbeatTimer.Start();

        if (DefaultPlayerLauncher.TryLaunch(settings.DefaultLaunchPlayer, out var launched, settings.EnglishLanguage))
        {
            statusText.Text = T($"已启动 {launched}", $"Launched {launched}");
        }
        CheckForUpdateIfDue();
    }

    /// <summary>
    /// While automatic checks are on, checks again until a newer release has been found: at start,
    /// when the switch is turned on, and on every hourly heartbeat.
    /// </summary>
    private void CheckForUpdateIfDue()
    {
        // latestRelease is set only when a newer release is found, so checks stop after that.
        // updates is null until StartGeneralServices runs.
        if (settings.AutoUpdateEnabled && latestRelease is null && updates is not null)
        {
            _ = CheckForUpdateAsync();
        }
    }

    /// <summary>A newer release shows the alert at the bottom left; a failed check shows nothing.</summary>
    private async System.Threading.Tasks.Task CheckForUpdateAsync()
    {
        try
        {
            // Each check gives up after 20 seconds, and the next heartbeat tries again.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var latest = await updates!.GetLatestAsync(timeout.Token);
            // A missing or older release leaves latestRelease null, so the check runs again.
            if (latest is null || !UpdateService.IsNewer(UpdateService.CurrentVersion, latest))
            {
                return;
            }

            latestRelease = latest;
            var alert = new StackPanel();
            alert.Children.Add(Label($"新版本 {latest.TagName} 可用", $"Version {latest.TagName} is available", 12.5, "AccentBrush", FontWeights.SemiBold));
            var open = new Button { Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
            Localize(text => open.Content = text, "前往下载", "Download");
            // When no download link is given, the release page opens.
            open.Click += (_, _) => AnnouncementWindow.OpenUrl(latest.DownloadUrl ?? latest.HtmlUrl);
            alert.Children.Add(open);
            updateAlert.Child = alert;
            updateAlert.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
        }
    }

    private async void OpenAnnouncement()
    {
        // Before StartGeneralServices runs, as in audit mode, the built-in announcement is shown
        // without a request.
        var announcement = updates is null
            ? UpdateService.FallbackAnnouncement
            : await updates.GetAnnouncementAsync(CancellationToken.None);
        new AnnouncementWindow(announcement, latestRelease, settings.EnglishLanguage, this).Show();
        _ = analytics.CaptureAsync("announcement_opened");
    }
}
