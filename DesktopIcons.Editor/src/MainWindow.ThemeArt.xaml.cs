using System.Windows.Media;
using DesktopIcons.Theming;

namespace DesktopIcons.Editor;

public partial class MainWindow
{
    /// <summary>The cursor faces shown beside the Cursors option: the ones seen most.</summary>
    private static readonly CursorRole[] PreviewCursors = [CursorRole.Arrow, CursorRole.Hand, CursorRole.IBeam, CursorRole.Wait];

    /// <summary>
    /// Every themed icon of a plan at the desktop's icon size, by parsing name, and the cursor
    /// faces it goes with. It runs on a worker STA thread, so each picture is frozen for the
    /// window to take.
    /// </summary>
    private static (Dictionary<string, ImageSource> Art, List<ImageSource> Cursors) RenderThemeArt(ThemePlan plan, int pixels)
    {
        var art = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        foreach (var design in plan.Designs)
        {
            var image = IconRenderer.Render(design.Art, design.Tile, design.Glyph, pixels, design.Fx);
            image.Freeze();
            art[design.Choice.Item.Icon.ParsingName] = image;
        }

        var (body, outline) = DesktopTheme.CursorColors(plan);
        var cursors = new List<ImageSource>();
        foreach (var role in PreviewCursors)
        {
            var face = CursorSet.Render(role, body, outline, 32, 0, plan.Fx.Cursor).Image;
            face.Freeze();
            cursors.Add(face);
        }
        return (art, cursors);
    }
}
