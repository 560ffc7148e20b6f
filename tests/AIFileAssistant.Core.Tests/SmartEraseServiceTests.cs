/*
 * Tests SmartEraseService's fill from surrounding pixels. The picture is a wall that is red on the
 * left and blue on the right, with a black square over the seam. Erasing a region around the
 * square must remove all the dark pixels, take each side's colour from its neighbour and leave
 * pixels outside the region alone. A region covering the whole image fails because no pixels
 * remain around it.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class SmartEraseServiceTests : ImageTestBase
{
    private readonly SmartEraseService _service = new();

    [Fact]
    public async Task FillsTheRegionFromTheColoursAroundIt()
    {
        var source = Draw("wall.png", 60, 40,
            Fill(SKColors.Red, (new SKRectI(30, 0, 60, 40), SKColors.Blue), (new SKRectI(25, 15, 35, 25), SKColors.Black)));

        // The fractions give pixels (20,10) to (40,30) of the 60×40 image, covering the black
        // square at 25..35 × 15..25.
        var result = await _service.EraseAsync(source, [new RedactionRegion(20 / 60.0, 10 / 40.0, 20 / 60.0, 20 / 40.0)], Out(), 80);

        Assert.True(result.Success, result.Error);
        using var after = SKBitmap.Decode(result.OutputPath);
        for (var y = 10; y < 30; y++)
        for (var x = 20; x < 40; x++)
            Assert.True(after.GetPixel(x, y).Red + after.GetPixel(x, y).Blue > 200, $"({x},{y}) is still dark");
        // Column 21 lies on the red side of the seam and column 38 on the blue side, so each must
        // lean toward its own neighbour.
        Assert.True(after.GetPixel(21, 20).Red > after.GetPixel(21, 20).Blue);
        Assert.True(after.GetPixel(38, 20).Blue > after.GetPixel(38, 20).Red);
        Assert.Equal(SKColors.Red, after.GetPixel(5, 5));
        Assert.Equal(SKColors.Blue, after.GetPixel(55, 35));
    }

    [Fact]
    public async Task ARegionCoveringTheWholeImageFails()
    {
        var source = Draw("wall.png", 20, 20, Fill(SKColors.Red));

        var result = await _service.EraseAsync(source, [new RedactionRegion(0, 0, 1, 1)], Out(), 80);

        Assert.False(result.Success);
        Assert.Contains("周围没有可参考的像素", result.Error);
    }
}
