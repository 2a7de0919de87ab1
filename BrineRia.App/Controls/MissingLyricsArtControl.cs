/*
 * Shows a small drawn illustration, a caption and a retry button stacked vertically, for when a
 * track has no lyrics or nothing is playing. The constructor builds the three children once and
 * draws whatever style the field holds at that point. Configure then sets the style, idle mode and
 * language, rewrites the caption and button text, and redraws the canvas only when needed. Each
 * Build method adds shapes to the shared stage canvas, several coloured through theme resource
 * keys. Clicking the button raises RetryClicked for the host to handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BrineRia.Core;

namespace BrineRia.App.Controls;

public sealed class MissingLyricsArtControl : StackPanel
{
    /// <summary>
    /// Fixed 148×96 drawing surface; every Build method positions its shapes in this coordinate
    /// space.
    /// </summary>
    private readonly Canvas stage;
    private readonly TextBlock caption;
    private readonly Button retryButton;
    /// <summary>
    /// Compared against the incoming style in Configure to decide whether the canvas must be
    /// redrawn.
    /// </summary>
    private MissingLyricsAnimationStyle style;
    private bool idleMode = true;
    private bool english;

    /// <summary>
    /// Raised from the button's click handler; the null-conditional invoke means a click with no
    /// subscriber does nothing.
    /// </summary>
    public event Action? RetryClicked;

    public MissingLyricsArtControl()
    {
        stage = new Canvas
        {
            Width = 148,
            Height = 96,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        caption = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeights.Medium,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            Margin = new Thickness(0,12,0,0)
        };
        // A resource reference rather than a fixed brush, so the caption recolours if the
        // TextSecondaryBrush resource is replaced, for example on a theme switch.
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        retryButton = new Button
        {
            Padding = new Thickness(16,7,16,7),
            Margin = new Thickness(0,14,0,0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        retryButton.Click += (_,_) => RetryClicked?.Invoke();

        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;

        Children.Add(stage);
        Children.Add(caption);
        Children.Add(retryButton);

        // Draws once here so the stage is not blank before the first Configure call.
        Rebuild();
    }

    public void Configure(MissingLyricsAnimationStyle nextStyle, bool isIdle, bool isEnglish)
    {
        // Must be computed before style is overwritten on the next line, or the comparison would
        // always be false.
        var rebuild = style != nextStyle;
        style = nextStyle;
        idleMode = isIdle;
        english = isEnglish;

        // In idle mode the "waiting" text replaces the style's own caption.
        caption.Text = isIdle
            ? (isEnglish ? "Waiting for music…" : "等待播放音乐…")
            : GetCaption(style, isEnglish);
        retryButton.Content = isEnglish ? "Retry Match" : "重试匹配";
        // Collapsed rather than Hidden, so the stack gives up the button's space while idle.
        retryButton.Visibility = isIdle ? Visibility.Collapsed : Visibility.Visible;

        // The empty-stage check also triggers a redraw when the style is unchanged but nothing is
        // drawn. That happens when Rebuild's switch matched no case for the style.
        if (rebuild || stage.Children.Count == 0)
            Rebuild();
    }

    /// <summary>
    /// Any style outside the six listed falls to the English "Rhythm Bars" text, whatever isEnglish
    /// is.
    /// </summary>
    public static string GetDisplayName(MissingLyricsAnimationStyle s, bool isEnglish) => s switch
    {
        MissingLyricsAnimationStyle.VinylSeek => isEnglish ? "Vinyl Seek (Default)" : "黑胶寻轨（默认）",
        MissingLyricsAnimationStyle.CassetteB => isEnglish ? "Cassette Side B" : "复古磁带",
        MissingLyricsAnimationStyle.RunawayNotes => isEnglish ? "Runaway Notes" : "小音符逃跑",
        MissingLyricsAnimationStyle.RadarPulse => isEnglish ? "Sound Radar" : "声波雷达",
        MissingLyricsAnimationStyle.FloatingCloud => isEnglish ? "Drifting Cloud" : "云端漂浮",
        MissingLyricsAnimationStyle.EqualizerBounce => isEnglish ? "Rhythm Bars" : "律动音柱",
        _ => "Rhythm Bars"
    };

    /// <summary>
    /// Same fallback as GetDisplayName: an unlisted style gets the English Rhythm Bars caption
    /// regardless of language.
    /// </summary>
    public static string GetCaption(MissingLyricsAnimationStyle s, bool isEnglish) => s switch
    {
        MissingLyricsAnimationStyle.VinylSeek => isEnglish
            ? "Tonearm couldn't find lyrics in the grooves…"
            : "唱针没找到这首歌的词，正在黑胶纹路里打捞…",
        MissingLyricsAnimationStyle.CassetteB => isEnglish
            ? "Lyrics wandered off to Cassette Side B…"
            : "歌词走失在磁带 B 面，正在帮你倒带找回…",
        MissingLyricsAnimationStyle.RunawayNotes => isEnglish
            ? "Lyrics ran away — maybe an instrumental?"
            : "歌词溜走了，这首大概是纯音乐？",
        MissingLyricsAnimationStyle.RadarPulse => isEnglish
            ? "Scanning the sound radar for lyrics…"
            : "正在声波雷达里搜寻这首歌的词…",
        MissingLyricsAnimationStyle.FloatingCloud => isEnglish
            ? "Lyrics are drifting in the clouds — enjoy the melody~"
            : "歌词飘在云端，先听听旋律吧~",
        MissingLyricsAnimationStyle.EqualizerBounce => isEnglish
            ? "Pure melody time — lyrics are on vacation~"
            : "纯享旋律时刻，歌词休假去了~",
        _ => "Pure melody time — lyrics are on vacation~"
    };

    private void Rebuild()
    {
        // Clears the previous drawing first; a style with no matching case below leaves the stage
        // empty.
        stage.Children.Clear();

        switch (style)
        {
            case MissingLyricsAnimationStyle.VinylSeek:
                BuildVinylSeek();
                break;
            case MissingLyricsAnimationStyle.CassetteB:
                BuildCassette();
                break;
            case MissingLyricsAnimationStyle.RunawayNotes:
                BuildRunawayNotes();
                break;
            case MissingLyricsAnimationStyle.RadarPulse:
                BuildRadarPulse();
                break;
            case MissingLyricsAnimationStyle.FloatingCloud:
                BuildFloatingCloud();
                break;
            case MissingLyricsAnimationStyle.EqualizerBounce:
                BuildEqualizerBounce();
                break;
        }
    }

    private void BuildVinylSeek()
    {
        // RenderTransformOrigin (0.5, 0.5) makes the rotation pivot at the record's centre, local
        // point (33, 33), instead of its top-left corner.
        var record = new Canvas
        {
            Width = 66,
            Height = 66,
            RenderTransformOrigin = new Point(0.5,0.5)
        };
        var rotate = new RotateTransform();
        record.RenderTransform = rotate;
        Canvas.SetLeft(record, 36);
        Canvas.SetTop(record, 16);
        record.Children.Add(new Ellipse { Width = 66, Height = 66, Fill = new SolidColorBrush(Color.FromRgb(24,24,29)), Stroke = new SolidColorBrush(Color.FromArgb(45,255,255,255)), StrokeThickness = 1 });
        // Each ring is placed at its inset and shrunk by twice the inset, so it stays concentric.
        // Insets 7, 14 and 20 give diameters 52, 38 and 26.
        foreach (var inset in new[] { 7.0, 14, 20 })
        {
            var ring = new Ellipse { Width = 66 - inset * 2, Height = 66 - inset * 2, Stroke = new SolidColorBrush(Color.FromArgb(30,255,255,255)), StrokeThickness = .7 };
            Canvas.SetLeft(ring, inset);
            Canvas.SetTop(ring, inset);
            record.Children.Add(ring);
        }
        var center = new Ellipse { Width = 20, Height = 20 };
        center.SetResourceReference(Shape.FillProperty, "AccentBrush");
        // Width 20 at offset 23 puts the label's centre at 33, matching the record's centre. The
        // hole below (6 wide at 30) lands there too.
        Canvas.SetLeft(center, 23);
        Canvas.SetTop(center, 23);
        record.Children.Add(center);
        var hole = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(24,24,29)) };
        Canvas.SetLeft(hole, 30);
        Canvas.SetTop(hole, 30);
        record.Children.Add(hole);
        stage.Children.Add(record);

        // The path uses stage coordinates, not record coordinates. It is added after the record so
        // it paints on top and does not spin with it.
        var tonearm = new Path
        {
            Data = Geometry.Parse("M 106,18 L 96,46 L 84,54"),
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        tonearm.SetResourceReference(Shape.StrokeProperty, "TextSecondaryBrush");
        stage.Children.Add(tonearm);

        var note = new TextBlock { Text = "♪", FontSize = 16, FontWeight = FontWeights.SemiBold };
        note.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        Canvas.SetLeft(note, 114);
        Canvas.SetTop(note, 14);
        stage.Children.Add(note);

        // Only the transform is animated, one full turn every 10 seconds, repeating forever.
        rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(
            0,
            360,
            TimeSpan.FromSeconds(10))
        {
            RepeatBehavior = RepeatBehavior.Forever
        });
    }

    private void BuildCassette()
    {
        // Body spans x 26–122. The 72-wide window at x 38 sits centred within it, since (96 − 72)
        // / 2 + 26 = 38.
        var body = new Border { Width = 96, Height = 58, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.4) };
        body.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        body.SetResourceReference(Border.BorderBrushProperty, "TextSecondaryBrush");
        Canvas.SetLeft(body, 26);
        Canvas.SetTop(body, 20);
        stage.Children.Add(body);
        var window = new Border { Width = 72, Height = 22, CornerRadius = new CornerRadius(4) };
        window.SetResourceReference(Border.BackgroundProperty, "ControlBrush");
        Canvas.SetLeft(window, 38);
        Canvas.SetTop(window, 36);
        stage.Children.Add(window);
        // Reels at x 48 and 86, 14 wide, lie inside the window's span 38–110 and between its top
        // and bottom (y 36–58). This style adds no animation.
        foreach (var x in new[] { 48.0, 86 })
        {
            var reel = new Ellipse { Width = 14, Height = 14, StrokeThickness = 1.8 };
            reel.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            Canvas.SetLeft(reel, x);
            Canvas.SetTop(reel, 40);
            stage.Children.Add(reel);
        }
    }

    private void BuildRunawayNotes()
    {
        // Each tuple holds stage position, glyph and font size for one note.
        var notes = new[]
        {
            (x: 30.0, y: 44.0, text: "♪", size: 22.0),
            (x: 66.0, y: 28.0, text: "♫", size: 26.0),
            (x: 104.0, y: 40.0, text: "♪", size: 19.0)
        };
        for (var i = 0; i < notes.Length; i++)
        {
            var tb = new TextBlock { Text = notes[i].text, FontSize = notes[i].size, FontWeight = FontWeights.SemiBold };
            // Only the middle, larger note uses the accent colour.
            tb.SetResourceReference(TextBlock.ForegroundProperty, i == 1 ? "AccentBrush" : "TextSecondaryBrush");
            var translate = new TranslateTransform();
            tb.RenderTransform = translate;
            Canvas.SetLeft(tb, notes[i].x);
            Canvas.SetTop(tb, notes[i].y);
            stage.Children.Add(tb);
            // Durations grow per note: 950, 1190 and 1430 ms for i = 0, 1, 2. The notes therefore
            // drift out of step, each rising 10 px and returning because of AutoReverse.
            translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -10, TimeSpan.FromMilliseconds(950 + i * 240))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            });
        }
    }

    private void BuildRadarPulse()
    {
        // Each ring is offset by half its size so all share the centre (74, 48), the middle of the
        // 148×96 stage. For example, size 72 gives left 38 and top 12.
        foreach (var size in new[] { 72.0, 48, 24 })
        {
            // The innermost ring is drawn nearly opaque and the outer two faint.
            var ring = new Ellipse { Width = size, Height = size, StrokeThickness = 1.3, Opacity = size == 24 ? .9 : .38 };
            ring.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            Canvas.SetLeft(ring, 74 - size / 2);
            Canvas.SetTop(ring, 48 - size / 2);
            stage.Children.Add(ring);
        }
        var core = new Ellipse { Width = 8, Height = 8 };
        core.SetResourceReference(Shape.FillProperty, "AccentBrush");
        // The 8-wide dot at (70, 44) is centred on the same point (74, 48) as the rings.
        Canvas.SetLeft(core, 70);
        Canvas.SetTop(core, 44);
        stage.Children.Add(core);
    }

    private void BuildFloatingCloud()
    {
        // A closed outline with a flat base at y 60 from x 42 to 104, and three arcs forming the
        // bumpy top. It is filled with the card colour so it reads as a solid shape.
        var cloud = new Path
        {
            Data = Geometry.Parse("M 42,60 H 104 A 14,14 0 0 0 100,34 A 20,20 0 0 0 62,28 A 15,15 0 0 0 42,60 Z"),
            StrokeThickness = 1.4
        };
        cloud.SetResourceReference(Shape.FillProperty, "CardBrush");
        cloud.SetResourceReference(Shape.StrokeProperty, "TextSecondaryBrush");
        stage.Children.Add(cloud);
        var note = new TextBlock { Text = "♪", FontSize = 18, FontWeight = FontWeights.SemiBold };
        note.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        // The note sits above the cloud's right side; like the cassette, this style adds no
        // animation.
        Canvas.SetLeft(note, 94);
        Canvas.SetTop(note, 18);
        stage.Children.Add(note);
    }

    private void BuildEqualizerBounce()
    {
        // Bar heights left to right; the tallest sits in the middle.
        var heights = new[] { 22.0, 42, 56, 36, 26 };
        for (var i = 0; i < heights.Length; i++)
        {
            var bar = new Border { Width = 9, Height = heights[i], CornerRadius = new CornerRadius(4.5) };
            // The middle three bars (indexes 1–3) use the accent colour and the outer two the
            // secondary text colour.
            bar.SetResourceReference(Border.BackgroundProperty, i == 1 || i == 2 || i == 3 ? "AccentBrush" : "TextSecondaryBrush");
            // A 14-px step with 9-px bars leaves 5-px gaps, spanning x 42 to 107.
            Canvas.SetLeft(bar, 42 + i * 14);
            // Setting Top to 76 minus the height aligns every bar's bottom at y 76. For example,
            // the 56-high bar starts at y 20.
            Canvas.SetTop(bar, 76 - heights[i]);
            stage.Children.Add(bar);
        }
    }
}
