/*
 * Renders a text string into PNG bytes in memory: white semi-bold text over a translucent black
 * copy offset by 2 pixels as a shadow, on a transparent canvas sized to the text plus padding.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIFileAssistant.App.Views;

internal static class WatermarkRenderer
{
    public static byte[] RenderPng(string text, int fontSize = 32)
    {
        // Out-of-range sizes are clamped, e.g. 4 becomes 8 and 500 becomes 256.
        fontSize = Math.Clamp(fontSize, 8, 256);
        var typeface = new Typeface(new FontFamily("Microsoft YaHei UI, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var body = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.White,
            1.0);
        // Padding is 35% of the font size rounded up: at 32, padding is 12, so the canvas is the
        // text's size plus 24 in each direction. Even at size 8, padding is 3, enough room for the
        // 2-pixel shadow offset.
        var padding = (int)Math.Ceiling(fontSize * 0.35);
        var width = (int)Math.Ceiling(body.Width) + padding * 2;
        var height = (int)Math.Ceiling(body.Height) + padding * 2;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var shadow = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
                1.0);
            // The shadow is drawn first so the white body paints over it.
            context.DrawText(shadow, new Point(padding + 2, padding + 2));
            context.DrawText(body, new Point(padding, padding));
        }
        // At 96 DPI, one device-independent unit equals one pixel; Pbgra32 keeps alpha, so the
        // areas outside the text stay transparent in the PNG.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
