/*
 * Shows one lyric line with an optional translation below it and a timestamp pill that appears on
 * hover, and raises SeekRequested with the line's start time when clicked. The karaoke sweep comes
 * from two identical text blocks stacked in one grid cell: the upper one is in the accent colour
 * and clipped by a rectangle whose width is the progress fraction of the host width.
 * ApplyVisualState sets font size, weight, opacity, glow and a short glide from the line's
 * distance to the active line. Between state changes, UpdateSweepProgress only moves the clip, and
 * it does so only while the line is active, which means distance 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MediaAnimation = System.Windows.Media.Animation;

namespace BrineRia.App.Controls;

public sealed class SweepLyricLineControl : Border
{
    private readonly Grid sweepHost = new();
    private readonly TextBlock basePrimary = new();
    private readonly TextBlock sweepPrimary = new();
    private readonly RectangleGeometry sweepClip = new();
    private readonly TextBlock translationBlock = new();
    private readonly Border timePill = new();
    private readonly TextBlock timeText = new();
    private readonly TranslateTransform glideTransform = new();
    /// <summary>
    /// Starts at 99, so UpdateSweepProgress and UpdateClipGeometry do nothing until
    /// ApplyVisualState passes distance 0.
    /// </summary>
    private int distanceFromActive = 99;
    private double sweepProgress;
    /// <summary>
    /// Remembers whether the previous ApplyVisualState call was active, so the glide plays only on
    /// the change into the active state.
    /// </summary>
    private bool wasActive;
    private double baseFontSize = 22;

    public double StartTime { get; }
    public string PrimaryText { get; }
    public string TranslationText { get; }
    public event Action<double>? SeekRequested;

    public SweepLyricLineControl(double startTime, string primaryText, string translationText, bool showBilingual)
    {
        StartTime = startTime;
        // A blank line becomes a note symbol, so it still has a height and something for the sweep
        // to clip.
        PrimaryText = string.IsNullOrWhiteSpace(primaryText) ? "♪" : primaryText;
        TranslationText = translationText;
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(24, 12, 24, 12);
        Margin = new Thickness(12, 3, 12, 3);
        Background = Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.Hand;
        RenderTransform = glideTransform;

        var body = new Grid();

        var center = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(34, 0, 34, 0)
        };

        basePrimary.Text = PrimaryText;
        basePrimary.TextAlignment = TextAlignment.Center;
        basePrimary.TextWrapping = TextWrapping.Wrap;
        basePrimary.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        sweepPrimary.Text = PrimaryText;
        sweepPrimary.TextAlignment = TextAlignment.Center;
        sweepPrimary.TextWrapping = TextWrapping.Wrap;
        sweepPrimary.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        // The clip geometry is kept and only its Rect is changed in UpdateClipGeometry.
        sweepPrimary.Clip = sweepClip;
        sweepPrimary.Visibility = Visibility.Collapsed;
        sweepHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // The sweep copy is added after the base text, so it draws on top of it in the same cell.
        sweepHost.Children.Add(basePrimary);
        sweepHost.Children.Add(sweepPrimary);
        // Wrapping or a new font size changes the host width, so the clip is rebuilt from the new
        // size.
        sweepHost.SizeChanged += (_, _) => UpdateClipGeometry();
        center.Children.Add(sweepHost);

        translationBlock.Text = translationText ?? "";
        translationBlock.TextAlignment = TextAlignment.Center;
        translationBlock.TextWrapping = TextWrapping.Wrap;
        translationBlock.Margin = new Thickness(0, 5, 0, 0);
        translationBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        translationBlock.Visibility = showBilingual && !string.IsNullOrWhiteSpace(translationText) ? Visibility.Visible : Visibility.Collapsed;
        center.Children.Add(translationBlock);

        timeText.Text = FormatTimestamp(startTime);
        timeText.FontSize = 10.5;
        timeText.FontWeight = System.Windows.FontWeights.Medium;
        timeText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        timePill.CornerRadius = new CornerRadius(6);
        timePill.Padding = new Thickness(7, 2.5, 7, 2.5);
        timePill.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        timePill.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        timePill.SetResourceReference(Border.BackgroundProperty, "ControlBrush");
        timePill.Child = timeText;
        timePill.Opacity = 0;
        // Not hit-testable, so a click over the pill still reaches this row and seeks.
        timePill.IsHitTestVisible = false;

        body.Children.Add(center);
        body.Children.Add(timePill);
        Child = body;

        MouseEnter += (_, _) =>
        {
            SetResourceReference(Border.BackgroundProperty, "HoverRowBrush");
            timePill.Opacity = 1;
        };
        MouseLeave += (_, _) =>
        {
            // Setting a local brush replaces the resource reference set on enter until the next
            // hover.
            Background = Brushes.Transparent;
            timePill.Opacity = 0;
        };

        MouseLeftButtonUp += (_, e) =>
        {
            // Marked handled so the click does not bubble further up after the seek request.
            e.Handled = true;
            SeekRequested?.Invoke(StartTime);
        };

        // Starts as a far neighbour without animation, so the base text gets opacity 0.18 at once.
        ApplyVisualState(99, 0, 22, null, 1, false);
    }

    public void SetShowBilingual(bool showBilingual)
    {
        translationBlock.Visibility = showBilingual && !string.IsNullOrWhiteSpace(TranslationText) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Distance 0 is the active line and any other value is a neighbour, with negative values
    /// falling to the farthest bucket. Progress is clamped to 0..1 and the font to 14..34. Active
    /// and neighbour lines share one size and differ only in weight. For example, 22 gives 20.24
    /// with a translation size of 12.55, while 14 gives max(15, 12.88) = 15 with a translation size
    /// of max(11.5, 9.3) = 11.5.
    /// </summary>
    public void ApplyVisualState(int distance, double progress, double activeFontSize, Brush? customAccentBrush, double lyricOpacity, bool animate = true)
    {
        distanceFromActive = distance;
        sweepProgress = Math.Clamp(progress, 0, 1);
        baseFontSize = Math.Clamp(activeFontSize, 14, 34);

        var isActive = distance == 0;
        var neighborFontSize = Math.Max(15, baseFontSize * 0.92);
        var translationFontSize = Math.Max(11.5, neighborFontSize * 0.62);
        var fontWeight = isActive ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Medium;

        basePrimary.FontSize = neighborFontSize;
        basePrimary.FontWeight = fontWeight;
        sweepPrimary.FontSize = neighborFontSize;
        sweepPrimary.FontWeight = fontWeight;
        translationBlock.FontSize = translationFontSize;

        var duration = TimeSpan.FromMilliseconds(220);
        var ease = new MediaAnimation.CubicEase { EasingMode = MediaAnimation.EasingMode.EaseOut };

        if (isActive)
        {
            sweepPrimary.Visibility = Visibility.Visible;
            if (customAccentBrush != null)
            {
                sweepPrimary.Foreground = customAccentBrush;
            }
            else
            {
                sweepPrimary.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            }

            // The glow takes alpha 62 and the custom brush's colour, or the first gradient stop's
            // colour, and otherwise uses a fixed fallback colour.
            var accentColor = customAccentBrush switch
            {
                SolidColorBrush solidBrush => Color.FromArgb(62, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B),
                LinearGradientBrush gradientBrush => gradientBrush.GradientStops.Count > 0
                    ? Color.FromArgb(62, gradientBrush.GradientStops[0].Color.R, gradientBrush.GradientStops[0].Color.G, gradientBrush.GradientStops[0].Color.B)
                    : Color.FromArgb(62, 224, 109, 27),
                _ => Color.FromArgb(62, 224, 109, 27)
            };

            sweepPrimary.Effect = new DropShadowEffect
            {
                Color = accentColor,
                BlurRadius = 10,
                ShadowDepth = 0,
                Opacity = 0.42
            };

            // The base text stays at 0.36 under the sweep copy, so the part not yet swept looks
            // dimmer than the part already sung.
            AnimateOpacity(basePrimary, 0.36 * lyricOpacity, animate, duration, ease);
            AnimateOpacity(sweepPrimary, 1.0 * lyricOpacity, animate, duration, ease);
            AnimateOpacity(translationBlock, 0.86 * lyricOpacity, animate, duration, ease);

            // The line slides up from 3.5 px to 0 only on entering the active state, so repeated
            // calls while active do not restart it.
            if (animate && !wasActive)
            {
                glideTransform.BeginAnimation(
                    TranslateTransform.YProperty,
                    new MediaAnimation.DoubleAnimation(3.5, 0, TimeSpan.FromMilliseconds(240))
                    {
                        EasingFunction = ease
                    });
            }
            else if (!animate)
            {
                // A running animation overrides a local value, so it is removed before Y is set to
                // 0.
                glideTransform.BeginAnimation(TranslateTransform.YProperty, null);
                glideTransform.Y = 0;
            }
        }
        else
        {
            // Opacity falls off with distance. For example, distance 2 with lyricOpacity 0.8 gives
            // 0.288 for the base text and 0.36 × 0.78 × 0.8 ≈ 0.225 for the translation.
            var neighborOpacity = distance switch
            {
                1 => 0.56,
                2 => 0.36,
                3 => 0.25,
                _ => 0.18
            };
            sweepPrimary.Visibility = Visibility.Collapsed;
            sweepPrimary.Effect = null;


            AnimateOpacity(basePrimary, neighborOpacity * lyricOpacity, animate, duration, ease);
            AnimateOpacity(translationBlock, neighborOpacity * 0.78 * lyricOpacity, animate, duration, ease);
            if (!animate)
            {
                glideTransform.BeginAnimation(TranslateTransform.YProperty, null);
                glideTransform.Y = 0;
            }
        }

        wasActive = isActive;
        // This returns at once for neighbours, so only the active line rebuilds its clip.
        UpdateClipGeometry();
    }

    /// <summary>
    /// Without animation, any running opacity animation is removed first, because it would
    /// otherwise hide the local value. With animation, no From is given, so it starts from the
    /// current opacity.
    /// </summary>
    private static void AnimateOpacity(
        UIElement target,
        double to,
        bool animate,
        TimeSpan duration,
        MediaAnimation.IEasingFunction ease)
    {
        if (!animate)
        {
            target.BeginAnimation(OpacityProperty, null);
            target.Opacity = to;
            return;
        }

        target.BeginAnimation(
            OpacityProperty,
            new MediaAnimation.DoubleAnimation(to, duration)
            {
                EasingFunction = ease
            });
    }

    public void UpdateSweepProgress(double progress)
    {
        // Progress ticks sent to non-active lines are ignored.
        if (distanceFromActive != 0)
            return;
        sweepProgress = Math.Clamp(progress, 0, 1);
        UpdateClipGeometry();
    }

    private void UpdateClipGeometry()
    {
        if (distanceFromActive != 0)
            return;

        var width = sweepHost.ActualWidth;
        var height = sweepHost.ActualHeight;
        // Before the first layout pass the actual size is 0, so the host is measured with
        // unlimited space and its desired size is used.
        if (width <= 0 || height <= 0)
        {
            sweepHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = sweepHost.DesiredSize.Width;
            height = sweepHost.DesiredSize.Height;
        }

        // The height is at least 48 and padded by 12, so wrapped lines and the glow are not cut
        // off. For example, width 300 with progress 0.5 gives a rectangle 150 wide.
        sweepClip.Rect = new Rect(0, 0, Math.Max(0, width * sweepProgress), Math.Max(48, height + 12));
    }

    private static string FormatTimestamp(double seconds)
    {
        // Negative times show as 00:00. Minutes are total minutes, so 83.7 s shows as 01:23 and 75
        // minutes shows as 75:00.
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:00}:{1:00}",
            (int)time.TotalMinutes,
            time.Seconds);
    }
}
