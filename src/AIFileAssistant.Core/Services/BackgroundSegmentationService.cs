/*
 * Removes image backgrounds with a saliency mask. Both public methods choose an optional
 * background drawer and hand it to CutOutAsync, which loads the image through SkiaImage.Transform
 * and predicts a mask. It clears the pixels under the threshold and then either returns the
 * cut-out as it is or draws it over a new canvas. The ONNX session is created once, under a lock,
 * and shared by every call on the instance.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using Microsoft.ML.OnnxRuntime;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 本地抠图：ONNX Runtime 运行 u2netp 显著性分割模型（输入 1×3×320×320 归一化 RGB，第一个输出为 1×1×320×320 掩码），
/// 掩码拉回原图尺寸后按阈值去掉背景，可留透明、铺纯色或换成另一张背景图。结果一律存为 PNG。
/// </summary>
public sealed class BackgroundSegmentationService
{
    /// <summary>
    /// Side length of the model input and of the mask; all mask indexing assumes a row-major
    /// Side×Side layout.
    /// </summary>
    private const int Side = 320;
    /// <summary>
    /// Per-channel mean and standard deviation used in Predict as (byte/255 − Mean[c]) / Std[c],
    /// indexed by the byte position c within each 4-byte pixel.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// <summary>
    /// Serialises the lazy creation of _session so concurrent calls never build two sessions.
    /// </summary>
    private readonly object _gate = new();
    private InferenceSession? _session;

    /// <param name="modelPath">模型文件；null 时为程序目录下的 models/u2netp.onnx。</param>
    public BackgroundSegmentationService(string? modelPath)
    {
        // Models folder under the application base directory when no path is given.
        ModelPath = modelPath ?? Path.Combine(AppContext.BaseDirectory, "models", "u2netp.onnx");
    }

    public string ModelPath { get; }

    /// <summary>
    /// Checks only that the file exists; an unreadable model still fails when the session is
    /// created.
    /// </summary>
    public bool IsReady => File.Exists(ModelPath);

    public Task<ImageProcessResult> RemoveBackgroundAsync(string inputPath, string outputDir, BackgroundFill fill, float threshold)
    {
        // Fill values without a colour here map to null, which leaves the background transparent.
        SKColor? color = fill switch
        {
            BackgroundFill.White => SKColors.White,
            BackgroundFill.Gray => new SKColor(128, 128, 128),
            BackgroundFill.Black => SKColors.Black,
            BackgroundFill.Blue => new SKColor(67, 142, 219),
            _ => null
        };
        // A null drawer makes CutOutAsync return the masked image itself, keeping its alpha.
        return CutOutAsync(inputPath, outputDir, threshold, color == null ? null : (canvas, _) => canvas.Clear(color.Value));
    }

    /// <summary>抠出主体后铺到背景图上；背景图等比放大到盖满画面，居中裁掉多余部分。</summary>
    public Task<ImageProcessResult> ReplaceBackgroundAsync(string inputPath, string backgroundPath, string outputDir, float threshold) =>
        CutOutAsync(inputPath, outputDir, threshold, (canvas, size) =>
        {
            // The background is loaded on each call and disposed once drawn.
            using var background = SkiaImage.Load(backgroundPath);
            // Cover scale uses the larger ratio: a 1000×500 canvas and a 400×400 background give
            // max(2.5, 1.25) = 2.5, so it is drawn 1000×1000 at y = −250, cropping 250 px top and
            // bottom.
            var scale = Math.Max(size.Width / background.Width, size.Height / background.Height);
            float w = background.Width * scale, h = background.Height * scale;
            canvas.DrawBitmap(background, SKRect.Create((size.Width - w) / 2, (size.Height - h) / 2, w, h), SkiaImage.Smooth);
        });

    /// <summary>
    /// SkiaImage.Try wraps the whole transform, which always writes PNG so the cleared pixels stay
    /// transparent.
    /// </summary>
    private Task<ImageProcessResult> CutOutAsync(string inputPath, string outputDir, float threshold, Action<SKCanvas, SKSize>? drawBackground) =>
        Task.Run(() => SkiaImage.Try(inputPath, () => SkiaImage.Transform(inputPath, outputDir, ImageTargetFormat.Png, 100, image =>
        {
            // The mask is applied in place first, so compositing below sees the cleared pixels as
            // transparent.
            ApplyMask(image, Predict(image), threshold);
            if (drawBackground == null) return image;
            // New canvas of the same size as the image; the background is drawn first and the
            // cut-out on top.
            var result = SkiaImage.Create(image.Width, image.Height);
            using var canvas = new SKCanvas(result);
            drawBackground(canvas, new SKSize(image.Width, image.Height));
            // The cut-out is drawn unscaled at the origin; only pixels left opaque cover the
            // background.
            canvas.DrawBitmap(image, 0, 0, SKSamplingOptions.Default);
            return result;
        })));

    private InferenceSession Session()
    {
        lock (_gate)
        {
            // A missing model throws on each call and caches nothing, so a model added later is
            // picked up.
            return _session ??= IsReady
                ? new InferenceSession(ModelPath)
                : throw new FileNotFoundException($"未找到分割模型 u2netp.onnx：{ModelPath}");
        }
    }

    /// <summary>缩到 320×320 推理，返回按最小–最大值拉到 0–1 的掩码。</summary>
    private float[] Predict(SKBitmap image)
    {
        // Stretched to 320×320 without keeping the aspect ratio; ApplyMask stretches the mask back
        // the same way.
        using var small = SkiaImage.Scale(image, Side, Side);
        var pixels = small.GetPixelSpan();
        // Planar CHW input: channel c of pixel i goes to c·102400 + i, e.g. the green value of
        // pixel 1 goes to index 102401.
        var input = new float[3 * Side * Side];
        for (var i = 0; i < Side * Side; i++)
        for (var c = 0; c < 3; c++)
            input[c * Side * Side + i] = (pixels[i * 4 + c] / 255f - Mean[c]) / Std[c];

        var session = Session();
        using var options = new RunOptions();
        using var tensor = OrtValue.CreateTensorValueFromMemory(input, [1, 3, Side, Side]);
        // Only the first input and the first output of the model are used.
        using var outputs = session.Run(options, [session.InputNames[0]], [tensor], [session.OutputNames[0]]);
        // Copied out before the output collection is disposed.
        var mask = outputs.First().GetTensorDataAsSpan<float>().ToArray();
        if (mask.Length != Side * Side) throw new InvalidDataException("分割模型的输出不是 320×320 掩码。");

        // Min–max scaling into 0–1; the 1e-6 floor avoids dividing by zero when the mask is
        // constant, in which case every value becomes 0.
        float min = mask.Min(), range = Math.Max(mask.Max() - min, 1e-6f);
        for (var i = 0; i < mask.Length; i++) mask[i] = (mask[i] - min) / range;
        return mask;
    }

    /// <summary>掩码双线性放大到原图，低于阈值的像素变为全透明。</summary>
    private static void ApplyMask(SKBitmap image, float[] mask, float threshold)
    {
        var pixels = image.GetPixelSpan();
        int width = image.Width, height = image.Height;
        for (var y = 0; y < height; y++)
        {
            // Maps the pixel centre into mask coordinates: at height 640, y = 1 gives 1.5·0.5 −
            // 0.5 = 0.25. Clamping keeps edge rows inside 0–319.
            var my = Math.Clamp((y + 0.5f) * Side / height - 0.5f, 0, Side - 1);
            // y1 is clamped to the last row so the bottom edge does not index past the mask.
            int y0 = (int)my, y1 = Math.Min(y0 + 1, Side - 1);
            var fy = my - y0;
            for (var x = 0; x < width; x++)
            {
                var mx = Math.Clamp((x + 0.5f) * Side / width - 0.5f, 0, Side - 1);
                int x0 = (int)mx, x1 = Math.Min(x0 + 1, Side - 1);
                var fx = mx - x0;
                // Horizontal interpolation on the upper and lower mask rows; the vertical blend is
                // done in the comparison below.
                var top = mask[y0 * Side + x0] + (mask[y0 * Side + x1] - mask[y0 * Side + x0]) * fx;
                var bottom = mask[y1 * Side + x0] + (mask[y1 * Side + x1] - mask[y1 * Side + x0]) * fx;
                // Pixels below the threshold become all-zero bytes; pixels at or above it are left
                // untouched, so edges are hard rather than feathered.
                if (top + (bottom - top) * fy < threshold) pixels.Slice((y * width + x) * 4, 4).Clear();
            }
        }
    }
}
