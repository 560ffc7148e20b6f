/*
 * Runs VideoSlimmingService batches on a generated clip. A batch with the clip and a missing path
 * returns results in input order. The clip becomes a smaller H.264/AAC MP4 with the _瘦身 suffix,
 * and its progress stays within 0 to 1. The missing path gives an error and no file. An
 * extreme-tier H.265 run with audio removed must give HEVC video and no audio stream. A separate
 * non-parallel collection empties PATH to check that a batch throws when ffmpeg can't be found.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class VideoSlimmingServiceTests : TempDirectoryTest
{
    [Fact]
    public async Task SlimsToSmallerReadableMp4WithProgressAndFailsMissingInput()
    {
        var clip = TestVideo.Make(Dir);
        var missing = Path.Combine(Dir, "missing.mp4");
        var outDir = Path.Combine(Dir, "out");
        var progress = new ProgressLog<(string InputPath, double Ratio)>();

        var results = await new VideoSlimmingService(outDir).RunBatchAsync(
            [clip, missing], new VideoSlimOptions { Tier = VideoSlimTier.Balanced }, progress);

        var ok = results[0];
        Assert.True(ok.Success, ok.Error);
        Assert.Equal(Path.Combine(outDir, "clip_瘦身.mp4"), ok.OutputPath);
        Assert.Equal(new FileInfo(ok.OutputPath).Length, ok.OutputBytes);
        Assert.True(ok.OutputBytes < ok.InputBytes);
        // SavedRatio must equal one minus output over input to six decimals; for example, 400 KB
        // from 1000 KB gives 0.6.
        Assert.Equal(1 - (double)ok.OutputBytes / ok.InputBytes, ok.SavedRatio, 6);
        var (exit, log) = TestVideo.Read(ok.OutputPath);
        Assert.True(exit == 0, log);
        Assert.Contains("Video: h264", log);
        Assert.Contains("Audio: aac", log);

        var ratios = progress.Items.Where(p => p.InputPath == clip).Select(p => p.Ratio).ToList();
        Assert.All(ratios, r => Assert.InRange(r, 0, 1));
        Assert.True(ratios.Max() > 0.9);

        Assert.False(results[1].Success);
        Assert.Equal(missing, results[1].InputPath);
        Assert.False(string.IsNullOrEmpty(results[1].Error));
        Assert.False(File.Exists(results[1].OutputPath));

        var hevc = Assert.Single(await new VideoSlimmingService(outDir).RunBatchAsync(
            [clip], new VideoSlimOptions { Tier = VideoSlimTier.Extreme, Codec = VideoSlimCodec.H265, RemoveAudio = true }));
        Assert.True(hevc.Success, hevc.Error);
        log = TestVideo.Read(hevc.OutputPath).Log;
        Assert.Contains("Video: hevc", log);
        Assert.DoesNotContain("Audio:", log);
    }
}

[CollectionDefinition(nameof(PathChange), DisableParallelization = true)]
public class PathChange;

/// <summary>PATH 指向空文件夹时找不到 ffmpeg；改 PATH 期间不与其他测试并行。</summary>
[Collection(nameof(PathChange))]
public class MissingFfmpegTests
{
    [Fact]
    public async Task BatchThrowsTheErrorTheViewShows()
    {
        var empty = Directory.CreateTempSubdirectory("nopath-").FullName;
        var saved = Environment.GetEnvironmentVariable("PATH");
        // PATH is shared by the whole process. Disabling parallelization for this collection keeps
        // other tests from looking for ffmpeg while PATH points at an empty folder.
        Environment.SetEnvironmentVariable("PATH", empty);
        try
        {
            Assert.Null(VideoSlimmingService.LocateFfmpeg());
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new VideoSlimmingService(empty).RunBatchAsync(["a.mp4"], new VideoSlimOptions()));
            Assert.Contains("ffmpeg", error.Message);
        }
        finally
        {
            // Restoring PATH in finally means a failed assertion can't leave PATH empty for later
            // tests.
            Environment.SetEnvironmentVariable("PATH", saved);
            Directory.Delete(empty, true);
        }
    }
}
