/*
 * Both public methods rely on Detect to choose an Encoding for a file's bytes. The order is: a
 * detector result with a BOM, then strict UTF-8, then a detector result with at least 0.6
 * confidence, then strict GB18030, and otherwise an exception. DetectEncodingAsync reports the
 * chosen name, confidence and a preview, and ConvertToUtf8Async rereads the file with that
 * encoding and writes it as UTF-8.
 */
using System.Text;
using UtfUnknown;

namespace AIFileAssistant.Core.Services;

/// <summary>识别结果：编码名（大写，如 UTF-8、UTF-16LE、GB18030）、0–1 的置信度与开头一段文字。</summary>
public sealed record EncodingDetectionResult(string EncodingName, double Confidence, string PreviewSnippet);

/// <summary>
/// 识别文本文件的编码并转存为 UTF-8：有 BOM 按 BOM；能严格按 UTF-8 解码即 UTF-8；
/// 否则用 UTF.Unknown 的统计结果（置信度够高时），再否则试严格 GB18030。
/// </summary>
public sealed class TextEncodingService
{
    private const int PreviewLength = 100;
    private const double MinConfidence = 0.6;
    private const double FallbackConfidence = 0.5;
    /// <summary>
    /// The second flag makes invalid bytes throw, and Decodes relies on that throw to reject input
    /// that is not UTF-8.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private static readonly Encoding Gb18030;

    static TextEncodingService()
    {
        // GB18030 is a code-page encoding that .NET Core only exposes once this provider is
        // registered, so registration must come before GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Gb18030 = Encoding.GetEncoding("GB18030", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    public async Task<EncodingDetectionResult> DetectEncodingAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var (encoding, name, confidence) = Detect(bytes);
        using var reader = new StreamReader(new MemoryStream(bytes), encoding);
        var preview = new char[PreviewLength];
        // ReadBlock returns how many chars it filled, at most 100, so a short file gives a shorter
        // preview.
        return new EncodingDetectionResult(name, confidence, new string(preview, 0, reader.ReadBlock(preview)));
    }

    /// <summary>把 source 按 sourceEncoding（null 时自动识别）读出，以 UTF-8 写到 target。</summary>
    public async Task ConvertToUtf8Async(string sourcePath, string targetPath, Encoding? sourceEncoding, bool writeBom)
    {
        sourceEncoding ??= Detect(await File.ReadAllBytesAsync(sourcePath)).Encoding;
        var text = await File.ReadAllTextAsync(sourcePath, sourceEncoding);
        await File.WriteAllTextAsync(targetPath, text, new UTF8Encoding(writeBom));
    }

    private static (Encoding Encoding, string Name, double Confidence) Detect(byte[] bytes)
    {
        var detected = CharsetDetector.DetectFromBytes(bytes).Detected;
        var utf8 = Decodes(Utf8, bytes);
        // Pure ASCII or empty input decodes as UTF-8, so without a BOM it reaches the UTF-8 branch
        // whatever the detector reports.
        if (detected?.Encoding is { } encoding && (detected.HasBOM || !utf8 && detected.Confidence >= MinConfidence))
        {
            return (encoding, detected.EncodingName.ToUpperInvariant(), detected.Confidence);
        }
        if (utf8)
        {
            return (Utf8, "UTF-8", 1);
        }
        if (Decodes(Gb18030, bytes))
        {
            return (Gb18030, "GB18030", FallbackConfidence);
        }

        throw new InvalidDataException("无法识别该文件的文本编码。");
    }

    private static bool Decodes(Encoding encoding, byte[] bytes)
    {
        try
        {
            encoding.GetCharCount(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
