namespace AIFileAssistant.Core.Models;

/// <summary>图片上的一个框选区域，坐标与尺寸都按图片宽高归一化到 0–1。</summary>
public sealed record RedactionRegion(double X, double Y, double Width, double Height);

public enum RedactionStyle
{
    Mosaic,
    GaussianBlur,
    SolidFill
}
