using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrineRia.App.Themes;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace BrineRia.App.Overlays;

/// <summary>
/// Taskbar-resident floating lyrics: a small chip (a music-note glyph + the current
/// lyric) placed over the taskbar slot. With 双行字幕 (FloatingDoubleLine) ON, a quiet
/// second line holds the translation, or the next lyric line when there is none.
/// The chip is a TAP target that raises OpenMainRequested. Click-through when 🔒 locked.
///
/// The window never takes focus: WM_MOUSEACTIVATE is answered with MA_NOACTIVATE.
/// </summary>
public partial class TaskbarLyricsWindow : Window
{
    /// <summary>
    /// SetWindowPos reads an insert-after handle of -1 as HWND_TOPMOST.
    /// </summary>
    private static readonly nint HwndTopmost = new(-1);
    private bool isLightTaskbar = true;
    private bool doubleLineMode = true; // FloatingDoubleLine
    private double targetSurfaceOpacity = 1.0;
    private string rawPrimaryText = "BrineRia";
    private string? rawTranslationText;
    private string? rawNextLineText; // second-line source when there is no translation
    private bool showBilingualActive;
    private double sweepProgress;
    private bool locked;
    private bool clickThroughDodged; // hover-dodge: 鼠标悬停即瞬时隐
    private nint handle;
    private System.Windows.Interop.HwndSource? hwndSource;
    /// <summary>
    /// When locked, the surface is not hit-testable and the window is click-through, so no
    /// MouseEnter ever arrives. Hover is detected by polling the cursor at this interval.
    /// </summary>
    private readonly DispatcherTimer lockedHoverTimer = new() { Interval = TimeSpan.FromMilliseconds(55) };

    public TaskbarLyricsWindow()
    {
        InitializeComponent();
        lockedHoverTimer.Tick += OnLockedHoverTick;
        SourceInitialized += OnSourceInitialized;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                ApplyWindowStyles();
                UpdateLockedHoverMonitor();
            }
            else
            {
                lockedHoverTimer.Stop();
                // A chip hidden while dodged would otherwise come back at opacity 0.
                SetClickThroughDodge(false);
            }
        };
        Closed += (_, _) =>
        {
            lockedHoverTimer.Stop();
            // Unhooking on close stops WndProc from running against a window that is gone.
            hwndSource?.RemoveHook(WndProc);
            hwndSource = null;
        };
        SweepHost.SizeChanged += (_, _) => UpdateSweepClip();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // WM_MOUSEACTIVATE swallowing needs a window hook on the HWND message loop.
        if (handle != IntPtr.Zero && hwndSource is null)
        {
            hwndSource = System.Windows.Interop.HwndSource.FromHwnd(handle);
            hwndSource?.AddHook(WndProc);
        }
        ApplyWindowStyles();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The helper gets first refusal on every message. MA_NOACTIVATE is returned only for what
        // it leaves unhandled.
        var clickThroughResult = WindowClickThroughHelper.HandleClickThroughMessage(msg, locked, ref handled);
        if (handled)
        {
            return clickThroughResult;
        }

        // Unlocked interactive mode: clicking the TAP target must not activate the window.
        if (msg == WindowClickThroughHelper.WmMouseActivate)
        {
            handled = true;
            return WindowClickThroughHelper.MaNoActivate;
        }
        return nint.Zero;
    }

    /// <summary>Locked = pure spectator: whole window click-through.
    /// Unlocked = the note chip is the floating-window TAP target.</summary>
    public void SetLocked(bool value)
    {
        locked = value;
        RootSurface.IsHitTestVisible = !locked;
        // UnlockedHitBrush is not fully transparent because layered-window pixels with zero alpha
        // let clicks fall through to whatever is below.
        RootSurface.Background = locked ? WpfBrushes.Transparent : UnlockedHitBrush;
        ApplyWindowStyles();
        UpdateLockedHoverMonitor();
    }

    private void UpdateLockedHoverMonitor()
    {
        if (locked && IsVisible)
        {
            if (!lockedHoverTimer.IsEnabled)
            {
                lockedHoverTimer.Start();
            }
        }
        else
        {
            lockedHoverTimer.Stop();
            SetClickThroughDodge(false);
        }
    }

    private void OnLockedHoverTick(object? sender, EventArgs e)
    {
        if (!locked || !IsVisible)
        {
            lockedHoverTimer.Stop();
            SetClickThroughDodge(false);
            return;
        }
        if (!WindowClickThroughHelper.GetCursorPos(out var cursor))
        {
            return;
        }
        // If the handle was never cached, it is read here.
        var hwnd = handle != IntPtr.Zero ? handle : new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero || !WindowClickThroughHelper.GetWindowRect(hwnd, out var rect))
        {
            return;
        }
        // The margin of 4 px sideways and 2 px vertically starts the dodge just before contact.
        // With Left = 100, a cursor at X = 96 already counts.
        bool over = cursor.X >= rect.Left - 4 && cursor.X <= rect.Right + 4
                    && cursor.Y >= rect.Top - 2 && cursor.Y <= rect.Bottom + 2;
        SetClickThroughDodge(over);
    }

    private void SetClickThroughDodge(bool dodge)
    {
        // The timer calls this every tick. Without the early return, the fade would restart about
        // 18 times a second.
        if (clickThroughDodged == dodge)
        {
            return;
        }

        clickThroughDodged = dodge;
        // The visual surface yields instantly (100ms dissolve) while the WINDOW stays
        // click-through the whole time, so clicks still reach the desktop below.
        var targetOpacity = dodge ? 0.0 : targetSurfaceOpacity;
        if (InteractionMotion.AnimationsAllowed)
        {
            var animation = new System.Windows.Media.Animation.DoubleAnimation(
                targetOpacity,
                TimeSpan.FromMilliseconds(dodge ? 100 : 160))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            };
            RootSurface.BeginAnimation(OpacityProperty, animation);
        }
        else
        {
            // Clearing the animation first drops its held end value, which would otherwise mask
            // the local Opacity set below.
            RootSurface.BeginAnimation(OpacityProperty, null);
            RootSurface.Opacity = targetOpacity;
        }
    }

    private static readonly SolidColorBrush UnlockedHitBrush = new(WpfColor.FromArgb(0x06, 0x00, 0x00, 0x00));

    private void ApplyWindowStyles()
    {
        var hwnd = handle != IntPtr.Zero ? handle : new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle. OnSourceInitialized applies the styles once
        // it exists.
        if (hwnd == IntPtr.Zero) return;
        handle = hwnd;
        WindowClickThroughHelper.ApplyClickThrough(handle, locked);
    }

    public void Reposition()
    {
        var slot = TaskbarLocator.Locate();
        CurrentSlot = slot;
        Left = slot.Left;
        Top = slot.Top;
        Width = slot.Width;
        Height = slot.Height;
        // The theme is applied before the topmost call. Nothing here refreshes the pill tint.
        ApplyTaskbarTheme(slot.IsLightTaskbar);
        EnsureTopmostAboveTaskbar();
    }

    public TaskbarSlot? CurrentSlot { get; private set; }
    /// <summary>True while locked and the note chip has yielded to the cursor.</summary>
    public bool IsClickThroughDodged => clickThroughDodged;

    public void EnsureTopmostAboveTaskbar()
    {
        if (handle == IntPtr.Zero || !IsVisible) return;
        // Always-on-top guard: the taskbar can promote itself above us, so
        // re-assert HWND_TOPMOST on every Reposition.
        SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    /// <summary>
    /// With NOMOVE and NOSIZE the zero coordinates are ignored, so only the Z-order changes.
    /// NOACTIVATE leaves focus where it was.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    public void ApplyTaskbarTheme(bool lightTaskbar)
    {
        isLightTaskbar = lightTaskbar;
        var textColor = lightTaskbar
            ? WpfColor.FromRgb(0x1C, 0x1C, 0x20)
            : WpfColor.FromRgb(0xF3, 0xF2, 0xEF);
        var subColor = lightTaskbar
            ? WpfColor.FromRgb(0x66, 0x64, 0x5E)
            : WpfColor.FromRgb(0xA6, 0xA6, 0xAE);

        // The base lyric is dimmed; the sweep's clip layer is the accent-colored copy
        // above, so the filled portion is always at full accent brightness.
        BaseLyricText.Foreground = new SolidColorBrush(WpfColor.FromArgb(0xAA, textColor.R, textColor.G, textColor.B));
        SubLyricText.Foreground = new SolidColorBrush(subColor);
    }

    public void UpdateAppearance(AppSettings settings)
    {
        doubleLineMode = settings.FloatingDoubleLine;
        var lyricBrush = ThemeManager.CreateLyricAccentBrush(settings);
        SweepLyricText.Foreground = lyricBrush;
        NoteGlyph.Foreground = lyricBrush;
        // A small accent-tinted note pill behind the lyric.
        var accentColor = ThemeManager.ParseColor(settings.AccentHex, WpfColor.FromRgb(0xE0, 0x6D, 0x1B));
        // The alpha follows the last ApplyTaskbarTheme. ApplyTaskbarTheme does not touch the pill,
        // so the tint is recomputed only here.
        NotePill.Background = new SolidColorBrush(WpfColor.FromArgb(
            isLightTaskbar ? (byte)0x20 : (byte)0x2A,
            accentColor.R, accentColor.G, accentColor.B));
        // Smaller lyric size when a second row has to fit.
        var lineFontSize = doubleLineMode
            ? Math.Clamp(settings.FontSize * 0.56, 11.5, 13.5)
            : Math.Clamp(settings.FontSize * 0.64, 12.5, 16.0);
        // Example for FontSize 22: double-line gives 22 × 0.56 = 12.32, and single-line gives 22 ×
        // 0.64 = 14.08, both within their clamps.
        BaseLyricText.FontSize = lineFontSize;
        SweepLyricText.FontSize = lineFontSize;
        // Continuing the example, 12.32 − 2.6 = 9.72, which sits inside [9.5, 10.8].
        SubLyricText.FontSize = Math.Clamp(lineFontSize - 2.6, 9.5, 10.8);
        // The lower bound keeps the chip visible. A setting of 0.2 becomes 0.35.
        targetSurfaceOpacity = Math.Clamp(settings.LyricOpacity, 0.35, 1.0);
        // While dodged, opacity stays at 0. The new target takes effect when the dodge ends,
        // because SetClickThroughDodge reads targetSurfaceOpacity.
        if (!clickThroughDodged)
        {
            RootSurface.BeginAnimation(OpacityProperty, null);
            RootSurface.Opacity = targetSurfaceOpacity;
        }
        ApplySecondaryLine();
    }

    /// <param name="nextLine">With 双行字幕 ON, the quiet second line shows the next
    /// sung line when no translation is shown.</param>
    public void UpdateLyric(string primary, string? translation, double progress, bool showBilingual, string? nextLine = null)
    {
        // A blank line shows the app name, so the chip never collapses to nothing.
        rawPrimaryText = string.IsNullOrWhiteSpace(primary) ? "BrineRia" : primary.Trim();
        rawTranslationText = string.IsNullOrWhiteSpace(translation) ? null : translation.Trim();
        rawNextLineText = string.IsNullOrWhiteSpace(nextLine) ? null : nextLine.Trim();
        showBilingualActive = showBilingual;
        // Progress updates repeat the same line. Skipping equal text avoids re-measuring both
        // copies on every tick.
        if (BaseLyricText.Text != rawPrimaryText)
        {
            BaseLyricText.Text = rawPrimaryText;
            SweepLyricText.Text = rawPrimaryText;
        }
        ApplySecondaryLine();
        sweepProgress = Math.Clamp(progress, 0.0, 1.0);
        UpdateSweepClip();
    }

    /// <summary>双行字幕 reserves the quiet second row for the 译文, carrying the next
    /// sung line only when no translation exists.</summary>
    private void ApplySecondaryLine()
    {
        // In double-line mode a shown translation wins. Otherwise the next line fills the row.
        if (doubleLineMode)
        {
            var secondary = showBilingualActive && !string.IsNullOrWhiteSpace(rawTranslationText)
                ? rawTranslationText
                : rawNextLineText;
            if (!string.IsNullOrWhiteSpace(secondary))
            {
                // The text changes only when the row is shown. A collapsed row keeps its old text
                // hidden.
                SubLyricText.Text = secondary;
                SubLyricText.Visibility = Visibility.Visible;
            }
            else
            {
                SubLyricText.Visibility = Visibility.Collapsed;
            }
            return;
        }
        // Single-line mode uses the second row for a translation only, never for the next line.
        if (showBilingualActive && !string.IsNullOrWhiteSpace(rawTranslationText))
        {
            SubLyricText.Text = rawTranslationText;
            SubLyricText.Visibility = Visibility.Visible;
        }
        else
        {
            SubLyricText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>KTV sweep: the accent layer is clipped to the sung fraction — at
    /// progress=1 the fill covers the base text, so the chip reads as one solid line.</summary>
    private void UpdateSweepClip()
    {
        // Before the first layout pass ActualWidth is 0, so fall back to a measure.
        var textWidth = SweepHost.ActualWidth;
        var textHeight = SweepHost.ActualHeight;
        // Before the first layout pass, width is measured without limits so the clip is not stuck
        // at zero.
        if (textWidth <= 0)
        {
            SweepHost.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            textWidth = SweepHost.DesiredSize.Width;
            textHeight = SweepHost.DesiredSize.Height;
        }
        // Example: a text 200 px wide at progress 0.25 gives a 50 px accent fill.
        var clipWidth = Math.Max(0.0, textWidth * sweepProgress);
        // Height has 6 px of headroom with a floor of 28, so descenders are never cut. Text 18 px
        // high gives 28, and text 25 px high gives 31.
        SweepClip.Rect = new Rect(0, 0, clipWidth, Math.Max(28.0, textHeight + 6.0));
    }

    // Hover only tints the surface while unlocked; locked, the window is click-through.
    private void OnSurfaceEnter(object sender, WpfMouseEventArgs e)
    {
        if (locked)
        {
            return;
        }
        RootSurface.Background = new SolidColorBrush(isLightTaskbar
            ? WpfColor.FromArgb(0x14, 0x00, 0x00, 0x00)
            : WpfColor.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
    }

    private void OnSurfaceLeave(object sender, WpfMouseEventArgs e)
    {
        // The background returns to the lock-dependent brush SetLocked uses, which removes the
        // hover tint.
        RootSurface.Background = locked ? WpfBrushes.Transparent : UnlockedHitBrush;
    }

    // Unlocked mode: ONE click asks to open the main window.
    private void OnSurfaceClick(object sender, WpfMouseButtonEventArgs e)
    {
        if (locked)
        {
            return;
        }
        OpenMainRequested?.Invoke();
    }

    public event Action? OpenMainRequested;
}
