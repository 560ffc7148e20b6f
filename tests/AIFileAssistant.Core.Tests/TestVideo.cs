/*
 * Makes short test clips from ffmpeg's lavfi synthetic sources, and reads a file back by decoding
 * it fully so that tests can search ffmpeg's container and stream lines. Both public methods go
 * through one helper. The helper passes each argument separately and returns the exit code with
 * all of standard error.
 */
using System.Diagnostics;

namespace AIFileAssistant.Core.Tests;

/// <summary>用 ffmpeg 的 lavfi 测试源做短片，并读回 ffmpeg 对文件的描述。</summary>
internal static class TestVideo
{
    /// <summary>2 秒 320x240 画面加正弦音，近乎无损的 MPEG-4，好让瘦身有东西可省。</summary>
    public static string Make(string dir)
    {
        var path = Path.Combine(dir, "clip.mp4");
        var (exit, log) = Ffmpeg("-f", "lavfi", "-i", "testsrc=duration=2:size=320x240:rate=25",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2",
            "-c:v", "mpeg4", "-q:v", "1", "-c:a", "aac", "-shortest", path);
        // A nonzero exit fails the test, with ffmpeg's log as the message.
        Assert.True(exit == 0, log);
        return path;
    }

    /// <summary>完整解码一遍；返回退出码与 ffmpeg 的输出（含 Input #0 的容器与流）。</summary>
    public static (int Exit, string Log) Read(string path) => Ffmpeg("-i", path, "-f", "null", "-");

    private static (int Exit, string Log) Ffmpeg(params string[] args)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var arg in (string[])["-hide_banner", "-nostdin", "-y", .. args])
        {
            info.ArgumentList.Add(arg);
        }
        using var process = Process.Start(info)!;
        // Standard error is read to its end before waiting, because ffmpeg writes its log there.
        var log = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, log);
    }
}
