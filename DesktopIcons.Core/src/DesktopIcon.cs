namespace DesktopIcons.Core;

/// <summary>
/// One icon as Explorer's desktop view holds it. ParsingName is what identifies it across reads
/// (a full path, or <c>::{CLSID}</c> for shell items such as This PC); X/Y are the top-left of its
/// cell in the view's own coordinates, which is what <see cref="DesktopView.SetPositions"/> takes
/// back.
/// </summary>
public sealed record DesktopIcon(string Name, string ParsingName, int X, int Y);
