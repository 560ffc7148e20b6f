/*
 * Fills each selected rectangle of an image from the one-pixel ring around it, working on a float
 * copy of the hole plus that ring. Each channel first gets the average of a horizontal and a
 * vertical linear blend between opposite ring edges. Repeated in-place four-neighbour averaging
 * then smooths the result, and the values are rounded and clamped back into the bitmap. Regions
 * are filled in list order, so a later region can read pixels an earlier one already filled.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 智能消除：框选区域里的像素丢掉，用区域四周一圈像素向内扩散填补。先按四边做线性插值得到初值，
/// 再迭代“每点取上下左右平均”把过渡抹平。适合小面积杂物。
/// </summary>
public sealed class SmartEraseService
{
    private const int MaxIterations = 1000;

    public Task<ImageProcessResult> EraseAsync(string path, IReadOnlyList<RedactionRegion> regions, string outputDir, int iterations) =>
        Task.Run(() => SkiaImage.Try(path, () => SkiaImage.Transform(path, outputDir, null, 95, image =>
        {
            foreach (var region in regions)
            {
                var hole = SkiaImage.PixelRect(region, image.Width, image.Height);
                // The iteration count is clamped to 0..MaxIterations. A count of 0 keeps only the
                // interpolated start values.
                if (!hole.IsEmpty) Fill(image, hole, Math.Clamp(iterations, 0, MaxIterations));
            }
            return image;
        }, rawFrame: true)));

    private static void Fill(SKBitmap image, SKRectI hole, int iterations)
    {
        var outer = SKRectI.Intersect(SKRectI.Inflate(hole, 1, 1), new SKRectI(0, 0, image.Width, image.Height));
        // Inflating by one and clipping to the image leaves the rectangle unchanged only when the
        // hole touches all four image edges, so no ring is left to read from.
        if (outer == hole) throw new InvalidOperationException("框选区域覆盖了整张图片，周围没有可参考的像素。");

        var pixels = image.GetPixelSpan();
        // Indexing assumes four bytes per pixel and rows exactly Width pixels long.
        int stride = image.Width, w = outer.Width, h = outer.Height;
        var values = new float[w * h * 4];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        for (var c = 0; c < 4; c++)
            values[(y * w + x) * 4 + c] = pixels[((outer.Top + y) * stride + outer.Left + x) * 4 + c];

        // 洞在外框里的范围 [x0, x1) × [y0, y1)；贴着图片边缘的一侧没有参考像素。
        int x0 = hole.Left - outer.Left, x1 = hole.Right - outer.Left, y0 = hole.Top - outer.Top, y1 = hole.Bottom - outer.Top;
        // A side counts only if a ring pixel exists there. When one side is missing, the opposite
        // edge is used for both ends, giving a flat fill along that axis.
        bool hasLeft = x0 > 0, hasRight = x1 < w, hasTop = y0 > 0, hasBottom = y1 < h;
        float Value(int x, int y, int c) => values[(y * w + x) * 4 + c];

        for (var y = y0; y < y1; y++)
        for (var x = x0; x < x1; x++)
        for (var c = 0; c < 4; c++)
        {
            float sum = 0, weight = 0;
            if (hasLeft || hasRight)
            {
                var left = hasLeft ? Value(x0 - 1, y, c) : Value(x1, y, c);
                var right = hasRight ? Value(x1, y, c) : left;
                // Example: hole columns 1..3, left ring value 0, right ring value 80. The divisor
                // is 3 - 1 + 1... wait, x1 - x0 + 1 = 4 - 1 + 1 = 4, so x = 1, 2, 3 give 20, 40
                // and 60.
                sum += left + (right - left) * (x - x0 + 1) / (x1 - x0 + 1);
                weight++;
            }
            if (hasTop || hasBottom)
            {
                var top = hasTop ? Value(x, y0 - 1, c) : Value(x, y1, c);
                var bottom = hasBottom ? Value(x, y1, c) : top;
                sum += top + (bottom - top) * (y - y0 + 1) / (y1 - y0 + 1);
                weight++;
            }
            // weight is 1 or 2 here, never 0, because the whole-image check above guarantees at
            // least one side has a ring.
            values[(y * w + x) * 4 + c] = sum / weight;
        }

        // Results are written in place, so later pixels in the same pass already see this pass's
        // values. Only hole pixels change, so the ring stays fixed.
        for (var i = 0; i < iterations; i++)
        for (var y = y0; y < y1; y++)
        for (var x = x0; x < x1; x++)
        for (var c = 0; c < 4; c++)
        {
            float sum = 0, count = 0;
            // Neighbours outside the outer box are skipped, so hole pixels on an image edge
            // average only the neighbours that exist.
            if (x > 0) { sum += Value(x - 1, y, c); count++; }
            if (x < w - 1) { sum += Value(x + 1, y, c); count++; }
            if (y > 0) { sum += Value(x, y - 1, c); count++; }
            if (y < h - 1) { sum += Value(x, y + 1, c); count++; }
            values[(y * w + x) * 4 + c] = sum / count;
        }

        for (var y = y0; y < y1; y++)
        for (var x = x0; x < x1; x++)
        for (var c = 0; c < 4; c++)
            pixels[((outer.Top + y) * stride + outer.Left + x) * 4 + c] = (byte)Math.Clamp(MathF.Round(Value(x, y, c)), 0, 255);
    }
}
