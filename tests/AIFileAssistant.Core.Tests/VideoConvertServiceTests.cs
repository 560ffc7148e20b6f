/*
 * Runs VideoConvertService on a generated two-second clip and checks each output by decoding it
 * with ffmpeg. The success cases expect a one-second GIF at 160x120 or a one-second MP3. They also
 * expect progress to pass 0.9, and the default output name to gain " (2)" once the first output
 * exists. The failure cases expect an error message with a known prefix and no output file.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class VideoConvertServiceTests : TempDirectoryTest
{
    [Theory]
    [InlineData(VideoConvertTarget.Gif, "Input #0, gif", "Video: gif.* 160x120")]
    [InlineData(VideoConvertTarget.Mp3, "Input #0, mp3", "Audio: mp3")]
    public async Task ConvertsIntoTheTargetContainer(VideoConvertTarget target, string container, string stream)
    {
        var clip = TestVideo.Make(Dir);
        var output = VideoConvertService.DefaultOutputPath(clip, Path.Combine(Dir, "out"), target);
        var ratios = new ProgressLog<double>();

        var result = await new VideoConvertService().ConvertAsync(
            clip, output, new VideoConvertOptions(target, 0.5, 1, 10, 160, 128), ratios.Report);

        Assert.True(result.Success, result.Error);
        Assert.Equal(new FileInfo(output).Length, result.OutputBytes);
        var (exit, log) = TestVideo.Read(output);
        Assert.True(exit == 0, log);
        Assert.Contains(container, log);
        Assert.Matches(stream, log);
        Assert.Contains("Duration: 00:00:01.0", log);
        Assert.True(ratios.WaitFor(r => r.Count > 0 && r.Max() > 0.9));
        // The first output now exists, so a second default path for the same target is expected to
        // end in " (2).gif" or " (2).mp3".
        Assert.EndsWith(" (2)." + target.ToString().ToLowerInvariant(),
            VideoConvertService.DefaultOutputPath(clip, Path.Combine(Dir, "out"), target));
    }

    [Theory]
    [InlineData("none.mp4", 0, VideoConvertTarget.Gif, "找不到输入文件")]
    [InlineData("clip.mp4", 5, VideoConvertTarget.Gif, "没有生成任何内容")]
    [InlineData("clip.mp4", 5, VideoConvertTarget.Mp3, "没有生成任何内容")]
    public async Task MissingInputOrStartPastTheEndFailsWithMessage(string input, double start, VideoConvertTarget target, string message)
    {
        TestVideo.Make(Dir);
        var output = Path.Combine(Dir, "out." + target.ToString().ToLowerInvariant());
        var result = await new VideoConvertService().ConvertAsync(
            Path.Combine(Dir, input), output, new VideoConvertOptions(target, start, 0, 12, 480, 192));

        Assert.False(result.Success);
        Assert.StartsWith(message, result.Error);
        Assert.False(File.Exists(output));
    }
}
