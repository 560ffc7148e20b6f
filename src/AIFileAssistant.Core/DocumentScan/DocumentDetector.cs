/*
 * Finds a sheet of paper in a photo and returns its four corners in source pixels. FindCorners
 * box-averages the image down to roughly WorkSize on the long side and splits bright from dark
 * with Otsu's threshold. It then keeps the largest 8-connected bright block and wraps that block's
 * row extents in a convex hull. The largest quadrilateral inscribed in the hull is kept only if it
 * is big, fills most of the hull and stays off the border. DocumentEnhancer also reuses Label.
 */
using System.Numerics;

namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// 在缩小的灰度图上按大津阈值分出亮的纸张，取最大连通块的凸包中面积最大的内接四边形作为四角。
/// </summary>
internal static class DocumentDetector
{
    private const int WorkSize = 512;
    private const double MinContrast = 40;

    /// <summary>纸张四角（左上、右上、右下、左下，原图像素坐标）；找不到像纸张的四边形时为 null。</summary>
    public static Vector2[]? FindCorners(RgbaImage image)
    {
        // The integer scale factor is the long side divided by WorkSize, rounded up. Example:
        // 4000×3000 gives (4000+511)/512 = 8, so the working image is 500×375 and leftover edge
        // pixels are dropped.
        int s = Math.Max(1, (Math.Max(image.Width, image.Height) + WorkSize - 1) / WorkSize);
        int w = image.Width / s, h = image.Height / s;
        if (w < 8 || h < 8) return null;

        var gray = Downscale(image.ToGray(), image.Width, w, h, s);
        int t = Otsu(gray, out double contrast);
        if (contrast < MinContrast) return null;
        var labels = Label(Array.ConvertAll(gray, g => g > t), w, h, out var sizes);
        // Block ids start at 1, hence the +1. The contrast check guarantees that a threshold with
        // pixels above it was chosen, so sizes is not empty.
        int sheet = sizes.IndexOf(sizes.Max()) + 1;

        var points = new List<Vector2>();
        for (int y = 0; y < h; y++)
        {
            // These are the leftmost and rightmost sheet pixels in row y. LastIndexOf searches
            // backward from the row's last cell.
            int left = Array.IndexOf(labels, sheet, y * w, w), right = Array.LastIndexOf(labels, sheet, y * w + w - 1, w);
            if (left < 0) continue;
            left -= y * w;
            // This moves right to the pixel's right edge (x + 1). Adding both the top and bottom
            // edges makes the hull cover whole pixels.
            right -= y * w - 1;
            points.AddRange([new(left, y), new(left, y + 1), new(right, y), new(right, y + 1)]);
        }

        var hull = ConvexHull(points);
        var quad = LargestQuad(hull);
        // Rejects quads under 10% of the working image, and quads covering under 90% of the hull,
        // where the bright region is not four-sided.
        if (quad is null || Area(quad) < 0.1f * w * h || Area(quad) < 0.9f * Area(hull.ToArray())) return null;
        // A corner within one pixel of the frame means the sheet likely runs off the photo.
        if (quad.Any(p => p.X <= 1 || p.Y <= 1 || p.X >= w - 1 || p.Y >= h - 1)) return null;
        return Order(quad).Select(p => p * s).ToArray();
    }

    /// <summary>8 连通标记：返回每像素的块号（0 为背景，块号从 1 起），sizes[块号-1] 为该块像素数。</summary>
    internal static int[] Label(bool[] mask, int w, int h, out List<int> sizes)
    {
        var labels = new int[mask.Length];
        var stack = new Stack<int>();
        sizes = new List<int>();
        // Flood fill with an explicit stack. Pixels are labelled when pushed, so none is pushed
        // twice, and count grows once per pop.
        for (int start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || labels[start] != 0) continue;
            int id = sizes.Count + 1, count = 0;
            labels[start] = id;
            stack.Push(start);
            while (stack.TryPop(out int p))
            {
                count++;
                int px = p % w, py = p / w;
                for (int ny = Math.Max(0, py - 1); ny <= Math.Min(h - 1, py + 1); ny++)
                {
                    for (int nx = Math.Max(0, px - 1); nx <= Math.Min(w - 1, px + 1); nx++)
                    {
                        int q = ny * w + nx;
                        if (mask[q] && labels[q] == 0)
                        {
                            labels[q] = id;
                            stack.Push(q);
                        }
                    }
                }
            }
            sizes.Add(count);
        }
        return labels;
    }

    private static byte[] Downscale(byte[] gray, int stride, int w, int h, int s)
    {
        var small = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int sum = 0;
                for (int dy = 0; dy < s; dy++)
                {
                    for (int dx = 0; dx < s; dx++) sum += gray[(y * s + dy) * stride + x * s + dx];
                }
                small[y * w + x] = (byte)(sum / (s * s));
            }
        }
        return small;
    }

    /// <summary>大津阈值；contrast 为两类平均亮度之差（整图一色时为 0）。</summary>
    private static int Otsu(byte[] gray, out double contrast)
    {
        var hist = new long[256];
        foreach (var g in gray) hist[g]++;
        double total = gray.Length, sumAll = Enumerable.Range(0, 256).Sum(i => i * (double)hist[i]);
        double countLow = 0, sumLow = 0, best = -1;
        int threshold = 0;
        contrast = 0;
        // t stops at 254 because t = 255 would leave the high class empty. Skipping the division
        // by total squared does not change which t wins.
        for (int t = 0; t < 255; t++)
        {
            countLow += hist[t];
            sumLow += t * (double)hist[t];
            double countHigh = total - countLow;
            if (countLow == 0 || countHigh == 0) continue;
            double meanLow = sumLow / countLow, meanHigh = (sumAll - sumLow) / countHigh;
            double between = countLow * countHigh * (meanHigh - meanLow) * (meanHigh - meanLow);
            if (between > best)
            {
                (best, threshold, contrast) = (between, t, meanHigh - meanLow);
            }
        }
        return threshold;
    }

    private static List<Vector2> ConvexHull(List<Vector2> points)
    {
        var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (sorted.Count < 3) return sorted;
        var hull = new List<Vector2>();
        foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
        {
            int floor = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= floor + 2 && Cross(hull[^1] - hull[^2], p - hull[^2]) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    private static Vector2[]? LargestQuad(List<Vector2> hull)
    {
        int n = hull.Count;
        Vector2[]? quad = null;
        float best = 0;
        for (int i = 0; i < n; i++)
        {
            // Each diagonal (i, k) leaves at least one vertex on both sides. The two best apex
            // areas add up to twice the quad's area. With fewer than four hull vertices no k
            // qualifies, and the result is null.
            for (int k = i + 2; k <= i + n - 2 && k < n; k++)
            {
                var (j, a1) = Apex(hull, i, k);
                var (l, a2) = Apex(hull, k, i + n);
                if (a1 + a2 > best)
                {
                    best = a1 + a2;
                    quad = [hull[i], hull[j], hull[k], hull[l]];
                }
            }
        }
        return quad;
    }

    /// <summary>凸包上 from 与 to 之间离弦最远的点及其三角形面积的两倍。</summary>
    private static (int Index, float Area) Apex(List<Vector2> hull, int from, int to)
    {
        int n = hull.Count, best = (from + 1) % n;
        Vector2 a = hull[from % n], b = hull[to % n];
        float area = 0;
        for (int m = from + 1; m < to; m++)
        {
            float t = Math.Abs(Cross(b - a, hull[m % n] - a));
            if (t > area) (area, best) = (t, m % n);
        }
        return (best, area);
    }

    /// <summary>排成视觉上的顺时针，并从上边（最接近水平向右的边）的起点开始。</summary>
    private static IEnumerable<Vector2> Order(Vector2[] quad)
    {
        // With y pointing down, a positive shoelace area is visually clockwise, so a negative one
        // is reversed.
        if (SignedArea(quad) < 0) Array.Reverse(quad);
        // The edge whose direction points most to the right is the top edge. Example: for TL(0,0),
        // TR(1,0), BR(1,1), BL(0,1) that is edge 0→1, so the output starts at top-left.
        int start = Enumerable.Range(0, 4).MaxBy(i => Vector2.Normalize(quad[(i + 1) % 4] - quad[i]).X);
        return Enumerable.Range(start, 4).Select(i => quad[i % 4]);
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private static float SignedArea(Vector2[] polygon) =>
        Enumerable.Range(0, polygon.Length).Sum(i => Cross(polygon[i], polygon[(i + 1) % polygon.Length])) / 2;

    private static float Area(Vector2[] polygon) => Math.Abs(SignedArea(polygon));
}
