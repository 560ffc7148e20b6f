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
        var source = Draw("card.png", 100, 80, Noise(100, 80, 7));
        var missing = Path.Combine(Dir, "missing.png");
        var region = new RedactionRegion(0.2, 0.25, 0.4, 0.5);
        var inside = new SKRectI(20, 20, 60, 60);
        using var before = SKBitmap.Decode(source);

        foreach (var style in Enum.GetValues<RedactionStyle>())
        {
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
            if (style == RedactionStyle.Mosaic)
            {
                Assert.Equal(after.GetPixel(20, 20), after.GetPixel(29, 29));
                Assert.NotEqual(after.GetPixel(29, 29), after.GetPixel(30, 30));
            }
            if (style == RedactionStyle.SolidFill) Assert.Equal(SKColors.Black, after.GetPixel(40, 40));
        }
    }
}
