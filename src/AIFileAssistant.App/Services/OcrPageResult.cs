namespace AIFileAssistant.App.Services;

/// <summary>一张图片的识别结果；失败时 Success 为 false，Error 是给用户看的原因。</summary>
public sealed record OcrPageResult(string Text, IReadOnlyList<OcrLine> Lines, string Language, bool Success, string Error)
{
    /// <summary>
    /// Failures carry empty text, no lines and no language, so callers must check Success first.
    /// </summary>
    public static OcrPageResult Fail(string error) => new("", Array.Empty<OcrLine>(), "", false, error);
}

/// <summary>识别出的一行文字及其在图片中的像素位置。</summary>
public sealed record OcrLine(string Text, double X, double Y, double Width, double Height);
