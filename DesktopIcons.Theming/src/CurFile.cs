using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopIcons.Theming;

/// <summary>
/// Windows cursor containers. .cur is the static icon format with a hotspot; .ani is
/// a RIFF file of the same icons with per-frame timing, which is how Windows plays
/// an animated pointer without any draw call of our own.
/// </summary>
internal static class CurFile
{
    public static byte[] Write(IEnumerable<(BitmapSource Image, Point Hotspot)> images)
    {
        // Only the width is kept, so each image is assumed square.
        var dibs = images.Select(i => (Data: Dib(i.Image), i.Image.PixelWidth, i.Hotspot)).ToList();
        using MemoryStream ms = new();
        using BinaryWriter w = new(ms);
        w.Write((ushort)0);                        //  reserved
        w.Write((ushort)2);                        //  cursor
        w.Write((ushort)dibs.Count);
        // Image data begins after the 6-byte header and the 16-byte entries. Five images start at
        // 86.
        int dataAt = 6 + dibs.Count * 16;
        foreach (var (data, size, hot) in dibs)
        {
            // A value of 256 or more is stored as 0, the format's code for 256.
            w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)0);
            w.Write((byte)0);
            // The hotspot must already be whole and non-negative, since it is cast straight to
            // ushort.
            w.Write((ushort)hot.X);
            w.Write((ushort)hot.Y);                //  hotspot takes the planes/bit count slots in cursors
            w.Write(data.Length);
            w.Write(dataAt);
            dataAt += data.Length;
        }
        foreach (var (data, _, _) in dibs) { w.Write(data); }
        return ms.ToArray();
    }

    /// <summary>
    /// 32-bit BGRA DIB: bitmap info header, XOR image bottom-up, then a 1bpp AND mask.
    /// </summary>
    private static byte[] Dib(BitmapSource image)
    {
        FormatConvertedBitmap fc = new(image, PixelFormats.Bgra32, null, 0);
        int w = fc.PixelWidth, h = fc.PixelHeight;
        byte[] px = new byte[w * h * 4];
        fc.CopyPixels(px, w * 4, 0);

        // Mask rows are 1 bpp padded to 4 bytes. A width of 48 needs 8 bytes.
        int maskStride = ((w + 31) / 32) * 4;
        using MemoryStream ms = new();
        using BinaryWriter wr = new(ms);
        wr.Write(40);              //   bytes in the info header
        wr.Write(w);
        // The declared height is doubled because the image and mask are stacked.
        wr.Write(h * 2);           //   height counts XOR + AND per spec
        wr.Write((ushort)1);       //   planes
        wr.Write((ushort)32);      //   bit count
        wr.Write(0);               //   compression
        // A 32 px image gives 4096 + 4 × 32 = 4224 bytes.
        wr.Write(px.Length + maskStride * h);  //  size image
        wr.Write(0); wr.Write(0); wr.Write(0); wr.Write(0);  // x/y ppm, clr used/important

        for (int y = h - 1; y >= 0; y--)       //   XOR image, bottom-up
        {
            wr.Write(px, y * w * 4, w * 4);
        }
        for (int y = h - 1; y >= 0; y--)       //   AND mask: set where fully transparent
        {
            byte[] mask = new byte[maskStride];
            for (int x = 0; x < w; x++)
            {
                // Byte 3 of each BGRA pixel is alpha.
                if (px[(y * w + x) * 4 + 3] == 0)
                {
                    // Mask bits fill each byte from its most significant bit.
                    mask[x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
            wr.Write(mask);
        }
        return ms.ToArray();
    }
}

/// <summary>
/// Animated cursor container. The RIFF size is written once the body with all
/// frames is built.
/// </summary>
internal static class AniFile
{
    public static byte[] Write(IReadOnlyList<byte[]> frames, int jiffiesPerFrame)
    {
        using MemoryStream body = new();
        // The stream is left open so the body can still be read after disposal flushes the writer.
        using (BinaryWriter w = new(body, System.Text.Encoding.UTF8, true))
        {
            w.Write("ACON"u8);
            w.Write("anih"u8);
            // The chunk size and the header's own size field are both 36.
            w.Write(36);
            w.Write(36);
            w.Write(frames.Count);
            w.Write(frames.Count);         //   number of steps == number of frames
            w.Write(0);                    //   width/height
            w.Write(0);
            w.Write(0);                    //   bit count
            w.Write(0);                    //   planes
            w.Write(jiffiesPerFrame);      //   display rate, jiffies
            w.Write(1);                    //   AF_ICON

            // The size counts the "fram" tag plus, for each frame, the 8-byte chunk header, its
            // data and one pad byte when the length is odd.
            int listSize = 4 + frames.Sum(f => 8 + f.Length + (f.Length & 1));
            w.Write("LIST"u8);
            w.Write(listSize);
            w.Write("fram"u8);
            foreach (byte[] f in frames)
            {
                w.Write("icon"u8);
                w.Write(f.Length);
                w.Write(f);
                if ((f.Length & 1) == 1)   //   RIFF chunks are word aligned
                {
                    w.Write((byte)0);
                }
            }
        }

        using MemoryStream ms = new();
        using BinaryWriter outer = new(ms);
        outer.Write("RIFF"u8);
        // The RIFF size excludes its own 8-byte tag and length.
        outer.Write((int)body.Length);
        outer.Write(body.ToArray());
        return ms.ToArray();
    }
}
