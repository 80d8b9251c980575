using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media.Imaging;

namespace DesktopIcons.Theming;

/// <summary>Thumbnails obtained the way Explorer obtains them: the Shell's own
/// image factory (IShellItemImageFactory), which returns what the shell would
/// show for the path, scaled however it chooses. No installation-specific
/// path appears anywhere; callers pass whatever path they hold.
///
/// Results are memoized. Identical inputs return the same frozen bitmap, so
/// the cache is exact, not approximate.</summary>
public static class ShellIcons
{
    /// <summary>Forgets every measured thumbnail, so the next request reads
    /// the present state.</summary>
    public static void ClearCache()
    {
        using (CacheLock.EnterScope())
        {
            Cache.Clear();
        }
    }

    private const int SIIGBF_RESIZETOFIT = 0x00;
    private const int SIIGBF_ICONONLY = 0x04;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHDefExtractIcon(string iconFile, int index, uint flags,
        out nint large, out nint small, uint sizes);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, nint bindCtx,
        ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint h, int size, out BITMAP bm);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines,
        byte[] bits, ref BITMAPINFOHEADER info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint h);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint dc);

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot, yHotspot;
        public nint hbmMask, hbmColor;
    }

    /// <summary>
    /// The key is case-sensitive, so "C:\a" and "c:\A" are cached separately. Null results are
    /// cached too, and a failed item stays null until ClearCache runs.
    /// </summary>
    private static readonly Dictionary<(string, int, bool), BitmapSource?> Cache = new();
    private static readonly Lock CacheLock = new();

    /// <summary>A thumbnail for any folder-relative or absolute path the shell
    /// knows. Returns null when the item has no image (broken shortcuts, files no
    /// application owns).</summary>
    public static BitmapSource? Get(string parsingName, int size, bool iconOnly = false)
    {
        lock (CacheLock)
        {
            if (Cache.TryGetValue((parsingName, size, iconOnly), out var hit)) return hit;
        }

        BitmapSource? result = null;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            // PreserveSig = false turns a failing HRESULT into an exception, which the catch below
            // records as no image.
            SHCreateItemFromParsingName(parsingName, nint.Zero, ref iid, out var item);
            var factory = (IShellItemImageFactory)item;

            var sz = new SIZE { cx = size, cy = size };
            // A nonzero HRESULT leaves result null, and that null is cached like any other answer.
            if (factory.GetImage(sz, iconOnly ? SIIGBF_ICONONLY : SIIGBF_RESIZETOFIT,
                    out var hbmp) == 0)
            {
                // The caller owns the returned HBITMAP. FromHBitmap copies the pixels out first,
                // so the handle can be deleted right after.
                try { result = FromHBitmap(hbmp); }
                finally { DeleteObject(hbmp); }
            }
            Marshal.ReleaseComObject(item);
        }
        catch (Exception ex) when (ex is COMException or FileNotFoundException or
                                      ArgumentException or UnauthorizedAccessException)
        {
            // Some items refuse to render (locked files, unresolved shortcuts,
            // protected folders); they are remembered as having no image.
            result = null;
        }

        lock (CacheLock) Cache[(parsingName, size, iconOnly)] = result;
        return result;
    }

    /// <summary>Copies a GDI bitmap into a frozen BitmapSource, keeping its
    /// transparency when the bitmap carries an alpha channel.</summary>
    private static BitmapSource? FromHBitmap(nint hbitmap)
    {
        if (GetObject(hbitmap, Marshal.SizeOf<BITMAP>(), out var bm) == 0 ||
            bm.bmWidth <= 0 || bm.bmHeight <= 0)
            return null;

        // A bitmap may report a negative height when its rows run top-down.
        int w = bm.bmWidth, h = System.Math.Abs(bm.bmHeight);
        var info = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = -h, // top-down rows
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0, // BI_RGB
        };
        // At 32 bits per pixel, every row is already DWORD-aligned, so the stride is exactly w * 4
        // with no padding.
        var pixels = new byte[w * h * 4];

        nint dc = GetDC(nint.Zero);
        try
        {
            // Usage 0 is DIB_RGB_COLORS. A zero return means no scan lines were copied.
            if (GetDIBits(dc, hbitmap, 0, (uint)h, pixels, ref info, 0) == 0) return null;
        }
        finally { ReleaseDC(nint.Zero, dc); }

        // When a source provides an alpha channel, honor it. Only when every
        // alpha byte reads zero is the bitmap treated as opaque.
        bool hasAlpha = false;
        // The scan stops at the first nonzero alpha byte. Bitmaps whose alpha bytes are all zero
        // are shown as Bgr32, because as Pbgra32 they would render fully transparent.
        for (int i = 3; i < pixels.Length && !hasAlpha; i += 4)
            hasAlpha = pixels[i] != 0;

        var bmp = BitmapSource.Create(w, h, 96, 96,
            hasAlpha ? System.Windows.Media.PixelFormats.Pbgra32
                     : System.Windows.Media.PixelFormats.Bgr32,
            null, pixels, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Extracts the icon at an icon location (a file and an index, as
    /// shortcuts carry them) at the requested size.</summary>
    public static BitmapSource? FromLocation(string file, int index, int size = 256)
    {
        // Icon locations may arrive quoted or containing environment variables, and
        // SHDefExtractIcon accepts neither.
        file = Environment.ExpandEnvironmentVariables(file.Trim('"'));
        const uint SMALL_SIZE = 0x00100000; // small icon size (16) in the high word

        // The low word holds the large size and the high word the small size. With size 256 that
        // is 0x00100100.
        if (SHDefExtractIcon(file, index, 0,
                out var large, out var small, SMALL_SIZE | (uint)size) != 0 ||
            large == nint.Zero)
            return null;

        try
        {
            // If GetIconInfo fails, ii is cleared so both handles read zero and nothing is deleted
            // below.
            if (!GetIconInfo(large, out var ii))
                ii = default;

            try
            {
                return ii.hbmColor != nint.Zero ? FromHBitmap(ii.hbmColor) : null;
            }
            finally
            {
                // GetIconInfo hands back its own copies of the mask and colour bitmaps, and the
                // caller must delete them.
                if (ii.hbmColor != nint.Zero) DeleteObject(ii.hbmColor);
                if (ii.hbmMask != nint.Zero) DeleteObject(ii.hbmMask);
            }
        }
        finally
        {
            DestroyIcon(large);
            if (small != nint.Zero) DestroyIcon(small);
        }
    }

    /// <summary>Reframes an icon whose artwork stands inside a margin of
    /// transparency: the visible part is scaled up to fill a 256px square, so
    /// it reads as a tight, full-bleed icon. Images that already fill their
    /// frame, are fully transparent, or carry no alpha come back unchanged.</summary>
    public static BitmapSource Trim(BitmapSource image)
    {
        // Formats without alpha, including the Bgr32 that FromHBitmap produces, cannot show a
        // transparent margin.
        if (image.Format != System.Windows.Media.PixelFormats.Pbgra32 &&
            image.Format != System.Windows.Media.PixelFormats.Bgra32)
            return image;

        int w = image.PixelWidth, h = image.PixelHeight;
        var pixels = new byte[w * h * 4];
        image.CopyPixels(pixels, w * 4, 0);

        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (pixels[(y * w + x) * 4 + 3] > 12)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }

        // maxX stays at -1 only when no pixel passed the threshold.
        if (maxX < 0) return image; // fully transparent
        int side = System.Math.Max(maxX - minX + 1, maxY - minY + 1);
        // A box within 2 pixels of the frame counts as already filling it.
        if (side >= System.Math.Max(w, h) - 2) return image; // already full bleed

        const int outSize = 256;
        // The max coordinates are inclusive, hence the +1. Visible pixels 64 to 191 give a centre
        // of 128.
        double cx = (minX + maxX + 1) / 2.0, cy = (minY + maxY + 1) / 2.0;
        var visual = new System.Windows.Media.DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            // Scale the whole source so the bounding square of the visible
            // pixels fills the output, centered on that square.
            double scale = outSize / (double)side;
            // With 256×256 input and visible pixels 64 to 191, side is 128 and scale is 2. The
            // draw rect starts at -128 and is 512 wide, so pixel 64 lands at 0 and pixel 192 lands
            // at 256.
            ctx.DrawImage(image, new System.Windows.Rect(128 - cx * scale, 128 - cy * scale,
                w * scale, h * scale));
        }
        // Output is always 256×256, whatever the source size, so small icons are scaled up.
        var result = new System.Windows.Media.Imaging.RenderTargetBitmap(
            outSize, outSize, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        result.Render(visual);
        result.Freeze();
        return result;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter,
                   biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out nint phbm);
    }
}
