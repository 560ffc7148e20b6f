/*
 * Writes text as GBK, UTF-16 or UTF-8, with or without a byte order mark. It then checks three
 * things: the detected encoding name, a confidence of at least 0.4, and a preview of the first 100
 * characters. It also checks that conversion writes exact UTF-8 bytes both without and with a BOM.
 * Random bytes must be rejected as not being text.
 */
using System.Text;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class TextEncodingServiceTests : TempDirectoryTest
{
    private const string Chinese = "第一行：这是一段中文文本，用来测试编码识别。\n第二行：全能工具岛可以把文件转换为 UTF-8。\n";
    private readonly TextEncodingService _service = new();

    /// <summary>
    /// Registering the code pages provider lets Encoding.GetEncoding return GBK, which .NET Core
    /// doesn't offer without it.
    /// </summary>
    static TextEncodingServiceTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Theory]
    [InlineData("GBK", Chinese, "GB18030")]
    [InlineData("GBK", "你好，世界", "GB18030")]
    [InlineData("GBK", "中文", "GB18030")]
    [InlineData("GBK", "价格：100元", "GB18030")]
    [InlineData("utf-16", Chinese, "UTF-16LE")]
    [InlineData("utf-8", Chinese, "UTF-8")]
    [InlineData("utf-8", Chinese, "UTF-8", false)]
    [InlineData("utf-8", "café", "UTF-8", false)]
    public async Task DetectsAndConvertsToUtf8(string encodingName, string text, string expectedName, bool bom = true)
    {
        var encoding = Encoding.GetEncoding(encodingName);
        var source = Path.Combine(Dir, "in.txt");
        // When bom is false the preamble is left out, so UTF-8 must be found from the bare bytes.
        File.WriteAllBytes(source, [.. bom ? encoding.GetPreamble() : [], .. encoding.GetBytes(text)]);

        var result = await _service.DetectEncodingAsync(source);
        await _service.ConvertToUtf8Async(source, Path.Combine(Dir, "plain.txt"), null, false);
        await _service.ConvertToUtf8Async(source, Path.Combine(Dir, "bom.txt"), null, true);

        // GBK input is expected to be reported under the name GB18030, which is a superset of GBK.
        Assert.Equal(expectedName, result.EncodingName);
        Assert.InRange(result.Confidence, 0.4, 1);
        Assert.Equal(text[..Math.Min(text.Length, 100)], result.PreviewSnippet);
        Assert.Equal(Encoding.UTF8.GetBytes(text), File.ReadAllBytes(Path.Combine(Dir, "plain.txt")));
        Assert.Equal([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(text)], File.ReadAllBytes(Path.Combine(Dir, "bom.txt")));
    }

    [Fact]
    public async Task BinaryFileIsNotText()
    {
        var source = Path.Combine(Dir, "random.bin");
        var bytes = new byte[256];
        new Random(1).NextBytes(bytes);
        File.WriteAllBytes(source, bytes);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => _service.DetectEncodingAsync(source));
        Assert.Equal("无法识别该文件的文本编码。", error.Message);
    }
}
