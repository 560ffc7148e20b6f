/*
 * Describes a video slimming job: options pick a tier, a codec, an optional CRF override and
 * whether to drop audio. A profile holds each tier's settings with separate H.264 and H.265 CRF
 * values. The result reports the sizes, the saved ratio or an error.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>瘦身档位：均衡、高压缩、极限压缩。</summary>
public enum VideoSlimTier
{
    Balanced,
    Highest,
    Extreme
}

public enum VideoSlimCodec
{
    H264,
    H265
}

public sealed record VideoSlimOptions
{
    public VideoSlimTier Tier { get; init; }
    public VideoSlimCodec Codec { get; init; }

    /// <summary>为 null 时用档位默认的 CRF。</summary>
    public int? CrfOverride { get; init; }

    public bool RemoveAudio { get; init; }
}

/// <summary>档位的编码参数；MaxShortSide 为 0 表示不缩小画面，否则画面短边不超过它。</summary>
public sealed record VideoSlimProfile(string Title, int H264Crf, int H265Crf, string Preset, int MaxShortSide, int AudioKbps);

public sealed record VideoSlimResult(
    string InputPath,
    string OutputPath,
    bool Success,
    long InputBytes,
    long OutputBytes,
    double SavedRatio,
    string? Error);
