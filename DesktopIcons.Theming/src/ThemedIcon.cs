using DesktopIcons.Analysis;

namespace DesktopIcons.Theming;

/// <summary>
/// The design for one item's icon - the thing
/// <see cref="IconRenderer.Render(IconArt, Rgb, Rgb, int, IconEffects)"/> draws
/// and packs into a `.ico`.
/// </summary>
public sealed record ThemedIcon(IconChoice Choice, IconArt Art, Rgb Tile, Rgb Glyph,
    ThemeStyle Style = ThemeStyle.Classic, IconEffects? Effects = null)
{
    /// <summary>The style's effects, or the caller's explicit brief.</summary>
    public IconEffects Fx => Effects ?? IconEffects.For(Style);
}

/// <summary>
/// Colours and art for every icon to change, from one plan and one wallpaper.
/// <para>
/// Colour is matched BY CATEGORY: every icon of one category gets the same
/// tile, and each category takes the next of the palette's tile colours, so
/// a whole desktop reads as one set.
/// </para>
/// </summary>
public static class IconThemer
{
    public static List<ThemedIcon> Design(
        IEnumerable<IconChoice> plan,
        WallpaperPalette palette,
        Func<DesktopItem, System.Windows.Media.Imaging.BitmapSource?> original,
        ThemeStyle style = ThemeStyle.Classic)
    {
        // Skipped choices are dropped before grouping, so they claim no tile colour. Ties in count
        // are ordered by category key. Colours wrap: with 3 tile colours, a fourth category reuses
        // the first.
        var todo = plan.Where(c => c.Action != IconAction.Skip).ToList();

        // The most common categories take the palette's first tile colours.
        var byCategory = todo
            .GroupBy(c => IconCategorizer.Categorize(c.Item.Icon))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Select((g, i) => (g.Key, Tile: palette.TileColors[i % palette.TileColors.Count]))
            .ToDictionary(x => x.Key, x => x.Tile);

        var designs = new List<ThemedIcon>();
        foreach (var choice in todo)
        {
            var tile = byCategory[IconCategorizer.Categorize(choice.Item.Icon)];
            // PackGlyph choices from the planner always carry a glyph. For the rest, original is
            // called once per choice.
            IconArt? art = choice.Action switch
            {
                // A pack match and a folder get the pack's art; anything else
                // keeps its own picture, when there is one.
                IconAction.PackGlyph => new IconArt.Glyph(choice.Glyph!.PathData),
                IconAction.FolderGlyph => new IconArt.Folder(choice.Item.Name),
                _ => original(choice.Item) is { } img ? new IconArt.Picture(img) : null,
            };
            // A restyled item with no picture of its own gets no design, so the result can be
            // shorter than the plan. Effects stay null, so Fx follows the style.
            if (art is not null) designs.Add(new ThemedIcon(choice, art, tile, palette.Glyph, style));
        }
        return designs;
    }
}
