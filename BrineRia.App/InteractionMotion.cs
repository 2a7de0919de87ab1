/*
 * Gives WPF elements two scale effects, a rebound to full size and a magnify to a target scale,
 * both driving one ScaleTransform centred on the element. EnsureCenteredScaleTransform finds or
 * installs that transform, so repeated calls animate the same object and a new animation replaces
 * the one running on it. Both effects honour the system client-area animation setting.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BrineRia.App;

public static class InteractionMotion
{
    public static bool AnimationsAllowed => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Scales from fromScale back to 1 over 210 ms; the EaseOut BackEase overshoots slightly past 1
    /// before settling. With animations off nothing happens, leaving any current scale in place.
    /// </summary>
    public static void Rebound(FrameworkElement element, double fromScale = 0.97)
    {
        if (element is null || !AnimationsAllowed)
        {
            return;
        }

        var transform = EnsureCenteredScaleTransform(element);
        var easing = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.34 };
        var animationX = new DoubleAnimation(fromScale, 1, TimeSpan.FromMilliseconds(210))
        {
            EasingFunction = easing,
        };
        var animationY = new DoubleAnimation(fromScale, 1, TimeSpan.FromMilliseconds(210))
        {
            EasingFunction = easing,
        };

        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animationX);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, animationY);
    }

    public static void Magnify(FrameworkElement element, double toScale)
    {
        if (element is null)
        {
            return;
        }

        var transform = EnsureCenteredScaleTransform(element);
        if (!AnimationsAllowed)
        {
            // Passing null removes running animations; otherwise a held animation value would mask
            // the ScaleX and ScaleY set below.
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            transform.ScaleX = toScale;
            transform.ScaleY = toScale;
            return;
        }

        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        // No From value is given, so each animation starts at the current scale and rapid repeated
        // calls continue without a jump.
        var animationX = new DoubleAnimation(toScale, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = easing,
        };
        var animationY = new DoubleAnimation(toScale, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = easing,
        };

        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animationX);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, animationY);
    }

    /// <summary>
    /// Centres the render origin on every call so scaling grows from the middle. A TransformGroup
    /// keeps its other children, but any other single transform, such as a TranslateTransform, is
    /// replaced and lost.
    /// </summary>
    private static ScaleTransform EnsureCenteredScaleTransform(FrameworkElement element)
    {
        element.RenderTransformOrigin = new Point(0.5, 0.5);

        if (element.RenderTransform is ScaleTransform existing)
        {
            return existing;
        }

        if (element.RenderTransform is TransformGroup group)
        {
            var childScale = group.Children.OfType<ScaleTransform>().FirstOrDefault();
            if (childScale is not null)
            {
                return childScale;
            }

            var appended = new ScaleTransform(1, 1);
            group.Children.Add(appended);
            return appended;
        }

        var scale = new ScaleTransform(1, 1);
        element.RenderTransform = scale;
        return scale;
    }
}
