/*
 * Draws a 1200x800 lyric card with WPF drawing primitives and returns it as PNG bytes. RenderPng
 * takes a palette from the theme, paints an accent glow, the artwork or a note placeholder, title
 * and artist text, up to six lyric lines and a footer with the app name and icon, then rasterizes
 * and encodes the visual. Artwork and the embedded icon go through helpers that turn decode
 * failures into null, so the card falls back to drawn placeholders. The icon is loaded once and
 * reused.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrineRia.App;

public static class ShareCardRenderer
{
    /// <summary>
    /// Shorthand for a card without album text or artwork.
    /// </summary>
    public static byte[] RenderPng(string title, string artist, IReadOnlyList<string> lines, ShareCardTheme theme)
        => RenderPng(title, artist, null, lines, theme);

    public static byte[] RenderPng(string title, string artist, string? album, IReadOnlyList<string> lines, ShareCardTheme theme, byte[]? artworkBytes = null)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var (bg, ink, quiet, accent, line) = Colors(theme);
            dc.DrawRectangle(bg, null, new Rect(0, 0, 1200, 800));
            // The raw accent colour is needed for the translucent glow and placeholder gradients,
            // which a brush cannot supply directly.
            var accentColor = accent is SolidColorBrush accentBrush ? accentBrush.Color : Color.FromRgb(255, 138, 54);
            // The glow fades from alpha 26 to fully transparent, centred near the artwork.
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(26, accentColor.R, accentColor.G, accentColor.B), Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B)), null, new Point(130, 120), 240, 180);
            var art = new Rect(76, 68, 112, 112);
            var artClip = new RectangleGeometry(art, 20, 20);
            var artworkSource = TryDecodeArtwork(artworkBytes);
            if (artworkSource is not null)
            {
                // PushClip and Pop stay paired so the rounded clip does not reach later drawing;
                // the border comes after Pop so it is not clipped.
                dc.PushClip(artClip);
                dc.DrawImage(artworkSource, art);
                dc.Pop();
                dc.DrawRoundedRectangle(null, new Pen(line, 1.4), art, 20, 20);
            }
            else
            {
                dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromArgb(46, accentColor.R, accentColor.G, accentColor.B), Color.FromArgb(18, accentColor.R, accentColor.G, accentColor.B), 45), new Pen(accent, 1.4), art, 20, 20);
                var fallback = Text("♪", 46, accent, FontWeights.Bold, 80);
                dc.DrawText(fallback, new Point(art.X + (art.Width - fallback.Width) / 2, art.Y + 24));
            }

            var artistDisplay = string.IsNullOrWhiteSpace(artist) ? "BrineRia" : artist.Trim();
            // A blank artist becomes the app name; with an album the line reads artist · 《album》,
            // otherwise just the artist.
            var albumDisplay = string.IsNullOrWhiteSpace(album) ? artistDisplay : $"{artistDisplay} · 《{album.Trim()}》";
            // x 214 starts the text right of the artwork square, which ends at 188.
            dc.DrawText(Text(title, 38, ink, FontWeights.Bold, maxWidth: 920), new Point(214, 78));
            dc.DrawText(Text(albumDisplay, 22, quiet, FontWeights.Medium, maxWidth: 920), new Point(214, 134));
            dc.DrawRoundedRectangle(accent, null, new Rect(76, 224, 36, 4), 2, 2);
            var y = 252.0;
            var visibleLines = lines.Take(6).ToArray();
            // Four or fewer lines use 76-pixel spacing, five or six use 68, so the sixth line
            // starts at 252 + 5*68 = 592, above the divider at 704.
            var gap = visibleLines.Length <= 4 ? 76.0 : 68.0;
            foreach (var lyric in visibleLines)
            {
                dc.DrawText(Text(lyric, 33, ink, FontWeights.SemiBold, 1048), new Point(76, y));
                y += gap;
            }

            dc.DrawLine(new Pen(line, 1.2), new Point(76, 704), new Point(1124, 704));
            dc.DrawText(Text("LYRICS CARD", 15, quiet, FontWeights.SemiBold, maxWidth: 300), new Point(76, 734));
            var brand = Text("BrineRia", 20, ink, FontWeights.Bold, maxWidth: 220);
            var brandX = 1124 - brand.Width;
            var brandY = 746.0;
            dc.DrawText(brand, new Point(brandX, brandY - brand.Height / 2));
            var iconSize = 30.0;
            // The icon is a 30-pixel square 11 pixels left of the right-aligned brand text,
            // sharing its centre line at y 746.
            var iconRect = new Rect(brandX - iconSize - 11, brandY - iconSize / 2, iconSize, iconSize);
            var appIcon = CachedAppLogo.Value;
            if (appIcon is not null)
            {
                dc.PushClip(new RectangleGeometry(iconRect, 7, 7));
                dc.DrawImage(appIcon, iconRect);
                dc.Pop();
                dc.DrawRoundedRectangle(null, new Pen(line, 1), iconRect, 7, 7);
            }
            else
            {
                dc.DrawRoundedRectangle(accent, null, iconRect, 8, 8);
                var logo = Text("♪", 17, Brushes.White, FontWeights.Bold, maxWidth: iconSize);
                dc.DrawText(logo, new Point(iconRect.X + (iconSize - logo.Width) / 2, iconRect.Y + 3));
            }
        }

        // At 96 DPI the 1200x800 drawing units map one-to-one to pixels.
        var bitmap = new RenderTargetBitmap(1200, 800, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Lazy runs TryLoadAppLogo on first use only; a null result is kept too, so a missing icon is
    /// not retried.
    /// </summary>
    private static readonly Lazy<BitmapSource?> CachedAppLogo = new(TryLoadAppLogo);

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed on return
    /// and the frozen image used from other threads.
    /// </summary>
    public static BitmapSource Decode(byte[] png)
    {
        using var source = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = source;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Returns the widest frame of the embedded icon, frozen; a missing resource or any listed
    /// exception yields null.
    /// </summary>
    private static BitmapSource? TryLoadAppLogo()
    {
        try
        {
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/BrineRia.App;component/BrineRia.ico", UriKind.Absolute));
            if (resource?.Stream is null)
            {
                return null;
            }

            using var stream = resource.Stream;
            var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames
                .OrderByDescending(f => f.PixelWidth)
                .FirstOrDefault();
            frame?.Freeze();
            return frame;
        }
        catch (IOException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null or empty input returns null without decoding; the listed decode failures also return
    /// null, while other exceptions still propagate.
    /// </summary>
    private static BitmapSource? TryDecodeArtwork(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            return Decode(bytes);
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// MaxLineCount 1 with character ellipsis cuts text wider than maxWidth instead of wrapping;
    /// the font string lists families tried in order.
    /// </summary>
    private static FormattedText Text(string value, double size, Brush brush, FontWeight weight, double maxWidth = 1040) =>
        new(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1)
        { MaxTextWidth = maxWidth, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Any theme other than the two named ones gets the dark palette. Line is a mostly transparent
    /// colour used for the artwork border, divider and icon outline.
    /// </summary>
    private static (Brush Background, Brush Ink, Brush Quiet, Brush Accent, Brush Line) Colors(ShareCardTheme theme) => theme switch
    {
        ShareCardTheme.WarmAlabaster => (new SolidColorBrush(Color.FromRgb(245, 242, 234)), new SolidColorBrush(Color.FromRgb(28, 28, 30)), new SolidColorBrush(Color.FromRgb(110, 108, 102)), new SolidColorBrush(Color.FromRgb(224, 109, 27)), new SolidColorBrush(Color.FromArgb(44, 28, 28, 30))),
        ShareCardTheme.SodaMist => (new SolidColorBrush(Color.FromRgb(212, 232, 228)), new SolidColorBrush(Color.FromRgb(24, 52, 54)), new SolidColorBrush(Color.FromRgb(74, 112, 112)), new SolidColorBrush(Color.FromRgb(32, 146, 132)), new SolidColorBrush(Color.FromArgb(44, 24, 52, 54))),
        _ => (new SolidColorBrush(Color.FromRgb(22, 22, 26)), new SolidColorBrush(Color.FromRgb(246, 244, 238)), new SolidColorBrush(Color.FromRgb(158, 156, 150)), new SolidColorBrush(Color.FromRgb(255, 138, 54)), new SolidColorBrush(Color.FromArgb(42, 255, 255, 255)))
    };
}
