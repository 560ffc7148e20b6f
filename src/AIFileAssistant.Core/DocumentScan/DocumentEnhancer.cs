/*
 * Produces an enhanced grayscale version of an image for the chosen filter mode. None returns the
 * same instance. Every other mode converts to gray, then either stretches contrast or binarizes
 * against a local mean. The denoise mode also paints small black blocks white, and the result is
 * rebuilt as opaque RGBA.
 */
namespace AIFileAssistant.Core.DocumentScan;

/// <summary>文档增强：灰度拉伸对比度、局部自适应二值化、去除孤立噪点。</summary>
internal static class DocumentEnhancer
{
    private const int Sensitivity = 15;

    public static RgbaImage Apply(RgbaImage image, DocumentFilterMode mode)
    {
        if (mode == DocumentFilterMode.None) return image;
        int w = image.Width, h = image.Height;
        var gray = image.ToGray();
        if (mode == DocumentFilterMode.GrayscaleEnhance)
        {
            Stretch(gray);
        }
        else
        {
            Binarize(gray, w, h);
            if (mode == DocumentFilterMode.MonoThresholdDenoise) RemoveSpecks(gray, w, h);
        }
        return RgbaImage.FromGray(w, h, gray);
    }

    /// <summary>把第 1 与第 99 百分位之间的亮度拉满到 0–255。</summary>
    private static void Stretch(byte[] gray)
    {
        var hist = new int[256];
        foreach (var g in gray) hist[g]++;
        // Ranks are 0-based. Example: 10000 pixels give ranks 100 and 9899; with under 100 pixels
        // they are the minimum and the maximum.
        int low = Percentile(hist, gray.Length / 100), high = Percentile(hist, gray.Length - gray.Length / 100 - 1);
        // A flat histogram has nothing to stretch and would divide by zero.
        if (high <= low) return;
        for (int i = 0; i < gray.Length; i++)
        {
            gray[i] = (byte)Math.Clamp((gray[i] - low) * 255 / (high - low), 0, 255);
        }
    }

    private static int Percentile(int[] hist, int rank)
    {
        int value = 0, seen = hist[0];
        while (seen <= rank) seen += hist[++value];
        return value;
    }

    /// <summary>比周围窗口平均亮度暗 15% 以上的像素记为黑（Bradley 自适应阈值），其余为白。</summary>
    private static void Binarize(byte[] gray, int w, int h)
    {
        var integral = new long[(w + 1) * (h + 1)];
        for (int y = 0; y < h; y++)
        {
            long row = 0;
            for (int x = 0; x < w; x++)
            {
                row += gray[y * w + x];
                integral[(y + 1) * (w + 1) + x + 1] = integral[y * (w + 1) + x + 1] + row;
            }
        }
        // The window radius is a sixteenth of the short side, at least 4, and it is clipped at the
        // image edges. count is the clipped area.
        int r = Math.Max(4, Math.Min(w, h) / 16);
        for (int y = 0; y < h; y++)
        {
            int y0 = Math.Max(0, y - r), y1 = Math.Min(h, y + r + 1);
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - r), x1 = Math.Min(w, x + r + 1);
                long sum = integral[y1 * (w + 1) + x1] - integral[y0 * (w + 1) + x1] - integral[y1 * (w + 1) + x0] + integral[y0 * (w + 1) + x0];
                long count = (long)(x1 - x0) * (y1 - y0);
                int i = y * w + x;
                // Integer form of gray < mean × 0.85. Example: with a mean of 200, 169 becomes
                // black and 170 white. Overwriting gray does not affect later windows, because the
                // sums come from the integral image.
                gray[i] = gray[i] * count * 100 < sum * (100 - Sensitivity) ? (byte)0 : (byte)255;
            }
        }
    }

    /// <summary>把面积很小的黑色连通块（噪点）涂白。</summary>
    private static void RemoveSpecks(byte[] mono, int w, int h)
    {
        // Example: 3000×4000 gives 12000000/150000 = 80, so black blocks of up to 80 pixels turn
        // white.
        int limit = Math.Max(3, w * h / 150_000);
        var labels = DocumentDetector.Label(Array.ConvertAll(mono, g => g == 0), w, h, out var sizes);
        for (int i = 0; i < mono.Length; i++)
        {
            if (labels[i] > 0 && sizes[labels[i] - 1] <= limit) mono[i] = 255;
        }
    }
}
