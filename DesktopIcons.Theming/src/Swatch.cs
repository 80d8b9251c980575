namespace DesktopIcons.Theming;

/// <summary>
/// One of the wallpaper's colours and how much of the picture it covers; the Lab form is kept
/// beside the RGB one since every judgement about it is made in Lab.
/// </summary>
public sealed record Swatch(Rgb Color, Lab Lab, double Share);
