using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopIcons.Analysis;
using OpenCvSharp;

namespace DesktopIcons.Editor;

/// <summary>
/// Turns the analysis' pictures into something WPF can show. Both run on pool threads, so
/// what they hand back is frozen and may cross to the dispatcher.
/// </summary>
internal static class Imaging
{
    /// <summary>An 8-bit BGR, BGRA or grey Mat as a bitmap, copied so the Mat may be disposed.</summary>
    public static BitmapSource FromMat(Mat mat)
    {
        var format = mat.Channels() switch { 1 => PixelFormats.Gray8, 4 => PixelFormats.Bgra32, _ => PixelFormats.Bgr24 };
        // A Mat's rows may be padded, so the stride is its own, not width times channels.
        var stride = (int)mat.Step();
        var bitmap = BitmapSource.Create(mat.Width, mat.Height, 96, 96, format, null,
            mat.Data, stride * mat.Height, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A cost field as a wash of one colour: a cell's cost (0–1) sets how strongly it shows,
    /// up to <paramref name="opacity"/>. One pixel per field cell; the image is stretched over
    /// the screen.
    /// </summary>
    public static BitmapSource Tint(CostField field, Color color, double opacity)
    {
        var pixels = new byte[field.Width * field.Height * 4];
        for (int i = 0; i < field.Values.Length; i++)
        {
            pixels[i * 4] = color.B;
            pixels[i * 4 + 1] = color.G;
            pixels[i * 4 + 2] = color.R;
            pixels[i * 4 + 3] = (byte)Math.Round(255 * opacity * Math.Clamp(field.Values[i], 0f, 1f));
        }
        var bitmap = BitmapSource.Create(field.Width, field.Height, 96, 96, PixelFormats.Bgra32, null,
            pixels, field.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
