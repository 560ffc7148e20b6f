/*
 * RGBA pixel buffer used by the scan code, with conversion to one-byte gray and back to opaque
 * RGBA.
 */
namespace AIFileAssistant.Core.DocumentScan;

/// <summary>内存中的 RGBA 图像：每像素 4 字节，逐行排列。</summary>
internal sealed record RgbaImage(int Width, int Height, byte[] Pixels)
{
    /// <summary>
    /// The new buffer starts zeroed, which is transparent black.
    /// </summary>
    public RgbaImage(int width, int height) : this(width, height, new byte[width * height * 4])
    {
    }

    /// <summary>每像素一字节的亮度。</summary>
    public byte[] ToGray()
    {
        var gray = new byte[Width * Height];
        for (int i = 0, p = 0; i < gray.Length; i++, p += 4)
        {
            // The weights sum to 1000, so white stays 255. Alpha is ignored and the division
            // truncates.
            gray[i] = (byte)((Pixels[p] * 299 + Pixels[p + 1] * 587 + Pixels[p + 2] * 114) / 1000);
        }
        return gray;
    }

    public static RgbaImage FromGray(int width, int height, byte[] gray)
    {
        var image = new RgbaImage(width, height);
        for (int i = 0, p = 0; i < gray.Length; i++, p += 4)
        {
            image.Pixels[p] = image.Pixels[p + 1] = image.Pixels[p + 2] = gray[i];
            image.Pixels[p + 3] = 255;
        }
        return image;
    }
}
