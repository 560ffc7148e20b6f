using System.Text;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class BackgroundSegmentationServiceTests : ImageTestBase
{
    [Fact]
    public async Task AppliesTheModelMaskToRemoveOrReplaceTheBackground()
    {
        var model = Path.Combine(Dir, "u2netp.onnx");
        File.WriteAllBytes(model, TinyU2netpModel());
        var service = new BackgroundSegmentationService(model);
        var photo = Draw("person.png", 200, 100, Fill(SKColors.Black, (new SKRectI(0, 0, 100, 100), SKColors.White)));
        var scenery = Draw("scenery.png", 10, 10, Fill(SKColors.Red));

        var cut = await service.RemoveBackgroundAsync(photo, Out(), BackgroundFill.Transparent, 0.5f);
        var blue = await service.RemoveBackgroundAsync(photo, Out(), BackgroundFill.Blue, 0.5f);
        var replaced = await service.ReplaceBackgroundAsync(photo, scenery, Out(), 0.5f);

        Assert.True(service.IsReady);
        Assert.True(cut.Success, cut.Error);
        Assert.EndsWith(".png", cut.OutputPath);
        Assert.Equal(SKColors.White, Pixel(cut.OutputPath, 50, 50));
        Assert.Equal(0, Pixel(cut.OutputPath, 150, 50).Alpha);
        Assert.Equal(new SKColor(67, 142, 219), Pixel(blue.OutputPath, 150, 50));
        Assert.Equal(SKColors.Red, Pixel(replaced.OutputPath, 150, 50));
        Assert.Equal(SKColors.White, Pixel(replaced.OutputPath, 50, 50));
    }

    [Fact]
    public async Task AMissingModelIsReportedNotThrown()
    {
        var service = new BackgroundSegmentationService(Path.Combine(Dir, "models", "u2netp.onnx"));
        var photo = Draw("person.png", 20, 20, Fill(SKColors.White));

        var result = await service.RemoveBackgroundAsync(photo, Out(), BackgroundFill.Transparent, 0.5f);

        Assert.False(service.IsReady);
        Assert.Contains("未找到分割模型", result.Error);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "models", "u2netp.onnx"), new BackgroundSegmentationService(null).ModelPath);
    }

    /// <summary>
    /// 与 u2netp 同形状的最小 ONNX 模型：x[1,3,320,320] → ReduceMean(axes=[1], keepdims) → y[1,1,320,320]，
    /// 即亮处掩码高、暗处低。按 onnx.proto 的字段号手写 protobuf。
    /// </summary>
    private static byte[] TinyU2netpModel()
    {
        byte[] tensor(string name, params long[] dims) => Cat(Text(1, name), Message(2, Message(1, Cat(Number(1, 1),
            Message(2, Cat(dims.Select(d => Message(1, Number(1, d))).ToArray()))))));
        var node = Cat(Text(1, "x"), Text(2, "y"), Text(4, "ReduceMean"), Message(5, Cat(Text(1, "axes"), Number(8, 1), Number(20, 7))));
        var graph = Cat(Message(1, node), Text(2, "tiny-u2netp"),
            Message(11, tensor("x", 1, 3, 320, 320)), Message(12, tensor("y", 1, 1, 320, 320)));
        return Cat(Number(1, 8), Message(7, graph), Message(8, Number(2, 13)));
    }

    private static byte[] Number(int field, long value) => Cat(Varint((ulong)field << 3), Varint((ulong)value));

    private static byte[] Message(int field, byte[] body) => Cat(Varint((ulong)field << 3 | 2), Varint((ulong)body.Length), body);

    private static byte[] Text(int field, string value) => Message(field, Encoding.UTF8.GetBytes(value));

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return bytes.ToArray();
    }
}
