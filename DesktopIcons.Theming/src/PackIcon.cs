namespace DesktopIcons.Theming;

/// <summary>
/// One brand mark from an icon pack: its 24x24 single-path glyph and the brand's published
/// colour, which is what an icon is recognised by.
/// </summary>
public sealed record PackIcon(string Title, string Slug, Rgb Color, string PathData);
