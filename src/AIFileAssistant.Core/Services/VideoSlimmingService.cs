/*
 * Re-encodes videos to MP4 with ffmpeg at a quality set by the tier. RunBatchAsync checks for
 * ffmpeg, assigns every output path up front, then runs SlimAsync per file on up to half the
 * processor count. SlimAsync turns the tier and codec into arguments and compares file sizes
 * afterwards.
 */
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 视频极速瘦身（PRO）：用 ffmpeg 以 H.264 / H.265 按档位重新压制为 MP4，多个文件按核心数并发。
/// 输出默认放在 文档/全能工具岛/视频瘦身，文件名加“_瘦身”。
/// </summary>
public sealed class VideoSlimmingService
{
    private readonly string _outputDir;

    public VideoSlimmingService(string? outputDir = null)
    {
        _outputDir = outputDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "全能工具岛", "视频瘦身");
    }

    /// <summary>先找程序所在文件夹，再找 PATH；都没有时返回 null。</summary>
    public static string? LocateFfmpeg()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The program folder is put first, so a copy there beats PATH. Surrounding quotes are
        // trimmed from each PATH entry before joining.
        return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Prepend(AppContext.BaseDirectory)
            .Select(dir => Path.Combine(dir.Trim('"'), name))
            .FirstOrDefault(File.Exists);
    }

    public static VideoSlimProfile GetProfile(VideoSlimTier tier) => tier switch
    {
        VideoSlimTier.Balanced => new("均衡", 23, 28, "medium", 0, 128),
        VideoSlimTier.Highest => new("高压缩", 28, 32, "slow", 1080, 96),
        _ => new("极限压缩", 32, 36, "slow", 720, 64),
    };

    /// <summary>结果与 paths 同序；单个文件失败写在它的结果里。找不到 ffmpeg 时抛出 InvalidOperationException。</summary>
    public async Task<IReadOnlyList<VideoSlimResult>> RunBatchAsync(
        IReadOnlyList<string> paths, VideoSlimOptions options, IProgress<(string InputPath, double Ratio)>? progress = null)
    {
        FfmpegProcess.Require();
        // One set, compared ignoring case, is shared by every FreePath call. All names are
        // assigned one by one in input order before any encoding starts.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outputs = paths
            .Select(p => OutputNaming.FreePath(_outputDir, Path.GetFileNameWithoutExtension(p) + "_瘦身", ".mp4", taken))
            .ToArray();
        var results = new VideoSlimResult[paths.Count];
        // Half the logical processors, at least one: 8 gives 4, and 1 gives 1.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
        await Parallel.ForAsync(0, paths.Count, parallel, async (i, _) =>
            results[i] = await SlimAsync(paths[i], outputs[i], options, progress));
        return results;
    }

    private static async Task<VideoSlimResult> SlimAsync(
        string input, string output, VideoSlimOptions options, IProgress<(string InputPath, double Ratio)>? progress)
    {
        var profile = GetProfile(options.Tier);
        var h265 = options.Codec == VideoSlimCodec.H265;
        var crf = options.CrfOverride ?? (h265 ? profile.H265Crf : profile.H264Crf);
        // Caps a side at MaxShortSide when that is above zero, then rounds it down to an even
        // number for yuv420p. For a 1920x1080 source with a 720 cap, the height becomes 720 and -2
        // lets ffmpeg derive an even width of 1280.
        string Even(string side) => profile.MaxShortSide > 0 ? $"trunc(min({profile.MaxShortSide},{side})/2)*2" : $"trunc({side}/2)*2";
        List<string> args =
        [
            "-i", input,
            "-vf", $"scale='if(gte(iw,ih),-2,{Even("iw")})':'if(gte(iw,ih),{Even("ih")},-2)'",
            "-c:v", h265 ? "libx265" : "libx264", "-preset", profile.Preset, "-crf", crf.ToString(), "-pix_fmt", "yuv420p",
        ];
        if (h265)
        {
            args.AddRange(["-tag:v", "hvc1", "-x265-params", "log-level=error"]);
        }
        args.AddRange(options.RemoveAudio ? ["-an"] : ["-c:a", "aac", "-b:a", $"{profile.AudioKbps}k"]);
        args.AddRange(["-movflags", "+faststart", output]);

        var inputBytes = File.Exists(input) ? new FileInfo(input).Length : 0;
        var (error, outputBytes) = await FfmpegProcess.ConvertAsync(input, output, args, 0, 0, r => progress?.Report((input, r)));
        // Gives the fraction of size saved: 100 MB down to 40 MB gives 0.6. A larger output gives
        // a negative value, and a failure or a missing input gives 0.
        var saved = error is null && inputBytes > 0 ? 1 - (double)outputBytes / inputBytes : 0;
        return new VideoSlimResult(input, output, error is null, inputBytes, outputBytes, saved, error);
    }
}
