/*
 * Tests the PDF tools end to end on small documents built with PdfSharp. MakePdf gives each page a
 * distinct width, so Widths can tell which source page ended up where. Render rasterises output at
 * 72 DPI through PDFtoImage, so pixel coordinates equal PDF points. The tests cover merge, split,
 * organize, watermark, passwords, image-to-PDF, compression and the error messages for bad input.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using PDFtoImage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

#pragma warning disable CA1416 // PDFtoImage 支持测试运行的平台

namespace AIFileAssistant.Core.Tests;

public class PdfToolkitServiceTests : ImageTestBase
{
    private readonly PdfToolkitService _service = new();

    [Fact]
    public void MergesIntoNewFolder()
    {
        // The nested folder does not exist yet, so the merge has to create it.
        var output = Out("nested/merged.pdf");

        // 2 + 3 source pages give 5 in the merged file.
        var result = _service.Merge([MakePdf("a.pdf", 100, 200), MakePdf("b.pdf", 300, 300, 300)], output);

        Assert.True(result.Success, result.Error);
        Assert.Equal(5, result.PageCount);
        Assert.Equal(5, PdfToolkitService.Inspect(output, null).PageCount);
    }

    [Fact]
    public void SplitsEachRangePartIntoAFile()
    {
        // The range mixes an ASCII comma, spaces and a full-width comma, and END stands for the
        // last page. File names use resolved numbers, so 3-END becomes doc_3-5.pdf.
        var results = _service.Split(MakePdf("doc.pdf", 100, 200, 300, 400, 500), "1-2, 4，3-END", Out("parts"));

        Assert.Equal([2, 1, 3], results.Select(r => r.PageCount));
        Assert.Equal([100.0, 200], Widths(Out("parts/doc_1-2.pdf")));
        Assert.Equal([400.0], Widths(Out("parts/doc_4.pdf")));
        Assert.Equal([300.0, 400, 500], Widths(Out("parts/doc_3-5.pdf")));
    }

    [Fact]
    public void OrganizesOrderRotationDuplicatesAndDrops()
    {
        var source = MakePdf("doc.pdf", 100, 200, 300);
        var output = Out("organized.pdf");

        // Each entry is a source page and a rotation. Page 3 comes first at 90°, page 1 appears
        // twice and page 2 is dropped, so the widths read 300, 100, 100. An empty list must fail.
        var result = _service.Organize(source, [new(3, 90), new(1, 0), new(1, 270)], output);

        Assert.True(result.Success, result.Error);
        Assert.Equal([300.0, 100, 100], Widths(output));
        using var document = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal([90, 0, 270], document.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        Assert.False(_service.Organize(source, [], output).Success);
    }

    [Fact]
    public void DrawsWatermarkOnEveryPage()
    {
        var output = Out("marked.pdf");

        // On a 400×400 page with a 200×100 watermark at size 0.5, the centre must be red and the
        // point 100 points above it white.
        var result = _service.ApplyWatermark(MakePdf("doc.pdf", 400, 400), Png(200, 100, SKColors.Red), PdfWatermarkLayout.Single, 0.5, output);

        Assert.True(result.Success, result.Error);
        foreach (var page in Render(output))
        {
            Assert.Equal(SKColors.Red, page.GetPixel(200, 200));
            Assert.Equal(SKColors.White, page.GetPixel(200, 100));
        }
    }

    [Fact]
    public void DrawsWatermarkUprightWhereRotatedPagesAreSeen()
    {
        var rotated = Out("rotated.pdf");
        // Copies one square page three times at 90°, 180° and 270°. Every rendered page has the
        // same size, so the same probe points apply to all three.
        _service.Organize(MakePdf("doc.pdf", 400), [new(1, 90), new(1, 180), new(1, 270)], rotated);

        // TopLeft must be placed as the page is viewed. The probes at (200, 50) and (50, 180) must
        // give the same result whatever the page rotation.
        Assert.True(_service.ApplyWatermark(rotated, Png(200, 100, SKColors.Red), PdfWatermarkLayout.TopLeft, 0.5, Out("marked.pdf")).Success);

        foreach (var page in Render(Out("marked.pdf")))
        {
            Assert.Equal(SKColors.Red, page.GetPixel(200, 50));
            Assert.Equal(SKColors.White, page.GetPixel(50, 180));
        }
    }

    [Fact]
    public void SetsAndRemovesPassword()
    {
        var locked = Out("locked.pdf");
        var unlocked = Out("unlocked.pdf");

        Assert.True(_service.SetPassword(MakePdf("doc.pdf", 100, 200), "user", "owner", locked).Success);

        // Without a password Inspect throws. With the user password it reads both pages.
        Assert.Contains("需要输入密码", Assert.Throws<InvalidOperationException>(() => PdfToolkitService.Inspect(locked, null)).Message);
        Assert.Equal(2, PdfToolkitService.Inspect(locked, "user").PageCount);
        Assert.Contains("密码不正确", _service.RemovePassword(locked, "wrong", unlocked).Error);
        // A wrong password must not leave a partial output file.
        Assert.False(File.Exists(unlocked));
        Assert.True(_service.RemovePassword(locked, "user", unlocked).Success);
        Assert.Equal(2, PdfToolkitService.Inspect(unlocked, null).PageCount);
    }

    [Fact]
    public void PutsImagesOnA4Pages()
    {
        var png = Out("red.png");
        var webp = Out("blue.webp");
        File.WriteAllBytes(png, Png(300, 200, SKColors.Red));
        File.WriteAllBytes(webp, Encode(300, 200, SKColors.Blue, SKEncodedImageFormat.Webp));
        var output = Out("images.pdf");

        // 24 is passed with the A4 portrait preset. A4 is about 595×842 points, so (297, 421) is
        // near the page centre and (10, 421) is near the left edge, where the blue probe must find
        // white.
        var result = _service.ImageToPdf([png, webp], output, PdfPagePreset.A4Portrait, 24);

        Assert.True(result.Success, result.Error);
        Assert.Equal([595.0, 595], Widths(output).Select(w => Math.Round(w)));
        var pages = Render(output);
        Assert.Equal(SKColors.Red, pages[0].GetPixel(297, 421));
        Assert.Equal(SKColors.Blue, pages[1].GetPixel(297, 421));
        Assert.Equal(SKColors.White, pages[1].GetPixel(10, 421));

        // 方向 6 的手机照片：原始帧横放，转正后竖放，FitImage 页面随之为纵向。
        var photo = Draw("phone.jpg", 300, 200, Fill(SKColors.Green), SKEncodedImageFormat.Jpeg, 90);
        // 0x0112 is the Exif orientation tag. Value 6 makes the 300×200 landscape frame upright as
        // portrait, so a FitImage page must be taller than wide.
        File.WriteAllBytes(photo, WithExif(File.ReadAllBytes(photo), (0x0112, (ushort)6)));
        Assert.True(_service.ImageToPdf([photo], output, PdfPagePreset.FitImage, 0).Success);
        using var fitted = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.True(fitted.Pages[0].Height.Point > fitted.Pages[0].Width.Point);
    }

    [Fact]
    public async Task CompressesLargeImagePageKeepingPageSizes()
    {
        var source = MakePdf("doc.pdf", 400, 300);
        // Page 0 gets a 1000×1000 PNG of random noise, which barely compresses, drawn at 400×400.
        // This makes the input large.
        using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        using (var graphics = XGraphics.FromPdfPage(document.Pages[0]))
        using (var noise = new SKBitmap(1000, 1000))
        {
            var random = new Random(1);
            // OR-ing 0xFF000000 sets alpha to opaque, so only the colour channels are random.
            noise.Pixels = Enumerable.Range(0, 1000 * 1000).Select(_ => new SKColor((uint)random.Next() | 0xFF000000)).ToArray();
            graphics.DrawImage(XImage.FromStream(noise.Encode(SKEncodedImageFormat.Png, 100).AsStream()), 0, 0, 400, 400);
            document.Save(source);
        }
        var output = Out("small.pdf");
        var progress = new ProgressLog<(int Done, int Total)>();

        // Expects output under a quarter of the input size, unchanged page sizes, the page image
        // resampled to 300 pixels wide, and one (done, total) report per page.
        var result = await PdfCompressService.CompressAsync(source, output, new PdfCompressOptions(96, 50, 300), progress);

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.Pages);
        Assert.True(result.OutputBytes < result.InputBytes / 4, $"{result.InputBytes} -> {result.OutputBytes}");
        Assert.Equal([400.0, 300], Widths(output));
        using var compressed = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // Follows the first XObject on page 0 through its indirect reference to read the image's
        // /Width.
        var xobjects = compressed.Pages[0].Resources.Elements.GetDictionary("/XObject")!;
        var image = (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)xobjects.Elements.Values.First()!).Value;
        Assert.Equal(300, image.Elements.GetInteger("/Width"));
        Assert.Equal([(1, 2), (2, 2)], progress.Items);
    }

    /// <summary>
    /// Bad ranges: 0-2 starts below page 1, 3-1 runs backwards, 2-4 passes the last of three pages,
    /// and " , " has no parts. Each gives a single failed result.
    /// </summary>
    [Theory]
    [InlineData("0-2")]
    [InlineData("3-1")]
    [InlineData("2-4")]
    [InlineData(" , ")]
    public void BadRangeFailsWithMessage(string range)
    {
        var result = Assert.Single(_service.Split(MakePdf("doc.pdf", 100, 200, 300), range, Dir));

        Assert.False(result.Success);
        Assert.Contains("页码范围无效", result.Error);
    }

    [Fact]
    public async Task UnreadableFileAndBadOptionsFailWithMessage()
    {
        // Plain text behind a .pdf name, so every reader path must report that it cannot read the
        // file.
        var bad = Out("bad.pdf");
        File.WriteAllText(bad, "not a pdf");
        var doc = MakePdf("doc.pdf", 100);

        Assert.Contains("无法读取", Assert.Throws<InvalidOperationException>(() => PdfToolkitService.Inspect(bad, null)).Message);
        Assert.Contains("无法读取", _service.Merge([bad], Out("m.pdf")).Error);
        Assert.Contains("无法读取", (await PdfCompressService.CompressAsync(bad, Out("c.pdf"), new())).Error);
        // A size of 0 and empty passwords are rejected with exact messages before any output is
        // written.
        Assert.Equal("水印大小必须大于 0", _service.ApplyWatermark(doc, Png(10, 10, SKColors.Red), PdfWatermarkLayout.Single, 0, Out("w.pdf")).Error);
        Assert.Equal("请输入密码", _service.SetPassword(doc, "", "", Out("p.pdf")).Error);
    }

    /// <summary>
    /// Every page is 400 points tall. Only the width varies, so it identifies pages after
    /// reordering.
    /// </summary>
    private string MakePdf(string name, params double[] widths)
    {
        using var document = new PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(400);
        }
        document.Save(Out(name));
        return Out(name);
    }

    private static double[] Widths(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfPage>().Select(p => p.MediaBox.Width).ToArray();
    }

    /// <summary>
    /// At 72 DPI one pixel is one point, so page coordinates can be used as pixel coordinates.
    /// </summary>
    private static List<SKBitmap> Render(string path) =>
        Conversion.ToImages(File.ReadAllBytes(path), options: new RenderOptions(Dpi: 72)).ToList();

    private static byte[] Png(int width, int height, SKColor color) => Encode(width, height, color, SKEncodedImageFormat.Png);

    /// <summary>
    /// Erase fills every pixel, giving a solid image whose colour is easy to check after placement.
    /// </summary>
    private static byte[] Encode(int width, int height, SKColor color, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        return bitmap.Encode(format, 100).ToArray();
    }
}
