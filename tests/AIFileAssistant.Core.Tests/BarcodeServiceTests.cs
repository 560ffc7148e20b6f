using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;

namespace AIFileAssistant.Core.Tests;

public class BarcodeServiceTests
{
    [Fact]
    public void QrCodeDecodesBackToItsText()
    {
        const string text = "全能工具岛 https://example.com/?tool=qr-code";

        Assert.Equal(text, Read(BarcodeService.RenderPng(text, BarcodeKind.QrCode), new QRCodeReader()));
    }

    [Fact]
    public void Code128DecodesBackAndRejectsWhatItCannotEncode()
    {
        var png = BarcodeService.RenderPng("TV-2024-001", BarcodeKind.Code128);

        Assert.Equal("TV-2024-001", Read(png, new Code128Reader()));
        Assert.Contains("请输入", Assert.Throws<ArgumentException>(() => BarcodeService.RenderPng(" ", BarcodeKind.QrCode)).Message);
        Assert.Contains("Code 128", Assert.Throws<ArgumentException>(() => BarcodeService.RenderPng("条形码", BarcodeKind.Code128)).Message);
    }

    private static string Read(byte[] png, Reader reader)
    {
        using var bitmap = SKBitmap.Decode(png);
        var rgb = new byte[bitmap.Width * bitmap.Height * 3];
        for (var y = 0; y < bitmap.Height; y++)
        for (var x = 0; x < bitmap.Width; x++)
        {
            var pixel = bitmap.GetPixel(x, y);
            (rgb[(y * bitmap.Width + x) * 3], rgb[(y * bitmap.Width + x) * 3 + 1], rgb[(y * bitmap.Width + x) * 3 + 2]) = (pixel.Red, pixel.Green, pixel.Blue);
        }
        var source = new RGBLuminanceSource(rgb, bitmap.Width, bitmap.Height);
        return reader.decode(new BinaryBitmap(new HybridBinarizer(source))).Text;
    }
}
