/*
 * Recognizes text in an image file with the Windows.Media.Ocr engine and reports every outcome as
 * an OcrPageResult instead of throwing. RecognizeAsync checks platform support, then takes an
 * engine from CreateEngine, which prefers the user profile languages and falls back to en-US. The
 * file is opened, decoded to a software bitmap and passed to the engine. Each recognized line
 * becomes an OcrLine whose box is the union of its words' boxes. Cancellation and any other
 * exception become failure results with a message.
 */
using System.IO;

namespace AIFileAssistant.App.Services;

/// <summary>
/// 系统自带 OCR：调用 Windows.Media.Ocr（Windows 10+ API）。系统语言包缺失时返回结构化失败。
/// OCR engine backed by Windows.Media.Ocr.
/// When no language pack is available the call returns a structured failure.
/// </summary>
public static class WindowsOcrService
{
    public static bool IsSupported => OperatingSystem.IsWindows();

    public static IReadOnlyList<string> AvailableLanguages()
    {
        if (!IsSupported) return Array.Empty<string>();
        try
        {
            // Any exception from the API is swallowed and yields an empty list.
            return Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages
                .Select(l => l.LanguageTag)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    public static Windows.Media.Ocr.OcrEngine? CreateEngine()
    {
        if (!IsSupported) return null;
        try
        {
            // A null from the profile languages triggers the en-US attempt; if that also fails the
            // caller gets null.
            return Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                ?? Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
        }
        catch { return null; }
    }

    public static async Task<OcrPageResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        if (!IsSupported) return OcrPageResult.Fail("系统 OCR 仅在 Windows 10/11 上可用。");
        var engine = CreateEngine();
        if (engine == null) return OcrPageResult.Fail("当前系统没有可用的 OCR 语言包：请到「设置 → 时间和语言 → 语言」安装中文或英文语言包后重试。");

        try
        {
            // GetFileFromPathAsync expects an absolute path, so a relative path is resolved
            // against the current directory first.
            var file = await Windows.Storage.StorageFile
                .GetFileFromPathAsync(Path.GetFullPath(imagePath))
                .AsTask(cancellationToken);
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read).AsTask(cancellationToken);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask(cancellationToken);
            using var bitmap = await decoder.GetSoftwareBitmapAsync().AsTask(cancellationToken);
            var result = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken);

            var lines = result.Lines.Select(line =>
            {
                var words = line.Words;
                // Words at X 10 width 40 and X 60 width 30 give minX 10 and maxX 90, so the line
                // width is 80; a line with no words gets an all-zero box.
                double minX = words.Count > 0 ? words.Min(w => w.BoundingRect.X) : 0;
                double minY = words.Count > 0 ? words.Min(w => w.BoundingRect.Y) : 0;
                double maxX = words.Count > 0 ? words.Max(w => w.BoundingRect.X + w.BoundingRect.Width) : 0;
                double maxY = words.Count > 0 ? words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height) : 0;
                return new OcrLine(line.Text, minX, minY, maxX - minX, maxY - minY);
            }).ToList();
            // Success is marked with true and an empty error message, and the tag records which
            // recognizer language the engine actually used.
            return new OcrPageResult(result.Text ?? "", lines, engine.RecognizerLanguage.LanguageTag, true, "");
        }
        catch (OperationCanceledException) { return OcrPageResult.Fail("已取消"); }
        catch (Exception ex) { return OcrPageResult.Fail("识别失败：" + ex.Message); }
    }
}
