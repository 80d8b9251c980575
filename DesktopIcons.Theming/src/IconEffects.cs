using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace DesktopIcons.Theming;

/// <summary>
/// How a tile's corners are drawn.
/// </summary>
public enum TileShape
{
    /// <summary>The plain rounded square of the base look.</summary>
    Rounded,

    /// <summary>A gentler squircle: the same straight edges, much rounder corners.</summary>
    Squircle,

    /// <summary>A tile with all four corners cut off at a 45°.</summary>
    Chamfer,

    /// <summary>A circular badge.</summary>
    Badge,

    /// <summary>An angled outline cutting all four corners, no fill.</summary>
    Brackets
}

/// <summary>
/// How a tile's body is painted.
/// </summary>
public enum TileFill
{
    /// <summary>A gradient lit from above, with a touch of gloss.</summary>
    Soft,

    /// <summary>One flat colour.</summary>
    Flat,

    /// <summary>A steeper gradient lit from above, glass sheen, dark edge.</summary>
    Glass,

    /// <summary>Nothing inside the outline: the icon's own picture draws instead.</summary>
    Transparent
}

/// <summary>
/// The colour of a tile's outline.
/// </summary>
public enum LineColor
{
    /// <summary>The tile's own shade, one step darker than its fill.</summary>
    Shade,

    /// <summary>The theme's ink colour.</summary>
    Ink,

    /// <summary>The accent colour.</summary>
    Accent,

    /// <summary>White.</summary>
    White,

    /// <summary>A cool violet-blue.</summary>
    Glow
}

/// <summary>
/// A tile's drop shadow.
/// </summary>
public enum ShadowKind
{
    /// <summary>No shadow.</summary>
    None,

    /// <summary>A blurred black shadow cast below the tile.</summary>
    Soft,

    /// <summary>A hard offset copy of the shape in the ink colour, panel-style.</summary>
    Hard
}

/// <summary>
/// A noise texture laid over the tile, seeded by its category.
/// </summary>
public enum TileTexture
{
    /// <summary>No texture.</summary>
    None,

    /// <summary>Small diagonal dashes.</summary>
    Speckle,

    /// <summary>Coarse dot noise.</summary>
    Grain,

    /// <summary>A dot grid, lit dots and shadowed dots.</summary>
    Halftone,

    /// <summary>Vertical scanlines: alternating bands, some brighter, some shadowed.</summary>
    Scan
}

/// <summary>
/// The colour of the glyph drawn on a tile.
/// </summary>
public enum GlyphInk
{
    /// <summary>Black or white, by the tile's fill.</summary>
    Auto,

    /// <summary>The theme's ink colour.</summary>
    Ink,

    /// <summary>The accent colour.</summary>
    Accent,

    /// <summary>White.</summary>
    White,

    /// <summary>The tile's counter-light colour, a washed-out white lifted toward the accent.</summary>
    Glow,

    /// <summary>The tile's own shade, one step darker than its fill.</summary>
    Shade,

    /// <summary>Pure black against light tiles, pure white against dark ones.</summary>
    Contrast
}

/// <summary>
/// What makes an icon look the way it does: how the tile is painted, what the
/// desktop behind it shows, and how the mouse cursor looks.
/// </summary>
/// <remarks>
/// <para>
/// Every field has a default: a rounded, softly filled tile with a soft shadow,
/// no outline, no glow, no texture, no tilt, and 100% glyphs. <see cref="Classic"/>
/// keeps those defaults, and <see cref="Neon"/>, <see cref="Pixel"/>
/// and <see cref="Punk"/> are full recipes. A manifest theme may set any subset;
/// unset fields fall back to the defaults, so an empty <c>effects</c> block
/// looks exactly like <see cref="Classic"/>.
/// </para>
/// <para>
/// <see cref="Cursor"/> and <see cref="DarkWindows"/> are not drawn by the renderer;
/// they are for the side that applies the theme and the side that offers it.
/// </para>
/// </remarks>
public sealed record IconEffects
{
    /// <summary>The shape of the tile's corners. Defaults to <see cref="TileShape.Rounded"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TileShape Shape { get; init; }

    /// <summary>Corner rounding as a fraction of the tile's side. Defaults to 0.24.</summary>
    public double Corner { get; init; } = 0.24;

    /// <summary>The tile's inset inside the icon. Defaults to 0.07.</summary>
    public double Margin { get; init; } = 0.07;

    /// <summary>How the tile is painted. Defaults to <see cref="TileFill.Soft"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TileFill Fill { get; init; }

    /// <summary>How much light a hole through the tile lets in: 0 reads as dark, 1 as the raw image. Defaults to 0.</summary>
    public double Punch { get; init; }

    /// <summary>The width of a drawn outline as a fraction of the tile's side. Defaults to 0.</summary>
    public double Outline { get; init; }

    /// <summary>The colour of the outline. Defaults to <see cref="LineColor.Shade"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LineColor OutlineColor { get; init; }

    /// <summary>The outer glow's strength, from 0 to 1. Defaults to 0.</summary>
    public double Glow { get; init; }

    /// <summary>The drop shadow. Defaults to <see cref="ShadowKind.Soft"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ShadowKind Shadow { get; init; } = ShadowKind.Soft;

    /// <summary>The noise laid over the tile. Defaults to <see cref="TileTexture.None"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TileTexture Texture { get; init; }

    /// <summary>The tilt in degrees, either direction; the tilt is the category's. Defaults to 0.</summary>
    public double Tilt { get; init; }

    /// <summary>The glyph's size relative to the tile; 1 is the fitted size. Defaults to 1.</summary>
    public double GlyphScale { get; init; } = 1;

    /// <summary>The glyph's colour. Defaults to <see cref="GlyphInk.Auto"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GlyphInk Ink { get; init; }

    /// <summary>The sticker band behind the glyph; its brightness is the category's. Defaults to 0.</summary>
    public double Sticker { get; init; }

    /// <summary>The inner bevel's strength; its depth is the category's. Defaults to 0.</summary>
    public double Bevel { get; init; }

    /// <summary>The pixel grid as a lattice of this many cells; 0 keeps the icon crisp. Defaults to 0.</summary>
    public int Pixels { get; init; }

    /// <summary>The mouse cursor set a theme chooses. The renderer never reads it. Defaults to Classic.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ThemeStyle Cursor { get; init; }

    /// <summary>
    /// Wants the system switched to its dark app mode.
    /// </summary>
    public bool DarkWindows { get; init; }

    /// <summary>
    /// Brightens the defaults that read as muted over a dark wallpaper.
    /// </summary>
    public bool LoudAccent { get; init; }

    /// <summary>
    /// The recipe a preset names. Any other style gets <see cref="Classic"/>.
    /// </summary>
    public static IconEffects For(ThemeStyle style) => style switch
    {
        ThemeStyle.Neon => Neon,
        ThemeStyle.Pixel => Pixel,
        ThemeStyle.Punk => Punk,
        _ => Classic
    };

    /// <summary>
    /// The preset this set of effects equals, or null for a theme that composes its
    /// own. Derived rather than stored, so a theme made by eye resolves the same way
    /// one named by its style does.
    /// </summary>
    [JsonIgnore]
    public ThemeStyle? Preset => Enum.GetValues<ThemeStyle>()
        .Cast<ThemeStyle?>()
        .FirstOrDefault(s => For(s!.Value) == this);

    /// <summary>
    /// Every field clamped to the ranges the renderer supports, unknown enum values
    /// read as their defaults, and non-finite numbers read as theirs too.
    /// </summary>
    /// <returns>Normalized clone.</returns>
    public IconEffects Clamped() => this with
    {
        Shape = Known(Shape),
        Fill = Known(Fill),
        OutlineColor = Known(OutlineColor),
        Shadow = Known(Shadow),
        Texture = Known(Texture),
        Ink = Known(Ink),
        Cursor = Known(Cursor),
        Corner = Range(Corner, 0, 0.5, 0.24),
        Margin = Range(Margin, 0, 0.2, 0.07),
        Punch = Range(Punch, 0, 1, 0),
        Outline = Range(Outline, 0, 0.08, 0),
        Glow = Range(Glow, 0, 1, 0),
        Tilt = Range(Tilt, 0, 15, 0),
        GlyphScale = Range(GlyphScale, 0.5, 1.5, 1),
        Sticker = Range(Sticker, 0, 1, 0),
        Bevel = Range(Bevel, 0, 1, 0),
        Pixels = Pixels <= 0 ? 0 : Math.Clamp(Pixels, 12, 48)
    };

    /// <summary>
    /// Non-finite input gets the fallback rather than a clamped value. Math.Clamp would pass NaN
    /// through unchanged, so the IsFinite check has to come first. Infinity is also a fallback
    /// case: +∞ for Corner yields 0.24, not 0.5. For finite input, Range(0.9, 0, 0.5, 0.24) gives
    /// 0.5, Range(-3, 0, 0.5, 0.24) gives 0, and Range(0.3, 0, 0.5, 0.24) keeps 0.3. Math.Clamp
    /// throws if lo exceeds hi, so every caller must pass lo no greater than hi. Each fallback sits
    /// inside its own range, so the result is always within [lo, hi].
    /// </summary>
    private static double Range(double v, double lo, double hi, double fallback) =>
        double.IsFinite(v) ? Math.Clamp(v, lo, hi) : fallback;

    /// <summary>
    /// An enum field can hold any integer of its underlying type. JsonStringEnumConverter also
    /// accepts plain numbers, so a manifest can carry a value no member names. IsDefined is true
    /// only for a value equal to a named member. Anything else becomes default(T), the zero value,
    /// which is the first member of each enum shown here. That zero value is not always the
    /// property's own initial value: Shadow starts at Soft, but an undefined Shadow value reads as
    /// None.
    /// </summary>
    private static T Known<T>(T v) where T : struct, Enum => Enum.IsDefined(v) ? v : default;

    /// <summary>
    /// The base look: what themes with no <c>effects</c> block use. Every field
    /// keeps its default.
    /// </summary>
    public static readonly IconEffects Classic = new();

    /// <summary>
    /// The neon look: glowing outlines, a glass tile, dark windows, the brighter accent.
    /// </summary>
    public static readonly IconEffects Neon = new()
    {
        Corner = 0.26,
        Margin = 0.09,
        Fill = TileFill.Glass,
        Outline = 0.028,
        OutlineColor = LineColor.Glow,
        Glow = 1.0,
        Shadow = ShadowKind.None,
        Ink = GlyphInk.Glow,
        GlyphScale = 0.93,
        Cursor = ThemeStyle.Neon,
        DarkWindows = true,
        LoudAccent = true,
    };

    /// <summary>
    /// The pixel look: chamfered corners, flat punched-out tiles, a 32-cell pixel grid,
    /// shaded outlines, a full bevel and contrasting glyphs.
    /// </summary>
    public static readonly IconEffects Pixel = new()
    {
        Shape = TileShape.Chamfer,
        Corner = 0.12,
        Margin = 0.0625,
        Fill = TileFill.Flat,
        Punch = 0.6,
        Outline = 0.0625,
        OutlineColor = LineColor.Shade,
        Shadow = ShadowKind.None,
        Bevel = 1.0,
        Ink = GlyphInk.Contrast,
        GlyphScale = 1.25,
        Pixels = 32,
        Cursor = ThemeStyle.Pixel,
    };

    /// <summary>
    /// The punk look: halftone tiles, hard shadows, thick ink outlines, a tilt,
    /// sticker bands and contrasting glyphs.
    /// </summary>
    public static readonly IconEffects Punk = new()
    {
        Corner = 0.10,
        Margin = 0.12,
        Fill = TileFill.Flat,
        Punch = 1.0,
        Outline = 0.04,
        OutlineColor = LineColor.Ink,
        Shadow = ShadowKind.Hard,
        Texture = TileTexture.Halftone,
        Tilt = 6,
        Ink = GlyphInk.Contrast,
        Sticker = 1.0,
        Cursor = ThemeStyle.Punk,
        LoudAccent = true,
    };
}
