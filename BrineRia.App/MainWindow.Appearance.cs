using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BrineRia.App.Controls;
using BrineRia.App.Overlays;
using BrineRia.App.Themes;

namespace BrineRia.App;

/// <summary>
/// The "Appearance" page: theme, style presets, colours, sizes, speed, opacity, the capsule and
/// the missing-lyrics animation. Every change is applied at once and saved.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Each entry pushes one stored setting back into its control. They run after every colour
    /// change, so preset and overlay picks show on this page.
    /// </summary>
    private readonly List<Action> appearanceSyncs = [];
    private readonly MissingLyricsArtControl missingPreview = new();
    private SweepLyricLineControl? lyricPreview;
    private ScrollViewer? appearanceScroll;

    /// <summary>
    /// Builds the page and registers every sync as it goes. The previews and controls are filled
    /// once at the end.
    /// </summary>
    private FrameworkElement BuildAppearancePage()
    {
        var page = Page("外观", "Appearance", out var body);
        appearanceScroll = page;

        var theme = SectionBody(Section("主题与风格", "Theme and style", body));
        theme.Children.Add(Synced(ChoiceRow("主题", "Theme", new[]
        {
            (AppThemeMode.System, "跟随系统", "System"), (AppThemeMode.Light, "浅色", "Light"), (AppThemeMode.Dark, "深色", "Dark"),
        }, () => settings.ThemeMode, SetThemeMode, out var themeCombo), () => Select(themeCombo, settings.ThemeMode)));
        var presetNames = new Dictionary<AppearanceStylePreset, (string, string)>
        {
            [AppearanceStylePreset.Warm] = ("暖阳", "Warm"), [AppearanceStylePreset.Minimal] = ("极简", "Minimal"),
            [AppearanceStylePreset.Soft] = ("柔和", "Soft"), [AppearanceStylePreset.Pure] = ("纯净", "Pure"),
            [AppearanceStylePreset.SunsetGlow] = ("日落余晖", "Sunset Glow"), [AppearanceStylePreset.SakuraMist] = ("樱花薄雾", "Sakura Mist"),
            [AppearanceStylePreset.ObsidianGold] = ("黑曜金", "Obsidian Gold"), [AppearanceStylePreset.MintSoda] = ("薄荷苏打", "Mint Soda"),
            [AppearanceStylePreset.Custom] = ("自定义", "Custom"),
        };
        theme.Children.Add(Synced(ChoiceRow("风格预设", "Style preset", presetNames.Select(p => (p.Key, p.Value.Item1, p.Value.Item2)),
            () => settings.StylePreset, ApplyStylePreset, out var presetCombo), () => Select(presetCombo, settings.StylePreset)));

        var colours = SectionBody(Section("歌词颜色", "Lyric colours", body));
        colours.Children.Add(Synced(ChoiceRow("颜色模式", "Colour mode", new[]
        {
            (LyricColorMode.Solid, "纯色", "Solid"), (LyricColorMode.Gradient, "渐变", "Gradient"),
        }, () => settings.ColorMode, value => { settings.ColorMode = value; settings.StylePreset = AppearanceStylePreset.Custom; ApplyColours(); }, out var modeCombo),
            () => Select(modeCombo, settings.ColorMode)));
        colours.Children.Add(SwatchRow("主色", "Accent", () => settings.AccentHex, hex => settings.AccentHex = hex));
        colours.Children.Add(SwatchRow("渐变终点", "Gradient end", () => settings.GradientEndHex, hex => settings.GradientEndHex = hex));
        // Hit testing is off, so clicks on the preview pass to the page.
        lyricPreview = new SweepLyricLineControl(0, "请你打开电视看看", "Please turn on the TV and take a look", true) { IsHitTestVisible = false };
        colours.Children.Add(lyricPreview);

        var sizes = SectionBody(Section("字号、速度与透明度", "Size, speed and opacity", body));
        // Slider values are rounded before they are stored: font size to whole points, speed to
        // 0.1 and opacity to 0.01, so a drag to 0.6499 stores 0.65.
        sizes.Children.Add(SyncedSlider(SliderRow("字号", "Font size", 12, 40, 1, () => settings.FontSize, v => { settings.FontSize = Math.Round(v); ApplyColours(); }, "0", out var fontSlider), fontSlider, () => settings.FontSize));
        // Speed only saves; it changes no colours, rows or overlays.
        sizes.Children.Add(SyncedSlider(SliderRow("动画速度", "Animation speed", 0.5, 2, 0.1, () => settings.AnimationSpeed, v => { settings.AnimationSpeed = Math.Round(v, 1); SaveSettings(); }, "0.0×", out var speedSlider), speedSlider, () => settings.AnimationSpeed));
        sizes.Children.Add(SyncedSlider(SliderRow("歌词不透明度", "Lyric opacity", 0.3, 1, 0.05, () => settings.LyricOpacity, v => { settings.LyricOpacity = Math.Round(v, 2); ApplyColours(); }, "0%", out var opacitySlider), opacitySlider, () => settings.LyricOpacity));

        var capsule = SectionBody(Section("背景胶囊", "Background capsule", body));
        capsule.Children.Add(SyncedToggle(Toggle("显示背景胶囊", "Show the background capsule", settings.BackgroundCapsuleEnabled, value =>
        {
            settings.BackgroundCapsuleEnabled = value;
            // The overlays draw no capsule for the Transparent preset, so turning it on takes SoftGray.
            if (value && settings.CapsulePreset == CapsuleBackgroundPreset.Transparent)
            {
                SetCapsulePreset(CapsuleBackgroundPreset.SoftGray);
                // SetCapsulePreset marks the style Custom, applies and saves, so the rest is
                // skipped.
                return;
            }
            settings.StylePreset = AppearanceStylePreset.Custom;
            ApplyColours();
        }), () => settings.BackgroundCapsuleEnabled));
        capsule.Children.Add(Synced(ChoiceRow("胶囊底色", "Capsule colour", new[]
        {
            (CapsuleBackgroundPreset.SoftGray, "柔灰", "Soft gray"), (CapsuleBackgroundPreset.FrostedPaper, "磨砂纸白", "Frosted paper"),
            (CapsuleBackgroundPreset.ObsidianDark, "黑曜", "Obsidian"), (CapsuleBackgroundPreset.SlateBlue, "石板蓝", "Slate blue"),
            (CapsuleBackgroundPreset.Transparent, "透明", "Transparent"), (CapsuleBackgroundPreset.Custom, "自定义", "Custom"),
        }, () => settings.CapsulePreset, SetCapsulePreset, out var capsuleCombo), () => Select(capsuleCombo, settings.CapsulePreset)));
        capsule.Children.Add(ActionButton("自定义胶囊颜色…", "Custom capsule colour…", () =>
        {
            if (PickColour(settings.CapsuleCustomHex) is { } hex)
            {
                settings.CapsuleCustomHex = hex;
                // The stored hex is used only once the preset is Custom.
                SetCapsulePreset(CapsuleBackgroundPreset.Custom);
            }
        }));
        capsule.Children.Add(SyncedSlider(SliderRow("胶囊不透明度", "Capsule opacity", 0.3, 1, 0.05, () => settings.CapsuleBackgroundOpacity, v => { settings.CapsuleBackgroundOpacity = Math.Round(v, 2); settings.StylePreset = AppearanceStylePreset.Custom; ApplyColours(); }, "0%", out var capsuleSlider), capsuleSlider, () => settings.CapsuleBackgroundOpacity));

        var missing = SectionBody(Section("无歌词动画", "Missing-lyrics animation", body));
        var styles = Enum.GetValues<MissingLyricsAnimationStyle>().Select(s => (s, MissingLyricsArtControl.GetDisplayName(s, false), MissingLyricsArtControl.GetDisplayName(s, true)));
        missing.Children.Add(Synced(ChoiceRow("动画", "Animation", styles, () => settings.MissingLyricsStyle, value =>
        {
            settings.MissingLyricsStyle = value;
            SaveSettings();
            // The style is not a colour, so only the previews and lyrics view refresh, without
            // ApplyColours.
            RefreshAppearancePreview();
            RefreshLyricsLanguage();
        }, out var styleCombo), () => Select(styleCombo, settings.MissingLyricsStyle)));
        missingPreview.Margin = new Thickness(0, 4, 0, 8);
        missing.Children.Add(missingPreview);
        RefreshAppearancePreview();
        SyncAppearanceControls();
        return page;
    }

    /// <summary>Puts the page at its top with every preview filled, for the audit screenshots.</summary>
    public void PrepareAppearanceAuditShowcase()
    {
        SyncAppearanceControls();
        RefreshAppearancePreview();
        appearanceScroll?.ScrollToTop();
    }

    private void RefreshAppearancePreview()
    {
        // The sweep is fixed at 0.62 and not animated, so the preview stays still while settings
        // change.
        lyricPreview?.ApplyVisualState(0, 0.62, settings.FontSize, ThemeManager.CreateLyricAccentBrush(settings), settings.LyricOpacity, animate: false);
        lyricPreview?.UpdateSweepProgress(0.62);
        missingPreview.Configure(settings.MissingLyricsStyle, false, settings.EnglishLanguage);
    }

    /// <summary>
    /// Applies the colour settings everywhere (rows, previews, overlays), saves them and brings
    /// the page's controls in line.
    /// </summary>
    private void ApplyColours()
    {
        // Saving comes first. The controls are synced last so that they show the values the steps
        // above used.
        SaveSettings();
        ApplyRowStates(animate: false);
        RefreshAppearancePreview();
        RefreshPreviewCards();
        ApplyOverlayAppearance();
        SyncAppearanceControls();
    }

    private void ApplyStylePreset(AppearanceStylePreset preset)
    {
        // Custom, or a preset missing from StylePresets, changes only the preset name and keeps
        // the current colours.
        settings.StylePreset = preset;
        if (ThemeManager.StylePresets.TryGetValue(preset, out var style))
        {
            settings.AccentHex = style.Accent;
            settings.GradientEndHex = style.GradientEnd;
            settings.ColorMode = style.ColorMode;
            // A Transparent capsule turns the capsule off and keeps the current opacity.
            settings.BackgroundCapsuleEnabled = style.Capsule != CapsuleBackgroundPreset.Transparent;
            settings.CapsulePreset = style.Capsule;
            if (style.Capsule != CapsuleBackgroundPreset.Transparent)
            {
                settings.CapsuleBackgroundOpacity = AppSettings.GetCapsulePresetDefaults(style.Capsule).Opacity;
            }
        }
        ApplyColours();
    }

    private void SetCapsulePreset(CapsuleBackgroundPreset preset)
    {
        settings.CapsulePreset = preset;
        settings.StylePreset = AppearanceStylePreset.Custom;
        // Named presets take their default opacity. Custom and Transparent keep the user's
        // opacity.
        if (preset is not (CapsuleBackgroundPreset.Custom or CapsuleBackgroundPreset.Transparent))
        {
            settings.CapsuleBackgroundOpacity = AppSettings.GetCapsulePresetDefaults(preset).Opacity;
        }
        ApplyColours();
    }

    private void SyncAppearanceControls()
    {
        foreach (var sync in appearanceSyncs)
        {
            sync();
        }
    }

    /// <summary>
    /// Registers sync for SyncAppearanceControls and returns the row unchanged, so it can wrap a
    /// row inline.
    /// </summary>
    private FrameworkElement Synced(FrameworkElement row, Action sync)
    {
        appearanceSyncs.Add(sync);
        return row;
    }

    private FrameworkElement SyncedSlider(FrameworkElement row, Slider slider, Func<double> read) => Synced(row, () => slider.Value = read());

    private FrameworkElement SyncedToggle(CheckBox box, Func<bool> read) => Synced(box, () => box.IsChecked = read());

    /// <summary>
    /// The quick palette's swatches and a "Custom…" button with the Windows colour dialog.
    /// Choosing a colour by hand makes the style Custom.
    /// </summary>
    private FrameworkElement SwatchRow(string zh, string en, Func<string> read, Action<string> write)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
        var caption = Label(zh, en, 13);
        caption.Width = 150;
        caption.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        var swatches = new WrapPanel();
        // The colour is written before the preset becomes Custom, and only then is everything
        // applied and saved.
        void Choose(string hex)
        {
            write(hex);
            settings.StylePreset = AppearanceStylePreset.Custom;
            InteractionSoundEngine.Play(InteractionSoundCue.Latch);
            ApplyColours();
        }
        foreach (var (_, _, hex) in FloatingLyricsWindow.QuickSolidPalette)
        {
            var dot = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 8, 6), Cursor = Cursors.Hand, BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(ThemeManager.ParseColor(hex, Colors.White))
            };
            appearanceSyncs.Add(() =>
            {
                // The comparison ignores case, so #ff0000 marks the #FF0000 swatch.
                if (string.Equals(read(), hex, StringComparison.OrdinalIgnoreCase)) dot.SetResourceReference(Border.BorderBrushProperty, "TextPrimaryBrush");
                else dot.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
            });
            dot.MouseLeftButtonUp += (_, _) => Choose(hex);
            swatches.Children.Add(dot);
        }
        swatches.Children.Add(ActionButton("自定义…", "Custom…", () =>
        {
            if (PickColour(read()) is { } hex)
            {
                Choose(hex);
            }
        }));
        row.Children.Add(swatches);
        return row;
    }

    /// <summary>
    /// Null when TryPickColor returns false. A current hex that does not parse opens the dialog at
    /// white.
    /// </summary>
    private string? PickColour(string currentHex)
        => Win32DesktopInterop.TryPickColor(new WindowInteropHelper(this).Handle, ThemeManager.ParseColor(currentHex, Colors.White), out var hex) ? hex : null;
}
