/*
 * Image input and output on top of SkiaSharp. Files are decoded through SKCodec into Rgba8888
 * bitmaps, which are turned upright from their orientation tag. A caller-supplied function
 * transforms the bitmap, and the result is encoded and written under a free name in the output
 * directory. Transform chains these steps and handles bitmap disposal. Try turns exceptions into
 * failed results, and BatchAsync processes files one at a time on a background thread.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Imaging;

/// <summary>
/// SkiaSharp 上的图片读写：解码为按拍摄方向转正的 RGBA 位图，按目标格式编码（Skia 不能写 BMP，自己写），
/// 以及批量处理时“一张失败不影响其他”的公共流程。
/// </summary>
public static class SkiaImage
{
    internal static readonly SKSamplingOptions Smooth = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>图片的像素尺寸（已按拍摄方向转正）；读不出时为 null。</summary>
    public static (int Width, int Height)? Identify(string path)
    {
        using var codec = OpenCodec(path);
        if (codec == null) return null;
        var (width, height) = (codec.Info.Width, codec.Info.Height);
        // Only the header is read. For the four quarter-turn origins the stored width and height
        // are swapped; example: a 4000×3000 frame tagged RightTop reports 3000×4000.
        return IsTransposed(codec.EncodedOrigin) ? (height, width) : (width, height);
    }

    internal static SKBitmap Create(int width, int height, SKAlphaType alphaType = SKAlphaType.Premul) =>
        new(new SKImageInfo(width, height, SKColorType.Rgba8888, alphaType));

    internal static SKBitmap Load(string path) => Load(path, SKAlphaType.Premul);

    internal static SKBitmap Load(string path, SKAlphaType alphaType)
    {
        // Orient disposes the raw bitmap whenever it has to rotate or mirror it.
        var (bitmap, origin) = Decode(path, alphaType);
        return Orient(bitmap, origin);
    }

    /// <summary>未转正的原始帧与它的拍摄方向。</summary>
    private static (SKBitmap Bitmap, SKEncodedOrigin Origin) Decode(string path, SKAlphaType alphaType = SKAlphaType.Premul)
    {
        // Missing files and undecodable data both surface as InvalidDataException naming the file.
        using var codec = OpenCodec(path) ?? throw Unreadable(path);
        return (SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, alphaType))
            ?? throw Unreadable(path), codec.EncodedOrigin);
    }

    internal static SKBitmap Scale(SKBitmap source, int width, int height) =>
        source.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), Smooth)
        ?? throw new InvalidOperationException($"无法缩放到 {width}×{height}。");

    /// <summary>归一化区域换算成像素矩形（边取最近的像素边界），并裁到图片范围内。</summary>
    internal static SKRectI PixelRect(RedactionRegion region, int width, int height) => SKRectI.Intersect(
        new SKRectI((int)Math.Round(region.X * width), (int)Math.Round(region.Y * height),
            (int)Math.Round((region.X + region.Width) * width), (int)Math.Round((region.Y + region.Height) * height)),
        new SKRectI(0, 0, width, height));

    /// <summary>源文件的格式；Skia 写不了的 GIF 改为 PNG。</summary>
    internal static ImageTargetFormat FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => ImageTargetFormat.Jpeg,
        ".webp" => ImageTargetFormat.Webp,
        ".bmp" => ImageTargetFormat.Bmp,
        _ => ImageTargetFormat.Png
    };

    /// <summary>
    /// Jpeg always maps to .jpg, so a .jpeg input saved in its own format changes extension.
    /// </summary>
    internal static string Extension(ImageTargetFormat format) => format switch
    {
        ImageTargetFormat.Jpeg => ".jpg",
        ImageTargetFormat.Webp => ".webp",
        ImageTargetFormat.Bmp => ".bmp",
        _ => ".png"
    };

    /// <summary>编码。JPEG 与 BMP 没有透明通道，先铺白底。</summary>
    internal static byte[] Encode(SKBitmap bitmap, ImageTargetFormat format, int quality)
    {
        // Out-of-range quality is pulled into 1–100 rather than rejected.
        quality = Math.Clamp(quality, 1, 100);
        if (format is ImageTargetFormat.Png or ImageTargetFormat.Webp)
        {
            return EncodeWithSkia(bitmap, format == ImageTargetFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Webp, quality);
        }
        using var flat = Create(bitmap.Width, bitmap.Height);
        using (var canvas = new SKCanvas(flat))
        {
            // Clearing to white first makes transparent pixels come out white in formats without
            // alpha.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 0, 0, SKSamplingOptions.Default);
        }
        return format == ImageTargetFormat.Jpeg ? EncodeWithSkia(flat, SKEncodedImageFormat.Jpeg, quality) : EncodeBmp(flat);
    }

    internal static byte[] WriteBinary(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer is disposed first so its bytes are flushed. MemoryStream.ToArray still works
        // after the stream is closed.
        using (var writer = new BinaryWriter(stream))
        {
            write(writer);
        }
        return stream.ToArray();
    }

    /// <summary>写入输出目录；同名文件已存在时加序号，不覆盖。</summary>
    internal static ImageProcessResult Write(string inputPath, string outputDir, string fileName, byte[] bytes, int width, int height)
    {
        Directory.CreateDirectory(outputDir);
        var target = OutputNaming.FreePath(outputDir, Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName));
        File.WriteAllBytes(target, bytes);
        // InputBytes comes from reading inputPath again, so the input file must still exist.
        return new ImageProcessResult(inputPath, target, new FileInfo(inputPath).Length, bytes.Length, width, height, null);
    }

    /// <summary>
    /// The output name is the input's name with the target format's extension.
    /// </summary>
    internal static ImageProcessResult Save(string inputPath, SKBitmap bitmap, string outputDir, ImageTargetFormat format, int quality) =>
        Write(inputPath, outputDir, Path.GetFileNameWithoutExtension(inputPath) + Extension(format),
            Encode(bitmap, format, quality), bitmap.Width, bitmap.Height);

    /// <summary>
    /// 读入、变换、按给定格式（默认沿用源格式）写出一张图片。变换可原地修改，也可返回新位图。
    /// rawFrame 时变换作用在未转正的原始帧上（界面按原始帧量取的区域），写出前再转正。
    /// </summary>
    internal static ImageProcessResult Transform(string path, string outputDir, ImageTargetFormat? format, int quality,
        Func<SKBitmap, SKBitmap> transform, bool rawFrame = false)
    {
        // With rawFrame, the transform sees unrotated pixels and only its result is oriented, so
        // regions measured on the raw frame line up.
        var (decoded, origin) = Decode(path);
        using var source = rawFrame ? decoded : Orient(decoded, origin);
        var result = transform(source);
        if (rawFrame) result = Orient(result, origin);
        try
        {
            return Save(path, result, outputDir, format ?? FormatOf(path), quality);
        }
        finally
        {
            // If result is still the source bitmap, the using declaration disposes it. Otherwise
            // the separate result is disposed here after saving, even when saving throws.
            if (!ReferenceEquals(result, source)) result.Dispose();
        }
    }

    /// <summary>出错时把原因写进结果，而不是抛出。</summary>
    internal static ImageProcessResult Try(string path, Func<ImageProcessResult> process)
    {
        try
        {
            return process();
        }
        catch (Exception ex)
        {
            // A failed result has no output path and zero sizes. InputBytes is still filled in
            // when the file exists.
            return new ImageProcessResult(path, null, File.Exists(path) ? new FileInfo(path).Length : 0, 0, 0, 0, ex.Message);
        }
    }

    /// <summary>逐张处理，一张失败只记在它自己的结果里；progress 报告已完成的张数。</summary>
    internal static Task<IReadOnlyList<ImageProcessResult>> BatchAsync(IReadOnlyList<string> paths, IProgress<int>? progress,
        Func<string, ImageProcessResult> process) => Task.Run<IReadOnlyList<ImageProcessResult>>(() =>
    {
        // Files run sequentially on a thread-pool thread, and results keep the order of paths.
        // Every path adds a result, so progress counts failures too.
        var results = new List<ImageProcessResult>();
        foreach (var path in paths)
        {
            results.Add(Try(path, () => process(path)));
            progress?.Report(results.Count);
        }
        return results;
    });

    internal static Task<IReadOnlyList<ImageProcessResult>> TransformAllAsync(IReadOnlyList<string> paths, string outputDir,
        ImageTargetFormat? format, int quality, IProgress<int>? progress, Func<SKBitmap, SKBitmap> transform, bool rawFrame = false) =>
        BatchAsync(paths, progress, path => Transform(path, outputDir, format, quality, transform, rawFrame));

    /// <summary>
    /// Returns null for a missing file. A null from SKCodec.Create is treated as unreadable as
    /// well.
    /// </summary>
    private static SKCodec? OpenCodec(string path) => File.Exists(path) ? SKCodec.Create(path) : null;

    private static InvalidDataException Unreadable(string path) => new($"无法读取图片：{Path.GetFileName(path)}");

    private static bool IsTransposed(SKEncodedOrigin origin) => origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
        or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

    /// <summary>按 EXIF 方向把像素转正，重新编码后不再依赖方向标记。</summary>
    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        // The upright case returns the same bitmap and does not dispose it.
        if (origin == SKEncodedOrigin.TopLeft) return source;
        float w = source.Width, h = source.Height;
        // Each matrix maps raw pixel positions into the upright canvas. Example: RightTop sends
        // (x, y) to (h - y, x), a clockwise quarter turn, so 4000×3000 becomes 3000×4000. The
        // default arm covers LeftBottom.
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1)
        };
        var transposed = IsTransposed(origin);
        var result = Create(transposed ? source.Height : source.Width, transposed ? source.Width : source.Height, source.AlphaType);
        using (var canvas = new SKCanvas(result))
        {
            canvas.SetMatrix(in matrix);
            canvas.DrawBitmap(source, 0, 0, SKSamplingOptions.Default);
        }
        // The input is consumed, so callers must not use source afterwards.
        source.Dispose();
        return result;
    }

    private static byte[] EncodeWithSkia(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using var data = bitmap.Encode(format, quality) ?? throw new InvalidOperationException("图片编码失败。");
        return data.ToArray();
    }

    /// <summary>24 位 BMP：54 字节文件头，自下而上的 BGR 行，每行补齐到 4 字节。</summary>
    private static byte[] EncodeBmp(SKBitmap bitmap)
    {
        // Rows are padded to a multiple of 4 bytes. Example: width 101 needs 303 bytes, padded to
        // 304.
        int width = bitmap.Width, height = bitmap.Height, stride = (width * 3 + 3) & ~3;
        var pixels = bitmap.GetPixelSpan().ToArray();
        return WriteBinary(writer =>
        {
            // A 14-byte file header with the signature, file size, reserved field and pixel offset
            // 54 precedes the 40-byte info header.
            writer.Write("BM"u8);
            writer.Write(54 + stride * height);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            // A positive height marks bottom-up rows, matching the loop below.
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            // Compression 0 is uncompressed, and 2835 pixels per metre is about 72 DPI.
            writer.Write(0);
            writer.Write(stride * height);
            writer.Write(2835);
            writer.Write(2835);
            // One long writes both zero fields for palette colours used and important.
            writer.Write(0L);
            // Padding bytes at the row end are never written and stay zero.
            var row = new byte[stride];
            for (var y = height - 1; y >= 0; y--)
            {
                for (var x = 0; x < width; x++)
                {
                    // Bytes are reordered from RGBA to BGR and alpha is dropped, which is why
                    // Encode flattens onto white first.
                    var i = (y * width + x) * 4;
                    (row[x * 3], row[x * 3 + 1], row[x * 3 + 2]) = (pixels[i + 2], pixels[i + 1], pixels[i]);
                }
                writer.Write(row);
            }
        });
    }
}
