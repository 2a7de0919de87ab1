/*
 * Draws a clickable card that previews, as a small static desktop drawing, where lyrics appear for
 * one LyricsDisplayMode. The constructor builds the visual tree once: a thumbnail frame holding a
 * fixed-size canvas inside a Viewbox, and a footer with a title, an "active" badge and a caption.
 * It then calls Refresh with defaults. Refresh stores the selection, theme and language flags,
 * picks the texts and sample lyric, then calls ApplyChrome for the card styling and
 * DrawMiniatureDesktop to rebuild the canvas. Hover only re-runs ApplyChrome, and a click only
 * raises ModeSelected, so the caller must call Refresh to show a new selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrineRia.App.Controls;

public sealed class DesktopPreviewCard : Border
{
    private readonly Border screenFrame = new();
    /// <summary>
    /// The scene uses a fixed 216x112 coordinate space, and every hard-coded position in
    /// DrawMiniatureDesktop assumes these sizes. ClipToBounds cuts off shapes that reach past the
    /// edges.
    /// </summary>
    private readonly Canvas scene = new() { Width = 216, Height = 112, ClipToBounds = true };
    private readonly TextBlock titleLabel = new() { FontSize = 13, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock captionLabel = new() { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Border activeBadge = new() { CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1.5, 6, 1.5) };
    private readonly TextBlock activeBadgeText = new() { FontSize = 9.5, FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// These three flags are cached by Refresh so that the hover handlers can call ApplyChrome,
    /// which takes no arguments, and still style the card correctly.
    /// </summary>
    private bool isSelected;
    private bool isDark;
    private bool isEnglish;
    /// <summary>
    /// Starts with the Chinese default and is replaced on every Refresh, including the one the
    /// constructor makes.
    /// </summary>
    private string sampleLyric = "♪ 晚风轻轻吹过黑胶纹路";

    public LyricsDisplayMode Mode { get; }
    /// <summary>
    /// Raised on left-button release with this card's Mode. The card does not mark itself selected.
    /// </summary>
    public event Action<LyricsDisplayMode>? ModeSelected;

    public DesktopPreviewCard(LyricsDisplayMode mode)
    {
        Mode = mode;
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(10);
        Cursor = Cursors.Hand;

        var root = new StackPanel();

        // 桌面缩略图框
        screenFrame.CornerRadius = new CornerRadius(8);
        screenFrame.BorderThickness = new Thickness(0.8);
        screenFrame.ClipToBounds = true;
        // With Uniform stretch the 216x112 canvas scales to the frame width and keeps its aspect
        // ratio.
        screenFrame.Child = new Viewbox { Stretch = Stretch.Uniform, Child = scene };
        root.Children.Add(screenFrame);

        // The title and badge share row 0, and the badge is right-aligned so it sits on the
        // title's line. The caption goes in row 1.
        var footer = new Grid { Margin = new Thickness(2, 9, 2, 0) };
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A resource reference rather than a fixed brush, so the colour follows theme resources
        // that are swapped at runtime.
        titleLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetRow(titleLabel, 0);
        footer.Children.Add(titleLabel);

        activeBadge.HorizontalAlignment = HorizontalAlignment.Right;
        activeBadge.VerticalAlignment = VerticalAlignment.Center;
        activeBadge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        activeBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        activeBadge.Child = activeBadgeText;
        Grid.SetRow(activeBadge, 0);
        footer.Children.Add(activeBadge);

        captionLabel.Margin = new Thickness(0, 3, 0, 0);
        captionLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Grid.SetRow(captionLabel, 1);
        footer.Children.Add(captionLabel);

        root.Children.Add(footer);
        Child = root;

        // Hover only re-evaluates the chrome. ApplyChrome reads IsMouseOver itself.
        MouseEnter += (_, _) => ApplyChrome();
        MouseLeave += (_, _) => ApplyChrome();
        MouseLeftButtonUp += (_, e) =>
        {
            // Marked handled so the click does not also bubble up to parent elements.
            e.Handled = true;
            ModeSelected?.Invoke(Mode);
        };

        // First render is unselected, light theme, Chinese texts and the default lyric.
        Refresh(false, false, false, null);
    }

    public void Refresh(bool selected, bool dark, bool english, string? lyricPreview)
    {
        isSelected = selected;
        isDark = dark;
        isEnglish = english;

        // Null or whitespace-only input falls back to the default for the current language. Other
        // input is trimmed and prefixed, so "  Hello " becomes "♪ Hello".
        if (!string.IsNullOrWhiteSpace(lyricPreview))
            sampleLyric = "♪ " + lyricPreview.Trim();
        else
            sampleLyric = english ? "♪ Softly glowing across the screen" : "♪ 晚风轻轻吹过黑胶纹路";

        // The discard arm covers (FreeFloat, true) and any other mode value, which all get the
        // English free-float texts.
        var (title, hint) = (Mode, english) switch
        {
            (LyricsDisplayMode.Taskbar, false) => ("任务栏左下角", "精准嵌入 Win11 居中任务栏左侧空白区"),
            (LyricsDisplayMode.TopIsland, false) => ("顶部悬浮岛", "贴合屏幕顶部中央的毛玻璃灵动胶囊"),
            (LyricsDisplayMode.FreeFloat, false) => ("桌面自由悬浮", "随心拖动 + 居中磁吸参考线 + 一键穿透"),
            (LyricsDisplayMode.Taskbar, true) => ("Taskbar Bottom-Left", "Nested cleanly in Win11 centered taskbar gap"),
            (LyricsDisplayMode.TopIsland, true) => ("Top Floating Island", "Frosted capsule anchored to top screen edge"),
            _ => ("Desktop Free Float", "Draggable pill with magnetic center snap")
        };

        titleLabel.Text = title;
        captionLabel.Text = hint;
        activeBadgeText.Text = english ? "Active" : "当前";
        // Collapsed rather than Hidden, so an unselected card keeps no space for the badge.
        activeBadge.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;

        // Both calls read the fields set above, so they must run after those assignments.
        ApplyChrome();
        DrawMiniatureDesktop();
    }

    /// <summary>
    /// Selection wins over hover, and hover wins over the idle look. Only the selected state uses
    /// the thicker 1.5 border.
    /// </summary>
    private void ApplyChrome()
    {
        if (isSelected)
        {
            SetResourceReference(BackgroundProperty, "AccentSoftBrush");
            SetResourceReference(BorderBrushProperty, "AccentBrush");
            BorderThickness = new Thickness(1.5);
        }
        else if (IsMouseOver)
        {
            SetResourceReference(BackgroundProperty, "CardHoverBrush");
            SetResourceReference(BorderBrushProperty, "AccentBorderBrush");
            BorderThickness = new Thickness(1);
        }
        else
        {
            SetResourceReference(BackgroundProperty, "CardBrush");
            SetResourceReference(BorderBrushProperty, "BorderSubtleBrush");
            BorderThickness = new Thickness(1);
        }

        // Faint white on dark and faint black on light. A new brush is created on every call,
        // including each hover change.
        screenFrame.BorderBrush = new SolidColorBrush(isDark
            ? Color.FromArgb(30, 255, 255, 255)
            : Color.FromArgb(24, 0, 0, 0));
    }

    private void DrawMiniatureDesktop()
    {
        // Every Refresh rebuilds the whole scene. Without this clear, each call would stack a new
        // drawing on top of the old one.
        scene.Children.Clear();

        // 底色 + 色块光斑（单张静图）
        scene.Children.Add(new Rectangle
        {
            Width = 216,
            Height = 112,
            Fill = new LinearGradientBrush(
                isDark ? Color.FromRgb(28, 30, 38) : Color.FromRgb(235, 232, 224),
                isDark ? Color.FromRgb(18, 19, 24) : Color.FromRgb(219, 216, 208),
                45)
        });

        // The glow's alpha is 42 in dark mode and 36 in light mode. It fades to fully transparent
        // at the ellipse edge.
        var glow = new Ellipse
        {
            Width = 140,
            Height = 90,
            Fill = new RadialGradientBrush(
                Color.FromArgb((byte)(isDark ? 42 : 36), 224, 109, 27),
                Color.FromArgb(0, 224, 109, 27))
        };
        // The glow spans x 38 to 178, so its centre is at 108, the horizontal middle of the
        // 216-wide scene.
        Canvas.SetLeft(glow, 38);
        Canvas.SetTop(glow, 12);
        scene.Children.Add(glow);

        // 抽象窗口骨架
        var window = new Border
        {
            Width = 132,
            Height = 62,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(isDark
                ? Color.FromArgb(190, 32, 33, 40)
                : Color.FromArgb(215, 252, 251, 248)),
            BorderBrush = new SolidColorBrush(isDark
                ? Color.FromArgb(28, 255, 255, 255)
                : Color.FromArgb(24, 0, 0, 0)),
            BorderThickness = new Thickness(0.7)
        };
        // Three faint bars of shrinking width stand in for a window's title and text lines.
        var windowContent = new StackPanel { Margin = new Thickness(9, 10, 9, 6) };
        windowContent.Children.Add(new Border
        {
            Height = 4,
            Width = 54,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(isDark
                ? Color.FromArgb(46, 255, 255, 255)
                : Color.FromArgb(30, 0, 0, 0))
        });
        windowContent.Children.Add(new Border
        {
            Height = 3,
            Width = 92,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(1.5),
            Background = new SolidColorBrush(isDark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(18, 0, 0, 0))
        });
        windowContent.Children.Add(new Border
        {
            Height = 3,
            Width = 76,
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(1.5),
            Background = new SolidColorBrush(isDark
                ? Color.FromArgb(22, 255, 255, 255)
                : Color.FromArgb(16, 0, 0, 0))
        });
        window.Child = windowContent;
        // The window spans x 42 to 174, which is again centred on 108.
        Canvas.SetLeft(window, 42);
        Canvas.SetTop(window, 22);
        scene.Children.Add(window);

        // 任务栏
        var taskbar = new Border
        {
            Width = 216,
            Height = 18,
            Background = new SolidColorBrush(isDark
                ? Color.FromArgb(232, 24, 24, 29)
                : Color.FromArgb(235, 246, 245, 241)),
            BorderBrush = new SolidColorBrush(isDark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(24, 0, 0, 0)),
            BorderThickness = new Thickness(0, 0.7, 0, 0)
        };
        Canvas.SetLeft(taskbar, 0);
        // A 94 offset plus an 18 height puts the taskbar's bottom exactly at the scene's 112
        // bottom edge.
        Canvas.SetTop(taskbar, 94);
        scene.Children.Add(taskbar);

        // 任务栏图标
        var dots = new StackPanel { Orientation = Orientation.Horizontal };
        // There are five icons: the first is blue and the other four are a theme-dependent grey.
        foreach (var color in new[]
        {
            Color.FromRgb(56, 152, 245),
            isDark ? Color.FromRgb(120, 122, 134) : Color.FromRgb(145, 143, 136),
            isDark ? Color.FromRgb(120, 122, 134) : Color.FromRgb(145, 143, 136),
            isDark ? Color.FromRgb(120, 122, 134) : Color.FromRgb(145, 143, 136),
            isDark ? Color.FromRgb(120, 122, 134) : Color.FromRgb(145, 143, 136)
        })
        {
            dots.Children.Add(new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(1.5),
                Margin = new Thickness(1.8, 0, 1.8, 0),
                Background = new SolidColorBrush(color)
            });
        }
        // Each icon takes 6 + 3.6 margin = 9.6 wide, so five take 48 and span x 84 to 132, centred
        // on 108.
        Canvas.SetLeft(dots, 84);
        Canvas.SetTop(dots, 100);
        scene.Children.Add(dots);

        var trayBar = new Border
        {
            Width = 22,
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(isDark
                ? Color.FromArgb(65, 255, 255, 255)
                : Color.FromArgb(55, 0, 0, 0))
        };
        // The tray hint spans x 186 to 208 at the right end of the taskbar.
        Canvas.SetLeft(trayBar, 186);
        Canvas.SetTop(trayBar, 101);
        scene.Children.Add(trayBar);

        // The accent is a brighter orange in dark mode. It tints the lyric element of all three
        // modes.
        var accentColor = isDark ? Color.FromRgb(255, 138, 54) : Color.FromRgb(224, 109, 27);

        // Taskbar mode draws a pill at the taskbar's left end and returns early, so neither of the
        // later branches runs.
        if (Mode == LyricsDisplayMode.Taskbar)
        {
            var pill = new Border
            {
                Width = 74,
                Height = 12,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(isDark ? (byte)55 : (byte)42, accentColor.R, accentColor.G, accentColor.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(170, accentColor.R, accentColor.G, accentColor.B)),
                BorderThickness = new Thickness(0.7),
                Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = sampleLyric,
                    FontSize = 6.2,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(accentColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            // The pill covers y 97 to 109, inside the taskbar band of 94 to 112, and starts 5 in
            // from the left.
            Canvas.SetLeft(pill, 5);
            Canvas.SetTop(pill, 97);
            scene.Children.Add(pill);
            return;
        }

        if (Mode == LyricsDisplayMode.TopIsland)
        {
            // The island background is near-black in both themes, and its text uses a fixed orange
            // instead of the accent.
            var island = new Border
            {
                Width = 114,
                Height = 16,
                CornerRadius = new CornerRadius(0, 0, 8, 8),
                Background = new SolidColorBrush(Color.FromArgb(242, 20, 20, 24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(145, accentColor.R, accentColor.G, accentColor.B)),
                BorderThickness = new Thickness(0.8, 0, 0.8, 0.8),
                Padding = new Thickness(7, 0, 7, 0),
                Child = new TextBlock
                {
                    Text = sampleLyric,
                    FontSize = 6.8,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 74)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            // Integer arithmetic gives 108 - 57 = 51, half the 114 width, so the island is
            // centred. At top 0, only its bottom corners are rounded.
            Canvas.SetLeft(island, 216 / 2 - 57);
            Canvas.SetTop(island, 0);
            scene.Children.Add(island);
        }
        else
        {
            // This branch covers FreeFloat and any other mode. A dashed vertical line at x 108
            // from y 8 to 90 stands for the centre snap guide.
            scene.Children.Add(new Line
            {
                X1 = 216 / 2,
                Y1 = 8,
                X2 = 216 / 2,
                Y2 = 90,
                Stroke = new SolidColorBrush(Color.FromArgb(135, accentColor.R, accentColor.G, accentColor.B)),
                StrokeThickness = 0.8,
                StrokeDashArray = new DoubleCollection { 2.5, 2.5 }
            });

            var pill = new Border
            {
                Width = 122,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(isDark
                    ? Color.FromArgb(236, 26, 26, 32)
                    : Color.FromArgb(240, 255, 254, 250)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(155, accentColor.R, accentColor.G, accentColor.B)),
                BorderThickness = new Thickness(0.9),
                Padding = new Thickness(8, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = sampleLyric,
                    FontSize = 7.2,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(accentColor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            // 108 - 61 = 47 is half of the 122 width, which centres the pill on the guide. At top
            // 43 the pill spans y 43 to 63.
            Canvas.SetLeft(pill, 216 / 2.0 - 61);
            Canvas.SetTop(pill, 43);
            scene.Children.Add(pill);
        }
    }
}
