using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class ImagePipelineServiceTests : ImageTestBase
{
    private readonly ImagePipelineService _service = new();

    [Fact]
    public void IdentifiesSupportedImages()
    {
        // Identify returns (width, height), or null when the file cannot be decoded.
        var photo = Draw("photo.webp", 40, 30, Fill(SKColors.Orange), SKEncodedImageFormat.Webp);
        var broken = Path.Combine(Dir, "broken.png");
        File.WriteAllText(broken, "not an image");

        Assert.Equal((40, 30), SkiaImage.Identify(photo));
        Assert.Null(SkiaImage.Identify(broken));
        // Extensions match regardless of case. This service accepts GIF but not TIFF.
        Assert.True(ImagePipelineService.IsSupported("A.JPEG"));
        Assert.True(ImagePipelineService.IsSupported("a.gif"));
        Assert.False(ImagePipelineService.IsSupported("a.tiff"));
    }

    [Fact]
    public async Task ConvertsToEachFormatAndFailsABadFileAlone()
    {
        // Red over blue halves let the BMP check catch rows written upside down.
        var source = Draw("photo.png", 40, 30, Fill(SKColors.Red, (new SKRectI(0, 15, 40, 30), SKColors.Blue)));
        var broken = Path.Combine(Dir, "broken.jpg");
        File.WriteAllText(broken, "not an image");

        foreach (var (format, encoded) in new[]
                 {
                     (ImageTargetFormat.Jpeg, SKEncodedImageFormat.Jpeg), (ImageTargetFormat.Png, SKEncodedImageFormat.Png),
                     (ImageTargetFormat.Webp, SKEncodedImageFormat.Webp), (ImageTargetFormat.Bmp, SKEncodedImageFormat.Bmp)
                 })
        {
            var progress = new ProgressLog<int>();
            // The broken file fails by itself. Progress counts it too, ending at 2 for the two
            // inputs.
            var results = await _service.ConvertAsync([source, broken], format, 90, Out(), progress);

            Assert.True(results[0].Success, results[0].Error);
            using (var codec = SKCodec.Create(results[0].OutputPath))
            {
                Assert.Equal(encoded, codec.EncodedFormat);
                Assert.Equal((40, 30), (codec.Info.Width, codec.Info.Height));
            }
            Assert.False(results[1].Success);
            Assert.Contains("无法读取图片", results[1].Error);
            Assert.Equal([1, 2], progress.Items);
            // Exact colours are compared only for BMP, since JPEG and WebP are lossy.
            if (format == ImageTargetFormat.Bmp)
            {
                Assert.Equal(SKColors.Red, Pixel(results[0].OutputPath, 5, 2));
                Assert.Equal(SKColors.Blue, Pixel(results[0].OutputPath, 5, 27));
            }
        }
    }

    [Fact]
    public async Task CompressShrinksAndCapsTheLongEdgeOrKeepsTheOriginal()
    {
        // Random noise compresses poorly, so a large saving here must come from the quality of 40
        // and the 100-px long edge: 400×200 becomes 100×50.
        var noisy = Draw("noisy.jpg", 400, 200, Noise(400, 200, 1), SKEncodedImageFormat.Jpeg);
        var tiny = Draw("tiny.png", 8, 8, Fill(SKColors.White));

        var results = await _service.CompressAsync([noisy, tiny], 40, 100, Out());

        Assert.True(results[0].SavedRatio > 0.5);
        Assert.Equal((100, 50), (results[0].Width, results[0].Height));
        Assert.Equal((100, 50), SkiaImage.Identify(results[0].OutputPath!));
        Assert.EndsWith(".jpg", results[0].OutputPath);
        // For the tiny PNG, the output is a byte-for-byte copy of the input and the saving is 0.
        Assert.Equal(0, results[1].SavedRatio);
        Assert.Equal(File.ReadAllBytes(tiny), File.ReadAllBytes(results[1].OutputPath!));
    }

    [Fact]
    public async Task ResizesByEachModeAndRejectsANonPositiveValue()
    {
        var source = Draw("wide.png", 200, 100, Fill(SKColors.Teal));
        // From 200×100: Percent 50 gives 100×50; Width 50 with aspect kept gives 50×25; Height 20
        // with aspect not kept gives 200×20; LongEdge 80 gives 80×40.
        var cases = new[]
        {
            (ImageResizeMode.Percent, 50.0, true, 100, 50), (ImageResizeMode.Width, 50.0, true, 50, 25),
            (ImageResizeMode.Height, 20.0, false, 200, 20), (ImageResizeMode.LongEdge, 80.0, true, 80, 40)
        };

        foreach (var (mode, value, keepAspect, width, height) in cases)
        {
            var result = (await _service.ResizeAsync([source], mode, value, keepAspect, Out()))[0];
            Assert.Equal((width, height), SkiaImage.Identify(result.OutputPath!));
        }
        var bad = (await _service.ResizeAsync([source], ImageResizeMode.Percent, 0, true, Out()))[0];
        Assert.False(bad.Success);
        Assert.Contains("大于 0", bad.Error);
        // The rejected value writes no file, so the folder holds exactly one output per case.
        Assert.Equal(cases.Length, Directory.GetFiles(Out()).Length);
    }

    [Fact]
    public async Task WatermarkLandsInTheChosenCornerWithItsOpacity()
    {
        var photo = Draw("photo.png", 200, 100, Fill(SKColors.Gray));
        var mark = File.ReadAllBytes(Draw("mark.png", 20, 10, Fill(SKColors.Red)));

        var opaque = (await _service.ApplyWatermarkAsync([photo], mark, WatermarkPosition.BottomRight, 1f, Out()))[0];
        var faint = (await _service.ApplyWatermarkAsync([photo], mark, WatermarkPosition.TopLeft, 0.5f, Out()))[0];

        // The 20×10 mark in the bottom-right covers x 180–199 and y 90–99, so (190, 92) falls
        // inside it with no margin.
        Assert.Equal(SKColors.Red, Pixel(opaque.OutputPath, 190, 92));
        Assert.Equal(SKColors.Gray, Pixel(opaque.OutputPath, 10, 5));
        Assert.Equal(SKColors.Gray, Pixel(opaque.OutputPath, 190, 10));
        // Half-opaque red over gray (128) blends to about (191, 64, 64), hence the ranges.
        var blended = Pixel(faint.OutputPath, 10, 5);
        Assert.InRange(blended.Red, 180, 200);
        Assert.InRange(blended.Green, 55, 75);
        Assert.Equal(SKColors.Gray, Pixel(faint.OutputPath, 190, 92));
    }

    [Fact]
    public async Task StitchesWithTheGapAndBackground()
    {
        var red = Draw("a.png", 100, 50, Fill(SKColors.Red));
        var blue = Draw("b.png", 60, 40, Fill(SKColors.Blue));

        var vertical = await _service.StitchAsync([red, blue], StitchDirection.Vertical, 10, SKColors.Black, Path.Combine(Out(), "long.png"));
        var horizontal = await _service.StitchAsync([red, blue], StitchDirection.Horizontal, 0, SKColors.White, Path.Combine(Out(), "wide.png"));

        // The width is that of the wider image, 100, and the height is 50 + 10 gap + 40 = 100.
        Assert.Equal((100, 100), (vertical.Width, vertical.Height));
        Assert.Equal((100, 100), SkiaImage.Identify(vertical.OutputPath!));
        Assert.Equal(SKColors.Red, Pixel(vertical.OutputPath, 50, 25));
        Assert.Equal(SKColors.Black, Pixel(vertical.OutputPath, 50, 55));
        Assert.Equal(SKColors.Blue, Pixel(vertical.OutputPath, 50, 80));
        // The 60-px-wide blue image does not start at x = 0, so the column at x = 5 shows the
        // background.
        Assert.Equal(SKColors.Black, Pixel(vertical.OutputPath, 5, 80));
        // Horizontally the size is 100 + 60 = 160 by the taller height of 50. The 40-px blue image
        // does not reach y = 2, which shows white background there.
        Assert.Equal((160, 50), SkiaImage.Identify(horizontal.OutputPath!));
        Assert.Equal(SKColors.White, Pixel(horizontal.OutputPath, 130, 2));
    }

    [Fact]
    public async Task WritesTheIconSet()
    {
        var logo = Draw("logo.png", 64, 32, Fill(SKColors.Green));

        var files = await _service.GenerateAppIconsAsync(logo, Out());

        // One PNG is written per listed size, plus apple-touch-icon.png and favicon.ico.
        Assert.Equal(ImagePipelineService.IconSizes.Length + 2, files.Count);
        foreach (var size in ImagePipelineService.IconSizes)
        {
            Assert.Equal((size, size), SkiaImage.Identify(Path.Combine(Out(), $"icon-{size}.png")));
        }
        Assert.Equal((180, 180), SkiaImage.Identify(Path.Combine(Out(), "apple-touch-icon.png")));
        var icon64 = Path.Combine(Out(), "icon-64.png");
        // The 64×32 logo is fitted into a square, so at size 64 it fills the middle band and
        // leaves transparent rows above and below it.
        Assert.Equal(SKColors.Green, Pixel(icon64, 32, 32));
        Assert.Equal(0, Pixel(icon64, 32, 4).Alpha);
        using var ico = SKCodec.Create(Path.Combine(Out(), "favicon.ico"));
        Assert.Equal(SKEncodedImageFormat.Ico, ico.EncodedFormat);
        // In an ICO header, byte 4 is the low byte of the image count, so this asserts three
        // images.
        Assert.Equal(3, File.ReadAllBytes(Path.Combine(Out(), "favicon.ico"))[4]);
    }

    [Fact]
    public async Task FindsExifPrivacyTagsAndStripsThemKeepingTheOrientation()
    {
        var photo = Draw("exif.jpg", 30, 20, Fill(SKColors.Yellow, (new SKRectI(0, 10, 30, 20), SKColors.Blue)), SKEncodedImageFormat.Jpeg, 90);
        // The tags are written in ascending order as WithExif requires: Make, Model, Orientation
        // and DateTime.
        File.WriteAllBytes(photo, WithExif(File.ReadAllBytes(photo),
            (0x010F, "TestMaker"), (0x0110, "Model X1"), (0x0112, (ushort)6), (0x0132, "2024:05:01 10:20:30")));
        var text = Path.Combine(Dir, "notes.png");
        File.WriteAllText(text, "plain text");

        var tags = ImagePipelineService.ReadPrivacyMetadata(photo);
        var stripped = (await _service.StripMetadataAsync([photo], Out()))[0];

        // Make and Model are reported together in one entry.
        Assert.Contains(tags, t => t.Contains("TestMaker Model X1"));
        Assert.Contains(tags, t => t.Contains("2024"));
        Assert.Empty(ImagePipelineService.ReadPrivacyMetadata(stripped.OutputPath!));
        // A text file with an image extension yields an empty list rather than an exception.
        Assert.Empty(ImagePipelineService.ReadPrivacyMetadata(text));
        // 方向 6 表示显示时顺时针转 90°：原图上半的黄色转到右半边。
        Assert.Equal((20, 30), SkiaImage.Identify(photo));
        // After stripping, the image still appears as 20×30, so the orientation survives.
        Assert.Equal((20, 30), SkiaImage.Identify(stripped.OutputPath!));
        Assert.True(Pixel(stripped.OutputPath, 15, 15).Red > 200);
        Assert.True(Pixel(stripped.OutputPath, 4, 15).Red < 60);
    }
}
