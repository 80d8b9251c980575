using System.Security.Cryptography;
using Microsoft.Win32;
using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>How the wallpaper picture is mapped onto the screen.</summary>
public enum WallpaperFit { Fill, Fit, Stretch, Center, Tile, Span }

/// <summary>
/// Finds the desktop picture and renders it as Windows would, at a given resolution,
/// using the user's own wallpaper setting.
/// </summary>
public static class WallpaperSource
{
    /// <summary>Current wallpaper picture path and its fit mode.</summary>
    public static (string Path, WallpaperFit Fit) Current()
    {
        // A missing Desktop key throws rather than returning an empty path, so callers never
        // receive a blank result.
        using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop") ?? throw new InvalidOperationException("Cannot read wallpaper settings.");
        // An empty or stale WallPaper value falls back to the TranscodedWallpaper copy kept under
        // the Themes folder.
        string path = (key.GetValue("WallPaper") as string) is { Length: > 0 } p && File.Exists(p)
            ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
        if (!File.Exists(path)) throw new FileNotFoundException("No wallpaper image found (solid colour?).");

        // A missing or unparsable style becomes 10, which the switch maps to Fill, as it does any
        // unknown value.
        int style = int.TryParse(key.GetValue("WallpaperStyle") as string, out int s) ? s : 10;
        // Tiling takes precedence over WallpaperStyle.
        if (key.GetValue("TileWallpaper") as string == "1") return (path, WallpaperFit.Tile);
        return (path, style switch
        {
            0 => WallpaperFit.Center,
            2 => WallpaperFit.Stretch,
            6 => WallpaperFit.Fit,
            22 => WallpaperFit.Span,
            _ => WallpaperFit.Fill,
        });
    }

    /// <summary>
    /// Copies a picture under the data directory so it's a stable home for the app.
    /// </summary>
    public static string Install(string path)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopIcons", "wallpapers");
        Directory.CreateDirectory(dir);
        byte[] srcBytes = File.ReadAllBytes(path);
        // The name is keyed on content: 12 hex digits of SHA-1, so identical pictures share one
        // file.
        string hash = Convert.ToHexString(SHA1.HashData(srcBytes)).Substring(0, 12).ToLowerInvariant();
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool passThrough = ext is ".jpg" or ".jpeg" or ".png" or ".bmp";
        // Keeps only letters, digits, '-' and '_', at most 40 characters; "My Photo (1).png"
        // becomes "MyPhoto1-<hash>.png".
        string slug = new([.. Path.GetFileNameWithoutExtension(path).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(40)]);
        string dest = Path.Combine(dir, (slug.Length > 0 ? slug : "wallpaper") + "-" + hash + (passThrough ? ext : ".jpg"));
        // Same content already installed, so nothing is rewritten.
        if (File.Exists(dest)) return dest;

        if (passThrough) File.WriteAllBytes(dest, srcBytes);
        else
        {
            // Any other format is re-encoded as JPEG.
            using Mat img = Load(path);
            Cv2.ImEncode(".jpg", img, out byte[] jpg, [new ImageEncodingParam(ImwriteFlags.JpegQuality, 95)]);
            File.WriteAllBytes(dest, jpg);
        }
        return dest;
    }

    /// <summary>Decodes a picture file into a BGR image.</summary>
    public static Mat Load(string path)
    {
        var img = Cv2.ImDecode(File.ReadAllBytes(path), ImreadModes.Color);
        // As in Decode, the empty Mat is disposed before throwing.
        if (img.Empty()) { img.Dispose(); throw new InvalidDataException("Could not decode image: " + path); }
        return img;
    }

    /// <summary>Same, from bytes already in memory.</summary>
    public static Mat Decode(byte[] bytes)
    {
        var img = Cv2.ImDecode(bytes, ImreadModes.Color);
        // The empty Mat is disposed before throwing so its native memory is not leaked.
        if (img.Empty()) { img.Dispose(); throw new InvalidDataException("Not a picture OpenCV can read."); }
        return img;
    }

    /// <summary>
    /// Renders <paramref name="image"/> onto a BGR canvas of <paramref name="screen"/>.
    /// Fit/Fill/Span preserve aspect (Fill and Span crop centre); Stretch ignores it;
    /// Center and Tile use native pixels.
    /// </summary>
    public static Mat RenderToScreen(Mat image, Size screen, WallpaperFit fit)
    {
        // Black shows wherever the picture does not cover the screen.
        var canvas = new Mat(screen, MatType.CV_8UC3, Scalar.Black);
        double scaleX = (double)screen.Width / image.Width, scaleY = (double)screen.Height / image.Height;
        switch (fit)
        {
            case WallpaperFit.Stretch:
                Cv2.Resize(image, canvas, screen, 0, 0, InterpolationFlags.Area);
                break;
            case WallpaperFit.Fill or WallpaperFit.Fit or WallpaperFit.Span:
                {
                    // A 1000x500 picture on 1920x1080 screen: Fit takes 1.92 (1920x960, 60-pixel
                    // black bars); Fill takes 2.16 (2160x1080, 120 pixels cropped each side).
                    double scale = fit == WallpaperFit.Fit ? Math.Min(scaleX, scaleY) : Math.Max(scaleX, scaleY);
                    var sized = new Size((int)Math.Round(image.Width * scale), (int)Math.Round(image.Height * scale));
                    using var resized = new Mat();
                    // Area for shrinking, Cubic for enlarging.
                    Cv2.Resize(image, resized, sized, 0, 0, scale < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
                    Blit(resized, canvas);
                    break;
                }
            case WallpaperFit.Tile:
                for (int y = 0; y < screen.Height; y += image.Height)
                    for (int x = 0; x < screen.Width; x += image.Width)
                    {
                        // Tiles at the right and bottom edges are clipped to the remaining space.
                        int w = Math.Min(image.Width, screen.Width - x), h = Math.Min(image.Height, screen.Height - y);
                        using var src = new Mat(image, new Rect(0, 0, w, h));
                        using var dst = new Mat(canvas, new Rect(x, y, w, h));
                        src.CopyTo(dst);
                    }
                break;
            default: // Center
                Blit(image, canvas);
                break;
        }
        return canvas;
    }

    /// <summary>
    /// Centres per axis: crops src where larger than dst, leaves dst borders untouched where
    /// smaller.
    /// </summary>
    private static void Blit(Mat src, Mat dst)
    {
        int w = Math.Min(src.Width, dst.Width), h = Math.Min(src.Height, dst.Height);
        var srcRect = new Rect((src.Width - w) / 2, (src.Height - h) / 2, w, h);
        var dstRect = new Rect((dst.Width - w) / 2, (dst.Height - h) / 2, w, h);
        using var s = new Mat(src, srcRect);
        using var d = new Mat(dst, dstRect);
        s.CopyTo(d);
    }
}
