/*
 * Batch image operations built on SkiaSharp, with EXIF reading through MetadataExtractor. Convert,
 * resize, metadata stripping and watermarking hand a per-image transform lambda to
 * SkiaImage.TransformAllAsync. Compress does its own encoding inside SkiaImage.BatchAsync.
 * Stitching and icon generation run on the thread pool and write their own files. Private helpers
 * handle scaling, square icon rendering and building the ICO container.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;
using MetadataDirectory = MetadataExtractor.Directory;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 本地图片工作台的批量操作：格式转换、压缩、改尺寸、清除 EXIF、文字水印、长图拼接与应用图标。
/// 每张图片单独成败，结果写到输出目录，原图不动。
/// </summary>
public sealed class ImagePipelineService
{
    private static readonly string[] SupportedExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif"];

    /// <summary>应用图标生成的 PNG 尺寸档位。</summary>
    public static int[] IconSizes => [16, 32, 48, 64, 128, 256, 512, 1024];

    /// <summary>
    /// The extension is lower-cased first, so ".JPG" and ".jpg" both count as supported.
    /// </summary>
    public static bool IsSupported(string path) => SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>读得到的 EXIF 隐私信息：拍摄时间、设备厂商与型号、GPS 位置。没有或读不出时为空。</summary>
    public static IReadOnlyList<string> ReadPrivacyMetadata(string path)
    {
        try
        {
            return DescribePrivacy(ImageMetadataReader.ReadMetadata(path));
        }
        catch (Exception ex) when (ex is ImageProcessingException or IOException or UnauthorizedAccessException)
        {
            // Unreadable or unparseable files give an empty list instead of an error.
            return [];
        }
    }

    /// <summary>
    /// The identity transform leaves the pixels unchanged. Only the target format and quality
    /// passed to TransformAllAsync differ from the source.
    /// </summary>
    public Task<IReadOnlyList<ImageProcessResult>> ConvertAsync(IReadOnlyList<string> paths, ImageTargetFormat format, int quality,
        string outputDir, IProgress<int>? progress = null) =>
        SkiaImage.TransformAllAsync(paths, outputDir, format, quality, progress, image => image);

    /// <summary>按质量重新编码并可限制最长边（0 为不限）；结果不小于原图的 99% 时原样保留原图。</summary>
    public Task<IReadOnlyList<ImageProcessResult>> CompressAsync(IReadOnlyList<string> paths, int quality, int maxLongEdge,
        string outputDir, IProgress<int>? progress = null) => SkiaImage.BatchAsync(paths, progress, path =>
    {
        using var source = SkiaImage.Load(path);
        // The image is downscaled only when its long edge exceeds a positive limit. Otherwise
        // `fitted` stays null and the source bitmap is encoded as is.
        using var fitted = maxLongEdge > 0 && Math.Max(source.Width, source.Height) > maxLongEdge
            ? Resize(source, ImageResizeMode.LongEdge, maxLongEdge, true)
            : null;
        var image = fitted ?? source;
        // BMP sources are re-encoded as PNG. Every other format keeps its own format.
        var format = SkiaImage.FormatOf(path) is ImageTargetFormat.Bmp ? ImageTargetFormat.Png : SkiaImage.FormatOf(path);
        var bytes = SkiaImage.Encode(image, format, quality);
        // Example: a 100,000-byte original that encodes to 99,500 bytes is not below 99,000, so
        // the original bytes are written unchanged under the original file name.
        return bytes.Length < new FileInfo(path).Length * 0.99
            ? SkiaImage.Write(path, outputDir, Path.GetFileNameWithoutExtension(path) + SkiaImage.Extension(format), bytes, image.Width, image.Height)
            : SkiaImage.Write(path, outputDir, Path.GetFileName(path), File.ReadAllBytes(path), source.Width, source.Height);
    });

    public Task<IReadOnlyList<ImageProcessResult>> ResizeAsync(IReadOnlyList<string> paths, ImageResizeMode mode, double value,
        bool keepAspect, string outputDir, IProgress<int>? progress = null) =>
        SkiaImage.TransformAllAsync(paths, outputDir, null, 92, progress, image => Resize(image, mode, value, keepAspect));

    /// <summary>重新编码像素，拍摄时间、设备、GPS 等元数据不再写出。</summary>
    public Task<IReadOnlyList<ImageProcessResult>> StripMetadataAsync(IReadOnlyList<string> paths, string outputDir,
        IProgress<int>? progress = null) =>
        SkiaImage.TransformAllAsync(paths, outputDir, null, 95, progress, image => image);

    /// <summary>把水印图（PNG 字节）按位置与不透明度（0–1）盖到每张图片上；水印比图片大时等比缩小。</summary>
    public async Task<IReadOnlyList<ImageProcessResult>> ApplyWatermarkAsync(IReadOnlyList<string> paths, byte[] watermarkPng,
        WatermarkPosition position, float opacity, string outputDir, IProgress<int>? progress = null)
    {
        using var mark = SKBitmap.Decode(watermarkPng) ?? throw new ArgumentException("水印图片无法读取。");
        // Opacity is clamped and mapped onto the paint alpha, which scales the watermark's alpha
        // when it is drawn. Example: 0.5 × 255 = 127.5, which rounds to 128.
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0f, 1f) * 255)) };
        return await SkiaImage.TransformAllAsync(paths, outputDir, null, 92, progress, image =>
        {
            // The margin is 1/40 of the shorter image side. Example: a 1000×800 image gets a 20 px
            // margin.
            float width = image.Width, height = image.Height, margin = Math.Min(width, height) / 40f;
            // The scale never exceeds 1, so watermarks are only shrunk. Example: a 2000×400 mark
            // on that image gives min(960/2000, 760/400) = 0.48, so it is drawn at 960×192.
            var scale = Math.Min(1f, Math.Min((width - 2 * margin) / mark.Width, (height - 2 * margin) / mark.Height));
            float w = mark.Width * scale, h = mark.Height * scale;
            var (x, y) = position switch
            {
                WatermarkPosition.BottomRight => (width - margin - w, height - margin - h),
                WatermarkPosition.TopRight => (width - margin - w, margin),
                WatermarkPosition.BottomLeft => (margin, height - margin - h),
                WatermarkPosition.TopLeft => (margin, margin),
                _ => ((width - w) / 2, (height - h) / 2)
            };
            // The watermark is drawn into the decoded bitmap itself, and that same instance is
            // returned to the pipeline.
            using var canvas = new SKCanvas(image);
            canvas.DrawBitmap(mark, SKRect.Create(x, y, w, h), SkiaImage.Smooth, paint);
            return image;
        });
    }

    /// <summary>按顺序拼成一张 PNG 长图，图与图之间留 gap 像素；窄的一张在横向居中，空白处填背景色。</summary>
    public Task<ImageProcessResult> StitchAsync(IReadOnlyList<string> paths, StitchDirection direction, int gap,
        SKColor background, string targetPath) => Task.Run(() => SkiaImage.Try(paths[0], () =>
    {
        var images = new List<SKBitmap>();
        try
        {
            images.AddRange(paths.Select(SkiaImage.Load));
            var vertical = direction == StitchDirection.Vertical;
            // A negative gap is treated as zero.
            gap = Math.Max(0, gap);
            // Example for vertical stitching: images of 800×600 and 400×300 with gap 10 give along
            // = 900 + 10 = 910 and across = 800.
            var along = images.Sum(i => vertical ? i.Height : i.Width) + gap * (images.Count - 1);
            var across = images.Max(i => vertical ? i.Width : i.Height);
            using var result = SkiaImage.Create(vertical ? across : along, vertical ? along : across);
            using (var canvas = new SKCanvas(result))
            {
                canvas.Clear(background);
                var offset = 0;
                foreach (var image in images)
                {
                    // Each image is centred on the cross axis. In the example, the 400-wide image
                    // is drawn at x = 200, y = 610.
                    if (vertical) canvas.DrawBitmap(image, (across - image.Width) / 2, offset, SKSamplingOptions.Default);
                    else canvas.DrawBitmap(image, offset, (across - image.Height) / 2, SKSamplingOptions.Default);
                    offset += (vertical ? image.Height : image.Width) + gap;
                }
            }
            var bytes = SkiaImage.Encode(result, ImageTargetFormat.Png, 100);
            // GetFullPath makes sure a bare file name still yields a directory to create.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
            File.WriteAllBytes(targetPath, bytes);
            // The reported input size is the combined size of all source files.
            return new ImageProcessResult(paths[0], targetPath, paths.Sum(p => new FileInfo(p).Length), bytes.Length,
                result.Width, result.Height, null);
        }
        finally
        {
            // The loaded bitmaps are disposed whether stitching succeeds or throws.
            images.ForEach(i => i.Dispose());
        }
    }));

    /// <summary>从一张图生成各档方形 PNG、favicon.ico（16/32/48）与 apple-touch-icon.png（180，白底），返回写出的文件。</summary>
    public Task<IReadOnlyList<string>> GenerateAppIconsAsync(string sourcePath, string outputDir) => Task.Run<IReadOnlyList<string>>(() =>
    {
        using var source = SkiaImage.Load(sourcePath);
        System.IO.Directory.CreateDirectory(outputDir);
        var files = new List<string>();
        void Write(string name, byte[] bytes)
        {
            var path = Path.Combine(outputDir, name);
            File.WriteAllBytes(path, bytes);
            files.Add(path);
        }

        // Each size is rendered once. The favicon below reuses the 16, 32 and 48 entries from this
        // dictionary instead of rendering them again.
        var pngs = IconSizes.ToDictionary(size => size, size => SquarePng(source, size, SKColors.Transparent));
        foreach (var (size, png) in pngs) Write($"icon-{size}.png", png);
        Write("favicon.ico", Ico(new[] { 16, 32, 48 }.Select(size => (size, pngs[size])).ToList()));
        // Size 180 is not one of IconSizes, so it is rendered separately here, on an opaque white
        // background.
        Write("apple-touch-icon.png", SquarePng(source, 180, SKColors.White));
        return files;
    });

    private static IReadOnlyList<string> DescribePrivacy(IReadOnlyList<MetadataDirectory> directories)
    {
        var tags = new List<string>();
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        // The capture time comes from the Sub-IFD DateTimeOriginal tag when present, otherwise
        // from the IFD0 DateTime tag.
        var taken = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault()?.GetDescription(ExifDirectoryBase.TagDateTimeOriginal)
                    ?? ifd0?.GetDescription(ExifDirectoryBase.TagDateTime);
        if (!string.IsNullOrWhiteSpace(taken)) tags.Add("拍摄时间 " + taken);
        // Make and model are joined with a space and blank values are dropped, so a file with only
        // a model still reports a device.
        var camera = string.Join(" ", new[] { ExifDirectoryBase.TagMake, ExifDirectoryBase.TagModel }
            .Select(tag => ifd0?.GetDescription(tag)).Where(s => !string.IsNullOrWhiteSpace(s)));
        if (camera.Length > 0) tags.Add("设备 " + camera);
        var location = directories.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
        // Coordinates are formatted to five decimal places.
        if (location != null) tags.Add($"GPS 位置 {location.Latitude:F5}, {location.Longitude:F5}");
        return tags;
    }

    private static SKBitmap Resize(SKBitmap source, ImageResizeMode mode, double value, bool keepAspect)
    {
        if (value <= 0) throw new ArgumentException("尺寸数值必须大于 0。");
        double w = source.Width, h = source.Height;
        // With keepAspect off, only the named axis scales. LongEdge picks the axis by orientation:
        // 4000×3000 resized to 1000 with keepAspect on becomes 1000×750, and with it off becomes
        // 1000×3000.
        var (sx, sy) = mode switch
        {
            ImageResizeMode.Percent => (value / 100, value / 100),
            ImageResizeMode.Width => (value / w, keepAspect ? value / w : 1),
            ImageResizeMode.Height => (keepAspect ? value / h : 1, value / h),
            _ when w >= h => (value / w, keepAspect ? value / w : 1),
            _ => (keepAspect ? value / h : 1, value / h)
        };
        // Rounding can produce 0 for tiny scales, so each side is held to at least 1 pixel.
        return SkiaImage.Scale(source, Math.Max(1, (int)Math.Round(w * sx)), Math.Max(1, (int)Math.Round(h * sy)));
    }

    /// <summary>等比缩放后居中放进 size×size 的方形画布。</summary>
    private static byte[] SquarePng(SKBitmap source, int size, SKColor background)
    {
        using var icon = SkiaImage.Create(size, size);
        // The longer side fills the square. Example: a 200×100 source at size 64 becomes 64×32 and
        // is drawn at y = 16.
        var scale = (float)size / Math.Max(source.Width, source.Height);
        float w = source.Width * scale, h = source.Height * scale;
        using (var canvas = new SKCanvas(icon))
        {
            canvas.Clear(background);
            canvas.DrawBitmap(source, SKRect.Create((size - w) / 2, (size - h) / 2, w, h), SkiaImage.Smooth);
        }
        return SkiaImage.Encode(icon, ImageTargetFormat.Png, 100);
    }

    /// <summary>ICO 容器：6 字节头、每档 16 字节目录项，图像数据直接嵌 PNG。</summary>
    private static byte[] Ico(IReadOnlyList<(int Size, byte[] Png)> images) => SkiaImage.WriteBinary(writer =>
    {
        // ICO header fields: reserved 0, type 1 (icon), and the number of images.
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)images.Count);
        // Image data starts after the header and all directory entries. With three images that is
        // 6 + 48 = 54.
        var offset = 6 + 16 * images.Count;
        foreach (var (size, png) in images)
        {
            // ICO width and height are single bytes, and 0 stands for 256.
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(png.Length);
            writer.Write(offset);
            offset += png.Length;
        }
        // The PNG bytes are written in the same order as the directory entries, so the offsets
        // computed above line up.
        foreach (var (_, png) in images) writer.Write(png);
    });
}
