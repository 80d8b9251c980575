using System.Globalization;

namespace DesktopIcons.Theming;

/// <summary>
/// An opaque sRGB colour, the form every colour takes on its way to Windows, a .theme file or
/// a .dtheme. Judgements about colour go through <see cref="Lab"/> instead; see WallpaperPalette.
/// </summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>"RRGGBB": how a .dtheme stores a colour, and safe inside a folder name.</summary>
    public string Hex => $"{R:X2}{G:X2}{B:X2}";

    /// <summary>"#RRGGBB", the form the user reads and types; Parse reads it back.</summary>
    public override string ToString() => "#" + Hex;

    /// <summary>Reads "RRGGBB" or "#RRGGBB"; anything else is a FormatException, which the theme loaders catch.</summary>
    public static Rgb Parse(string text)
    {
        var hex = text.StartsWith('#') ? text[1..] : text;
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"\"{text}\" is not a colour like #RRGGBB.");
        return new((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>WCAG relative luminance, 0 for black to 1 for white: what contrast is measured in.</summary>
    public double Luminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

    /// <summary>The WCAG contrast ratio, from 1 (the same) to 21 (black on white), either order.</summary>
    public static double Contrast(Rgb a, Rgb b)
    {
        double la = a.Luminance, lb = b.Luminance;
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>CIELAB under D65, where lightness, vividness and distance are each one number.</summary>
    public Lab ToLab()
    {
        double r = Linear(R), g = Linear(G), b = Linear(B);
        // sRGB to XYZ, each divided by the D65 white so the white point lands on 1, 1, 1.
        var x = F((0.4124564 * r + 0.3575761 * g + 0.1804375 * b) / 0.95047);
        var y = F(0.2126729 * r + 0.7151522 * g + 0.0721750 * b);
        var z = F((0.0193339 * r + 0.1191920 * g + 0.9503041 * b) / 1.08883);
        return new Lab(116 * y - 16, 500 * (x - y), 200 * (y - z));

        static double F(double t) => t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116;
    }

    /// <summary>
    /// Back from CIELAB. Palettes build Lab values freely (clamped lightness, raised chroma), and
    /// many of them fall outside sRGB, so each channel is clamped rather than refused.
    /// </summary>
    public static Rgb FromLab(Lab lab)
    {
        var fy = (lab.L + 16) / 116;
        var fx = fy + lab.A / 500;
        var fz = fy - lab.B / 200;
        double x = Inverse(fx) * 0.95047, y = Inverse(fy), z = Inverse(fz) * 1.08883;
        return new(
            Gamma(3.2404542 * x - 1.5371385 * y - 0.4985314 * z),
            Gamma(-0.9692660 * x + 1.8760108 * y + 0.0415560 * z),
            Gamma(0.0556434 * x - 0.2040259 * y + 1.0572252 * z));

        static double Inverse(double f) => f * f * f > 216.0 / 24389 ? f * f * f : (116 * f - 16) / (24389.0 / 27);
    }

    /// <summary>An sRGB channel as linear light, 0 to 1.</summary>
    private static double Linear(byte c)
    {
        var v = c / 255.0;
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    /// <summary>Linear light back to an sRGB byte; NaN reads as 0, as the saturating cast gives it.</summary>
    private static byte Gamma(double v)
    {
        v = Math.Clamp(v, 0, 1);
        var s = v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
        return (byte)Math.Round(Math.Clamp(s, 0, 1) * 255);
    }
}

/// <summary>
/// A CIELAB colour: L* lightness 0-100, a* green to red, b* blue to yellow. Chroma and hue are
/// its polar form, which is how the palette reasons about vividness.
/// </summary>
public readonly record struct Lab(double L, double A, double B)
{
    /// <summary>C*ab, how vivid the colour is; below about 12 it reads as grey.</summary>
    public double Chroma => Math.Sqrt(A * A + B * B);

    /// <summary>h_ab in degrees, 0 to 360.</summary>
    public double Hue
    {
        get
        {
            var h = Math.Atan2(B, A) * 180 / Math.PI;
            return h < 0 ? h + 360 : h;
        }
    }

    /// <summary>From lightness, chroma and hue in degrees.</summary>
    public static Lab FromLch(double l, double c, double h)
    {
        var rad = h * Math.PI / 180;
        return new Lab(l, c * Math.Cos(rad), c * Math.Sin(rad));
    }

    /// <summary>CIE76: plain Euclidean distance, about 2.3 being just noticeable.</summary>
    public static double Distance(Lab a, Lab b) =>
        Math.Sqrt((a.L - b.L) * (a.L - b.L) + (a.A - b.A) * (a.A - b.A) + (a.B - b.B) * (a.B - b.B));
}
