using System.Text;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class TextEncodingServiceTests : TempDirectoryTest
{
    private const string Chinese = "第一行：这是一段中文文本，用来测试编码识别。\n第二行：全能工具岛可以把文件转换为 UTF-8。\n";
    private readonly TextEncodingService _service = new();

    static TextEncodingServiceTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Theory]
    [InlineData("GBK", Chinese, "GB18030")]
    [InlineData("GBK", "你好，世界", "GB18030")]
    [InlineData("utf-16", Chinese, "UTF-16LE")]
    [InlineData("utf-8", Chinese, "UTF-8")]
    [InlineData("utf-8", "", "UTF-8")]
    public async Task DetectsAndConvertsToUtf8(string encodingName, string text, string expectedName)
    {
        var encoding = Encoding.GetEncoding(encodingName);
        var source = Path.Combine(Dir, "in.txt");
        File.WriteAllBytes(source, [.. encoding.GetPreamble(), .. encoding.GetBytes(text)]);

        var result = await _service.DetectEncodingAsync(source);
        await _service.ConvertToUtf8Async(source, Path.Combine(Dir, "plain.txt"), null, false);
        await _service.ConvertToUtf8Async(source, Path.Combine(Dir, "bom.txt"), null, true);

        Assert.Equal(expectedName, result.EncodingName);
        Assert.InRange(result.Confidence, 0.4, 1);
        Assert.Equal(text[..Math.Min(text.Length, 100)], result.PreviewSnippet);
        Assert.Equal(Encoding.UTF8.GetBytes(text), File.ReadAllBytes(Path.Combine(Dir, "plain.txt")));
        Assert.Equal([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(text)], File.ReadAllBytes(Path.Combine(Dir, "bom.txt")));
    }

    [Fact]
    public async Task GivenSourceEncodingIsUsedInsteadOfDetection()
    {
        var source = Path.Combine(Dir, "big5.txt");
        File.WriteAllBytes(source, Encoding.GetEncoding("big5").GetBytes("繁體中文"));

        await _service.ConvertToUtf8Async(source, Path.Combine(Dir, "out.txt"), Encoding.GetEncoding("big5"), false);

        Assert.Equal("繁體中文", File.ReadAllText(Path.Combine(Dir, "out.txt")));
    }
}
