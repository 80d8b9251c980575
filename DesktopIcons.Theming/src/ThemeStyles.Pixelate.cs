using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopIcons.Theming;

public static partial class ThemeStyles
{
    /// <summary>
    /// Pixel art from a small render: each of its pixels becomes one hard-edged square block of a
    /// size-pixel image, where a smooth blow-up would blur the grid away. Alpha keeps levels
    /// steps, so edges are stepped too. Colours snap to the nearest of the palette's, so a cursor
    /// keeps its few tones; with an empty palette each channel keeps levels steps instead, so a
    /// picture's own colours survive.
    /// </summary>
    public static BitmapSource Pixelate(BitmapSource src, int size, int levels, Rgb[] palette)
    {
        // Straight rather than premultiplied colour, so snapping compares colours as they look.
        FormatConvertedBitmap straight = new(src, PixelFormats.Bgra32, null, 0);
        int w = straight.PixelWidth, h = straight.PixelHeight;
        var px = new byte[w * h * 4];
        straight.CopyPixels(px, w * 4, 0);
        Snap(px, levels, palette);
        var bmp = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, Blow(px, w, h, size), size * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Snaps BGRA pixels in place: alpha to levels steps, colour to the palette or, with none, to levels steps.</summary>
    internal static void Snap(byte[] bgra, int levels, Rgb[] palette)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            bgra[i + 3] = Level(bgra[i + 3], levels);
            if (palette.Length == 0)
            {
                for (int c = 0; c < 3; c++) bgra[i + c] = Level(bgra[i + c], levels);
                continue;
            }
            int b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
            var near = palette.MinBy(p => (p.B - b) * (p.B - b) + (p.G - g) * (p.G - g) + (p.R - r) * (p.R - r));
            (bgra[i], bgra[i + 1], bgra[i + 2]) = (near.B, near.G, near.R);
        }
    }

    /// <summary>Nearest-neighbour scale of a w by h BGRA image to size by size: every output pixel copies the cell it falls in.</summary>
    internal static byte[] Blow(byte[] bgra, int w, int h, int size)
    {
        var big = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                Array.Copy(bgra, (y * h / size * w + x * w / size) * 4, big, (y * size + x) * 4, 4);
        return big;
    }

    /// <summary>The nearest of levels evenly spaced values from 0 to 255: 6 levels are 0, 51, 102, 153, 204, 255.</summary>
    private static byte Level(byte v, int levels) =>
        (byte)(Math.Round(v * (levels - 1) / 255.0) * 255 / (levels - 1));
}
