/*
 * Tests PrivacyRedactionService on images made with ImageTestBase. For every RedactionStyle,
 * pixels outside the region must be unchanged and most pixels inside it changed. A missing input
 * must fail on its own while the other files in the batch succeed. On an Exif-rotated photo,
 * regions are given in raw-frame coordinates and the output comes out upright.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class PrivacyRedactionServiceTests : ImageTestBase
{
    private readonly PrivacyRedactionService _service = new();

    [Fact]
    public async Task EachStyleChangesOnlyItsRegion()
    {
        // Seeded noise makes almost every pixel differ from its neighbours, so any style that
        // alters the region changes more than 90% of it.
        var source = Draw("card.png", 100, 80, Noise(100, 80, 7));
        var missing = Path.Combine(Dir, "missing.png");
        // Fractions of 100×80 give x = 0.2·100 = 20, y = 0.25·80 = 20, w = 40 and h = 40, which is
        // exactly the inside rectangle 20..60.
        var region = new RedactionRegion(0.2, 0.25, 0.4, 0.5);
        var inside = new SKRectI(20, 20, 60, 60);
        using var before = SKBitmap.Decode(source);

        foreach (var style in Enum.GetValues<RedactionStyle>())
        {
            // Each style writes to its own folder, so the outputs do not overwrite each other.
            var results = await _service.ApplyAsync([source, missing], [region], style, 10, Out(style.ToString()));

            Assert.True(results[0].Success, results[0].Error);
            Assert.Contains("无法读取图片", results[1].Error);
            using var after = SKBitmap.Decode(results[0].OutputPath);
            var changed = 0;
            for (var y = 0; y < 80; y++)
            for (var x = 0; x < 100; x++)
            {
                if (!inside.Contains(x, y)) Assert.True(before.GetPixel(x, y) == after.GetPixel(x, y), $"{style} ({x},{y})");
                else if (before.GetPixel(x, y) != after.GetPixel(x, y)) changed++;
            }
            Assert.True(changed > inside.Width * inside.Height * 0.9, $"{style}: {changed}");
            // (20,20) and (29,29) share a colour but (30,30) differs, which fits 10-pixel cells
            // anchored at the region's corner.
            if (style == RedactionStyle.Mosaic)
            {
                Assert.Equal(after.GetPixel(20, 20), after.GetPixel(29, 29));
                Assert.NotEqual(after.GetPixel(29, 29), after.GetPixel(30, 30));
            }
            if (style == RedactionStyle.SolidFill) Assert.Equal(SKColors.Black, after.GetPixel(40, 40));
        }
    }

    [Fact]
    public async Task RegionsOfARotatedPhotoAreTakenOnTheRawFrame()
    {
        // 原始帧 80×40、方向 6（显示时顺时针转 90°）：原始帧左上角 20×20 转正后在右上角。
        var photo = Draw("phone.jpg", 80, 40, Fill(SKColors.White), SKEncodedImageFormat.Jpeg, 95);
        File.WriteAllBytes(photo, WithExif(File.ReadAllBytes(photo), (0x0112, (ushort)6)));

        // The region is 0.25·80 = 20 by 0.5·40 = 20 raw pixels at the raw top-left. In the 40×80
        // upright output that block covers x 20..40 and y 0..20. The thresholds allow for JPEG
        // error.
        var result = (await _service.ApplyAsync([photo], [new RedactionRegion(0, 0, 0.25, 0.5)], RedactionStyle.SolidFill, 0, Out()))[0];

        Assert.Equal((40, 80), (result.Width, result.Height));
        Assert.True(Pixel(result.OutputPath, 30, 10).Red < 40);
        Assert.True(Pixel(result.OutputPath, 10, 10).Red > 215);
    }
}
