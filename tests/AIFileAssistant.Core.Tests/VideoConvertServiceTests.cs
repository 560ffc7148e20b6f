using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class VideoConvertServiceTests : TempDirectoryTest
{
    [Theory]
    [InlineData(VideoConvertTarget.Gif, "Input #0, gif", "Video: gif")]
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
        Assert.Contains(stream, log);
        Assert.Contains("Duration: 00:00:01.0", log);
        Assert.True(ratios.WaitFor(r => r.Count > 0 && r.Max() > 0.9));
        Assert.EndsWith(" (2)." + target.ToString().ToLowerInvariant(),
            VideoConvertService.DefaultOutputPath(clip, Path.Combine(Dir, "out"), target));
    }

    [Fact]
    public async Task MissingInputFailsWithMessage()
    {
        var output = Path.Combine(Dir, "none.mp3");
        var result = await new VideoConvertService().ConvertAsync(
            Path.Combine(Dir, "none.mp4"), output, new VideoConvertOptions(VideoConvertTarget.Mp3, 0, 0, 12, 480, 192));

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.False(File.Exists(output));
    }
}
