/*
 * Renders a fixed series of PNG screenshots of the app's windows into a given folder. RunAsync
 * creates an audit-mode main window off screen and loads a demo session with generated artwork. It
 * then steps through themes and pages, awaiting FlushRenderAsync after each change so layout and
 * rendering settle before SaveVisualPng draws the window into a bitmap. The taskbar and desktop
 * showcases configure lyric windows without showing them, detach their content, close them, and
 * re-host that content in plain panels that are rendered directly. All of it creates WPF visuals
 * and uses Application.Current.Dispatcher, so it runs on the application's UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrineRia.App.Overlays;
using BrineRia.App.Themes;

namespace BrineRia.App;

public static class AuditSnapshotRunner
{
    /// <summary>
    /// Each capture follows a state change and a flush; without the flush the bitmap could show the
    /// previous page or theme. Files with the same names in outputDir are overwritten.
    /// </summary>
    public static async Task RunAsync(string outputDir)
    {
        Directory.CreateDirectory(outputDir);
        // The window is really shown, so its visual tree loads, but sits at -3000,-3000 with no
        // taskbar button, outside the usual screen area.
        var main = new MainWindow(auditMode: true)
        {
            Width = 1080,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -3000,
            Top = -3000,
            ShowInTaskbar = false
        };
        main.Show();
        await FlushRenderAsync();

        // The same PNG bytes feed the demo session here and the share card window later.
        var demoArtwork = RenderDemoAlbumArtworkPng();
        main.LoadAuditDemoSession(demoArtwork);
        await FlushRenderAsync();

        main.SetThemeMode(AppThemeMode.Light);
        main.SelectDisplayMode(LyricsDisplayMode.Taskbar);
        main.NavigateTo("Lyrics");
        await FlushRenderAsync();
        // SaveVisualPng measures and arranges at the size passed in, so Appearance and General are
        // laid out and captured 920 high even though main.Height stays 700.
        SaveVisualPng(main, Path.Combine(outputDir, "01_light_lyrics.png"), 1080, 700);

        main.NavigateTo("Display");
        await FlushRenderAsync();
        SaveVisualPng(main, Path.Combine(outputDir, "02_light_display.png"), 1080, 700);

        main.NavigateTo("Appearance");
        main.PrepareAppearanceAuditShowcase();
        await FlushRenderAsync();
        SaveVisualPng(main, Path.Combine(outputDir, "03_light_appearance.png"), 1080, 920);

        main.NavigateTo("General");
        await FlushRenderAsync();
        SaveVisualPng(main, Path.Combine(outputDir, "04_light_general.png"), 1080, 920);

        // The dark pass repeats only the Lyrics and Display pages.
        main.SetThemeMode(AppThemeMode.Dark);
        main.NavigateTo("Lyrics");
        await FlushRenderAsync();
        SaveVisualPng(main, Path.Combine(outputDir, "05_dark_lyrics.png"), 1080, 700);
        main.NavigateTo("Display");
        await FlushRenderAsync();
        SaveVisualPng(main, Path.Combine(outputDir, "06_dark_display.png"), 1080, 700);

        // Only the color and font fields of the current settings carry into the taskbar showcase;
        // BuildWin11TaskbarStrip copies them into its own preview settings.
        RenderTaskbarShowcase(main.CurrentSettings, Path.Combine(outputDir, "07_win11_taskbar_lyrics.png"));

        // main was last switched to dark, so the application theme is set back to light before the
        // overlay windows are created.
        ThemeManager.ApplyAppTheme(AppThemeMode.Light, null);
        RenderDesktopOverlaysShowcase(main.CurrentSettings, Path.Combine(outputDir, "08_desktop_overlays.png"));

        // Like the main window, each dialog is shown off screen, flushed, captured at its own size
        // and closed straight after the capture.
        var shareWin = new ShareCardWindow(
            "稻香 (Vinyl Studio Session)", "周杰伦",
            new[] { "对这个世界如果你有太多的抱怨", "跌倒了就不敢继续往前走", "请你打开电视看看", "多少人为生命在努力勇敢的走下去", "我们是不是该知足", "珍惜一切就算没有拥有" },
            false, "魔杰座", demoArtwork)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -3000,
            Top = -3000
        };
        shareWin.Show();
        await FlushRenderAsync();
        SaveVisualPng(shareWin, Path.Combine(outputDir, "09_share_card_dialog.png"), 780, 490);
        shareWin.Close();

        var supportWin = new SupportWindow(false, null, true)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -3000,
            Top = -3000
        };
        supportWin.Show();
        await FlushRenderAsync();
        SaveVisualPng(supportWin, Path.Combine(outputDir, "10_support_window.png"), 780, 560);
        supportWin.Close();

        var annWin = new AnnouncementWindow(UpdateService.FallbackAnnouncement, null, false, null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -3000,
            Top = -3000
        };
        annWin.Show();
        await FlushRenderAsync();
        SaveVisualPng(annWin, Path.Combine(outputDir, "12_announcement_window.png"), 540, 460);
        annWin.Close();

        // The narrow capture comes last because it resizes the main window; the theme is restored
        // to light and the Appearance showcase prepared again after the dark pass.
        main.SetThemeMode(AppThemeMode.Light);
        main.NavigateTo("Appearance");
        main.PrepareAppearanceAuditShowcase();
        main.Width = 760;
        main.Height = 680;
        await FlushRenderAsync();
        SaveVisualPng(main, Path.Combine(outputDir, "11_narrow_appearance.png"), 760, 680);

        // Closing main at the end leaves no window opened by this method still open.
        main.Close();
    }

    /// <summary>
    /// Draws a 256×256 image in four layers: a diagonal gradient square, a soft radial glow, a dark
    /// curved band across the lower part, and a thin translucent ring centered at 128,128.
    /// </summary>
    private static byte[] RenderDemoAlbumArtworkPng()
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(
                new LinearGradientBrush(Color.FromRgb(236, 124, 52), Color.FromRgb(48, 44, 78), new Point(0, 0), new Point(1, 1)),
                null,
                new Rect(0, 0, 256, 256));
            context.DrawEllipse(
                new RadialGradientBrush(
                    Color.FromArgb(220, 255, 226, 168),
                    Color.FromArgb(0, 255, 160, 80)),
                null,
                new Point(174.08, 87.04),
                86,
                86);
            context.DrawGeometry(
                new SolidColorBrush(Color.FromArgb(185, 22, 20, 34)),
                null,
                Geometry.Parse("M 0,192 Q 68,148 134,174 T 256,158 L 256,256 L 0,256 Z"));
            context.DrawEllipse(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(95, 255, 255, 255)), 2.2),
                new Point(128, 128),
                74,
                74);
        }

        // At 96 DPI one device-independent unit is one pixel, so the 256-unit drawing fills the
        // 256-pixel bitmap exactly; the PNG is encoded into memory and returned as bytes.
        var bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Awaiting an empty callback at Render priority lets work queued earlier at higher priority,
    /// such as layout, run first; the 80 ms delay and second round give later queued updates time
    /// to run before a capture.
    /// </summary>
    private static async Task FlushRenderAsync()
    {
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        await Task.Delay(80);
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }

    private static void SaveVisualPng(FrameworkElement element, string filePath, int width, int height)
    {
        // Measure and Arrange at the requested size force the element into that box whatever its
        // own size, and width and height also set the bitmap's pixel size at 96 DPI.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        WritePng(bitmap, filePath);
    }

    /// <summary>
    /// Two 170-high strips stacked in a 1280-wide panel give exactly the 1280×340 capture, one
    /// strip for a light taskbar and one for a dark one.
    /// </summary>
    private static void RenderTaskbarShowcase(AppSettings settings, string filePath)
    {
        var panel = new StackPanel
        {
            Width = 1280,
            Background = new SolidColorBrush(Color.FromRgb(234, 232, 226))
        };

        panel.Children.Add(BuildWin11TaskbarStrip(settings, lightTaskbar: true, "Windows 11 浅色居中任务栏 · 左下角空白区歌词实景（BetterLyrics 布局）"));
        panel.Children.Add(BuildWin11TaskbarStrip(settings, lightTaskbar: false, "Windows 11 深色居中任务栏 · 左下角空白区歌词实景（自动深色文字适配）"));

        SaveVisualPng(panel, filePath, 1280, 340);
    }

    private static FrameworkElement BuildWin11TaskbarStrip(AppSettings settings, bool lightTaskbar, string label)
    {
        // Each strip is a 170-high backdrop with a caption at the top and a 48-high taskbar bar
        // docked to the bottom; lightTaskbar switches every color in it.
        var grid = new Grid { Height = 170 };
        grid.Background = new LinearGradientBrush(
            lightTaskbar ? Color.FromRgb(218, 224, 232) : Color.FromRgb(24, 28, 38),
            lightTaskbar ? Color.FromRgb(236, 232, 224) : Color.FromRgb(16, 18, 24),
            20);

        var chrome = new TextBlock
        {
            Text = label,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(lightTaskbar ? Color.FromRgb(42, 42, 46) : Color.FromRgb(230, 228, 224)),
            Margin = new Thickness(20, 18, 20, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        grid.Children.Add(chrome);

        var taskbarBar = new Border
        {
            Height = 48,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(lightTaskbar
                ? Color.FromArgb(242, 243, 243, 243)
                : Color.FromArgb(245, 28, 28, 32)),
            BorderBrush = new SolidColorBrush(lightTaskbar
                ? Color.FromArgb(28, 0, 0, 0)
                : Color.FromArgb(28, 255, 255, 255)),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };

        var taskbarInner = new Grid();

        // Only the Left and Width of the returned slot are used below; the host's height is fixed
        // at 48 to match the bar.
        var slot = TaskbarLocator.ComputeSlot(
            0,
            0,
            1280,
            48,
            true,
            false,
            lightTaskbar,
            null,
            480,
            1120,
            true);

        // The lyric window is never shown; it only builds and styles its content. The preview
        // settings copy color mode, colors and font size, fix FloatingDoubleLine on, and enable
        // bilingual text only on the dark strip, which is also the only one given a translation
        // line.
        var lyricWin = new TaskbarLyricsWindow();
        lyricWin.ApplyTaskbarTheme(lightTaskbar);
        var previewSettings = new AppSettings
        {
            AccentHex = settings.AccentHex,
            GradientEndHex = settings.GradientEndHex,
            ColorMode = settings.ColorMode,
            FontSize = settings.FontSize,
            FloatingDoubleLine = true,
            BilingualEnabled = !lightTaskbar
        };
        lyricWin.UpdateAppearance(previewSettings);
        lyricWin.UpdateLyric(
            "请你打开电视看看",
            lightTaskbar ? null : "Please turn on the TV and take a look",
            0.64,
            !lightTaskbar,
            "多少人为生命在努力勇敢的走下去");

        // A WPF element can have only one logical parent, so Content must be cleared before the
        // visual can become the Border's Child; adding it while still attached would throw.
        var lyricVisual = (UIElement)lyricWin.Content!;
        lyricWin.Content = null;
        // Closing the emptied window takes it out of the application's window list.
        lyricWin.Close();
        // Left-aligned inside the bar's grid with a left margin of slot.Left, so the lyric sits at
        // the computed slot position.
        var lyricHost = new Border
        {
            Width = slot.Width,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(slot.Left, 0, 0, 0),
            Child = lyricVisual
        };
        taskbarInner.Children.Add(lyricHost);

        // A centered row of one accent tile and six placeholder tiles: 26+12 plus 6×(24+12) gives
        // a 254-wide group.
        var leftApps = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        leftApps.Children.Add(new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(6, 0, 6, 0),
            Background = new SolidColorBrush(Color.FromRgb(0, 120, 212))
        });
        for (var i = 0; i < 6; i++)
        {
            leftApps.Children.Add(new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(6, 0, 6, 0),
                Background = new SolidColorBrush(lightTaskbar
                    ? Color.FromArgb(38, 0, 0, 0)
                    : Color.FromArgb(40, 255, 255, 255))
            });
        }
        taskbarInner.Children.Add(leftApps);

        // A fixed two-line clock at the right edge, 16 in from the side, using the strip's
        // foreground color.
        var clockBlock = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        var clockFg = new SolidColorBrush(lightTaskbar
            ? Color.FromRgb(28, 28, 32)
            : Color.FromRgb(240, 240, 242));
        clockBlock.Children.Add(new TextBlock
        {
            Text = "10:12",
            FontSize = 11.5,
            FontWeight = FontWeights.Medium,
            Foreground = clockFg,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        clockBlock.Children.Add(new TextBlock
        {
            Text = "2026/11/27",
            FontSize = 10.5,
            Foreground = clockFg,
            Opacity = 0.78,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        taskbarInner.Children.Add(clockBlock);

        taskbarBar.Child = taskbarInner;
        grid.Children.Add(taskbarBar);
        return grid;
    }

    /// <summary>
    /// Composes four floating-lyric contents on one 1080×560 gradient backdrop. Each is built from
    /// its own AppSettings, so only the top island's accent comes from the user's settings.
    /// </summary>
    private static void RenderDesktopOverlaysShowcase(AppSettings settings, string filePath)
    {
        var grid = new Grid
        {
            Width = 1080,
            Height = 560,
            Background = new LinearGradientBrush(
                Color.FromRgb(186, 198, 214),
                Color.FromRgb(44, 52, 68),
                50)
        };

        // Top island in SoftGray at 0.82 opacity, centered along the top edge in a 540×84 box.
        var topIslandSettings = new AppSettings
        {
            AccentHex = settings.AccentHex,
            CapsulePreset = CapsuleBackgroundPreset.SoftGray,
            CapsuleBackgroundOpacity = 0.82,
            FloatingDoubleLine = true,
            FontSize = 21
        };
        var topIsland = new FloatingLyricsWindow();
        topIsland.ConfigureMode(LyricsDisplayMode.TopIsland, topIslandSettings);
        topIsland.UpdateLyric("请你打开电视看看", null, 0.58, false, "多少人为生命在努力勇敢的走下去");
        // Detached from its never-shown window, which is then closed, as the taskbar lyric visual
        // is.
        var topIslandContent = (UIElement)topIsland.Content!;
        topIsland.Content = null;
        topIsland.Close();
        grid.Children.Add(new Border
        {
            Width = 540,
            Height = 84,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = topIslandContent
        });

        // Capsule turned off with the Transparent preset, the same pairing that Load produces for
        // a disabled capsule.
        var floatingFullSettings = new AppSettings
        {
            ColorMode = LyricColorMode.Gradient,
            AccentHex = "#FF8A36",
            GradientEndHex = "#FF4D8D",
            BackgroundCapsuleEnabled = false,
            CapsulePreset = CapsuleBackgroundPreset.Transparent,
            FloatingDoubleLine = true,
            FontSize = 22
        };
        var floatingFull = new FloatingLyricsWindow();
        floatingFull.ConfigureMode(LyricsDisplayMode.FreeFloat, floatingFullSettings);
        // This instance and the frosted one show the hover toolbar, so it appears in the capture
        // even though the window is never hovered.
        floatingFull.ShowHoverToolbarForPreview(
            true,
            true,
            false,
            "7 纯色 + 3 渐变快捷配色");
        floatingFull.UpdateLyric(
            "多少人为生命在努力勇敢的走下去",
            null,
            0.66,
            false,
            "我们是不是该知足 珍惜一切就算没有拥有");
        var floatingFullContent = (UIElement)floatingFull.Content!;
        floatingFull.Content = null;
        floatingFull.Close();
        grid.Children.Add(new Border
        {
            Width = 700,
            Height = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(40, 102, 0, 0),
            Child = floatingFullContent
        });

        // The vertical layout flag with the SlateBlue capsule, hosted in a tall 220×400 box on the
        // right.
        var floatingVerticalSettings = new AppSettings
        {
            ColorMode = LyricColorMode.Gradient,
            AccentHex = "#38BDF8",
            GradientEndHex = "#A855F7",
            CapsulePreset = CapsuleBackgroundPreset.SlateBlue,
            CapsuleBackgroundOpacity = 0.84,
            FloatingVerticalLayout = true,
            FloatingDoubleLine = true,
            FontSize = 20
        };
        var floatingVertical = new FloatingLyricsWindow();
        floatingVertical.ConfigureMode(LyricsDisplayMode.FreeFloat, floatingVerticalSettings);
        floatingVertical.UpdateLyric("请你打开电视看看", null, 0.62, false, "多少人为生命努力走下去");
        var floatingVerticalContent = (UIElement)floatingVertical.Content!;
        floatingVertical.Content = null;
        floatingVertical.Close();
        grid.Children.Add(new Border
        {
            Width = 220,
            Height = 400,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 40, 56, 0),
            Child = floatingVerticalContent
        });

        // FrostedPaper at its preset opacity of 0.88, placed at the bottom left.
        var floatingFrostedSettings = new AppSettings
        {
            AccentHex = "#E06D1B",
            CapsulePreset = CapsuleBackgroundPreset.FrostedPaper,
            CapsuleBackgroundOpacity = 0.88,
            FloatingDoubleLine = true,
            FontSize = 19
        };
        var floatingFrosted = new FloatingLyricsWindow();
        floatingFrosted.ConfigureMode(LyricsDisplayMode.FreeFloat, floatingFrostedSettings);
        floatingFrosted.ShowHoverToolbarForPreview(true, false, true, null);
        floatingFrosted.UpdateLyric("磨砂奶白 · 柔和百搭浅色桌面", null, 0.7, false, "贴近屏幕顶部时工具栏自动下翻");
        var floatingFrostedContent = (UIElement)floatingFrosted.Content!;
        floatingFrosted.Content = null;
        floatingFrosted.Close();
        grid.Children.Add(new Border
        {
            Width = 620,
            Height = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(70, 0, 0, 26),
            Child = floatingFrostedContent
        });

        SaveVisualPng(grid, filePath, 1080, 560);
    }

    /// <summary>
    /// File.Create creates or truncates the target, and the stream is disposed once the
    /// single-frame PNG has been written.
    /// </summary>
    private static void WritePng(BitmapSource source, string filePath)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }

}
