/*
 * Applies mosaic, blur or solid black fill to rectangular regions of every image, working on the
 * raw, unrotated frame. The regions are mapped to pixel rectangles, and the edited bitmap is
 * handed back to SkiaImage.TransformAllAsync for writing. Mosaic edits the pixel bytes directly,
 * and blur redraws a blurred copy clipped to the region.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>给图片上的框选区域打码（马赛克、高斯模糊或纯色覆盖），导出转正后的副本，区域外的像素不变。区域按未转正的原始帧量取。</summary>
public sealed class PrivacyRedactionService
{
    /// <param name="intensity">马赛克为格子边长（像素），模糊为强度 1–30，纯色覆盖不用。</param>
    public Task<IReadOnlyList<ImageProcessResult>> ApplyAsync(IReadOnlyList<string> paths, IReadOnlyList<RedactionRegion> regions,
        RedactionStyle style, int intensity, string outputDir) =>
        SkiaImage.TransformAllAsync(paths, outputDir, null, 92, null, image =>
        {
            foreach (var region in regions)
            {
                // Regions that map to an empty pixel rectangle are skipped.
                var rect = SkiaImage.PixelRect(region, image.Width, image.Height);
                if (rect.IsEmpty) continue;
                switch (style)
                {
                    case RedactionStyle.Mosaic:
                        // Cells smaller than 2 pixels are raised to 2, since a 1-pixel cell would
                        // change nothing.
                        Mosaic(image, rect, Math.Max(2, intensity));
                        break;
                    case RedactionStyle.GaussianBlur:
                        // Blur strength scales with image size, and never below 1×. Example:
                        // intensity 10 on an image with a 4000 px long edge gives sigma 10 × 4 =
                        // 40.
                        Blur(image, rect, Math.Clamp(intensity, 1, 30) * Math.Max(1f, Math.Max(image.Width, image.Height) / 1000f));
                        break;
                    default:
                        // Any style other than mosaic or blur fills the region with opaque black.
                        image.Erase(SKColors.Black, rect);
                        break;
                }
            }
            return image;
        }, rawFrame: true);

    /// <summary>区域按 cell×cell 的格子切开，每格填成格内的平均色。</summary>
    private static void Mosaic(SKBitmap image, SKRectI rect, int cell)
    {
        // The indexing below treats the pixels as 4 bytes each, packed row after row with a stride
        // of `width`.
        var pixels = image.GetPixelSpan();
        var width = image.Width;
        Span<int> sum = stackalloc int[4];
        for (var top = rect.Top; top < rect.Bottom; top += cell)
        {
            for (var left = rect.Left; left < rect.Right; left += cell)
            {
                // Edge cells are clipped to the region. Example: a 25-pixel-wide region with cell
                // 10 gets cells 10, 10 and 5 wide.
                int right = Math.Min(left + cell, rect.Right), bottom = Math.Min(top + cell, rect.Bottom);
                sum.Clear();
                for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                for (var c = 0; c < 4; c++)
                    sum[c] += pixels[(y * width + x) * 4 + c];
                // Every channel, including alpha, is averaged over the actual cell area, so
                // clipped edge cells are not darkened.
                var count = (right - left) * (bottom - top);
                for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                for (var c = 0; c < 4; c++)
                    pixels[(y * width + x) * 4 + c] = (byte)(sum[c] / count);
            }
        }
    }

    private static void Blur(SKBitmap image, SKRectI rect, float sigma)
    {
        // The blur reads from this unchanged copy, so pixels next to the region still feed the
        // blur of pixels inside it.
        using var copy = image.Copy();
        using var canvas = new SKCanvas(image);
        using var paint = new SKPaint
        {
            ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp),
            BlendMode = SKBlendMode.Src
        };
        // Only pixels inside the clip are replaced. Src blend mode overwrites them with the
        // blurred result instead of compositing on top.
        canvas.ClipRect(rect);
        canvas.DrawBitmap(copy, 0, 0, SKSamplingOptions.Default, paint);
    }
}
