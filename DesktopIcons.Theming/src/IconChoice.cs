namespace DesktopIcons.Theming;

/// <summary>What we are going to do to one icon, and why.</summary>
public sealed record IconChoice(DesktopItem Item, IconAction Action, PackIcon? Glyph, string? Note)
{
    /// <summary>A shared item that is going to be changed needs elevation.</summary>
    public bool NeedsAdmin => Item.Shared && Action != IconAction.Skip;
}
