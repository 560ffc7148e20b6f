namespace AIFileAssistant.Core.Models;

/// <summary>一张图片的纠偏结果；Detected 为 false 时未找到纸张边框，整幅图只做了增强。</summary>
public sealed record DocumentScanResult(
    string InputPath,
    string? OutputPath,
    bool Success,
    bool Detected,
    long OutputBytes,
    string? Error);
