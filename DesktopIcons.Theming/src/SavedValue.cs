using Microsoft.Win32;

namespace DesktopIcons.Theming;

/// <summary>
/// One registry value as it was before a theme, saved in before-theme.json. The kind is kept so
/// Restore writes it back exactly; Unknown marks a value that did not exist and is deleted.
/// </summary>
public sealed record SavedValue(string Key, string Name, RegistryValueKind Kind,
    long? Number = null, byte[]? Bytes = null, string? Text = null);
