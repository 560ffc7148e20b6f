/*
 * Result and page-plan records for the PDF tools. Ok and Fail build results, so a failure has no
 * output path and zero pages.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>一次 PDF 操作的结果；失败时 Error 是给用户看的原因。</summary>
public sealed record PdfOperationResult(bool Success, string Error, int PageCount, string? OutputPath)
{
    /// <summary>
    /// Success carries an empty Error string, not null.
    /// </summary>
    public static PdfOperationResult Ok(string outputPath, int pageCount) => new(true, "", pageCount, outputPath);

    public static PdfOperationResult Fail(string error) => new(false, error, 0, null);
}

public sealed record PdfDocumentInfo(int PageCount);

/// <summary>整理后的一页：来自原文档第 SourceIndex 页（从 1 起），再顺时针旋转 Rotation 度。</summary>
public sealed record PdfPagePlan(int SourceIndex, int Rotation);

public enum PdfWatermarkLayout
{
    Tile,
    Single,
    TopLeft,
    BottomRight,
}

public enum PdfPagePreset
{
    A4Portrait,
    A4Landscape,
    FitImage,
}
