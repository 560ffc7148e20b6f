/*
 * Option enums for the image tools: output format, resize basis, watermark anchor, stitch
 * direction, background fill and barcode kind.
 */
namespace AIFileAssistant.Core.Models;

// 成员顺序与界面下拉框的顺序一致，界面直接把下标转成枚举。

public enum ImageTargetFormat
{
    Jpeg,
    Png,
    Webp,
    Bmp
}

public enum ImageResizeMode
{
    Percent,
    Width,
    Height,
    LongEdge
}

public enum WatermarkPosition
{
    BottomRight,
    TopRight,
    BottomLeft,
    TopLeft,
    Center
}

public enum StitchDirection
{
    Vertical,
    Horizontal
}

public enum BackgroundFill
{
    Transparent,
    White,
    Gray,
    Black,
    Blue
}

public enum BarcodeKind
{
    QrCode,
    Code128
}
