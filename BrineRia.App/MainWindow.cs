/*
 * Builds the main window: a navigation column with one button per page, and a page host in which
 * NavigateTo keeps only the chosen page visible. The constructor picks settings, analytics and an
 * HttpClient (the client only outside audit mode), builds the navigation, pages and overlays,
 * applies the language and shows the Lyrics page. Outside audit mode, the Loaded handler then
 * starts the services, the overlay and the player watch. Every localized text is a closure
 * registered through Localize, so ApplyLanguage can replay all of them when the language changes.
 * Closing either hides the window to the tray or tears everything down and shuts the application
 * down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BrineRia.App.Controls;
using BrineRia.App.Overlays;
using BrineRia.App.Themes;
using BrineRia.Core;
using BrineRia.Platform;
using BrineRia.Sources;

namespace BrineRia.App;

/// <summary>
/// The main window: the "Lyrics", "Display", "Appearance" and "General" pages, the desktop
/// overlays, and the services that feed them. In audit mode it watches no player and uses no
/// network; the audit runner fills it with a demo session instead.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Identifies the global hotkey to Windows: RegisterHotKey receives it, WndProc compares it
    /// with wParam, and OnClosing passes it to UnregisterHotKey.
    /// </summary>
    private const int HotkeyId = 0x4C4C;
    /// <summary>
    /// WM_HOTKEY, the message Windows posts to the registering window when its hotkey is pressed.
    /// </summary>
    private const int WmHotkey = 0x0312;

    /// <summary>
    /// In audit mode no settings file is loaded or saved, no HttpClient exists, no hotkey is
    /// registered, and the Loaded startup is skipped.
    /// </summary>
    private readonly bool auditMode;
    private readonly AppSettings settings;
    private readonly AppAnalytics analytics;
    /// <summary>
    /// Null in audit mode, so anything that dereferences it must run only outside audit mode, as
    /// the Loaded handler does.
    /// </summary>
    private readonly HttpClient? http;
    /// <summary>
    /// Keyed by the same ordinal, case-sensitive strings as navButtons. NavigateTo indexes
    /// navButtons with every page key, so each page added here needs a button of the same key.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Button> navButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Only grows; each Localize call adds one updater that lives as long as the window.
    /// </summary>
    private readonly List<Action> languageUpdaters = [];
    private readonly Grid pageHost = new();
    private readonly Border updateAlert = new() { Visibility = Visibility.Collapsed, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(12) };
    private System.Windows.Forms.NotifyIcon? trayIcon;
    private HwndSource? hwndSource;
    /// <summary>
    /// Set once the program is really ending, so OnClosing stops hiding to the tray and runs the
    /// full teardown.
    /// </summary>
    private bool exiting;

    public AppSettings CurrentSettings => settings;

    public MainWindow(bool auditMode = false, AppSettings? settings = null, AppAnalytics? analytics = null)
    {
        this.auditMode = auditMode;
        // Audit runs start from default settings instead of the user's saved file.
        this.settings = settings ?? (auditMode ? new AppSettings() : AppSettings.Load());
        // When no analytics is passed in, the fallback is created with isEnabled false and a fresh
        // Guid factory.
        this.analytics = analytics ?? new AppAnalytics(UpdateService.CurrentVersion, Guid.NewGuid, isEnabled: false, isAuditMode: auditMode);
        // Interaction sounds stay silent in audit mode whatever the setting says.
        InteractionSoundEngine.Enabled = this.settings.InteractionSoundsEnabled && !auditMode;
        if (!auditMode)
        {
            // Requests that take longer than 15 seconds fail with a timeout.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        Title = "BrineRia";
        Width = 1080;
        Height = 700;
        MinWidth = 720;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "CardBrush");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // BuildNavigation must run before the pages are added and before NavigateTo, because
        // NavigateTo reads navButtons for every page key.
        root.Children.Add(BuildNavigation());
        Grid.SetColumn(pageHost, 1);
        root.Children.Add(pageHost);
        Content = root;

        // Each page is added collapsed, and NavigateTo with playCue false then shows Lyrics at
        // startup without playing the step sound.
        AddPage("Lyrics", BuildLyricsPage());
        AddPage("Display", BuildDisplayPage());
        AddPage("Appearance", BuildAppearancePage());
        AddPage("General", BuildGeneralPage());
        CreateOverlays();
        ApplyLanguage();
        NavigateTo("Lyrics", playCue: false);

        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        // The frame timer runs only while the window or an overlay is visible, so it is rechecked
        // on every visibility change.
        IsVisibleChanged += (_, _) => UpdateFrameTimer();
        if (!auditMode)
        {
            // Order matters here: the general services and the overlay start first, and only then
            // is the player session followed. Its snapshots feed the Lyrics page and the overlay.
            Loaded += async (_, _) =>
            {
                StartGeneralServices();
                ShowOverlay();
                await StartWatchingAsync();
            };
        }
    }

    /// <summary>Shows one of the four pages: "Lyrics", "Display", "Appearance" or "General".</summary>
    public void NavigateTo(string page) => NavigateTo(page, playCue: true);

    /// <summary>
    /// An unknown key returns at once: no page changes and no cue plays.
    /// </summary>
    private void NavigateTo(string page, bool playCue)
    {
        if (!pages.ContainsKey(page))
        {
            return;
        }

        foreach (var (key, element) in pages)
        {
            element.Visibility = key == page ? Visibility.Visible : Visibility.Collapsed;
            if (key == page)
            {
                navButtons[key].SetResourceReference(BackgroundProperty, "AccentSoftBrush");
                navButtons[key].SetResourceReference(ForegroundProperty, "AccentBrush");
            }
            else
            {
                // The background is set to a fixed transparent brush rather than a resource
                // reference, so theme switches leave inactive buttons clear.
                navButtons[key].Background = Brushes.Transparent;
                navButtons[key].SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
            }
        }
        if (playCue)
        {
            InteractionSoundEngine.Play(InteractionSoundCue.Step);
        }
    }

    /// <summary>Applies the theme app-wide, gives every open window the new chrome, and saves it.</summary>
    public void SetThemeMode(AppThemeMode mode)
    {
        // The mode is stored and saved before the theme is applied, so ApplyAppTheme receives
        // settings that already hold it.
        settings.ThemeMode = mode;
        SaveSettings();
        ThemeManager.ApplyAppTheme(mode, settings);
        // Covers every open window, including the overlays and share cards, and not only this one.
        foreach (Window window in Application.Current.Windows)
        {
            ThemeManager.ApplyWindowChrome(window, ThemeManager.IsDarkActive);
        }
        RefreshPreviewCards();
        SyncAppearanceControls();
    }

    private void SaveSettings()
    {
        // The audit run works on a fresh settings object and must not overwrite the user's file.
        if (!auditMode)
        {
            settings.Save();
        }
    }

    /// <summary>
    /// Chooses the English text when EnglishLanguage is set and the Chinese text otherwise; it is
    /// re-evaluated on every call.
    /// </summary>
    private string T(string zh, string en) => settings.EnglishLanguage ? en : zh;

    /// <summary>Registers a text that follows the language and sets it now.</summary>
    private void Localize(Action<string> set, string zh, string en)
    {
        // The closure keeps both strings, so later calls pick again from the current language.
        void Update() => set(T(zh, en));
        languageUpdaters.Add(Update);
        Update();
    }

    /// <summary>Every text of the window, the overlays and the pages' controls in the current language.</summary>
    private void ApplyLanguage()
    {
        // The registered texts update first, then the overlay, the lyrics art and the previews
        // that read the language.
        foreach (var update in languageUpdaters)
        {
            update();
        }
        floatingOverlay?.ApplyLanguage(settings.EnglishLanguage);
        RefreshLyricsLanguage();
        RefreshAppearancePreview();
        RefreshPreviewCards();
    }

    /// <summary>
    /// Pages start collapsed; NavigateTo later makes exactly one of them visible.
    /// </summary>
    private void AddPage(string key, FrameworkElement page)
    {
        page.Visibility = Visibility.Collapsed;
        pages[key] = page;
        pageHost.Children.Add(page);
    }

    private FrameworkElement BuildNavigation()
    {
        // With LastChildFill off, the update alert docked at the bottom keeps its own size instead
        // of filling the space between the buttons and itself.
        var nav = new DockPanel { LastChildFill = false };
        nav.SetResourceReference(Panel.BackgroundProperty, "ControlBrush");
        var brand = Label("BrineRia", 22, "AccentBrush", FontWeights.Bold);
        brand.Margin = new Thickness(22, 22, 12, 18);
        DockPanel.SetDock(brand, Dock.Top);
        nav.Children.Add(brand);
        // Each tuple holds the page key followed by the Chinese and English captions of its
        // button.
        foreach (var (key, zh, en) in new[] { ("Lyrics", "歌词", "Lyrics"), ("Display", "显示", "Display"), ("Appearance", "外观", "Appearance"), ("General", "通用", "General") })
        {
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 9, 14, 9),
                Margin = new Thickness(10, 2, 10, 2),
                BorderThickness = new Thickness(0),
                FontSize = 14,
                Cursor = Cursors.Hand
            };
            Localize(text => button.Content = text, zh, en);
            // Clicks go through the public overload, so user navigation plays the step cue.
            button.Click += (_, _) => NavigateTo(key);
            navButtons[key] = button;
            DockPanel.SetDock(button, Dock.Top);
            nav.Children.Add(button);
        }

        updateAlert.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        DockPanel.SetDock(updateAlert, Dock.Bottom);
        nav.Children.Add(updateAlert);
        return nav;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The window chrome is themed even in audit mode; only the hotkey setup is skipped.
        ThemeManager.ApplyWindowChrome(this, ThemeManager.IsDarkActive);
        if (auditMode)
        {
            return;
        }

        // Ctrl+Alt+L toggles the overlay lock from anywhere.
        var handle = new WindowInteropHelper(this).Handle;
        // FromHwnd can return null, so the hook and the later unregistering happen only when a
        // source was found.
        hwndSource = HwndSource.FromHwnd(handle);
        hwndSource?.AddHook(WndProc);
        // The modifiers combine Ctrl, Alt and no-repeat, so holding the keys down fires a single
        // press.
        RegisterHotKey(handle, HotkeyId, ModControl | ModAlt | ModNoRepeat, (uint)'L');
    }

    /// <summary>
    /// Every message returns 0; only a WM_HOTKEY carrying this window's id is marked handled, and
    /// all other messages pass on to normal processing.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam == HotkeyId)
        {
            handled = true;
            ToggleLock();
        }
        return 0;
    }

    /// <summary>Shows and activates the main window, from the tray or an overlay.</summary>
    private void ShowMain(string? page = null)
    {
        // Show comes first because a hidden window cannot be restored or activated; a minimized
        // window is returned to Normal before Activate.
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        if (page is not null)
        {
            NavigateTo(page);
        }
    }

    /// <summary>
    /// With close-to-tray on, closing hides the window to the tray icon; otherwise, and on the
    /// tray's exit, the program ends: the hotkey is released and the services and overlays are
    /// disposed before the shutdown.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Hides instead of closing only when all four conditions hold, so with no tray icon the
        // close always ends the program.
        if (!auditMode && !exiting && settings.MinimizeToTrayOnClose && trayIcon is not null)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Setting the flag here makes a second Close during teardown skip the hide-to-tray branch.
        exiting = true;
        frameTimer.Stop();
        heartbeatTimer.Stop();
        lookupCts?.Cancel();
        if (hwndSource is not null)
        {
            // The hotkey is released through the same handle it was registered on.
            UnregisterHotKey(hwndSource.Handle, HotkeyId);
            hwndSource.RemoveHook(WndProc);
        }
        smtc?.Dispose();
        CloseOverlays();
        // An audit window stops here: analytics, the HTTP client and the tray icon belong to a
        // normal run, and the application is not shut down.
        if (auditMode)
        {
            return;
        }

        analytics.Dispose();
        http?.Dispose();
        if (trayIcon is not null)
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
        }
        // Shutting down from inside Closing is deferred until the window has closed.
        Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
    }

    /// <summary>Ends the program from the tray menu.</summary>
    private void ExitApp()
    {
        // The flag must be set before Close, or OnClosing would only hide the window to the tray
        // again.
        exiting = true;
        Close();
    }

    private static TextBlock Label(string text, double size, string brushKey = "TextPrimaryBrush", FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>A localized heading or caption.</summary>
    private TextBlock Label(string zh, string en, double size, string brushKey = "TextPrimaryBrush", FontWeight? weight = null)
    {
        // Starts empty; Localize fills it right away and again on each language change.
        var block = Label("", size, brushKey, weight);
        Localize(text => block.Text = text, zh, en);
        return block;
    }

    private Button ActionButton(string zh, string en, Action onClick)
    {
        var button = new Button { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand };
        Localize(text => button.Content = text, zh, en);
        button.Click += (_, _) => onClick();
        return button;
    }

    private CheckBox Toggle(string zh, string en, bool value, Action<bool> onChange)
    {
        var box = new CheckBox { IsChecked = value, Margin = new Thickness(0, 4, 0, 8), VerticalContentAlignment = VerticalAlignment.Center };
        box.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        Localize(text => box.Content = text, zh, en);
        // Click fires only for user clicks, not for IsChecked set from code, so code that syncs
        // the box writes nothing and plays no cue.
        box.Click += (_, _) =>
        {
            InteractionSoundEngine.Play(InteractionSoundCue.Latch);
            onChange(box.IsChecked == true);
        };
        return box;
    }

    /// <summary>A labelled slider whose value label shows the formatted value.</summary>
    private FrameworkElement SliderRow(string zh, string en, double min, double max, double step, Func<double> read, Action<double> write, string format, out Slider slider)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
        var caption = Label(zh, en, 13);
        caption.Width = 150;
        caption.VerticalAlignment = VerticalAlignment.Center;
        // The value label is formatted once here and again on every ValueChanged.
        var valueText = Label(read().ToString(format), 13, "TextSecondaryBrush");
        valueText.Width = 56;
        valueText.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(caption, Dock.Left);
        DockPanel.SetDock(valueText, Dock.Right);
        var control = new Slider { Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 5, Value = read(), VerticalAlignment = VerticalAlignment.Center };
        var lastCue = DateTime.MinValue;
        control.ValueChanged += (_, args) =>
        {
            valueText.Text = args.NewValue.ToString(format);
            // When the slider is moved to the value the setting already holds, for example when
            // syncing from code with read() at 1.0 and NewValue at 1.0, only the label updates:
            // there is no write and no cue.
            if (Math.Abs(read() - args.NewValue) < 1e-9)
            {
                return;
            }
            write(args.NewValue);
            // The dial cue is spaced out so a drag does not rattle.
            if ((DateTime.UtcNow - lastCue).TotalMilliseconds > 120)
            {
                // With the 120 ms gap, a long drag plays at most about eight dial cues per second.
                lastCue = DateTime.UtcNow;
                InteractionSoundEngine.Play(InteractionSoundCue.Dial);
            }
        };
        row.Children.Add(caption);
        row.Children.Add(valueText);
        row.Children.Add(control);
        slider = control;
        return row;
    }

    /// <summary>A labelled combo box of (value, Chinese, English) items.</summary>
    private FrameworkElement ChoiceRow<TValue>(string zh, string en, IEnumerable<(TValue Value, string Zh, string En)> items, Func<TValue> read, Action<TValue> write, out ComboBox combo)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
        var caption = Label(zh, en, 13);
        caption.Width = 150;
        caption.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(caption, Dock.Left);
        var box = new ComboBox { MinWidth = 220, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (value, itemZh, itemEn) in items)
        {
            var item = new ComboBoxItem { Tag = value };
            Localize(text => item.Content = text, itemZh, itemEn);
            box.Items.Add(item);
            // The item whose value equals the stored setting starts selected; if none match,
            // nothing is selected, and if several match, the last one wins.
            if (EqualityComparer<TValue>.Default.Equals(value, read()))
            {
                box.SelectedItem = item;
            }
        }
        box.SelectionChanged += (_, _) =>
        {
            // A selection whose value the setting already holds is ignored, so selecting from code
            // after the setting changes neither writes nor plays the latch cue.
            if (box.SelectedItem is ComboBoxItem { Tag: TValue value } && !EqualityComparer<TValue>.Default.Equals(value, read()))
            {
                InteractionSoundEngine.Play(InteractionSoundCue.Latch);
                write(value);
            }
        };
        row.Children.Add(caption);
        row.Children.Add(box);
        combo = box;
        return row;
    }

    /// <summary>
    /// Selects the last item whose Tag equals the value, leaving the selection unchanged when none
    /// matches.
    /// </summary>
    private static void Select<TValue>(ComboBox combo, TValue value)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem { Tag: TValue tag } boxItem && EqualityComparer<TValue>.Default.Equals(tag, value))
            {
                combo.SelectedItem = boxItem;
            }
        }
    }

    /// <summary>A scrolling page with a title.</summary>
    private ScrollViewer Page(string zh, string en, out StackPanel body)
    {
        // The body is handed back so the caller can append sections below the title.
        body = new StackPanel { Margin = new Thickness(32, 26, 32, 32), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(Label(zh, en, 24, weight: FontWeights.SemiBold));
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
    }

    /// <summary>
    /// Returns the card rather than its inner panel; SectionBody recovers the panel so rows can be
    /// added under the heading.
    /// </summary>
    private Border Section(string zh, string en, StackPanel body)
    {
        var section = new StackPanel();
        var heading = Label(zh, en, 15, weight: FontWeights.SemiBold);
        heading.Margin = new Thickness(0, 0, 0, 10);
        section.Children.Add(heading);
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 10), Margin = new Thickness(0, 16, 0, 0), BorderThickness = new Thickness(1), Child = section };
        card.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        body.Children.Add(card);
        return card;
    }

    /// <summary>
    /// The cast depends on Section always setting a StackPanel as the card's Child.
    /// </summary>
    private static StackPanel SectionBody(Border section) => (StackPanel)section.Child;

    /// <summary>
    /// These are the Win32 MOD_ALT, MOD_CONTROL and MOD_NOREPEAT flags that RegisterHotKey expects.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModNoRepeat = 0x4000;

    /// <summary>
    /// Win32 RegisterHotKey: delivers WM_HOTKEY with the given id to the window, whichever
    /// application has focus.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
}
