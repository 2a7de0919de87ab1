/*
 * Drives a desktop lyrics overlay window that shows the current lyric line with a progress sweep,
 * either as a free-floating capsule or as a strip centred on the top edge of the work area ("top
 * island"). The host pushes settings in through ConfigureMode and ApplyAppearance and pushes lyric
 * text and progress through UpdateLyric, which feeds ApplyOrientationTextFormatting and
 * UpdateSweepClip. The lock state controls the click-through window style, the window message
 * hook, and a polling timer that fades the capsule away and shows a separate unlock pill when the
 * cursor comes near. While unlocked in free-float mode, a left-button press starts a direct drag:
 * a fast timer moves the native window in physical pixels with snapping, and a drag that moved
 * reports its final position through PositionCommitted. The hover toolbar, its delayed micro
 * tooltips and the quick colour palette do not change settings themselves; they raise events for
 * the host to act on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BrineRia.App.Themes;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace BrineRia.App.Overlays;

public partial class FloatingLyricsWindow : Window
{
    /// <summary>
    /// Used in two places: the drag snap threshold (converted to pixels, e.g. 10 DIP at a 1.5 scale
    /// gives 15 px) and the halo around the capsule that triggers the locked-mode dodge (10 DIP on
    /// every side).
    /// </summary>
    private const double MagneticSnapThresholdDip = 10d;

    /// <summary>
    /// Delay before a toolbar tooltip appears. Each button enter stops and restarts it, so the
    /// tooltip only shows after the cursor has stayed on one button for 90 ms. The tick handler
    /// stops the timer, so it fires once per hover.
    /// </summary>
    private readonly DispatcherTimer microTooltipTimer = new() { Interval = TimeSpan.FromMilliseconds(90) };

    /// <summary>
    /// Each entry becomes one dot in BuildQuickColorDots. Clicking it raises QuickColorSelected
    /// with Hex and a null end colour. A dot is marked selected when solid colour mode is active
    /// and AccentHex equals Hex, ignoring case.
    /// </summary>
    public static readonly (string ZhName, string EnName, string Hex)[] QuickSolidPalette =
    [
        ("纯白", "Pure White", "#FFFFFF"),
        ("暖琥珀", "Warm Amber", "#FF8A36"),
        ("天青蓝", "Sky Cyan", "#38BDF8"),
        ("翡翠绿", "Emerald", "#34D399"),
        ("樱花粉", "Sakura Pink", "#F472B6"),
        ("柔紫", "Soft Violet", "#A78BFA"),
        ("墨黑", "Ink Black", "#1C1C20")
    ];

    /// <summary>
    /// Each entry becomes one diagonal gradient dot. A click sends both Start and End. A dot is
    /// marked selected only in gradient mode, when AccentHex equals Start and GradientEndHex equals
    /// End.
    /// </summary>
    public static readonly (string ZhName, string EnName, string Start, string End)[] QuickGradientPalette =
    [
        ("暖日落橙粉", "Warm Sunset", "#FF8A36", "#FF4D8D"),
        ("极光青紫", "Aurora Violet", "#38BDF8", "#A855F7"),
        ("薄荷晴空", "Mint Sky", "#34D399", "#0EA5E9")
    ];

    /// <summary>
    /// Parsed once and shared. ApplyLanguage puts LockedIconGeometry on LockIconPath while locked
    /// and this one while unlocked.
    /// </summary>
    private static readonly Geometry UnlockedIconGeometry = Geometry.Parse(
        "M 4.5,7 V 5.1 A 3.5,3.5 0 0 1 11.2,4.1 M 3.2,7 H 12.8 A 1.2,1.2 0 0 1 14,8.2 V 13.3 A 1.2,1.2 0 0 1 12.8,14.5 H 3.2 A 1.2,1.2 0 0 1 2,13.3 V 8.2 A 1.2,1.2 0 0 1 3.2,7 Z");
    private static readonly Geometry LockedIconGeometry = Geometry.Parse(
        "M 4.5,7 V 5.2 A 3.5,3.5 0 0 1 11.5,5.2 V 7 M 3.2,7 H 12.8 A 1.2,1.2 0 0 1 14,8.2 V 13.3 A 1.2,1.2 0 0 1 12.8,14.5 H 3.2 A 1.2,1.2 0 0 1 2,13.3 V 8.2 A 1.2,1.2 0 0 1 3.2,7 Z");
    /// <summary>
    /// The orientation icon shows the layout a click switches to: this geometry appears while the
    /// layout is horizontal, and SwitchToHorizontalGeometry appears while it is vertical.
    /// </summary>
    private static readonly Geometry SwitchToVerticalGeometry = Geometry.Parse(
        "M 4.5,2.5 V 13.5 M 9.5,2.5 V 13.5 M 13,5.5 V 10.5");
    private static readonly Geometry SwitchToHorizontalGeometry = Geometry.Parse(
        "M 2.5,4.5 H 13.5 M 2.5,9.5 H 13.5 M 5.5,13 H 10.5");

    /// <summary>
    /// Cached HWND. It stays zero until the window source exists and is filled in by
    /// SourceInitialized, ApplyClickThroughStyle or StartDirectDrag, whichever runs first with a
    /// valid handle.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Kept so the hook can be removed on Closed. The null check in SourceInitialized stops the
    /// hook from being added twice.
    /// </summary>
    private HwndSource? hwndSource;
    /// <summary>
    /// Last settings received. While it is null, the work area falls back to "Primary" and text to
    /// the non-English strings.
    /// </summary>
    private AppSettings? activeSettings;
    private LyricsDisplayMode mode = LyricsDisplayMode.FreeFloat;
    /// <summary>
    /// Changes only through ConfigureMode (from settings.OverlayLocked) or SetLocked. The lock
    /// button and the unlock pill only raise LockToggled.
    /// </summary>
    private bool locked;
    private bool clickThroughDodged; // true while the cursor is over the locked capsule or its unlock-pill neighbourhood
    /// <summary>
    /// True only while the mouse is over the overlay in unlocked free-float mode, or while a
    /// preview forces it. Both tooltip display and hover chrome depend on it.
    /// </summary>
    private bool hovered;
    private bool dragging;
    /// <summary>
    /// Drag anchors in physical pixels. Each poll places the window at start rectangle plus total
    /// cursor delta instead of adding up per-tick steps, so rounding cannot accumulate.
    /// </summary>
    private NativePoint dragStartCursorPx;
    private NativeWindowRect dragStartRectPx;
    /// <summary>
    /// Set after the first pixel of motion. It decides whether releasing the button commits the
    /// position, so a plain click commits nothing.
    /// </summary>
    private bool dragMoved;
    /// <summary>
    /// Can only be true in free-float mode. ConfigureMode and ApplyAppearance both derive it as
    /// FreeFloat and FloatingVerticalLayout.
    /// </summary>
    private bool verticalLayout;
    private bool doubleLineMode = true;
    private bool isTransparentCapsule;
    private bool toolbarFlippedBelow;

    /// <summary>
    /// Placeholder shown until the first UpdateLyric call.
    /// </summary>
    private string rawPrimaryText = "等待播放音乐…";
    private string? rawNextLineText;
    private string? rawTranslationText;
    private bool showBilingualActive;
    /// <summary>
    /// Fraction 0..1, clamped in UpdateLyric. It scales the clip width (horizontal) or height
    /// (vertical) of the accent text.
    /// </summary>
    private double sweepProgress;

    /// <summary>
    /// Defaults used until ApplyAppearance replaces them. UpdateHoverChrome puts these back on the
    /// capsule whenever it is neither hovered nor dragged.
    /// </summary>
    private Brush idleBackgroundBrush = new SolidColorBrush(Color.FromArgb(209, 62, 62, 68));
    private Brush idleBorderBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
    private Thickness idleBorderThickness = new(0.75);

    /// <summary>
    /// The button the pending delayed tooltip will describe. It is cleared when that same button is
    /// left.
    /// </summary>
    private Button? pendingTooltipButton;
    // Locked mode: while the cursor is near the capsule, the capsule fades out of the way
    // and a small pill right next to it offers one-click unlock.
    private readonly DispatcherTimer lockedHoverTimer = new() { Interval = TimeSpan.FromMilliseconds(55) };
    /// <summary>
    /// Separate window, so it is closed explicitly in the Closed handler. Its UnlockRequested is
    /// forwarded as LockToggled.
    /// </summary>
    private readonly FloatingUnlockPillWindow unlockPill = new();
    /// <summary>
    /// Win32 WM_LBUTTONDOWN.
    /// </summary>
    private const int WmLButtonDown = 0x0201;

    public event Action? LockToggled;
    public event Action<bool>? OrientationToggled;
    public event Action<string, string?>? QuickColorSelected;
    public event Action? OpenMainRequested;
    public event Action? OpenSettingsRequested;
    public event Action? HideRequested;
    /// <summary>
    /// Carries Left and Top in DIPs. It is raised only when an unlocked drag ends after actually
    /// moving.
    /// </summary>
    public event Action<double, double>? PositionCommitted;

    public FloatingLyricsWindow()
    {
        InitializeComponent();
        // activeSettings is still null here, so the dots get non-English tooltips and no selection
        // mark until ApplyLanguage rebuilds them.
        BuildQuickColorDots();
        microTooltipTimer.Tick += OnMicroTooltipTimerTick;
        dragPollTimer.Tick += OnDragPollTick;
        lockedHoverTimer.Tick += OnLockedHoverTick;
        // The pill does not unlock anything itself. It goes through the same LockToggled path as
        // the toolbar lock button.
        unlockPill.UnlockRequested += () => LockToggled?.Invoke();
        // The HWND first exists at SourceInitialized. The style is applied again here because an
        // earlier ConfigureMode call would have found no handle and returned early from
        // ApplyClickThroughStyle.
        SourceInitialized += (_, _) =>
        {
            handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero && hwndSource is null)
            {
                hwndSource = HwndSource.FromHwnd(handle);
                hwndSource?.AddHook(WndProc);
            }
            ApplyClickThroughStyle();
        };
        // Hiding cancels any drag without committing and stops the locked monitor along with its
        // pill. Showing reapplies the style and restarts the monitor if the window is locked.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                ApplyClickThroughStyle();
                UpdateLockedHoverMonitor();
            }
            else
            {
                if (dragging)
                {
                    FinishDirectDrag(commit: false);
                }

                HideUnlockPill();
                lockedHoverTimer.Stop();
            }
        };
        // Stops all three timers so no tick runs against a closed window. It also closes the pill
        // window and detaches the message hook.
        Closed += (_, _) =>
        {
            dragPollTimer.Stop();
            microTooltipTimer.Stop();
            lockedHoverTimer.Stop();
            unlockPill.Close();
            hwndSource?.RemoveHook(WndProc);
            hwndSource = null;
        };
        // Both clip rectangles are sized from the host sizes, so they are recomputed whenever
        // layout resizes a host. Otherwise the sweep would keep a stale size.
        SweepHost.SizeChanged += (_, _) => UpdateSweepClip();
        VerticalSweepHost.SizeChanged += (_, _) => UpdateSweepClip();
    }

    /// <summary>
    /// Window message hook: lets the click-through helper handle its messages, keeps the overlay from
    /// being activated by mouse clicks, and starts a direct drag when the left button goes down inside
    /// the capsule while the window is unlocked in free-float mode.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The helper sees each message first, together with the lock state. If it marks the
        // message handled, its result is returned and nothing below runs.
        nint clickThroughResult = WindowClickThroughHelper.HandleClickThroughMessage(msg, locked, ref handled);
        if (handled)
        {
            return clickThroughResult;
        }

        // Answering WM_MOUSEACTIVATE with no-activate lets clicks on the overlay leave focus with
        // the foreground application.
        if (msg == WindowClickThroughHelper.WmMouseActivate)
        {
            handled = true;
            return WindowClickThroughHelper.MaNoActivate;
        }

        // This native path and OnCapsuleMouseDown can both start a drag. The !dragging check here
        // and the guard in StartDirectDrag keep a second start from resetting the anchors. The hit
        // test uses the live cursor position, not lParam.
        if (msg == WmLButtonDown && !locked && mode == LyricsDisplayMode.FreeFloat && !dragging)
        {
            if (IsCursorInsideCapsule())
            {
                StartDirectDrag();
            }
        }

        // Returns zero with handled still false, so default window processing continues.
        return IntPtr.Zero;
    }

    /// <summary>True if the current physical cursor position lies inside LyricCapsule's screen rect.</summary>
    private bool IsCursorInsideCapsule()
    {
        // PointToScreen throws when the visual has no PresentationSource, so an unconnected
        // capsule simply counts as not hit.
        if (!LyricCapsule.IsLoaded || PresentationSource.FromVisual(LyricCapsule) is null)
        {
            return false;
        }

        if (!WindowClickThroughHelper.GetCursorPos(out NativePoint cursor))
        {
            return false;
        }

        // PointToScreen yields device pixels while ActualWidth/ActualHeight are DIPs, so the size
        // is scaled by the horizontal DPI factor for both axes. Example: a 300×60 DIP capsule at
        // scale 1.5 covers 450×90 px. Minimums of 40×24 DIP cover an unmeasured capsule.
        Point capsuleTopLeft = LyricCapsule.PointToScreen(new Point(0, 0));
        double dpi = Math.Max(1.0, VisualTreeHelper.GetDpi(this).DpiScaleX);
        double widthPx = Math.Max(40.0, LyricCapsule.ActualWidth) * dpi;
        double heightPx = Math.Max(24.0, LyricCapsule.ActualHeight) * dpi;
        return cursor.X >= capsuleTopLeft.X && cursor.X <= capsuleTopLeft.X + widthPx
            && cursor.Y >= capsuleTopLeft.Y && cursor.Y <= capsuleTopLeft.Y + heightPx;
    }

    /// <summary>Used by the host window-position persistence to read the live HWND.</summary>
    public nint WindowHandle => handle;

    public void ConfigureMode(LyricsDisplayMode nextMode, AppSettings settings)
    {
        // The order matters: lock state and hit-testing first, then the style and monitor that
        // read locked, then appearance, then position. PositionOnScreen sizes the window from the
        // verticalLayout value set just below.
        mode = nextMode;
        activeSettings = settings;
        locked = settings.OverlayLocked;
        LyricCapsule.IsHitTestVisible = !locked;
        // The toolbar always starts hidden and inert. Only SetHoverToolbarVisible makes it
        // interactive.
        HoverToolbarHost.IsHitTestVisible = false;
        HoverToolbarHost.Opacity = 0;
        HoverToolbarHost.Visibility = mode == LyricsDisplayMode.FreeFloat ? Visibility.Visible : Visibility.Collapsed;
        verticalLayout = mode == LyricsDisplayMode.FreeFloat && settings.FloatingVerticalLayout;
        doubleLineMode = settings.FloatingDoubleLine;
        ApplyClickThroughStyle();
        UpdateLockedHoverMonitor();
        ApplyAppearance(settings);
        PositionOnScreen(settings);
        UpdateToolbarPlacement();
    }

    public void SetLocked(bool value)
    {
        locked = value;
        // Locking cancels a drag without committing and clears hover, tooltip, popover and
        // toolbar, so nothing interactive remains under a click-through window.
        if (locked)
        {
            FinishDirectDrag(commit: false);
            hovered = false;
            HideMicroTooltip();
            QuickColorPopover.Visibility = Visibility.Collapsed;
            SetHoverToolbarVisible(false);
        }
        LyricCapsule.IsHitTestVisible = !locked;
        if (locked)
        {
            // Keep the hover toolbar non-interactive; the lyric itself stays pass-through when locked.
            HoverToolbarHost.IsHitTestVisible = false;
        }
        ApplyClickThroughStyle();
        UpdateLockedHoverMonitor();
        // Appearance is reapplied because it depends on lock state: the transparent capsule fill
        // alpha (0 when locked, 6 when unlocked) and the SizeAll cursor.
        if (activeSettings is not null)
        {
            ApplyAppearance(activeSettings);
        }

        UpdateHoverChrome();
    }

    /// <summary>
    /// Shows or hides the hover toolbar by fading it; it only takes mouse input while visible and unlocked.
    /// Outside free-float mode the toolbar is collapsed entirely.
    /// </summary>
    private void SetHoverToolbarVisible(bool visible)
    {
        if (mode != LyricsDisplayMode.FreeFloat)
        {
            HoverToolbarHost.Visibility = Visibility.Collapsed;
            HoverToolbarHost.Opacity = 0;
            HoverToolbarHost.IsHitTestVisible = false;
            return;
        }

        // The host stays Visible while hidden, so hiding is an opacity change only. Disabling
        // hit-testing stops the invisible toolbar from catching clicks.
        HoverToolbarHost.Visibility = Visibility.Visible;
        HoverToolbarHost.Opacity = visible ? 1 : 0;
        HoverToolbarHost.IsHitTestVisible = visible && !locked;
    }

    public void ApplyLanguage(bool english)
    {
        // The icons are refreshed here because lock and orientation may have changed. The dots are
        // rebuilt from activeSettings, not from the parameter, which also refreshes their
        // selection marks.
        LockIconPath.Data = locked ? LockedIconGeometry : UnlockedIconGeometry;
        OrientationIconPath.Data = verticalLayout ? SwitchToHorizontalGeometry : SwitchToVerticalGeometry;
        unlockPill.ApplyLanguage(english);
        BuildQuickColorDots();
    }

    /// <summary>Start/stop the locked-mode cursor monitor depending on lock state + visibility.</summary>
    private void UpdateLockedHoverMonitor()
    {
        if (locked && IsVisible)
        {
            // Started only if not already running. The monitor runs only while locked and visible.
            if (!lockedHoverTimer.IsEnabled)
            {
                lockedHoverTimer.Start();
            }
        }
        else
        {
            // Leaving locked or visible state also restores full capsule opacity and hides the
            // pill.
            lockedHoverTimer.Stop();
            HideUnlockPill();
            SetClickThroughDodge(false);
        }
    }

    /// <summary>
    /// Fades the capsule out while the cursor lingers over the locked overlay, and back in afterwards.
    /// </summary>
    private void SetClickThroughDodge(bool dodge)
    {
        // The early return keeps the 55 ms monitor from restarting the same fade on every tick.
        // The fade-out takes 110 ms and the fade back in 170 ms.
        if (clickThroughDodged == dodge)
        {
            return;
        }

        clickThroughDodged = dodge;
        double target = dodge ? 0.0 : 1.0;
        if (InteractionMotion.AnimationsAllowed)
        {
            DoubleAnimation dim = new(target, TimeSpan.FromMilliseconds(dodge ? 110 : 170))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            LyricCapsule.BeginAnimation(OpacityProperty, dim);
        }
        else
        {
            // Clearing the animation first is needed because an active animation would override
            // the local Opacity value set next.
            LyricCapsule.BeginAnimation(OpacityProperty, null);
            LyricCapsule.Opacity = target;
        }
    }

    /// <summary>Hide the unlock pill window if it's currently showing (idempotent).</summary>
    private void HideUnlockPill()
    {
        if (unlockPill.IsVisible)
        {
            unlockPill.Hide();
        }
    }

    private void OnLockedHoverTick(object? sender, EventArgs e)
    {
        // The monitor stops itself if the lock or visibility changed between ticks.
        if (!locked || !IsVisible)
        {
            lockedHoverTimer.Stop();
            HideUnlockPill();
            SetClickThroughDodge(false);
            return;
        }

        // If the cursor cannot be read, the current dodge and pill state stay as they are until a
        // later tick.
        if (!WindowClickThroughHelper.GetCursorPos(out NativePoint cursorPx))
        {
            return;
        }

        // The cursor and capsule origin are in pixels and are divided by the scale to compare in
        // DIPs. The fallback origin is Left/Top scaled up so the same division cancels out.
        double dpi = Math.Max(1.0, VisualTreeHelper.GetDpi(this).DpiScaleX);
        Point cursorDip = new(cursorPx.X / dpi, cursorPx.Y / dpi);

        // Capsule footprint plus a halo around it.
        double capsuleWidth = Math.Max(120.0, LyricCapsule.ActualWidth);
        double capsuleHeight = Math.Max(42.0, LyricCapsule.ActualHeight);
        Point capsuleTopLeft = LyricCapsule.IsLoaded && PresentationSource.FromVisual(LyricCapsule) is not null
            ? LyricCapsule.PointToScreen(new Point(0, 0))
            : new Point(Left * dpi, Top * dpi);
        Rect capsuleRectDip = new(
            capsuleTopLeft.X / dpi,
            capsuleTopLeft.Y / dpi,
            capsuleWidth,
            capsuleHeight);
        // Example: a capsule at (500, 800) sized 300×60 DIP gives a halo at (490, 790) sized
        // 320×80.
        Rect haloRectDip = new(
            capsuleRectDip.Left - MagneticSnapThresholdDip,
            capsuleRectDip.Top - MagneticSnapThresholdDip,
            capsuleRectDip.Width + MagneticSnapThresholdDip * 2,
            capsuleRectDip.Height + MagneticSnapThresholdDip * 2);

        if (mode == LyricsDisplayMode.FreeFloat)
        {
            // Free-float: the pill sits centred above the capsule, or below it when there is
            // no room for the 36 dip toolbar band above the capsule within the work area.
            Rect workAreaDip = ResolveScreenWorkArea(activeSettings?.DisplayScreen ?? "Primary");
            const double toolbarBandDip = 36;
            // Example: capsule top 30 and work-area top 0 give 30 − 36 < 0, so the pill goes 2 DIP
            // below the capsule. With capsule top 200 it goes 2 DIP above.
            bool pillFitsAbove = capsuleRectDip.Top - toolbarBandDip >= workAreaDip.Top;
            double pillX = capsuleRectDip.Left + (capsuleRectDip.Width - unlockPill.Width) / 2;
            double pillY = pillFitsAbove
                ? capsuleRectDip.Top - unlockPill.Height - 2
                : capsuleRectDip.Bottom + 2;
            // The pill's own halo adds 8 DIP horizontally and 6 DIP vertically. Because the cursor
            // counts as interacting inside either halo, the capsule stays faded while the cursor
            // moves onto the pill across the 2 DIP gap.
            Rect pillHaloDip = new(pillX - 8, pillY - 6, unlockPill.Width + 16, unlockPill.Height + 12);
            bool interactionNeeded = haloRectDip.Contains(cursorDip) || pillHaloDip.Contains(cursorDip);
            SetClickThroughDodge(interactionNeeded);
            if (interactionNeeded)
            {
                // The pill is moved only when hidden or off by more than 2 DIP, so it is not
                // re-shown on every tick.
                if (!unlockPill.IsVisible || Math.Abs(unlockPill.Left - pillX) > 2 || Math.Abs(unlockPill.Top - pillY) > 2)
                {
                    unlockPill.ShowAt(pillX, pillY);
                }
            }
            else
            {
                HideUnlockPill();
            }
        }
        else
        {
            // Top-island: no pill, only the capsule halo dodge.
            HideUnlockPill();
            SetClickThroughDodge(haloRectDip.Contains(cursorDip));
        }
    }

    private string GetMicroTooltipForButton(Button btn)
    {
        // The text follows the current lock and orientation state. An unrecognised button gets an
        // empty string, which the tooltip tick treats as no tooltip.
        bool en = activeSettings?.EnglishLanguage == true;
        if (btn == LockMiniBtn)
        {
            return locked
                ? (en ? "Unlock & Drag (Ctrl+Alt+L)" : "解锁并恢复拖动 (Ctrl+Alt+L)")
                : (en ? "Lock & Auto-Dodge Click-Through (Ctrl+Alt+L)" : "锁定穿透 · 悬停自动隐藏 (Ctrl+Alt+L)");
        }

        if (btn == OrientationMiniBtn)
        {
            return verticalLayout
                ? (en ? "Switch to Horizontal Lyrics" : "切换为横排歌词")
                : (en ? "Switch to Vertical Lyrics" : "切换为竖排歌词");
        }

        if (btn == ColorMiniBtn)
        {
            return en ? "Quick Solid & Gradient Colors" : "快捷配色（7 纯色 + 3 渐变）";
        }

        if (btn == OpenMainMiniBtn)
        {
            return en ? "Open BrineRia Window" : "打开主窗口";
        }

        if (btn == SettingsMiniBtn)
        {
            return en ? "Open Settings" : "打开设置";
        }

        if (btn == HideMiniBtn)
        {
            return en ? "Hide Desktop Lyrics" : "隐藏桌面歌词";
        }

        return "";
    }

    public void ApplyAppearance(AppSettings settings)
    {
        activeSettings = settings;
        verticalLayout = mode == LyricsDisplayMode.FreeFloat && settings.FloatingVerticalLayout;
        doubleLineMode = settings.FloatingDoubleLine;
        Brush accentBrush = ThemeManager.CreateLyricAccentBrush(settings);
        SweepLyricText.Foreground = accentBrush;
        VerticalSweepText.Foreground = accentBrush;

        // Example: FontSize 24 gives 18.72 in top-island mode (0.78 × 24, within 13–20) and 24 in
        // free-float mode (within 14–34). The sub line is then 0.62 × 24 = 14.88.
        double baseSize = mode == LyricsDisplayMode.TopIsland
            ? Math.Clamp(settings.FontSize * 0.78, 13, 20)
            : Math.Clamp(settings.FontSize, 14, 34);
        BaseLyricText.FontSize = baseSize;
        SweepLyricText.FontSize = baseSize;
        OutlineLyricText.FontSize = baseSize;
        SubLyricText.FontSize = Math.Clamp(baseSize * 0.62, 11, 17);

        // Vertical text is 0.92 × base (24 → 22.08). The next line is 0.82 of that (≈ 18.1), each
        // clamped to its range.
        double verticalSize = Math.Clamp(baseSize * 0.92, 15, 26);
        VerticalBaseText.FontSize = verticalSize;
        VerticalSweepText.FontSize = verticalSize;
        VerticalOutlineText.FontSize = verticalSize;
        VerticalNextText.FontSize = Math.Clamp(verticalSize * 0.82, 13, 22);

        // The transparent style applies when the capsule is disabled or its preset is Transparent.
        isTransparentCapsule = !settings.BackgroundCapsuleEnabled || settings.CapsulePreset == CapsuleBackgroundPreset.Transparent;
        CapsuleBackgroundPreset preset = settings.CapsulePreset;
        // The opacity is clamped to 0.30–1.00. The fill alpha below is its ×255 value clamped to
        // 76–255, e.g. 0.30 × 255 = 76.5, which Math.Round (to even) makes 76.
        double bgOpacity = Math.Clamp(settings.CapsuleBackgroundOpacity, 0.30, 1.00);
        LyricCapsule.CornerRadius = mode == LyricsDisplayMode.TopIsland
            ? new CornerRadius(0, 0, 16, 16)
            : new CornerRadius(14);
        LyricCapsule.Padding = mode == LyricsDisplayMode.TopIsland
            ? new Thickness(20, 8, 20, 9)
            : verticalLayout ? new Thickness(16, 18, 16, 18) : new Thickness(20, 10, 20, 10);

        // Without a capsule, readability comes from the outline text and shadows. The capsule
        // background itself is fully transparent when locked and alpha 6 when unlocked.
        if (isTransparentCapsule)
        {
            idleBackgroundBrush = new SolidColorBrush(locked ? Color.FromArgb(0, 0, 0, 0) : Color.FromArgb(6, 0, 0, 0));
            idleBorderBrush = Brushes.Transparent;
            idleBorderThickness = new Thickness(0.75);
            CapsuleShadow.Opacity = 0;
            OutlineLyricText.Visibility = Visibility.Visible;
            VerticalOutlineText.Visibility = Visibility.Visible;
            SolidColorBrush warmInk = new(Color.FromArgb(232, 248, 247, 244));
            SolidColorBrush softInk = new(Color.FromArgb(210, 236, 235, 230));
            BaseLyricText.Foreground = warmInk;
            VerticalBaseText.Foreground = warmInk;
            SubLyricText.Foreground = softInk;
            VerticalNextText.Foreground = softInk;

            // A single effect instance is shared by both secondary texts.
            System.Windows.Media.Effects.DropShadowEffect shadowText = new()
            {
                Color = Colors.Black,
                BlurRadius = 5,
                ShadowDepth = 0,
                Opacity = 0.88
            };
            SubLyricText.Effect = shadowText;
            VerticalNextText.Effect = shadowText;
            // The accent sweep gets its own shadow so the highlight keeps per-glyph depth
            // without a capsule behind it.
            System.Windows.Media.Effects.DropShadowEffect sweepShadow = new()
            {
                Color = Colors.Black,
                BlurRadius = 4,
                ShadowDepth = 0,
                Opacity = 0.68
            };
            SweepLyricText.Effect = sweepShadow;
            VerticalSweepText.Effect = sweepShadow;
        }
        else
        {
            // Custom uses CapsuleCustomHex; any other preset uses its default hex. The second
            // argument is the same grey as the initial idle brush.
            Color baseColor = ThemeManager.ParseColor(
                preset == CapsuleBackgroundPreset.Custom ? settings.CapsuleCustomHex : AppSettings.GetCapsulePresetDefaults(preset).Hex,
                Color.FromRgb(62, 62, 68));
            byte fillAlpha = (byte)Math.Clamp(Math.Round(bgOpacity * 255), 76, 255);
            // Perceived brightness uses the 0.299/0.587/0.114 weights. Example: (62,62,68) scores
            // ≈ 62.7 and counts as dark; white scores 255 and counts as light. Border, shadow and
            // text colours are chosen to contrast with it.
            bool isLight = baseColor.R * 0.299 + baseColor.G * 0.587 + baseColor.B * 0.114 > 165;
            idleBackgroundBrush = new SolidColorBrush(Color.FromArgb(fillAlpha, baseColor.R, baseColor.G, baseColor.B));
            idleBorderBrush = new SolidColorBrush(isLight ? Color.FromArgb(30, 0, 0, 0) : Color.FromArgb(38, 255, 255, 255));
            // In top-island mode the top border is dropped, matching the corner radius that rounds
            // only the bottom corners.
            idleBorderThickness = mode == LyricsDisplayMode.TopIsland ? new Thickness(0.75, 0, 0.75, 0.75) : new Thickness(0.75);
            CapsuleShadow.Opacity = isLight ? 0.18 : 0.30;
            OutlineLyricText.Visibility = Visibility.Collapsed;
            VerticalOutlineText.Visibility = Visibility.Collapsed;
            SolidColorBrush strongBrush = new(isLight
                ? Color.FromArgb(148, 26, 26, 28)
                : Color.FromArgb(148, 245, 244, 240));
            SolidColorBrush softBrush = new(isLight ? Color.FromRgb(94, 92, 86) : Color.FromRgb(186, 185, 190));
            BaseLyricText.Foreground = strongBrush;
            VerticalBaseText.Foreground = strongBrush;
            SubLyricText.Foreground = softBrush;
            VerticalNextText.Foreground = softBrush;
            SubLyricText.Effect = null;
            VerticalNextText.Effect = null;
            SweepLyricText.Effect = null;
            VerticalSweepText.Effect = null;
        }

        // The SizeAll cursor appears only where a drag can actually start.
        LyricCapsule.Cursor = mode == LyricsDisplayMode.FreeFloat && !locked ? Cursors.SizeAll : Cursors.Arrow;
        Opacity = Math.Clamp(settings.LyricOpacity, 0.30, 1.00);
        // The text formatting runs after font sizes and verticalLayout are set, because vertical
        // line heights are computed from FontSize.
        ApplyLanguage(settings.EnglishLanguage);
        ApplyOrientationTextFormatting();
        UpdateHoverChrome();
    }

    public void UpdateLyric(string primary, string? translation, double progress, bool showBilingual, string? nextLine = null)
    {
        // A blank primary line shows a note symbol. Blank translation or next lines become null
        // and are not shown.
        rawPrimaryText = string.IsNullOrWhiteSpace(primary) ? "♪" : primary.Trim();
        rawNextLineText = string.IsNullOrWhiteSpace(nextLine) ? null : nextLine.Trim();
        rawTranslationText = string.IsNullOrWhiteSpace(translation) ? null : translation.Trim();
        showBilingualActive = showBilingual;
        sweepProgress = Math.Clamp(progress, 0, 1);
        // Text is laid out before the clip so UpdateSweepClip can measure the new text when the
        // host has no size yet.
        ApplyOrientationTextFormatting();
        UpdateSweepClip();
    }

    private void ApplyOrientationTextFormatting()
    {
        // Vertical layout shows only the vertical host and always hides SubLyricText. The
        // secondary column appears only in double-line mode.
        if (verticalLayout && mode == LyricsDisplayMode.FreeFloat)
        {
            HorizontalLyricsHost.Visibility = Visibility.Collapsed;
            VerticalLyricsHost.Visibility = Visibility.Visible;
            SubLyricText.Visibility = Visibility.Collapsed;
            string display = StackVerticalChars(rawPrimaryText);
            VerticalBaseText.Text = display;
            VerticalSweepText.Text = display;
            VerticalOutlineText.Text = display;
            // Stacked characters use 1.15 × font size per line.
            double lineHeight = VerticalBaseText.FontSize * 1.15;
            VerticalBaseText.LineHeight = lineHeight;
            VerticalSweepText.LineHeight = lineHeight;
            VerticalOutlineText.LineHeight = lineHeight;

            // The translation is preferred when bilingual display is on and a translation exists;
            // otherwise the next lyric line is used.
            string? secondary = showBilingualActive && !string.IsNullOrWhiteSpace(rawTranslationText) ? rawTranslationText : rawNextLineText;
            if (doubleLineMode && !string.IsNullOrWhiteSpace(secondary))
            {
                VerticalNextText.Text = StackVerticalChars(secondary!);
                VerticalNextText.LineHeight = VerticalNextText.FontSize * 1.15;
                VerticalNextText.Visibility = Visibility.Visible;
            }
            else
            {
                VerticalNextText.Visibility = Visibility.Collapsed;
            }
            return;
        }

        VerticalLyricsHost.Visibility = Visibility.Collapsed;
        HorizontalLyricsHost.Visibility = Visibility.Visible;
        BaseLyricText.Text = rawPrimaryText;
        SweepLyricText.Text = rawPrimaryText;
        OutlineLyricText.Text = rawPrimaryText;
        // In double-line mode the second row shows the translation or the next line. In
        // single-line mode only a bilingual translation can appear, e.g. with bilingual off no
        // second row is shown even if a next line exists.
        if (doubleLineMode)
        {
            string? secondary = showBilingualActive && !string.IsNullOrWhiteSpace(rawTranslationText) ? rawTranslationText : rawNextLineText;
            if (!string.IsNullOrWhiteSpace(secondary))
            {
                SubLyricText.Text = secondary;
                SubLyricText.Visibility = Visibility.Visible;
            }
            else
            {
                SubLyricText.Visibility = Visibility.Collapsed;
            }

            return;
        }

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

    private static string StackVerticalChars(string text)
    {
        // Control characters, including embedded newlines, are dropped and at most the first 16
        // characters are kept, one per line. Example: "Hello" becomes five lines of one letter
        // each.
        return string.Join(Environment.NewLine, text.Where(c => !char.IsControl(c)).Take(16).Select(c => c.ToString()));
    }

    public void ShowHoverToolbarForPreview(bool show, bool openQuickColors = false, bool forceBelow = false, string? previewMicroTooltip = null)
    {
        // The preview takes effect only in unlocked free-float mode. forceBelow chooses the flip
        // directly instead of computing it from the position.
        hovered = show && mode == LyricsDisplayMode.FreeFloat && !locked;
        SetHoverToolbarVisible(hovered);
        QuickColorPopover.Visibility = hovered && openQuickColors ? Visibility.Visible : Visibility.Collapsed;
        ApplyToolbarFlip(forceBelow);
        UpdateHoverChrome();
        if (!string.IsNullOrWhiteSpace(previewMicroTooltip) && hovered)
        {
            MicroTooltipText.Text = previewMicroTooltip;
            MicroTooltipText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tooltipWidth = MicroTooltipText.DesiredSize.Width;
            // The preview tooltip is centred in a track at least 220 DIP wide, e.g. a 150 DIP
            // tooltip sits at left 35.
            double trackWidth = Math.Max(220, tooltipWidth + 16);
            MicroTooltipTrack.Width = trackWidth;
            MicroTooltipText.Opacity = 1;
            Canvas.SetLeft(MicroTooltipText, Math.Max(0, (trackWidth - tooltipWidth) / 2));
            Canvas.SetTop(MicroTooltipText, 1);
        }
        else
        {
            HideMicroTooltip();
        }
    }

    public void PositionOnScreen(AppSettings settings)
    {
        Rect area = ResolveScreenWorkArea(settings.DisplayScreen);
        // In top-island mode the window is 560 DIP wide, centred horizontally and flush with the
        // work-area top. It is 84 DIP tall with two lines and 74 with one.
        if (mode == LyricsDisplayMode.TopIsland)
        {
            OverlayGrid.VerticalAlignment = VerticalAlignment.Top;
            Width = 560;
            Height = settings.FloatingDoubleLine ? 84 : 74;
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top;
            SetHoverToolbarVisible(false);
            QuickColorPopover.Visibility = Visibility.Collapsed;
        }
        else
        {
            OverlayGrid.VerticalAlignment = VerticalAlignment.Bottom;
            if (verticalLayout)
            {
                Width = 340;
                Height = 520;
            }
            else
            {
                Width = 700;
                Height = 196;
            }

            (double capsuleInsetLeftDip, double capsuleInsetTopDip, double capsuleInsetRightDip, double capsuleInsetBottomDip) capsuleInsetsDip = ComputeCapsuleInsetsDip();
            const double safetyMarginDip = 4.0;
            double allowedLeft = area.Left + safetyMarginDip - capsuleInsetsDip.capsuleInsetLeftDip;
            // Math.Max keeps max ≥ min when the window is larger than the area; Math.Clamp throws
            // if min exceeds max.
            double allowedRight = Math.Max(allowedLeft, area.Right - (Width - capsuleInsetsDip.capsuleInsetRightDip) - safetyMarginDip);
            double allowedTop = area.Top + safetyMarginDip - capsuleInsetsDip.capsuleInsetTopDip;
            double allowedBottom = Math.Max(allowedTop, area.Bottom - (Height - capsuleInsetsDip.capsuleInsetBottomDip) - safetyMarginDip);

            // A saved position is clamped in case it no longer fits this work area. Without one,
            // the window is centred horizontally with the capsule bottom 18 DIP above the
            // work-area bottom.
            if (settings.FloatingLeft is not null && settings.FloatingTop is not null)
            {
                Left = Math.Clamp(settings.FloatingLeft.Value, allowedLeft, allowedRight);
                Top = Math.Clamp(settings.FloatingTop.Value, allowedTop, allowedBottom);
            }
            else
            {
                Left = area.Left + (area.Width - Width) / 2;
                Top = Math.Clamp(area.Bottom - (Height - capsuleInsetsDip.capsuleInsetBottomDip) - 18, allowedTop, allowedBottom);
            }

            UpdateToolbarPlacement();
        }
    }

    private (double capsuleInsetLeftDip, double capsuleInsetTopDip, double capsuleInsetRightDip, double capsuleInsetBottomDip) ComputeCapsuleInsetsDip()
    {
        // The measured branch needs a loaded, connected capsule of at least 40×24. Each inset is
        // clamped so that at least a 40×24 capsule remains inside the window.
        if (LyricCapsule.IsLoaded && LyricCapsule.ActualWidth >= 40 && LyricCapsule.ActualHeight >= 24 && PresentationSource.FromVisual(LyricCapsule) is not null)
        {
            Point capsuleTopLeft = LyricCapsule.TranslatePoint(new Point(0, 0), this);
            double clampedCapsuleInsetLeftDip = Math.Clamp(capsuleTopLeft.X, 0, Math.Max(0, Width - 40));
            double clampedCapsuleInsetTopDip = Math.Clamp(capsuleTopLeft.Y, 0, Math.Max(0, Height - 24));
            double clampedCapsuleInsetRightDip = Math.Clamp(Width - (capsuleTopLeft.X + LyricCapsule.ActualWidth), 0, Math.Max(0, Width - clampedCapsuleInsetLeftDip - 40));
            double clampedCapsuleInsetBottomDip = Math.Clamp(Height - (capsuleTopLeft.Y + LyricCapsule.ActualHeight), 0, Math.Max(0, Height - clampedCapsuleInsetTopDip - 24));
            return (clampedCapsuleInsetLeftDip, clampedCapsuleInsetTopDip, clampedCapsuleInsetRightDip, clampedCapsuleInsetBottomDip);
        }

        // Before layout, the capsule is assumed centred. Example: Width 700 and Height 196 with a
        // 320×70 capsule give insets 190 horizontally and 63 vertically.
        double estimatedCapsuleWidthDip = verticalLayout ? 112 : 320;
        double estimatedCapsuleHeightDip = verticalLayout ? 320 : doubleLineMode ? 70 : 48;
        double estimatedInsetXDip = Math.Max(0, (Width - estimatedCapsuleWidthDip) / 2);
        double estimatedInsetYDip = Math.Max(0, (Height - estimatedCapsuleHeightDip) / 2);
        return (estimatedInsetXDip, estimatedInsetYDip, estimatedInsetXDip, estimatedInsetYDip);
    }

    private NativeWindowInsets ComputeCapsuleInsetsPixels(double dpi)
    {
        (double capsuleInsetLeftDip, double capsuleInsetTopDip, double capsuleInsetRightDip, double capsuleInsetBottomDip) = ComputeCapsuleInsetsDip();
        // The insets are rounded to pixels for the native snapping helper, e.g. 190 DIP at scale
        // 1.25 is 237.5, which rounds to 238.
        return new NativeWindowInsets(
            (int)Math.Round(capsuleInsetLeftDip * dpi),
            (int)Math.Round(capsuleInsetTopDip * dpi),
            (int)Math.Round(capsuleInsetRightDip * dpi),
            (int)Math.Round(capsuleInsetBottomDip * dpi));
    }

    /// <summary>
    /// While the capsule sits less than 72 dip below the top of the work area, the toolbar stack is
    /// flipped below the capsule so it cannot be clipped by the work-area boundary.
    /// </summary>
    public static bool ShouldFlipToolbarBelow(double capsuleTopDip, double workAreaTopDip)
    {
        const double topEdgeFlipThresholdDip = 72.0;
        // Example: capsule top 60 with work-area top 0 gives 60 < 72, so the toolbar flips below.
        // At 100 it stays above.
        return capsuleTopDip - workAreaTopDip < topEdgeFlipThresholdDip;
    }

    private void UpdateToolbarPlacement()
    {
        if (mode != LyricsDisplayMode.FreeFloat)
        {
            return;
        }

        Rect area = ResolveScreenWorkArea(activeSettings?.DisplayScreen ?? "Primary");
        (double capsuleInsetLeftDip, double capsuleInsetTopDip, double capsuleInsetRightDip, double capsuleInsetBottomDip) = ComputeCapsuleInsetsDip();
        // The capsule's screen top is the window Top plus the capsule's top inset. Top-island mode
        // has no toolbar, so it returns early above.
        double capsuleTopAbsolute = Top + capsuleInsetTopDip;
        ApplyToolbarFlip(ShouldFlipToolbarBelow(capsuleTopAbsolute, area.Top));
    }

    private void ApplyToolbarFlip(bool flipBelow)
    {
        toolbarFlippedBelow = flipBelow;
        // The children are removed before re-adding because a WPF element cannot be added to a
        // panel while it already has a parent.
        HoverToolbarStack.Children.Clear();
        // The order keeps the toolbar next to the capsule. Below, in row 2, it comes first, then
        // the popover, then the tooltip track. Above, in row 0, the order is reversed and the
        // margins are mirrored.
        if (flipBelow)
        {
            Grid.SetRow(HoverToolbarHost, 2);
            HoverToolbarHost.Padding = new Thickness(6, 4, 6, 0);
            QuickColorPopover.Margin = new Thickness(0, 4, 0, 0);
            MicroTooltipTrack.Margin = new Thickness(0, 2, 0, 0);
            HoverToolbarStack.Children.Add(HoverToolbar);
            HoverToolbarStack.Children.Add(QuickColorPopover);
            HoverToolbarStack.Children.Add(MicroTooltipTrack);
        }
        else
        {
            Grid.SetRow(HoverToolbarHost, 0);
            HoverToolbarHost.Padding = new Thickness(6, 0, 6, 4);
            QuickColorPopover.Margin = new Thickness(0, 0, 0, 4);
            MicroTooltipTrack.Margin = new Thickness(0, 0, 0, 2);
            HoverToolbarStack.Children.Add(MicroTooltipTrack);
            HoverToolbarStack.Children.Add(QuickColorPopover);
            HoverToolbarStack.Children.Add(HoverToolbar);
        }
    }

    public bool IsToolbarFlippedBelow => toolbarFlippedBelow;

    public bool IsQuickColorPopoverOpen => QuickColorPopover.Visibility == Visibility.Visible;

    public bool IsClickThroughDodged => clickThroughDodged;

    private Rect ResolveScreenWorkArea(string deviceName)
    {
        // The monitor is matched by device name ignoring case, with the primary monitor as
        // fallback. SystemParameters.WorkArea is already in DIPs and is returned as is.
        Win32DesktopInterop.Monitor? monitor = Win32DesktopInterop.GetMonitors().FirstOrDefault(s => string.Equals(s.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            ?? Win32DesktopInterop.GetPrimaryMonitor();
        if (monitor is null)
        {
            return SystemParameters.WorkArea;
        }

        // Pixels are converted using this window's horizontal scale for whichever monitor was
        // found.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (dpi <= 0)
        {
            dpi = 1;
        }

        NativeWindowRect r = monitor.WorkArea;
        return new Rect(r.Left / dpi, r.Top / dpi, r.Width / dpi, r.Height / dpi);
    }

    private NativeWindowRect ResolveScreenWorkAreaPixels(string deviceName)
    {
        Win32DesktopInterop.Monitor? monitor = Win32DesktopInterop.GetMonitors().FirstOrDefault(s => string.Equals(s.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            ?? Win32DesktopInterop.GetPrimaryMonitor();
        // The fallback converts the DIP work area into pixels, because the drag code compares it
        // with pixel rectangles.
        if (monitor is null)
        {
            Rect wa = SystemParameters.WorkArea;
            double dpi = Math.Max(1.0, VisualTreeHelper.GetDpi(this).DpiScaleX);
            return new NativeWindowRect
            {
                Left = (int)Math.Round(wa.Left * dpi),
                Top = (int)Math.Round(wa.Top * dpi),
                Right = (int)Math.Round(wa.Right * dpi),
                Bottom = (int)Math.Round(wa.Bottom * dpi)
            };
        }

        return monitor.WorkArea;
    }

    /// <summary>
    /// Applies or clears the click-through window style according to the current lock state.
    /// </summary>
    private void ApplyClickThroughStyle()
    {
        // Before the window source exists there is no handle and nothing is applied.
        // SourceInitialized calls this method again later.
        nint targetHandle = handle != IntPtr.Zero ? handle : new WindowInteropHelper(this).Handle;
        if (targetHandle == IntPtr.Zero)
        {
            return;
        }
        handle = targetHandle;
        WindowClickThroughHelper.ApplyClickThrough(handle, locked);
    }

    private void UpdateHoverChrome()
    {
        // Hover or drag highlighting happens only in unlocked free-float mode. A transparent
        // capsule gets a faint white fill and border. A solid capsule keeps its fill and gets a
        // border in the same RGB as the Warm Amber palette entry at alpha 148.
        if ((hovered || dragging) && mode == LyricsDisplayMode.FreeFloat && !locked)
        {
            if (isTransparentCapsule)
            {
                LyricCapsule.Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
                LyricCapsule.BorderBrush = new SolidColorBrush(Color.FromArgb(72, 255, 255, 255));
                LyricCapsule.BorderThickness = new Thickness(0.75);
            }
            else
            {
                LyricCapsule.Background = idleBackgroundBrush;
                LyricCapsule.BorderBrush = new SolidColorBrush(Color.FromArgb(148, 255, 138, 54));
                LyricCapsule.BorderThickness = new Thickness(0.75);
            }
        }
        else
        {
            LyricCapsule.Background = idleBackgroundBrush;
            LyricCapsule.BorderBrush = idleBorderBrush;
            LyricCapsule.BorderThickness = idleBorderThickness;
        }
    }

    private void UpdateSweepClip()
    {
        if (verticalLayout && mode == LyricsDisplayMode.FreeFloat)
        {
            double width = VerticalSweepHost.ActualWidth;
            double height = VerticalSweepHost.ActualHeight;
            // Before the first layout the host has no size, so its desired size is measured
            // instead.
            if (width <= 0 || height <= 0)
            {
                VerticalSweepHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = VerticalSweepHost.DesiredSize.Width;
                height = VerticalSweepHost.DesiredSize.Height;
            }

            // The vertical sweep grows downward. Example: a 300 DIP tall host at progress 0.4
            // clips to 120 DIP. Width gets 8 DIP of bleed with a 40 DIP minimum.
            VerticalSweepClip.Rect = new Rect(0, 0, Math.Max(40, width + 8), Math.Max(0, height * sweepProgress));
            return;
        }

        double hostWidth = SweepHost.ActualWidth;
        double hostHeight = SweepHost.ActualHeight;
        if (hostWidth <= 0 || hostHeight <= 0)
        {
            SweepHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            hostWidth = SweepHost.DesiredSize.Width;
            hostHeight = SweepHost.DesiredSize.Height;
        }

        // The clip height keeps a small bleed beyond the text so glyphs that overhang
        // their layout box are not cut off.
        SweepClip.Rect = new Rect(0, 0, Math.Max(0, hostWidth * sweepProgress), Math.Max(48, hostHeight + 8));
    }

    private void OnToolbarButtonEnter(object sender, MouseEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }
        // Stopping and then starting restarts the 90 ms delay, so moving from one button to the
        // next resets the wait.
        InteractionMotion.Magnify(btn, 1.08);
        pendingTooltipButton = btn;
        microTooltipTimer.Stop();
        microTooltipTimer.Start();
    }

    private void OnToolbarButtonLeave(object sender, MouseEventArgs e)
    {
        if (sender is Button btn)
        {
            InteractionMotion.Magnify(btn, 1.0);
        }
        // The pending button is cleared only if it is the one being left, so a leave that arrives
        // after the next button's enter does not cancel that button's tooltip.
        if (pendingTooltipButton == sender)
        {
            pendingTooltipButton = null;
        }
        HideMicroTooltip();
    }

    private void OnMicroTooltipTimerTick(object? sender, EventArgs e)
    {
        microTooltipTimer.Stop();
        // The tooltip is skipped if the hover ended while the timer was running.
        if (pendingTooltipButton is null || !hovered)
        {
            return;
        }

        string tooltip = GetMicroTooltipForButton(pendingTooltipButton);
        if (string.IsNullOrWhiteSpace(tooltip))
        {
            return;
        }

        MicroTooltipText.Text = tooltip;
        MicroTooltipText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double tooltipWidth = MicroTooltipText.DesiredSize.Width;
        double toolbarWidth = Math.Max(180, HoverToolbar.ActualWidth);
        // The track is at least as wide as the toolbar (minimum 180) and wide enough for the
        // tooltip plus 12.
        double trackWidth = Math.Max(toolbarWidth, tooltipWidth + 12);
        MicroTooltipTrack.Width = trackWidth;
        Point point = pendingTooltipButton.TranslatePoint(new Point(pendingTooltipButton.ActualWidth / 2, 0), HoverToolbar);
        // The toolbar sits centred in the track, so the button centre in track coordinates is the
        // offset plus point.X, and the tooltip is centred on it then clamped. Example: toolbar
        // 200, tooltip 240, track 252: x = 26 + 30 − 120 = −64, clamped to 0.
        double x = Math.Clamp((trackWidth - toolbarWidth) / 2 + point.X - tooltipWidth / 2, 0, Math.Max(0, trackWidth - tooltipWidth));
        Canvas.SetLeft(MicroTooltipText, x);
        Canvas.SetTop(MicroTooltipText, 1);
        if (InteractionMotion.AnimationsAllowed)
        {
            MicroTooltipText.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
        }
        else
        {
            MicroTooltipText.Opacity = 1;
        }
    }

    private void HideMicroTooltip()
    {
        // Stopping the timer also cancels a tooltip that is scheduled but not yet shown.
        microTooltipTimer.Stop();
        if (InteractionMotion.AnimationsAllowed)
        {
            MicroTooltipText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(90)));
        }
        else
        {
            MicroTooltipText.Opacity = 0;
        }
    }

    private void OnOverlayMouseEnter(object sender, MouseEventArgs e)
    {
        // In top-island mode or while locked, hovering shows no toolbar.
        if (mode != LyricsDisplayMode.FreeFloat || locked)
        {
            return;
        }

        hovered = true;
        // Placement is refreshed before showing so the toolbar appears on the side that fits.
        UpdateToolbarPlacement();
        SetHoverToolbarVisible(true);
        UpdateHoverChrome();
    }

    private void OnOverlayMouseLeave(object sender, MouseEventArgs e)
    {
        // While dragging, the cursor can leave the window. The hide is then done by
        // FinishDirectDrag, which checks IsMouseOver.
        if (dragging)
        {
            return;
        }

        hovered = false;
        HideMicroTooltip();
        QuickColorPopover.Visibility = Visibility.Collapsed;
        SetHoverToolbarVisible(false);
        UpdateHoverChrome();
    }

    private void OnCapsuleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (locked || mode != LyricsDisplayMode.FreeFloat || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        StartDirectDrag();
        // The event is marked handled so it does not travel further up the tree.
        e.Handled = true;
    }

    /// <summary>
    /// Polls the global cursor every 8 ms while a direct drag is in progress and moves the window with it.
    /// </summary>
    private readonly DispatcherTimer dragPollTimer = new() { Interval = TimeSpan.FromMilliseconds(8) };

    private void StartDirectDrag()
    {
        // A repeated start from the hook and the mouse-down handler is ignored here.
        if (dragging || locked || mode != LyricsDisplayMode.FreeFloat)
        {
            return;
        }

        nint targetHandle = handle != IntPtr.Zero ? handle : new WindowInteropHelper(this).Handle;
        if (targetHandle == IntPtr.Zero)
        {
            return;
        }
        handle = targetHandle;

        // Both anchors must be read; if either read fails, no drag starts. The mouse is not
        // captured, and the timer polls the global button state instead.
        if (!WindowClickThroughHelper.GetCursorPos(out dragStartCursorPx))
        {
            return;
        }

        if (!WindowClickThroughHelper.GetWindowRect(handle, out dragStartRectPx))
        {
            return;
        }

        dragging = true;
        dragMoved = false;
        HideMicroTooltip();
        QuickColorPopover.Visibility = Visibility.Collapsed;
        UpdateHoverChrome();
        dragPollTimer.Start();
    }

    private void OnDragPollTick(object? sender, EventArgs e)
    {
        // If lock, mode or handle changed mid-drag, the drag is dropped without committing.
        if (!dragging || locked || mode != LyricsDisplayMode.FreeFloat || handle == IntPtr.Zero)
        {
            FinishDirectDrag(commit: false);
            return;
        }

        // Prefer the native button state; fall back to WPF's view of the mouse.
        bool buttonDown = WindowClickThroughHelper.IsLeftMouseButtonDown() || Mouse.LeftButton == MouseButtonState.Pressed;
        // On release the position is committed only if the window actually moved.
        if (!buttonDown)
        {
            FinishDirectDrag(dragMoved);
            return;
        }

        // If the cursor cannot be read, this tick is skipped and the drag continues.
        if (!WindowClickThroughHelper.GetCursorPos(out NativePoint cursorPx))
        {
            return;
        }

        int deltaXPx = cursorPx.X - dragStartCursorPx.X;
        int deltaYPx = cursorPx.Y - dragStartCursorPx.Y;
        // Deltas are whole pixels, so this skips ticks with no movement at all. The window is left
        // untouched until the first pixel of motion; after that, coming back to the start pixel
        // moves it back too.
        if (!dragMoved && Math.Abs(deltaXPx) < 1 && Math.Abs(deltaYPx) < 1)
        {
            return;
        }

        dragMoved = true;
        NativeWindowRect liveRectPx = new()
        {
            Left = dragStartRectPx.Left + deltaXPx,
            Top = dragStartRectPx.Top + deltaYPx,
            Right = dragStartRectPx.Right + deltaXPx,
            Bottom = dragStartRectPx.Bottom + deltaYPx
        };

        // Using the monitor under the cursor lets the window be dragged across monitors. The
        // configured display is the fallback.
        NativeWindowRect workAreaPx = Win32DesktopInterop.GetMonitorAtPoint(cursorPx.X, cursorPx.Y)?.WorkArea
            ?? ResolveScreenWorkAreaPixels(activeSettings?.DisplayScreen ?? "Primary");

        // Example: at scale 1.5 the snap threshold is 15 px and the safety margin 6 px. The Alt
        // state and the capsule insets are handed to the snapping helper with the live rectangle.
        double dpi = Math.Max(1.0, VisualTreeHelper.GetDpi(this).DpiScaleX);
        int snapThresholdPx = (int)Math.Round(MagneticSnapThresholdDip * dpi);
        int safetyMarginPx = (int)Math.Round(4.0 * dpi);
        bool altDown = WindowClickThroughHelper.IsAltKeyDown();
        NativeWindowInsets capsuleInsetsPx = ComputeCapsuleInsetsPixels(dpi);
        SnapRectResult snapResult = WindowClickThroughHelper.SnapFreeWindowRect(liveRectPx, workAreaPx, snapThresholdPx, safetyMarginPx, altDown, capsuleInsetsPx);

        // The native window is moved in pixels without activation. Left and Top are then set in
        // DIPs so toolbar placement and the committed position read the new location.
        WindowClickThroughHelper.MoveWindowPixelsNoActivate(handle, snapResult.Rect.Left, snapResult.Rect.Top);
        Left = snapResult.Rect.Left / dpi;
        Top = snapResult.Rect.Top / dpi;
        // The guide is shown only while the horizontal centre snap is active.
        SnapGuide.Visibility = snapResult.SnappedCenterX ? Visibility.Visible : Visibility.Collapsed;
        UpdateToolbarPlacement();
    }

    private void FinishDirectDrag(bool commit)
    {
        // This can be called when no drag is running. In that case only the timer, flags and guide
        // are reset.
        dragPollTimer.Stop();

        bool wasDragging = dragging;
        dragging = false;
        dragMoved = false;
        SnapGuide.Visibility = Visibility.Collapsed;
        if (!wasDragging)
        {
            return;
        }

        UpdateToolbarPlacement();
        // A commit is skipped if the window became locked in the meantime.
        if (commit && !locked)
        {
            PositionCommitted?.Invoke(Left, Top);
        }

        // This finishes the hover cleanup that OnOverlayMouseLeave skipped during the drag.
        if (!IsMouseOver)
        {
            hovered = false;
            HideMicroTooltip();
            QuickColorPopover.Visibility = Visibility.Collapsed;
            SetHoverToolbarVisible(false);
        }

        UpdateHoverChrome();
    }

    private void OnLockClick(object sender, RoutedEventArgs e)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        // Only the event is raised here; the lock state changes when SetLocked or ConfigureMode
        // runs.
        LockToggled?.Invoke();
    }

    private void OnOrientationClick(object sender, RoutedEventArgs e)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        // Only the field and the event change here. Text layout and window size are rebuilt by
        // ApplyAppearance or ConfigureMode, which recompute the field from
        // settings.FloatingVerticalLayout.
        verticalLayout = !verticalLayout;
        OrientationToggled?.Invoke(verticalLayout);
    }

    private void OnToggleQuickColorClick(object sender, RoutedEventArgs e)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        QuickColorPopover.Visibility = QuickColorPopover.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnOpenMainClick(object sender, RoutedEventArgs e)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        OpenMainRequested?.Invoke();
    }

    private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        OpenSettingsRequested?.Invoke();
    }

    private void OnHideClick(object sender, RoutedEventArgs e)
    {
        InteractionSoundEngine.Play(InteractionSoundCue.Tick);
        HideRequested?.Invoke();
    }

    private void BuildQuickColorDots()
    {
        // The row is rebuilt from scratch each time, so tooltips and "Selected" tags reflect the
        // current activeSettings.
        QuickColorDotsHost.Children.Clear();
        bool en = activeSettings?.EnglishLanguage == true;
        bool gradientMode = activeSettings?.ColorMode == LyricColorMode.Gradient;

        foreach (var swatch in QuickSolidPalette)
        {
            Color color = ThemeManager.ParseColor(swatch.Hex, Colors.White);
            Button dot = new()
            {
                Style = (Style)FindResource("FloatingColorDot"),
                Background = new SolidColorBrush(color),
                ToolTip = en ? swatch.EnName : swatch.ZhName,
                Tag = !gradientMode && activeSettings is not null && string.Equals(activeSettings.AccentHex, swatch.Hex, StringComparison.OrdinalIgnoreCase) ? "Selected" : null
            };
            // After raising the event, the row is rebuilt so its selection tags are re-read from
            // activeSettings as it stands at that moment.
            dot.Click += (_, _) =>
            {
                InteractionMotion.Rebound(dot, 0.94);
                InteractionSoundEngine.Play(InteractionSoundCue.Tick);
                QuickColorSelected?.Invoke(swatch.Hex, null);
                BuildQuickColorDots();
            };
            QuickColorDotsHost.Children.Add(dot);
        }

        // A thin divider between the solid dots and the gradient dots.
        Border separator = new()
        {
            Width = 1,
            Height = 14,
            Margin = new Thickness(5, 0, 5, 0),
            Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
            VerticalAlignment = VerticalAlignment.Center
        };
        QuickColorDotsHost.Children.Add(separator);

        foreach (var pair in QuickGradientPalette)
        {
            // The gradient runs diagonally from top-left to bottom-right. The second ParseColor
            // arguments are used for each end.
            LinearGradientBrush gradient = new(ThemeManager.ParseColor(pair.Start, Colors.DarkOrange), ThemeManager.ParseColor(pair.End, Colors.DeepPink), new Point(0, 0), new Point(1, 1));
            Button dot = new()
            {
                Style = (Style)FindResource("FloatingColorDot"),
                Background = gradient,
                ToolTip = en ? pair.EnName : pair.ZhName,
                Tag = gradientMode && activeSettings is not null && string.Equals(activeSettings.AccentHex, pair.Start, StringComparison.OrdinalIgnoreCase) && string.Equals(activeSettings.GradientEndHex, pair.End, StringComparison.OrdinalIgnoreCase) ? "Selected" : null
            };
            dot.Click += (_, _) =>
            {
                InteractionMotion.Rebound(dot, 0.94);
                InteractionSoundEngine.Play(InteractionSoundCue.Tick);
                QuickColorSelected?.Invoke(pair.Start, pair.End);
                BuildQuickColorDots();
            };
            QuickColorDotsHost.Children.Add(dot);
        }
    }
}
