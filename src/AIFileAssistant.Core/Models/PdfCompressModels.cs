/*
 * Options for re-render compression with their defaults, and its result; SavedRatio is 0 when the
 * input size is 0.
 */
namespace AIFileAssistant.Core.Models;

public record PdfCompressOptions(int Dpi = 120, int JpegQuality = 70, int MaxLongEdge = 1800);

public record PdfCompressResult(bool Success, string OutputPath, long InputBytes, long OutputBytes, int Pages, string Error = "")
{
    public double SavedRatio => InputBytes > 0 ? 1.0 - (double)OutputBytes / InputBytes : 0;
}
