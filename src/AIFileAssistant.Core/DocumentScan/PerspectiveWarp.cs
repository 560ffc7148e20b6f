/*
 * Maps a four-cornered region of a source image onto an upright rectangle. Warp sizes the output
 * from the corner distances and solves a homography from the output corners to the source corners.
 * For each output pixel it projects the pixel centre into the source and blends the four nearest
 * source pixels.
 */
using System.Numerics;

namespace AIFileAssistant.Core.DocumentScan;

/// <summary>透视矫正：把四边形区域按单应变换拉成正置矩形，双线性取样。</summary>
internal static class PerspectiveWarp
{
    /// <summary>corners 依次为左上、右上、右下、左下；结果宽高取对边中较长的一条。</summary>
    public static RgbaImage Warp(RgbaImage source, Vector2[] corners)
    {
        int w = Side(corners[0], corners[1], corners[3], corners[2]);
        int h = Side(corners[0], corners[3], corners[1], corners[2]);
        // The mapping runs from output to source, so every output pixel gets exactly one sample
        // and no holes appear.
        var m = Homography([new(0, 0), new(w, 0), new(w, h), new(0, h)], corners);
        var result = new RgbaImage(w, h);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                double u = x + 0.5, v = y + 0.5, d = m[6] * u + m[7] * v + 1;
                // Adding and subtracting 0.5 converts between pixel indices and pixel centres. d
                // is the projective divisor.
                double sx = (m[0] * u + m[1] * v + m[2]) / d - 0.5, sy = (m[3] * u + m[4] * v + m[5]) / d - 0.5;
                Sample(source, sx, sy, result.Pixels, (y * w + x) * 4);
            }
        }
        return result;
    }

    private static int Side(Vector2 a, Vector2 b, Vector2 c, Vector2 d) =>
        Math.Max(1, (int)Math.Round(Math.Max(Vector2.Distance(a, b), Vector2.Distance(c, d))));

    /// <summary>解 8 元线性方程组，得到把 from 四点映到 to 四点的单应矩阵（前 8 项，第 9 项为 1）。</summary>
    private static double[] Homography(Vector2[] from, Vector2[] to)
    {
        var rows = new double[8][];
        for (int i = 0; i < 4; i++)
        {
            double u = from[i].X, v = from[i].Y, x = to[i].X, y = to[i].Y;
            rows[2 * i] = [u, v, 1, 0, 0, 0, -u * x, -v * x, x];
            rows[2 * i + 1] = [0, 0, 0, u, v, 1, -u * y, -v * y, y];
        }
        for (int col = 0; col < 8; col++)
        {
            // Gauss-Jordan elimination with partial pivoting: the largest entry in col is swapped
            // up, then col is cleared from every other row. This leaves each unknown as its
            // right-hand side over its diagonal entry.
            int pivot = Enumerable.Range(col, 8 - col).MaxBy(r => Math.Abs(rows[r][col]));
            (rows[col], rows[pivot]) = (rows[pivot], rows[col]);
            for (int r = 0; r < 8; r++)
            {
                if (r == col) continue;
                double f = rows[r][col] / rows[col][col];
                for (int c = col; c < 9; c++) rows[r][c] -= f * rows[col][c];
            }
        }
        return Enumerable.Range(0, 8).Select(r => rows[r][8] / rows[r][r]).ToArray();
    }

    private static void Sample(RgbaImage image, double x, double y, byte[] target, int offset)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        // Index clamps coordinates, so samples past the edge repeat border pixels. All four
        // channels, alpha included, are interpolated.
        int p00 = Index(image, x0, y0), p10 = Index(image, x0 + 1, y0);
        int p01 = Index(image, x0, y0 + 1), p11 = Index(image, x0 + 1, y0 + 1);
        var px = image.Pixels;
        for (int c = 0; c < 4; c++)
        {
            double top = px[p00 + c] + (px[p10 + c] - px[p00 + c]) * fx;
            double bottom = px[p01 + c] + (px[p11 + c] - px[p01 + c]) * fx;
            target[offset + c] = (byte)Math.Round(top + (bottom - top) * fy);
        }
    }

    private static int Index(RgbaImage image, int x, int y) =>
        (Math.Clamp(y, 0, image.Height - 1) * image.Width + Math.Clamp(x, 0, image.Width - 1)) * 4;
}
