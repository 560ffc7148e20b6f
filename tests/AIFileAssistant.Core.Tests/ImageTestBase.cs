/*
 * Gives image tests a way to build and inspect files in the per-test temp directory. Draw runs a
 * painting action, such as one built by Fill or Noise, on a new bitmap and encodes it to a file
 * there. Pixel decodes a file back to read one pixel. WithExif splices a hand-built Exif segment
 * into JPEG bytes, so services can be tested on photos with an orientation tag.
 */
using System.Text;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

/// <summary>图片类测试的公共部分：临时目录，以及在里面画图、读像素。</summary>
public abstract class ImageTestBase : TempDirectoryTest
{
    protected string Draw(string name, int width, int height, Action<SKCanvas> paint,
        SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100)
    {
        using var bitmap = new SKBitmap(width, height);
        // The canvas is scoped to the painting, so it is released before the bitmap is encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            paint(canvas);
        }
        var path = Path.Combine(Dir, name);
        // Quality only affects lossy formats such as JPEG; PNG output is lossless whatever is
        // passed.
        using var data = bitmap.Encode(format, quality);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// Clears to the background and then draws the rectangles in the given order, so a later
    /// rectangle paints over an earlier one where they overlap.
    /// </summary>
    protected static Action<SKCanvas> Fill(SKColor background, params (SKRectI Rect, SKColor Color)[] rects) => canvas =>
    {
        canvas.Clear(background);
        foreach (var (rect, color) in rects)
        {
            using var paint = new SKPaint { Color = color };
            canvas.DrawRect(rect, paint);
        }
    };

    /// <summary>
    /// A fixed seed gives the same colours on every run, one point per pixel over width×height, so
    /// neighbouring pixels almost always differ.
    /// </summary>
    protected static Action<SKCanvas> Noise(int width, int height, int seed) => canvas =>
    {
        var random = new Random(seed);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            canvas.DrawPoint(x, y, new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
    };

    /// <summary>
    /// Decodes the whole file on each call, which is fine for the few probes a test makes.
    /// </summary>
    protected static SKColor Pixel(string? path, int x, int y)
    {
        using var bitmap = SKBitmap.Decode(path);
        return bitmap.GetPixel(x, y);
    }

    /// <summary>
    /// 在 JPEG 的 SOI 之后插入 APP1 Exif 段：小端 TIFF 头与一个 IFD0（标签须按升序）；
    /// 字符串写成 ASCII 放在目录之后，ushort 写成内联的 SHORT。
    /// </summary>
    protected static byte[] WithExif(byte[] jpeg, params (ushort Tag, object Value)[] entries)
    {
        // The TIFF body holds an 8-byte header, a 2-byte entry count, 12 bytes per entry, a 4-byte
        // next-IFD offset, and then the string data.
        var tiff = new MemoryStream();
        using (var writer = new BinaryWriter(tiff))
        {
            writer.Write("II*\0"u8);
            writer.Write(8);
            writer.Write((short)entries.Length);
            // This is the first string's offset from the start of the TIFF body; for one entry it
            // is 8 + 2 + 12 + 4 = 26.
            var offset = 8 + 2 + entries.Length * 12 + 4;
            foreach (var (tag, value) in entries)
            {
                writer.Write(tag);
                // A SHORT fits in the 4-byte value field. Writing it as an int puts the value in
                // the low two bytes, padded with zeros, which is correct for little-endian.
                if (value is ushort number)
                {
                    writer.Write((short)3);
                    writer.Write(1);
                    writer.Write((int)number);
                    continue;
                }
                // The ASCII count includes the trailing NUL. The value field holds an offset to
                // the text, and each string moves the offset on by its own length.
                var length = ((string)value).Length + 1;
                writer.Write((short)2);
                writer.Write(length);
                writer.Write(offset);
                offset += length;
            }
            // A next-IFD offset of zero ends the chain after IFD0.
            writer.Write(0);
            // Strings are written in entry order, so they land at the offsets assigned in the loop
            // above.
            foreach (var value in entries.Select(e => e.Value).OfType<string>()) writer.Write(Encoding.ASCII.GetBytes(value + "\0"));
        }
        var body = tiff.ToArray();
        // The segment length counts its own two bytes and the six-byte Exif header but not the
        // marker. For one orientation entry that is 2 + 6 + 26 = 34.
        var size = 2 + 6 + body.Length;
        // Inserted right after the 2-byte SOI marker, with the length big-endian as JPEG requires.
        return [.. jpeg[..2], 0xFF, 0xE1, (byte)(size >> 8), (byte)size, .. "Exif\0\0"u8, .. body, .. jpeg[2..]];
    }
}
