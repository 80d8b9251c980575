using DesktopIcons.Analysis;

namespace DesktopIcons.Theming;

/// <summary>
/// Decides, for every icon on the desktop, what (if anything) is worth doing
/// to it:
/// <para>
/// * A plain file takes its icon from its file type, so it is <b>skipped</b>.
/// * Every folder gets the pack's folder artwork.
/// * A system item is only changed when it is one of the fixed Shell folders
///   listed in <see cref="SystemItems"/>; it is then restyled.
/// * Anything else is matched against the pack: a match gets the pack's
///   glyph, otherwise the icon is restyled.
/// </para>
/// </summary>
public static class IconPlanner
{
    /// <summary>
    /// Returns one choice per item, in input order, skips included. With a null pack nothing
    /// matches, so every item that is not skipped is restyled.
    /// </summary>
    public static List<IconChoice> Plan(IEnumerable<DesktopItem> items, IconPack? pack)
    {
        var choices = new List<IconChoice>();
        foreach (var item in items)
        {
            switch (item.Kind)
            {
                case ItemKind.File:
                    choices.Add(new IconChoice(item, IconAction.Skip, null,
                        "plain files take their icon from their file type"));
                    continue;

                case ItemKind.Folder:
                    // Every folder gets the pack's folder artwork.
                    choices.Add(new IconChoice(item, IconAction.FolderGlyph, null, null));
                    continue;

                // This guarded case must stay above the bare SystemItem case, since the first
                // matching case wins. A missing CLSID is skipped. The lookup ignores letter case.
                case ItemKind.SystemItem when item.Clsid is null || !SystemItems.ContainsKey(item.Clsid):
                    choices.Add(new IconChoice(item, IconAction.Skip, null,
                        "Windows does not allow changing this item's icon"));
                    continue;

                case ItemKind.SystemItem:
                    // Kinds not listed in the switch also fall through to the matching below.
                    break; // below
            }

            // Anything but a system item is matched against the pack; without
            // a match the icon is restyled.
            var glyph = item.Kind == ItemKind.SystemItem ? null : pack?.Match(item.Candidates());
            choices.Add(glyph is not null
                ? new IconChoice(item, IconAction.PackGlyph, glyph, null)
                : new IconChoice(item, IconAction.Restyle, null, null));
        }
        return choices;
    }

    /// <summary>The fixed Shell folders Windows puts on every desktop, by their CLSID.</summary>
    public static readonly IReadOnlyDictionary<string, string> SystemItems =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{20D04FE0-3AEA-1069-A2D8-08002B30309D}"] = "This PC",
            ["{59031A47-3F72-44A7-89C5-5595FE6B30EE}"] = "User files",
            ["{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}"] = "Network",
            ["{645FF040-5081-101B-9F08-00AA002F954E}"] = "Recycle Bin",
            ["{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}"] = "Control Panel",
        };
}
