/*
 * PDF operations built on PDFsharp, each of which builds a new document through Write and saves it
 * to a separate output path. Every source is opened through Open in import mode. Open turns
 * password prompts and read errors into InvalidOperationException with a Chinese message, and
 * Write turns any exception into a failed PdfOperationResult. Page ranges are 1-based throughout
 * and are converted to indices only at Pages access.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>PDF 合并、拆分、页面整理、图片水印、加解密与图片转 PDF。每次都另存为新文件，不改动原文件。</summary>
public sealed class PdfToolkitService
{
    /// <summary>读出页数；打不开（损坏、需要密码、密码错误）时抛出带中文说明的异常。</summary>
    public static PdfDocumentInfo Inspect(string path, string? password)
    {
        using var document = Open(path, password);
        return new PdfDocumentInfo(document.PageCount);
    }

    public PdfOperationResult Merge(IReadOnlyList<string> paths, string outputPath) => Write(outputPath, target =>
    {
        foreach (var path in paths)
        {
            using var source = Open(path);
            CopyPages(source, target, 1, source.PageCount);
        }
    });

    /// <summary>按 "1-3, 5, 7-end" 这样的表达式拆分，每个逗号分隔的部分输出一个文件。</summary>
    public IReadOnlyList<PdfOperationResult> Split(string path, string range, string outputDirectory)
    {
        try
        {
            // The source stays open while all parts are written, because each part copies pages
            // from it.
            using var source = Open(path);
            var parts = ParseRanges(range, source.PageCount)
                ?? throw new InvalidOperationException($"页码范围无效：{range}（共 {source.PageCount} 页，写法如 1-3, 5, 7-end）");
            var stem = Path.GetFileNameWithoutExtension(path);
            // Example: "1-3, 5" on report.pdf gives report_1-3.pdf and report_5.pdf. Each part
            // gets its own result, so one failed part does not stop the rest.
            return parts.Select(p => Write(
                Path.Combine(outputDirectory, p.From == p.To ? $"{stem}_{p.From}.pdf" : $"{stem}_{p.From}-{p.To}.pdf"),
                target => CopyPages(source, target, p.From, p.To))).ToList();
        }
        catch (Exception ex)
        {
            // A bad range or an unreadable source yields a single failed result.
            return new[] { PdfOperationResult.Fail(ex.Message) };
        }
    }

    /// <summary>按计划重排页面：可删页、重复页，并在原有旋转上再加 Rotation 度。</summary>
    public PdfOperationResult Organize(string path, IReadOnlyList<PdfPagePlan> plan, string outputPath) => Write(outputPath, target =>
    {
        using var source = Open(path);
        foreach (var item in plan)
        {
            // SourceIndex is 1-based. The same index may appear more than once to duplicate a
            // page.
            var page = target.AddPage(source.Pages[item.SourceIndex - 1]);
            // Normalises the rotation into 0–359, including negative sums. Example: 90 + (−180) =
            // −90, which becomes 270.
            page.Rotate = ((page.Rotate + item.Rotation) % 360 + 360) % 360;
        }
    });

    /// <summary>把 PNG 水印画到每一页；scale 是水印宽度占页宽的比例。</summary>
    public PdfOperationResult ApplyWatermark(string path, byte[] png, PdfWatermarkLayout layout, double scale, string outputPath)
    {
        if (scale <= 0) return PdfOperationResult.Fail("水印大小必须大于 0");
        return Write(outputPath, target =>
        {
            using var source = Open(path);
            using var image = XImage.FromStream(new MemoryStream(png));
            CopyPages(source, target, 1, source.PageCount);
            foreach (var page in target.Pages)
            {
                double pageWidth = page.Width.Point, pageHeight = page.Height.Point;
                // Append mode draws over the existing page content instead of replacing it.
                using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                // 按旋转后看到的页面排版：坐标转到看到的方向，宽高随之互换。
                graphics.TranslateTransform(pageWidth / 2, pageHeight / 2);
                // The page is rotated back by its own Rotate value, so that layout coordinates
                // follow the visible orientation.
                graphics.RotateTransform(-page.Rotate);
                // For 90° and 270° pages the visible width and height are swapped, so the scale
                // and margins follow what the reader sees.
                if (page.Rotate % 180 != 0) (pageWidth, pageHeight) = (pageHeight, pageWidth);
                graphics.TranslateTransform(-pageWidth / 2, -pageHeight / 2);
                var width = pageWidth * scale;
                // The height keeps the image's pixel aspect ratio.
                var height = width * image.PixelHeight / image.PixelWidth;
                // The margin is 4% of the shorter visible side.
                var margin = Math.Min(pageWidth, pageHeight) * 0.04;
                switch (layout)
                {
                    case PdfWatermarkLayout.Single:
                        graphics.DrawImage(image, (pageWidth - width) / 2, (pageHeight - height) / 2, width, height);
                        break;
                    case PdfWatermarkLayout.TopLeft:
                        graphics.DrawImage(image, margin, margin, width, height);
                        break;
                    case PdfWatermarkLayout.BottomRight:
                        graphics.DrawImage(image, pageWidth - margin - width, pageHeight - margin - height, width, height);
                        break;
                    default:
                        // Tiled layout: the gap between tiles is half the larger tile dimension,
                        // and rows and columns start half a gap from the top-left corner. Tiles
                        // that start inside the page may run past its edge.
                        var gap = Math.Max(width, height) / 2;
                        for (var y = gap / 2; y < pageHeight; y += height + gap)
                            for (var x = gap / 2; x < pageWidth; x += width + gap)
                                graphics.DrawImage(image, x, y, width, height);
                        break;
                }
            }
        });
    }

    public PdfOperationResult SetPassword(string path, string userPassword, string ownerPassword, string outputPath)
    {
        // Either password may be empty, but not both.
        if (string.IsNullOrEmpty(userPassword) && string.IsNullOrEmpty(ownerPassword))
            return PdfOperationResult.Fail("请输入密码");
        return Write(outputPath, target =>
        {
            using var source = Open(path);
            CopyPages(source, target, 1, source.PageCount);
            target.SecuritySettings.UserPassword = userPassword;
            target.SecuritySettings.OwnerPassword = ownerPassword;
        });
    }

    public PdfOperationResult RemovePassword(string path, string password, string outputPath) => Write(outputPath, target =>
    {
        using var source = Open(path, password);
        CopyPages(source, target, 1, source.PageCount);
    });

    /// <summary>每张图片一页；A4 版式下等比缩放居中，FitImage 则页面与图片同大，外加页边距（磅）。</summary>
    public PdfOperationResult ImageToPdf(IReadOnlyList<string> images, string outputPath, PdfPagePreset preset, double margin)
    {
        if (margin < 0) return PdfOperationResult.Fail("页边距不能为负数");
        return Write(outputPath, target =>
        {
            // A4 size in points. The landscape preset swaps its width and height.
            var a4 = PageSizeConverter.ToSize(PageSize.A4);
            foreach (var file in images)
            {
                using var image = LoadImage(file);
                double imageWidth = image.PointWidth, imageHeight = image.PointHeight;
                var (pageWidth, pageHeight) = preset switch
                {
                    PdfPagePreset.A4Landscape => (a4.Height, a4.Width),
                    PdfPagePreset.FitImage => (imageWidth + 2 * margin, imageHeight + 2 * margin),
                    _ => (a4.Width, a4.Height),
                };
                // Fit is the largest scale at which the image fits inside the margins, and it may
                // exceed 1, which enlarges small images on A4. For FitImage it works out to
                // exactly 1.
                var fit = Math.Min((pageWidth - 2 * margin) / imageWidth, (pageHeight - 2 * margin) / imageHeight);
                // Fit falls to zero or below when the margins take up a whole page dimension.
                if (fit <= 0) throw new InvalidOperationException("页边距过大，页面上放不下图片");
                var page = target.AddPage();
                page.Width = XUnit.FromPoint(pageWidth);
                page.Height = XUnit.FromPoint(pageHeight);
                using var graphics = XGraphics.FromPdfPage(page);
                graphics.DrawImage(image, (pageWidth - imageWidth * fit) / 2, (pageHeight - imageHeight * fit) / 2, imageWidth * fit, imageHeight * fit);
            }
        });
    }

    /// <summary>新建文档、填入页面并保存；输出目录不存在时创建。任何失败都变成带说明的失败结果。</summary>
    internal static PdfOperationResult Write(string outputPath, Action<PdfDocument> fill)
    {
        try
        {
            using var document = new PdfDocument();
            fill(document);
            // Returns before the directory is created or anything is saved, so an empty result
            // leaves no file behind.
            if (document.PageCount == 0) return PdfOperationResult.Fail("没有可输出的页面");
            var pages = document.PageCount;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            document.Save(outputPath);
            return PdfOperationResult.Ok(outputPath, pages);
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(ex.Message);
        }
    }

    private static PdfDocument Open(string path, string? password = null)
    {
        var name = Path.GetFileName(path);
        var needsPassword = false;
        PdfDocument? document;
        try
        {
            // Import mode allows pages to be copied into another document. The password callback
            // only records that a password was asked for and aborts the open.
            document = PdfReader.Open(path, password, PdfDocumentOpenMode.Import, args =>
            {
                needsPassword = true;
                args.Abort = true;
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"无法读取 PDF「{name}」：{ex.Message}", ex);
        }
        // A null document or an aborted password prompt ends up here. The message depends on
        // whether a password was supplied.
        if (document is null || needsPassword)
        {
            document?.Dispose();
            throw new InvalidOperationException(string.IsNullOrEmpty(password) ? $"「{name}」已加密，需要输入密码" : $"「{name}」的密码不正确");
        }
        return document;
    }

    private static void CopyPages(PdfDocument source, PdfDocument target, int from, int to)
    {
        // `from` and `to` are 1-based and inclusive.
        for (var i = from; i <= to; i++) target.AddPage(source.Pages[i - 1]);
    }

    private static List<(int From, int To)>? ParseRanges(string range, int pageCount)
    {
        // Both ASCII and full-width commas separate parts, and empty parts are dropped.
        var parts = (range ?? "").Split([',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<(int, int)>();
        foreach (var part in parts)
        {
            // A single number has one end, so ends[0] and ends[^1] are the same. Example: "5"
            // gives (5, 5) and "7-end" gives (7, pageCount).
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length > 2) return null;
            int from = ParsePage(ends[0], pageCount), to = ParsePage(ends[^1], pageCount);
            // A missing or unparsable end becomes −1 and fails here. So do reversed ranges such as
            // "3-1" and pages beyond the count; any one bad part rejects the whole expression.
            if (from < 1 || to < from || to > pageCount) return null;
            result.Add((from, to));
        }
        return result.Count == 0 ? null : result;
    }

    private static int ParsePage(string text, int pageCount) =>
        text.Equals("end", StringComparison.OrdinalIgnoreCase) ? pageCount : int.TryParse(text, out var page) ? page : -1;

    /// <summary>
    /// 无拍摄方向标记的 JPEG/PNG 直接交给 PDFsharp（它不看 EXIF 方向）；其余（WebP、BMP、需转正的照片）
    /// 经 SkiaImage 转正后重新编码，JPEG 仍为 JPEG，其他转成 PNG。
    /// </summary>
    private static XImage LoadImage(string file)
    {
        var extension = Path.GetExtension(file).ToLowerInvariant();
        using (var codec = SKCodec.Create(file))
        {
            // The original bytes are passed through only for JPEG or PNG files whose codec reports
            // the default TopLeft orientation. A null codec falls through to the Skia path.
            if (extension is ".jpg" or ".jpeg" or ".png" && codec?.EncodedOrigin == SKEncodedOrigin.TopLeft)
                return XImage.FromStream(new MemoryStream(File.ReadAllBytes(file)));
        }
        using var bitmap = SkiaImage.Load(file);
        var format = extension is ".jpg" or ".jpeg" ? ImageTargetFormat.Jpeg : ImageTargetFormat.Png;
        return XImage.FromStream(new MemoryStream(SkiaImage.Encode(bitmap, format, 95)));
    }
}
