using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace DesktopIcons.Theming;

/// <summary>
/// Shortcuts (.lnk) through the shell's own ShellLink object, IShellLinkW and IPersistFile: the
/// format is undocumented enough that only the shell should write it. A COM failure surfaces as
/// a COMException, which the applier reports per item.
/// </summary>
public static class ShellLink
{
    private const int STGM_READ = 0x0, STGM_READWRITE = 0x2;
    private const int MAX_PATH = 260;

    /// <summary>
    /// Where a shortcut points and where its icon comes from. Target is null for shortcuts to
    /// things that aren't files (Control Panel items, apps); IconFile is "" when the shortcut
    /// carries no icon of its own and shows its target's.
    /// </summary>
    public static (string? Target, string IconFile, int IconIndex) Read(string path)
    {
        var link = (IShellLinkW)new ShellLinkObject();
        try
        {
            ((IPersistFile)link).Load(path, STGM_READ);
            var target = new StringBuilder(MAX_PATH);
            // Flags 0: the long, environment-expanded path, as File.Exists wants it.
            link.GetPath(target, target.Capacity, nint.Zero, 0);
            var icon = new StringBuilder(MAX_PATH);
            link.GetIconLocation(icon, icon.Capacity, out var index);
            return (target.Length > 0 ? target.ToString() : null, icon.ToString(), index);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    /// <summary>Points the shortcut's icon at a file and index and saves it in place; "" goes back to the target's icon.</summary>
    public static void SetIcon(string path, string iconFile, int index)
    {
        var link = (IShellLinkW)new ShellLinkObject();
        try
        {
            var file = (IPersistFile)link;
            file.Load(path, STGM_READWRITE);
            link.SetIconLocation(iconFile, index);
            // A null name saves to the file it was loaded from.
            file.Save(null, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject;

    /// <summary>The vtable up to SetIconLocation, in order; the slots between are declared only to keep it.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, nint findData, uint flags);
        void GetIDList(out nint pidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int index);
    }
}
