/*
 * Rasterises every page with PDFtoImage, encodes it as JPEG through SkiaImage, and places it on a
 * new PDFsharp page that has the original page size, using PdfToolkitService.Write to build and
 * save the document. Rendering DPI is capped so the page's long edge stays within the configured
 * pixel limit. Any failure is returned as an unsuccessful result instead of being thrown.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using PDFtoImage;
using PdfSharp.Drawing;

namespace AIFileAssistant.Core.Services;

/// <summary>把每页渲染成 JPEG 再按原页面尺寸重建 PDF；适合扫描件、图片多的文档，文字会变成图像。</summary>
public static class PdfCompressService
{
    public static Task<PdfCompressResult> CompressAsync(string inputPath, string outputPath, PdfCompressOptions options, IProgress<(int Done, int Total)>? progress = null) =>
        Task.Run(() => Compress(inputPath, outputPath, options, progress));

    private static PdfCompressResult Compress(string inputPath, string outputPath, PdfCompressOptions options, IProgress<(int Done, int Total)>? progress)
    {
        // Declared outside the try so that a failure after reading still reports the input size.
        long inputBytes = 0;
        try
        {
            var pdf = File.ReadAllBytes(inputPath);
            inputBytes = pdf.Length;
#pragma warning disable CA1416 // PDFtoImage 声明支持 Windows/Linux/macOS，正是本库运行的平台
            var sizes = Conversion.GetPageSizes(pdf);
            var result = PdfToolkitService.Write(outputPath, target =>
            {
                for (var i = 0; i < sizes.Count; i++)
                {
                    double width = sizes[i].Width, height = sizes[i].Height;
                    // Page sizes are treated as points (72 per inch). Example: an A4 page of
                    // 595×842 with MaxLongEdge 2000 gives 2000 × 72 / 842 = 171, so a configured
                    // 200 DPI drops to 171 and the long edge renders at about 2000 px.
                    var dpi = Math.Max(1, Math.Min(options.Dpi, (int)(options.MaxLongEdge * 72 / Math.Max(width, height))));
                    using var bitmap = Conversion.ToImage(pdf, i, options: new RenderOptions(Dpi: dpi));
                    using var image = XImage.FromStream(new MemoryStream(SkiaImage.Encode(bitmap, ImageTargetFormat.Jpeg, options.JpegQuality)));
                    var page = target.AddPage();
                    page.Width = XUnit.FromPoint(width);
                    page.Height = XUnit.FromPoint(height);
                    // The image is stretched over the whole page at its original point size, so
                    // the page layout is kept even though the content is now raster.
                    using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(image, 0, 0, width, height);
                    progress?.Report((i + 1, sizes.Count));
                }
            });
#pragma warning restore CA1416
            // The output size is read from disk only when Write reports success.
            return result.Success
                ? new PdfCompressResult(true, outputPath, inputBytes, new FileInfo(outputPath).Length, result.PageCount)
                : new PdfCompressResult(false, outputPath, inputBytes, 0, 0, result.Error);
        }
        catch (Exception ex)
        {
            return new PdfCompressResult(false, outputPath, inputBytes, 0, 0, $"无法读取 PDF「{Path.GetFileName(inputPath)}」：{ex.Message}");
        }
    }
}
