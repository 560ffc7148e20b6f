using System.Text;
using UtfUnknown;

namespace AIFileAssistant.Core.Services;

/// <summary>识别结果：编码名（大写，如 UTF-8、UTF-16LE、GB18030）、0–1 的置信度与开头一段文字。</summary>
public sealed record EncodingDetectionResult(string EncodingName, double Confidence, string PreviewSnippet);

/// <summary>识别文本文件的编码（UTF.Unknown 统计；文本太短时依次试严格 UTF-8 与 GB18030），并转存为 UTF-8。</summary>
public sealed class TextEncodingService
{
    private const int PreviewLength = 100;
    private const double FallbackConfidence = 0.5;
    private static readonly Encoding[] Fallbacks;

    static TextEncodingService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Fallbacks =
        [
            new UTF8Encoding(false, true),
            Encoding.GetEncoding("GB18030", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
        ];
    }

    public async Task<EncodingDetectionResult> DetectEncodingAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var (encoding, name, confidence) = Detect(bytes);
        using var reader = new StreamReader(new MemoryStream(bytes), encoding);
        var preview = new char[PreviewLength];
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
        if (detected?.Encoding is { } encoding)
        {
            return (encoding, detected.EncodingName.ToUpperInvariant(), detected.Confidence);
        }

        foreach (var fallback in Fallbacks)
        {
            try
            {
                fallback.GetCharCount(bytes);
                return (fallback, fallback.WebName.ToUpperInvariant(), FallbackConfidence);
            }
            catch (DecoderFallbackException)
            {
            }
        }

        throw new InvalidDataException("无法识别该文件的文本编码。");
    }
}
