namespace DesktopIcons.Theming;

/// <summary>
/// Values 0 to 16 follow the order of WindowsLook.CursorNames, which is also the order of a
/// scheme's comma list.
/// </summary>
public enum CursorRole
{
    Arrow = 0,
    Help = 1,
    AppStarting = 2,
    Wait = 3,
    Crosshair = 4,
    IBeam = 5,
    NWPen = 6,
    No = 7,
    SizeNS = 8,
    SizeWE = 9,
    SizeNWSE = 10,
    SizeNESW = 11,
    SizeAll = 12,
    UpArrow = 13,
    Hand = 14,
    Pin = 15,
    Person = 16,
}

public enum IconAction
{
    PackGlyph = 0,
    Restyle = 1,
    FolderGlyph = 2,
    Skip = 3,
}

/// <summary>
/// originals.json saves the number, so each member keeps the value it has here.
/// </summary>
public enum ItemKind
{
    Shortcut = 0,
    WebShortcut = 1,
    Folder = 2,
    SystemItem = 3,
    File = 4,
}

/// <summary>
/// FromThemeFile matches these names case-insensitively, so renaming a member changes which theme
/// files parse.
/// </summary>
public enum ThemeMode
{
    Light = 0,
    Dark = 1,
}

public enum ThemeStyle
{
    Classic = 0,
    Neon = 1,
    Pixel = 2,
    Punk = 3,
}
