using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using BrineRia.App.Controls;
using BrineRia.App.Overlays;
using BrineRia.App.Themes;
using BrineRia.Core;

namespace BrineRia.App;

/// <summary>
/// The "Display" page and the desktop overlays: mode, screen, player, lines, offset, lock and
/// stop behaviour, and the overlays' own events.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Runs only while the taskbar overlay is shown; ShowOverlay starts and stops it.
    /// </summary>
    private readonly DispatcherTimer taskbarTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly List<DesktopPreviewCard> previewCards = [];
    private TaskbarLyricsWindow? taskbarOverlay;
    private FloatingLyricsWindow? floatingOverlay;
    private CheckBox? lockToggle;
    private CheckBox? verticalToggle;
    private ComboBox? screenCombo;
    /// <summary>Set by the overlay's hide button; choosing a mode shows the overlay again.</summary>
    private bool overlayHiddenByUser;

    private FrameworkElement BuildDisplayPage()
    {
        var page = Page("显示", "Display", out var body);

        var modes = SectionBody(Section("桌面歌词模式", "Desktop lyrics mode", body));
        var cards = new UniformGrid { Columns = 3 };
        foreach (var mode in Enum.GetValues<LyricsDisplayMode>())
        {
            var card = new DesktopPreviewCard(mode) { Margin = new Thickness(0, 0, 10, 8) };
            card.ModeSelected += SelectDisplayMode;
            previewCards.Add(card);
            cards.Children.Add(card);
        }
        modes.Children.Add(cards);

        var where = SectionBody(Section("位置与播放器", "Screen and player", body));
        // Primary always comes first. In audit mode it is the only entry, and no monitors are
        // queried.
        var screens = new List<(string, string, string)> { ("Primary", "主屏幕", "Primary screen") };
        if (!auditMode)
        {
            screens.AddRange(Win32DesktopInterop.GetMonitors().Select(m =>
            {
                // A device name such as \\.\DISPLAY1 at 1920×1080 is listed as "DISPLAY1
                // (1920×1080)".
                var name = $"{m.DeviceName.TrimStart('\\', '.')} ({m.Bounds.Width}×{m.Bounds.Height})";
                return (m.DeviceName, name + (m.IsPrimary ? "（主）" : ""), name + (m.IsPrimary ? " (primary)" : ""));
            }));
        }
        where.Children.Add(ChoiceRow("显示器", "Screen", screens, () => settings.DisplayScreen, value =>
        {
            // Another screen: the overlay takes that screen's default place.
            settings.DisplayScreen = value;
            settings.FloatingLeft = null;
            settings.FloatingTop = null;
            SaveSettings();
            ShowOverlay();
        }, out screenCombo));

        // The two fixed choices come before the catalogue players, and their ids are the stored
        // values.
        var players = new List<(string, string, string)> { ("auto", "自动（主流播放器）", "Auto (main players)"), ("all", "全部会话", "All sessions") };
        players.AddRange(PlayerCatalog.Players.Select(p => (p.Id, $"{p.Group} · {p.Label}", $"{p.Label} · {p.Id}")));
        where.Children.Add(ChoiceRow("跟随播放器", "Follow player", players, () => settings.PlayerSelection, value =>
        {
            settings.PlayerSelection = value;
            SaveSettings();
            // The result is not awaited. While smtc is null only the setting is saved.
            _ = smtc?.SelectAsync(value);
        }, out _));

        var lyricsSection = SectionBody(Section("歌词显示", "Lyric lines", body));
        lyricsSection.Children.Add(Toggle("双行字幕", "Double line", settings.FloatingDoubleLine, value =>
        {
            settings.FloatingDoubleLine = value;
            SaveSettings();
            // Two lines change the overlay's height, so it is configured again and not only
            // recoloured.
            ApplyOverlayAppearance(reconfigure: true);
        }));
        verticalToggle = Toggle("竖排（自由悬浮）", "Vertical layout (free float)", settings.FloatingVerticalLayout, SetVerticalLayout);
        lyricsSection.Children.Add(verticalToggle);
        lyricsSection.Children.Add(Toggle("双语歌词", "Bilingual lyrics", settings.BilingualEnabled, value =>
        {
            settings.BilingualEnabled = value;
            SaveSettings();
            foreach (var row in rows)
            {
                row.SetShowBilingual(value);
            }
        }));
        lockToggle = Toggle("锁定桌面歌词（鼠标穿透，Ctrl+Alt+L）", "Lock overlay (click-through, Ctrl+Alt+L)", settings.OverlayLocked, SetLocked);
        lyricsSection.Children.Add(lockToggle);
        // The format shows a sign on non-zero values, for example +1.5, -0.3 and 0.0.
        lyricsSection.Children.Add(SliderRow("时间偏移（秒）", "Time offset (s)", -10, 10, 0.1, () => settings.TimeOffsetSeconds, value =>
        {
            settings.TimeOffsetSeconds = Math.Round(value, 1);
            SaveSettings();
        }, "+0.0;-0.0;0.0", out _));
        lyricsSection.Children.Add(ChoiceRow("播放停止时", "When playback stops", new[]
        {
            (PlayerStopBehavior.Hide, "隐藏桌面歌词", "Hide the overlay"),
            (PlayerStopBehavior.Keep, "保留最后一句", "Keep the last line"),
        }, () => settings.StopBehavior, value =>
        {
            settings.StopBehavior = value;
            SaveSettings();
            UpdateOverlayVisibility();
        }, out _));

        taskbarTimer.Tick += (_, _) =>
        {
            // Follows the taskbar as it moves or changes theme, and stays above it.
            if (taskbarOverlay?.IsVisible == true)
            {
                taskbarOverlay.Reposition();
            }
        };
        return page;
    }

    /// <summary>Stores the display mode, shows that mode's overlay and refreshes the cards.</summary>
    public void SelectDisplayMode(LyricsDisplayMode mode)
    {
        // Choosing the current mode still clears the user's hide and shows the overlay, but only a
        // real change sends the analytics event.
        var changed = settings.DisplayMode != mode;
        settings.DisplayMode = mode;
        overlayHiddenByUser = false;
        SaveSettings();
        ShowOverlay();
        RefreshPreviewCards();
        InteractionSoundEngine.Play(InteractionSoundCue.Landed);
        if (changed)
        {
            _ = analytics.CaptureAsync("display_mode_changed", new Dictionary<string, object?> { ["mode"] = mode.ToString() });
        }
    }

    private void RefreshPreviewCards()
    {
        foreach (var card in previewCards)
        {
            // An empty preview text is passed as null.
            card.Refresh(card.Mode == settings.DisplayMode, ThemeManager.IsDarkActive, settings.EnglishLanguage, currentLyricPreview.Length > 0 ? currentLyricPreview : null);
        }
    }

    private void CreateOverlays()
    {
        taskbarOverlay = new TaskbarLyricsWindow();
        floatingOverlay = new FloatingLyricsWindow { Topmost = true };
        taskbarOverlay.OpenMainRequested += () => ShowMain();
        floatingOverlay.OpenMainRequested += () => ShowMain();
        floatingOverlay.OpenSettingsRequested += () => ShowMain("Display");
        floatingOverlay.LockToggled += () => SetLocked(!settings.OverlayLocked);
        floatingOverlay.OrientationToggled += SetVerticalLayout;
        floatingOverlay.QuickColorSelected += (start, end) =>
        {
            settings.AccentHex = start;
            // A solid pick keeps the old gradient end, so switching back to Gradient restores it.
            settings.GradientEndHex = end ?? settings.GradientEndHex;
            settings.ColorMode = end is null ? LyricColorMode.Solid : LyricColorMode.Gradient;
            settings.StylePreset = AppearanceStylePreset.Custom;
            ApplyColours();
        };
        floatingOverlay.HideRequested += () =>
        {
            overlayHiddenByUser = true;
            UpdateOverlayVisibility();
        };
        floatingOverlay.PositionCommitted += (left, top) =>
        {
            // A drag may end on another monitor: the one under the window's centre becomes the screen.
            settings.FloatingLeft = left;
            settings.FloatingTop = top;
            // The centre is the midpoint of the window rectangle. For example, left 1800 and right
            // 2200 give x 2000, which lies on a second screen to the right of a 1920 px one.
            if (WindowClickThroughHelper.GetWindowRect(floatingOverlay.WindowHandle, out var rect)
                && Win32DesktopInterop.GetMonitorAtPoint((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2) is { } monitor)
            {
                settings.DisplayScreen = monitor.DeviceName;
                if (screenCombo is not null)
                {
                    Select(screenCombo, settings.DisplayScreen);
                }
            }
            SaveSettings();
        };
        taskbarOverlay.IsVisibleChanged += (_, _) => UpdateFrameTimer();
        floatingOverlay.IsVisibleChanged += (_, _) => UpdateFrameTimer();
        // The lock is set on both overlays before their first appearance is applied.
        taskbarOverlay.SetLocked(settings.OverlayLocked);
        floatingOverlay.SetLocked(settings.OverlayLocked);
        ApplyOverlayAppearance();
    }

    /// <summary>
    /// Shows the current mode's overlay and hides the other, unless the user hid it or the stop
    /// behaviour hides it. The audit run shows no overlay on the real desktop.
    /// </summary>
    private void ShowOverlay()
    {
        // Nothing happens before CreateOverlays or after CloseOverlays, since both fields are null
        // then.
        if (taskbarOverlay is null || floatingOverlay is null || auditMode)
        {
            return;
        }

        var hidden = OverlayHidden;
        if (!hidden && settings.DisplayMode == LyricsDisplayMode.Taskbar)
        {
            floatingOverlay.Hide();
            taskbarOverlay.UpdateAppearance(settings);
            taskbarOverlay.Show();
            taskbarOverlay.Reposition();
            taskbarTimer.Start();
        }
        else if (!hidden)
        {
            taskbarOverlay.Hide();
            taskbarTimer.Stop();
            floatingOverlay.ConfigureMode(settings.DisplayMode, settings);
            floatingOverlay.Show();
        }
        else
        {
            taskbarOverlay.Hide();
            floatingOverlay.Hide();
            taskbarTimer.Stop();
        }
    }

    /// <summary>Hidden by its own hide button, or by the Hide stop behaviour while nothing plays.</summary>
    private bool OverlayHidden => overlayHiddenByUser
        || ((current is null || !current.Playing) && settings.StopBehavior == PlayerStopBehavior.Hide);

    /// <summary>Re-evaluates only whether the overlay shows, when playing state or stop behaviour change.</summary>
    private void UpdateOverlayVisibility()
    {
        // Every mode but Taskbar uses the floating overlay.
        var overlay = settings.DisplayMode == LyricsDisplayMode.Taskbar ? (Window?)taskbarOverlay : floatingOverlay;
        // Visible and hidden being equal means the window disagrees with the rule, for example
        // still visible after playback stopped under Hide.
        if (overlay is not null && overlay.IsVisible == OverlayHidden)
        {
            ShowOverlay();
        }
    }

    private void CurrentOverlayUpdate(string primary, string? translation, double progress, string? nextLine)
    {
        if (settings.DisplayMode == LyricsDisplayMode.Taskbar)
        {
            taskbarOverlay?.UpdateLyric(primary, translation, progress, settings.BilingualEnabled, nextLine);
        }
        else
        {
            floatingOverlay?.UpdateLyric(primary, translation, progress, settings.BilingualEnabled, nextLine);
        }
    }

    /// <summary>
    /// Language and appearance settings reach both overlays. Only a change of the overlay's
    /// geometry or lock (reconfigure) configures and places the visible floating overlay again,
    /// which also closes its toolbar.
    /// </summary>
    private void ApplyOverlayAppearance(bool reconfigure = false)
    {
        taskbarOverlay?.UpdateAppearance(settings);
        if (reconfigure && floatingOverlay is { IsVisible: true })
        {
            floatingOverlay.ConfigureMode(settings.DisplayMode, settings);
        }
        else
        {
            floatingOverlay?.ApplyAppearance(settings);
        }
    }

    /// <summary>Locks or unlocks both overlays (click-through while locked) and saves it.</summary>
    private void SetLocked(bool locked)
    {
        settings.OverlayLocked = locked;
        SaveSettings();
        taskbarOverlay?.SetLocked(locked);
        floatingOverlay?.SetLocked(locked);
        // ConfigureMode re-reads OverlayLocked and applies the click-through style and lock icon.
        ApplyOverlayAppearance(reconfigure: true);
        if (lockToggle is not null)
        {
            lockToggle.IsChecked = locked;
        }
    }

    /// <summary>
    /// The overlay's LockToggled calls SetLocked directly, so only this path plays the latch sound.
    /// </summary>
    private void ToggleLock()
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Latch);
        SetLocked(!settings.OverlayLocked);
    }

    private void SetVerticalLayout(bool vertical)
    {
        settings.FloatingVerticalLayout = vertical;
        SaveSettings();
        ApplyOverlayAppearance(reconfigure: true);
        if (verticalToggle is not null)
        {
            verticalToggle.IsChecked = vertical;
        }
    }

    private void CloseOverlays()
    {
        // The fields are cleared so that later ShowOverlay and appearance calls do nothing.
        taskbarTimer.Stop();
        taskbarOverlay?.Close();
        floatingOverlay?.Close();
        taskbarOverlay = null;
        floatingOverlay = null;
    }
}
