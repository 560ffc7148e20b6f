/*
 * Encodes text with ZXing at its minimum size (width and height 0) and reads back a matrix of
 * modules. Each set module is drawn as a black rectangle on a white Skia bitmap, which is returned
 * as PNG bytes. Encoding failures come back as ArgumentException carrying a message for the user.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace AIFileAssistant.Core.Services;

/// <summary>把文字编成二维码（QR Code，UTF-8）或条形码（Code 128），画成黑白 PNG。</summary>
public static class BarcodeService
{
    /// <summary>
    /// Pixel side of one QR module.
    /// </summary>
    private const int QrModule = 10;
    /// <summary>
    /// Pixel width of one bar module.
    /// </summary>
    private const int BarModule = 3;
    private const int BarHeight = 150;

    public static byte[] RenderPng(string text, BarcodeKind kind)
    {
        // Blank or whitespace text is rejected before encoding.
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("请输入要生成的内容。");

        BitMatrix matrix;
        try
        {
            // Requesting 0×0 yields the encoder's natural matrix size, which the module constants
            // then scale.
            matrix = new MultiFormatWriter().encode(text, kind == BarcodeKind.QrCode ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128,
                0, 0, new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" });
        }
        catch (Exception ex) when (ex is ArgumentException or WriterException)
        {
            // ZXing errors become one user-facing message chosen by barcode kind; the original is
            // kept as the inner exception.
            throw new ArgumentException(kind == BarcodeKind.QrCode
                ? "内容太长，无法生成二维码。"
                : "条形码（Code 128）只能包含英文字母、数字和常用符号。", ex);
        }

        // 一维码只有一行模块，纵向拉成固定高度的竖条。
        var moduleWidth = kind == BarcodeKind.QrCode ? QrModule : BarModule;
        // Example: a Code 128 matrix of one row and width W gives a bitmap of 3W×150; a 25×25 QR
        // matrix gives 250×250.
        var moduleHeight = matrix.Height == 1 ? BarHeight : moduleWidth;
        using var bitmap = SkiaImage.Create(matrix.Width * moduleWidth, matrix.Height * moduleHeight);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                if (matrix[x, y]) canvas.DrawRect(x * moduleWidth, y * moduleHeight, moduleWidth, moduleHeight, paint);
        }
        // PNG is lossless, so the black-and-white modules stay sharp.
        return SkiaImage.Encode(bitmap, ImageTargetFormat.Png, 100);
    }
}
