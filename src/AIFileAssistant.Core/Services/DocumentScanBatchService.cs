/*
 * Processes a batch of images in parallel and writes a PNG for each. Output paths are reserved in
 * input order before any work starts, so workers never compete for names. Each image is decoded
 * into an RgbaImage, its corners detected, warped if corners were found, enhanced and encoded.
 * Cancellation is checked between stages and turned into a per-image result rather than an
 * exception. Results go into an array slot by input index.
 */
using System.Runtime.InteropServices;
using AIFileAssistant.Core.DocumentScan;
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 并行批量扫描纠偏：每张图「边框识别 → 透视矫正 → 文档增强」，结果存为输出目录下的 PNG。
/// </summary>
public sealed class DocumentScanBatchService
{
    /// <summary>
    /// Error text for a cancelled image; RunBatch compares against it to skip progress for
    /// cancelled images.
    /// </summary>
    private const string Cancelled = "已取消";

    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"
    };

    /// <summary>
    /// Checks the extension only, ignoring case; content is checked at decode.
    /// </summary>
    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// 按输入顺序返回每张图的结果；每完成（或失败）一张报告一次 (路径, 1)。取消后尚未完成的图记为「已取消」。
    /// </summary>
    public IReadOnlyList<DocumentScanResult> RunBatch(IReadOnlyList<string> inputs, string outputDir, DocumentFilterMode mode,
        IProgress<(string Path, double Ratio)>? progress = null, CancellationToken cancellationToken = default)
    {
        // Computed before the parallel loop because the name set is not thread-safe and names must
        // follow input order.
        var outputs = OutputPaths(inputs, outputDir);
        var results = new DocumentScanResult[inputs.Count];
        // Each worker writes only its own slot, so no lock is needed. Parallel.For gets no token,
        // so after cancellation the remaining images still pass through ScanOne and return
        // "cancelled" at once.
        Parallel.For(0, inputs.Count, i =>
        {
            results[i] = ScanOne(inputs[i], outputs[i], mode, cancellationToken);
            // Reported from worker threads in completion order, not input order.
            if (results[i].Error != Cancelled) progress?.Report((inputs[i], 1));
        });
        return results;
    }

    private static DocumentScanResult ScanOne(string input, string output, DocumentFilterMode mode, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            var image = Decode(input);
            // An unreadable image becomes a failed result and the batch continues.
            if (image is null) return new(input, null, false, false, 0, "无法读取图片（格式不支持或文件已损坏）");
            var corners = DocumentDetector.FindCorners(image);
            token.ThrowIfCancellationRequested();
            // With no corners the image is not warped but is still enhanced; the result records
            // whether corners were found.
            if (corners is not null) image = PerspectiveWarp.Warp(image, corners);
            image = DocumentEnhancer.Apply(image, mode);
            token.ThrowIfCancellationRequested();
            // CreateDirectory does nothing if the folder exists, so parallel workers can all call
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            Encode(image, output);
            // The size is read back from the written file.
            return new(input, output, true, corners is not null, new FileInfo(output).Length, null);
        }
        catch (OperationCanceledException)
        {
            return new(input, null, false, false, 0, Cancelled);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(input, null, false, false, 0, ex.Message);
        }
    }

    /// <summary>输出名为「原名_纠偏.png」；与已有文件或同一批里重名时加序号。</summary>
    private static string[] OutputPaths(IReadOnlyList<string> inputs, string outputDir)
    {
        // Shared across the whole batch, so a.jpg from two folders gets two distinct output names.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return inputs.Select(input =>
            OutputNaming.FreePath(outputDir, Path.GetFileNameWithoutExtension(input) + "_纠偏", ".png", used)).ToArray();
    }

    /// <summary>按拍摄方向转正后的像素；读不出时为 null。</summary>
    private static RgbaImage? Decode(string path)
    {
        try
        {
            // Unpremultiplied alpha keeps the RGB bytes as stored, matching the format Encode
            // writes back.
            using var bitmap = SkiaImage.Load(path, SKAlphaType.Unpremul);
            return new RgbaImage(bitmap.Width, bitmap.Height, bitmap.Bytes);
        }
        catch (InvalidDataException)
        {
            // Undecodable data gives null, which ScanOne reports as an unreadable image.
            return null;
        }
    }

    private static void Encode(RgbaImage image, string path)
    {
        // Same RGBA8888 unpremultiplied layout as Decode produced.
        using var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // Copies Pixels.Length bytes into the bitmap buffer, which holds Width·Height·4 bytes.
        Marshal.Copy(image.Pixels, 0, bitmap.GetPixels(), image.Pixels.Length);
        File.WriteAllBytes(path, SkiaImage.Encode(bitmap, ImageTargetFormat.Png, 100));
    }
}
