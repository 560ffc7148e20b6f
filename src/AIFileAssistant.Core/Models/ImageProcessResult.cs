/*
 * Per-image outcome built by SkiaImage.Write and SkiaImage.Try. SavedRatio example: 200000 input
 * bytes and 50000 output bytes give 0.75.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>一张图片的处理结果。Error 为空表示成功。</summary>
public sealed record ImageProcessResult(
    string InputPath,
    string? OutputPath,
    long InputBytes,
    long OutputBytes,
    int Width,
    int Height,
    string? Error)
{
    public bool Success => string.IsNullOrEmpty(Error);

    /// <summary>相对原图省下的比例；变大或无法比较时为 0 或负数。</summary>
    public double SavedRatio => InputBytes > 0 ? 1 - OutputBytes / (double)InputBytes : 0;
}
