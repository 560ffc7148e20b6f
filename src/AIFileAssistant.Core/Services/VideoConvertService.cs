/*
 * Builds an ffmpeg argument list from VideoConvertOptions, passes it to FfmpegProcess.ConvertAsync
 * and wraps the returned error and byte count in a VideoConvertResult. The arguments are ordered
 * as trim options, input, target-specific filter or codec settings, then the output path.
 */
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>视频转 GIF（先生成调色板再上色）或转 MP3 / M4A / WAV 音频，调用 ffmpeg。</summary>
public sealed class VideoConvertService
{
    /// <summary>outputDir 下与输入同名、扩展名随目标的路径；已有同名文件时加序号。</summary>
    public static string DefaultOutputPath(string input, string outputDir, VideoConvertTarget target) =>
        OutputNaming.FreePath(outputDir, Path.GetFileNameWithoutExtension(input), "." + target.ToString().ToLowerInvariant());

    /// <summary>progress 经调用方的同步上下文回调（界面线程上可直接更新控件）。</summary>
    public async Task<VideoConvertResult> ConvertAsync(
        string input, string output, VideoConvertOptions options, Action<double>? progress = null)
    {
        List<string> args = [];
        // These options go before -i, so -ss and -t apply when reading the input, and a value of
        // zero or less leaves the option out.
        if (options.StartSeconds > 0)
        {
            args.AddRange(["-ss", FfmpegProcess.Seconds(options.StartSeconds)]);
        }
        if (options.DurationSeconds > 0)
        {
            args.AddRange(["-t", FfmpegProcess.Seconds(options.DurationSeconds)]);
        }
        args.AddRange(["-i", input]);
        args.AddRange(options.Target switch
        {
            VideoConvertTarget.Gif =>
            [
                "-filter_complex",
                $"[0:v]fps={options.Fps},scale='min({options.MaxWidth},iw)':-1:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse",
                "-loop", "0",
            ],
            VideoConvertTarget.Wav => ["-vn", "-c:a", "pcm_s16le"],
            _ => ["-vn", "-c:a", options.Target == VideoConvertTarget.Mp3 ? "libmp3lame" : "aac", "-b:a", $"{options.BitrateKbps}k"],
        });
        args.Add(output);

        // Progress<T> captures the caller's synchronization context when it is built here, before
        // the first await, which is how callbacks reach the caller's thread.
        IProgress<double>? report = progress is null ? null : new Progress<double>(progress);
        var (error, bytes) = await FfmpegProcess.ConvertAsync(
            input, output, args, Math.Max(0, options.StartSeconds), options.DurationSeconds, r => report?.Report(r));
        return new VideoConvertResult(error is null, bytes, error);
    }
}
