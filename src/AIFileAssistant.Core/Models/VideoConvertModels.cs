namespace AIFileAssistant.Core.Models;

public enum VideoConvertTarget
{
    Gif,
    Mp3,
    M4a,
    Wav
}

/// <summary>DurationSeconds 为 0 表示转到结尾；Fps 与 MaxWidth 用于 GIF，BitrateKbps 用于 MP3 / M4A。</summary>
public sealed record VideoConvertOptions(
    VideoConvertTarget Target,
    double StartSeconds,
    double DurationSeconds,
    int Fps,
    int MaxWidth,
    int BitrateKbps);

public sealed record VideoConvertResult(bool Success, long OutputBytes, string? Error);
