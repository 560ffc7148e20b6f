using System.Numerics;
using AIFileAssistant.Core.DocumentScan;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class DocumentScanBatchServiceTests : TempDirectoryTest
{
    private readonly DocumentScanBatchService _service = new();

    [Fact]
    public void RotatedSkewedSheetComesOutUprightWithItsProportions()
    {
        // 300×420 的白纸，上边透视收窄到 270，再转 20°，放在深色桌面上；纸的左上角有一块黑色标记。
        static SKPoint Map(float x, float y)
        {
            // Width scales from 0.9 at the top to 1.0 at the bottom, so the top edge is 300 × 0.9
            // = 270. The sheet is centred on (0, 0) before rotating.
            var p = new Vector2((x - 150) * (0.9f + 0.1f * y / 420), y - 210);
            var r = Vector2.Transform(p, Matrix3x2.CreateRotation(20 * MathF.PI / 180));
            // Moving to (400, 350) puts the sheet's centre at the middle of the 800×700 photo.
            return new SKPoint(400 + r.X, 350 + r.Y);
        }
        var input = Save("photo.jpg", 800, 700, canvas =>
        {
            canvas.Clear(new SKColor(40, 45, 50));
            Fill(canvas, SKColors.WhiteSmoke, Map(0, 0), Map(300, 0), Map(300, 420), Map(0, 420));
            // This mark lets the upright check catch a result that is flipped or turned.
            Fill(canvas, SKColors.Black, Map(30, 30), Map(90, 30), Map(90, 90), Map(30, 90));
        });
        var outDir = Path.Combine(Dir, "out", "nested");
        var reports = new List<(string, double)>();

        // Progress arrives once per file, as that file's path with 1.0.
        var result = Assert.Single(_service.RunBatch([input], outDir, DocumentFilterMode.GrayscaleEnhance, new SyncProgress<(string, double)>(reports.Add)));

        Assert.True(result.Success);
        Assert.True(result.Detected);
        Assert.Equal([(input, 1.0)], reports);
        Assert.Equal(new FileInfo(result.OutputPath!).Length, result.OutputBytes);
        using var output = SKBitmap.Decode(result.OutputPath);
        // The tolerance of about ±8 px by ±10 px around 300×420 allows for the corner fit being
        // approximate.
        Assert.InRange(output.Width, 292, 308);
        Assert.InRange(output.Height, 410, 430);
        // Sheet point (60, 60), the centre of the black mark, scaled to the output size.
        Assert.True(output.GetPixel(60 * output.Width / 300, 60 * output.Height / 420).Red < 60);
        // Points inset 8 px from each corner must be paper, which shows the dark desk was cropped
        // away.
        foreach (var (x, y) in new[] { (8, 8), (output.Width - 9, 8), (8, output.Height - 9), (output.Width - 9, output.Height - 9), (240, 360) })
        {
            Assert.True(output.GetPixel(x, y).Red > 200, $"({x},{y}) 应为纸面");
        }
    }

    [Fact]
    public void PlainImageIsOnlyEnhancedAndBrokenFileFails()
    {
        // A plain gradient has no paper edge, so detection fails, and the image keeps its 400×300
        // size after enhancement only.
        var plain = Save("plain.png", 400, 300, canvas =>
        {
            using var paint = new SKPaint
            {
                Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(400, 0),
                    [SKColors.Black, SKColors.White], SKShaderTileMode.Clamp)
            };
            canvas.DrawRect(0, 0, 400, 300, paint);
        });
        var broken = Path.Combine(Dir, "broken.jpg");
        // A text file under a .jpg name fails to decode, but the batch still returns a result for
        // it in input order.
        File.WriteAllText(broken, "not an image");

        var results = _service.RunBatch([plain, broken], Dir, DocumentFilterMode.MonoThreshold);

        Assert.True(results[0].Success);
        Assert.False(results[0].Detected);
        using (var output = SKBitmap.Decode(results[0].OutputPath))
        {
            Assert.Equal((400, 300), (output.Width, output.Height));
        }
        Assert.False(results[1].Success);
        Assert.False(string.IsNullOrEmpty(results[1].Error));
        // A decode failure must give its own message rather than the cancellation one.
        Assert.NotEqual("已取消", results[1].Error);
        // The extension check ignores case.
        Assert.True(DocumentScanBatchService.IsSupported("a.WEBP"));
        Assert.False(DocumentScanBatchService.IsSupported("a.tiff"));
    }

    [Fact]
    public void FilterModesEnhanceBinarizeAndDenoise()
    {
        // 浅色纸上三条 3 像素粗的深色笔画，外加一个孤立噪点 (50,75)；找不到纸的边框，整张图做增强。
        var input = Save("strokes.png", 120, 120, canvas =>
        {
            canvas.Clear(new SKColor(180, 190, 200));
            using var ink = new SKPaint { Color = new SKColor(60, 60, 60) };
            // Strokes lie at y = 30, 60 and 90, each 3 px tall, so y = 31 is ink and y = 45 is the
            // background between strokes.
            for (var y = 30; y < 120; y += 30) canvas.DrawRect(10, y, 100, 3, ink);
            canvas.DrawRect(50, 75, 1, 1, ink);
        });
        SKBitmap Run(DocumentFilterMode mode)
        {
            var result = Assert.Single(_service.RunBatch([input], Path.Combine(Dir, mode.ToString()), mode));
            Assert.False(result.Detected);
            return SKBitmap.Decode(result.OutputPath);
        }
        static byte At(SKBitmap image, int x, int y) => image.GetPixel(x, y).Red;

        using (var source = SKBitmap.Decode(input))
        using (var none = Run(DocumentFilterMode.None))
        {
            // None writes the decoded pixels unchanged, which a lossless PNG round trip can
            // confirm exactly.
            Assert.Equal(source.Pixels, none.Pixels);
        }

        using var gray = Run(DocumentFilterMode.GrayscaleEnhance);
        Assert.All(gray.Pixels, p => Assert.True(p.Red == p.Green && p.Green == p.Blue));
        // Enhancement stretches the contrast so that ink reaches 0 and paper reaches 255.
        Assert.Equal((0, 255), (At(gray, 60, 31), At(gray, 60, 45)));

        using var mono = Run(DocumentFilterMode.MonoThreshold);
        Assert.All(mono.Pixels, p => Assert.True(p == SKColors.Black || p == SKColors.White));
        // Plain thresholding keeps the 1-px dot at (50, 75) black.
        Assert.Equal((0, 255, 0), (At(mono, 60, 31), At(mono, 60, 45), At(mono, 50, 75)));

        using var clean = Run(DocumentFilterMode.MonoThresholdDenoise);
        // Denoising removes the isolated dot but keeps the 3-px strokes.
        Assert.Equal((0, 255, 255), (At(clean, 60, 31), At(clean, 60, 45), At(clean, 50, 75)));
    }

    [Fact]
    public void SemiTransparentPixelsKeepTheirColour()
    {
        // Alpha 128 checks that None does not flatten or premultiply partly transparent pixels.
        var input = Save("clear.png", 60, 50, canvas => canvas.Clear(new SKColor(200, 200, 200, 128)));

        var result = Assert.Single(_service.RunBatch([input], Dir, DocumentFilterMode.None));

        using var source = SKBitmap.Decode(input);
        using var output = SKBitmap.Decode(result.OutputPath);
        Assert.Equal(source.Pixels, output.Pixels);
    }

    [Fact]
    public void CancelledBatchWritesAndReportsNothing()
    {
        var inputs = Enumerable.Range(0, 3).Select(i => Save($"page{i}.png", 60, 50, canvas => canvas.Clear(SKColors.Gray))).ToList();
        var outDir = Path.Combine(Dir, "out");
        var reports = new List<(string, double)>();

        // The token is cancelled before the run, so every item is marked cancelled, no folder is
        // created and nothing is reported.
        var results = _service.RunBatch(inputs, outDir, DocumentFilterMode.None, new SyncProgress<(string, double)>(reports.Add), new CancellationToken(true));

        Assert.All(results, r =>
        {
            Assert.Equal("已取消", r.Error);
            Assert.Null(r.OutputPath);
        });
        Assert.False(Directory.Exists(outDir));
        Assert.Empty(reports);
    }

    private string Save(string name, int width, int height, Action<SKCanvas> draw)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap)) draw(canvas);
        var path = Path.Combine(Dir, name);
        // Only .jpg names are written as lossy JPEG. PNG ignores the quality of 90.
        using var data = bitmap.Encode(name.EndsWith(".jpg") ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static void Fill(SKCanvas canvas, SKColor color, params SKPoint[] corners)
    {
        using var builder = new SKPathBuilder();
        builder.AddPoly(corners);
        using var path = builder.Detach();
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        canvas.DrawPath(path, paint);
    }
}
