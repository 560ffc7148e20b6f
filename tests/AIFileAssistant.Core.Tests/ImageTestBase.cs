using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

/// <summary>图片类测试的公共部分：临时目录，以及在里面画图、读像素。</summary>
public abstract class ImageTestBase : TempDirectoryTest
{
    protected string Draw(string name, int width, int height, Action<SKCanvas> paint,
        SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            paint(canvas);
        }
        var path = Path.Combine(Dir, name);
        using var data = bitmap.Encode(format, quality);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    protected static Action<SKCanvas> Fill(SKColor background, params (SKRectI Rect, SKColor Color)[] rects) => canvas =>
    {
        canvas.Clear(background);
        foreach (var (rect, color) in rects)
        {
            using var paint = new SKPaint { Color = color };
            canvas.DrawRect(rect, paint);
        }
    };

    protected static Action<SKCanvas> Noise(int width, int height, int seed) => canvas =>
    {
        var random = new Random(seed);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            canvas.DrawPoint(x, y, new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
    };

    protected static SKColor Pixel(string? path, int x, int y)
    {
        using var bitmap = SKBitmap.Decode(path);
        return bitmap.GetPixel(x, y);
    }
}
