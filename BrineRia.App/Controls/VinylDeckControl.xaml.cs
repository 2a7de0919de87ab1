/*
 * Drives a record-deck view: UpdateState fills the title, subtitle, state badge and disc artwork,
 * and when the play state flips it swings the tonearm and starts or stops the disc spin. The
 * equalizer bars move only when a caller passes elapsed time to StepEq while playing.
 * SetStaticVisualFrame instead removes the running animations and pins the disc, arm and bars to
 * given values. The playing and animationsRunning fields make the arm and spin react only to
 * transitions, not to every update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using MediaEffects = System.Windows.Media.Effects;
using MediaAnimation = System.Windows.Media.Animation;

namespace BrineRia.App.Controls;

public partial class VinylDeckControl : UserControl
{
    /// <summary>
    /// Last play state seen. It starts false, so a first update while paused triggers no arm or
    /// spin animation.
    /// </summary>
    private bool playing;
    private bool hasTrack;
    private double eqPhase;
    /// <summary>
    /// True while the endless spin animation is attached to the disc rotation.
    /// </summary>
    private bool animationsRunning;
    /// <summary>
    /// Compared by reference, so passing the same array again skips decoding, while a new array
    /// with equal bytes is decoded again.
    /// </summary>
    private byte[]? currentArtworkRef;

    public VinylDeckControl()
    {
        InitializeComponent();
    }

    public void UpdateState(string title, string subtitle, bool isPlaying, bool english, byte[]? artworkBytes = null)
    {
        // A blank title counts as no track, which also clears the artwork.
        hasTrack = !string.IsNullOrWhiteSpace(title);
        TitleText.Text = hasTrack
            ? title
            : (english ? "Waiting for music…" : "等待播放音乐…");
        SubtitleText.Text = !string.IsNullOrWhiteSpace(subtitle)
            ? subtitle
            : "BrineRia Hi-Fi";

        UpdateArtwork(hasTrack ? artworkBytes : null);

        StateText.Text = !hasTrack ? "IDLE" : (isPlaying ? "PLAY" : "PAUSE");
        if (isPlaying)
        {
            StateBadge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            StateText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            EqBar1.Opacity = 0.95;
            EqBar2.Opacity = 1.0;
            EqBar3.Opacity = 0.88;
        }
        else
        {
            StateBadge.SetResourceReference(Border.BackgroundProperty, "ControlBrush");
            StateText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            EqBar1.Opacity = 0.35;
            EqBar2.Opacity = 0.35;
            EqBar3.Opacity = 0.35;
            // Paused bars drop to fixed small heights, and during playback StepEq sets them
            // instead.
            EqBar1.Height = 4;
            EqBar2.Height = 7;
            EqBar3.Height = 5;
        }

        if (playing != isPlaying)
        {
            playing = isPlaying;
            AnimateTonearm(isPlaying);
            UpdateDiscSpin(isPlaying);
        }
    }

    private void UpdateArtwork(byte[]? artworkBytes)
    {
        if (currentArtworkRef == artworkBytes)
            return;
            
        currentArtworkRef = artworkBytes;

        if (artworkBytes == null || artworkBytes.Length == 0)
        {
            AlbumArtDisc.Visibility = Visibility.Collapsed;
            AlbumArtDisc.Fill = null;
            DefaultCenterLabel.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            using var stream = new MemoryStream(artworkBytes, false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed right
            // after. Decoding at 96 px wide keeps the label image small, and freezing makes the
            // bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 96;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            AlbumArtDisc.Fill = new ImageBrush(bitmap)
            {
                Stretch = Stretch.UniformToFill
            };
            AlbumArtDisc.Visibility = Visibility.Visible;
            DefaultCenterLabel.Visibility = Visibility.Collapsed;
        }
        catch (NotSupportedException)
        {
            // An unrecognised image format lands here. The previous Fill is left in place but
            // hidden, and because the reference is already stored, the same array is not tried
            // again.
            AlbumArtDisc.Visibility = Visibility.Collapsed;
            DefaultCenterLabel.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is IOException or FileFormatException)
        {
            // A known format whose bytes are cut or damaged throws FileFormatException, which is
            // not an IOException.
            AlbumArtDisc.Visibility = Visibility.Collapsed;
            DefaultCenterLabel.Visibility = Visibility.Visible;
        }
    }

    public void StepEq(double deltaSeconds)
    {
        if (!playing)
            return;

        // Phase advances 7.5 radians per second. Each bar uses its own frequency factor and
        // offset, so the bars move out of step, and the sine is mapped to 0..1. That gives ranges
        // of 4–12.5, 4.5–13 and 3.5–11.5.
        eqPhase += deltaSeconds * 7.5;
        EqBar1.Height = 4 + (Math.Sin(eqPhase) * 0.5 + 0.5) * 8.5;
        EqBar2.Height = 4.5 + (Math.Sin(eqPhase * 1.37 + 1.1) * 0.5 + 0.5) * 8.5;
        EqBar3.Height = 3.5 + (Math.Sin(eqPhase * 0.91 + 2.3) * 0.5 + 0.5) * 8;
    }

    public void SetStaticVisualFrame(double discAngle, double bar1, double bar2, double bar3)
    {
        // The animation is removed first, because it would otherwise override the angle set next.
        DiscRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        DiscRotation.Angle = discAngle;
        ArmRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        // The arm matches the play state: 0 rests on the record and -22 is lifted.
        ArmRotation.Angle = playing ? 0 : -22;
        EqBar1.Height = bar1;
        EqBar2.Height = bar2;
        EqBar3.Height = bar3;
    }

    private void AnimateTonearm(bool engaged)
    {
        // No From is given, so the swing starts from wherever the arm currently is.
        var animation = new MediaAnimation.DoubleAnimation(
            engaged ? 0 : -22,
            TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new MediaAnimation.CubicEase { EasingMode = MediaAnimation.EasingMode.EaseOut }
        };
        ArmRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    private void UpdateDiscSpin(bool shouldSpin)
    {
        if (shouldSpin && !animationsRunning)
        {
            // Reducing the angle modulo 360 keeps restarts within one turn, and the disc then
            // makes a full turn every 7.5 s forever.
            var currentAngle = DiscRotation.Angle % 360;
            var animation = new MediaAnimation.DoubleAnimation(
                currentAngle,
                currentAngle + 360,
                TimeSpan.FromSeconds(7.5))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            DiscRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
            animationsRunning = true;
        }
        else if (!shouldSpin && animationsRunning)
        {
            // The animated angle is read before the animation is removed and then written back, so
            // the disc stops where it is instead of jumping to its old local angle.
            var currentAngle = DiscRotation.Angle;
            DiscRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            DiscRotation.Angle = currentAngle;
            animationsRunning = false;
        }
    }
}
