using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopIcons.Theming;

/// <summary>
/// What sits on an icon's tile: a path from the pack, a picture, or the
/// pack's folder artwork.
/// </summary>
public abstract record IconArt
{
    /// <summary>A glyph from the pack, in its own 24x24 path convention.</summary>
    public sealed record Glyph(string PathData) : IconArt;

    /// <summary>An application's own icon, pictures and all.</summary>
    public sealed record Picture(BitmapSource Image) : IconArt;

    /// <summary>Folder artwork for the folder of this name.</summary>
    public sealed record Folder(string Name) : IconArt;
}

/// <summary>
/// Draws icon art onto a tile in the effects of a theme style, and packs the
/// result into a Windows icon file.
/// </summary>
public static class IconRenderer
{
    /// <summary>The sizes packed into every .ico - the ones the shell asks for.</summary>
    public static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64, 96, 128, 256];

    /// <param name="size">Square output size in pixels.</param>
    public static BitmapSource Render(IconArt art, Rgb tile, Rgb glyph, int size, ThemeStyle style = ThemeStyle.Classic) =>
        Render(art, tile, glyph, size, IconEffects.For(style));

    public static BitmapSource Render(IconArt art, Rgb tile, Rgb glyph, int size, IconEffects effects) =>
        EffectRenderer.Render(art, tile, glyph, size, effects);

    /// <summary>A complete .ico: the shell asks for exactly these sizes.</summary>
    public static byte[] RenderIco(IconArt art, Rgb tile, Rgb glyph, ThemeStyle style = ThemeStyle.Classic) =>
        RenderIco(art, tile, glyph, IconEffects.For(style));

    /// <summary>
    /// Renders one PNG frame for each entry of Sizes, in that order.
    /// </summary>
    public static byte[] RenderIco(IconArt art, Rgb tile, Rgb glyph, IconEffects effects) =>
        IcoFile.Write(Sizes.Select(s => (s, IcoFile.Png(Render(art, tile, glyph, s, effects)))));

    /// <summary>
    /// The colour is always fully opaque.
    /// </summary>
    internal static Color ToColor(Rgb c) => Color.FromRgb(c.R, c.G, c.B);
}

/// <summary>Packs PNG frames into a Windows icon file.</summary>
public static class IcoFile
{
    public static byte[] Png(BitmapSource bmp)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>From 256px a frame's dimension byte is zero, by the format.</summary>
    public static byte[] Write(IEnumerable<(int Size, byte[] Png)> images)
    {
        var list = images.ToList();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)list.Count);
        // The first frame's data starts after the 6-byte header and one 16-byte entry per frame.
        // For the ten standard sizes that is 6 + 160 = 166.
        var offset = 6 + 16 * list.Count;
        foreach (var (size, png) in list)
        {
            // A width or height byte of 0 means 256. Any size above 256 also writes 0.
            w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)(size >= 256 ? 0 : size));
            // Colour count and reserved byte are both 0.
            w.Write((byte)0); w.Write((byte)0);
            // One colour plane, 32 bits per pixel.
            w.Write((ushort)1); w.Write((ushort)32);
            // Size and offset are 4 bytes each, which completes the 16-byte entry. The offset
            // moves on so each entry points past the previous frame.
            w.Write(png.Length); w.Write(offset);
            offset += png.Length;
        }
        // Frame data must follow the directory order, or the offsets written above point at the
        // wrong PNG.
        foreach (var (_, png) in list) w.Write(png);
        return ms.ToArray();
    }
}
