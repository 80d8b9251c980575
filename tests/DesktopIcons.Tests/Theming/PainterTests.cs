using DesktopIcons.Theming;

namespace DesktopIcons.Tests.Theming;

/// <summary>The icon painter's rules that need no WPF: pixel snapping, the blow-up, ink and lean.</summary>
public class PainterTests
{
    [Fact]
    public void Snap_TakesTheNearestPaletteColour_AndStepsAlpha()
    {
        // BGRA: a nearly red pixel, mostly opaque, and a pale one, nearly clear.
        byte[] px = [10, 20, 250, 200, 240, 240, 230, 30];
        ThemeStyles.Snap(px, 6, [new Rgb(0, 0, 0), new Rgb(255, 0, 0), new Rgb(255, 255, 255)]);
        Assert.Equal([0, 0, 255, 204, 255, 255, 255, 51], px);
    }

    [Fact]
    public void Snap_WithoutPalette_StepsEveryChannel()
    {
        byte[] px = [10, 128, 250, 255];
        ThemeStyles.Snap(px, 6, []);
        Assert.Equal([0, 153, 255, 255], px);
    }

    [Fact]
    public void Blow_MakesEachCellOneSquareBlock()
    {
        // A 2x2 image whose cells are numbered 0-3 in their blue byte, blown up to 4x4.
        byte[] cells = [0, 0, 0, 255, 1, 0, 0, 255, 2, 0, 0, 255, 3, 0, 0, 255];
        var big = ThemeStyles.Blow(cells, 2, 2, 4);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                Assert.Equal(y / 2 * 2 + x / 2, big[(y * 4 + x) * 4]);
    }

    [Theory]
    [InlineData(GlyphInk.Contrast, 230, 0)]
    [InlineData(GlyphInk.Contrast, 40, 255)]
    [InlineData(GlyphInk.Auto, 230, 24)]
    [InlineData(GlyphInk.Auto, 40, 255)]
    [InlineData(GlyphInk.Ink, 230, 77)]
    public void Ink_FollowsTheTileOrTheTheme(GlyphInk ink, byte tile, byte expected) =>
        Assert.Equal(expected, EffectRenderer.InkOf(ink, new Rgb(tile, tile, tile), new Rgb(77, 77, 77)).R);

    [Fact]
    public void Tilt_LeansEachCategoryEitherWay()
    {
        var leans = Enumerable.Range(0, 20)
            .Select(i => EffectRenderer.Tilt(6, EffectRenderer.Seed(new Rgb((byte)(i * 12), 90, 160))))
            .ToList();
        Assert.All(leans, l => Assert.Equal(6, Math.Abs(l)));
        Assert.Contains(6.0, leans);
        Assert.Contains(-6.0, leans);
    }
}
