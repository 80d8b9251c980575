using System.Runtime.InteropServices;
using DesktopIcons.Core.Interop;

namespace DesktopIcons.Core;

/// <summary>
/// Explorer's desktop folder view: reads where the icons are and moves them. The view is reached
/// the way the shell itself hands it out: the desktop's shell window, its top-level browser, then
/// the active view's IFolderView2.
/// </summary>
public sealed class DesktopView : IDisposable
{
    const int CSIDL_DESKTOP = 0, SWC_DESKTOP = 8, SWFO_NEEDDISPATCH = 1;
    const uint SVGIO_ALLVIEW = 2, SVSI_POSITIONITEM = 0x80;
    const uint FWF_AUTOARRANGE = 0x1, FWF_SNAPTOGRID = 0x4;
    const uint SIGDN_NORMALDISPLAY = 0, SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000;
    static readonly Guid CLSID_ShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
    static readonly Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");

    readonly IFolderView2 _view;

    DesktopView(IFolderView2 view) => _view = view;

    public static DesktopView Open()
    {
        var windows = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellWindows, true)!)!;
        try
        {
            // The root location means nothing for the desktop, so it goes empty (VT_EMPTY).
            object location = CSIDL_DESKTOP;
            object? root = null;
            var desktop = windows.FindWindowSW(ref location, ref root, SWC_DESKTOP, out _, SWFO_NEEDDISPATCH)
                          ?? throw new InvalidOperationException("Explorer's desktop is not running.");
            var service = SID_STopLevelBrowser;
            var iid = typeof(IShellBrowser).GUID;
            Marshal.ThrowExceptionForHR(((Interop.IServiceProvider)desktop).QueryService(ref service, ref iid, out var browser));
            ((IShellBrowser)browser).QueryActiveShellView(out var view);
            return new DesktopView((IFolderView2)view);
        }
        finally
        {
            Marshal.ReleaseComObject(windows);
        }
    }

    /// <summary>Cell size, in physical pixels.</summary>
    public POINT Spacing
    {
        get { _view.GetSpacing(out var spacing); return spacing; }
    }

    /// <summary>Icon size in logical pixels (48 for Windows' medium icons).</summary>
    public int IconSize
    {
        get { _view.GetViewModeAndIconSize(out _, out var size); return size; }
    }

    public IReadOnlyList<DesktopIcon> GetIcons()
    {
        _view.ItemCount(SVGIO_ALLVIEW, out var count);
        var icons = new List<DesktopIcon>(count);
        var iid = typeof(IShellItem).GUID;
        for (var i = 0; i < count; i++)
        {
            _view.GetItem(i, ref iid, out var unknown);
            var item = (IShellItem)unknown;
            _view.Item(i, out var pidl);
            try
            {
                _view.GetItemPosition(pidl, out var at);
                icons.Add(new DesktopIcon(NameOf(item, SIGDN_NORMALDISPLAY), NameOf(item, SIGDN_DESKTOPABSOLUTEPARSING), at.X, at.Y));
            }
            finally
            {
                Native.CoTaskMemFree(pidl);
                Marshal.ReleaseComObject(item);
            }
        }
        return icons;
    }

    /// <summary>
    /// Turns off auto-arrange and snap-to-grid, which would otherwise pull every moved icon back
    /// into the grid.
    /// </summary>
    public void EnableFreePlacement() => _view.SetCurrentFolderFlags(FWF_AUTOARRANGE | FWF_SNAPTOGRID, 0);

    /// <summary>
    /// Moves each icon whose parsing name is a key (case-insensitive) to that cell corner, in the
    /// view's frame. Names not on the desktop are skipped; returns how many icons moved.
    /// </summary>
    public int SetPositions(IReadOnlyDictionary<string, POINT> targets)
    {
        var wanted = new Dictionary<string, POINT>(targets, StringComparer.OrdinalIgnoreCase);
        var pidls = new List<IntPtr>();
        var points = new List<POINT>();
        var iid = typeof(IShellItem).GUID;
        _view.ItemCount(SVGIO_ALLVIEW, out var count);
        try
        {
            for (var i = 0; i < count; i++)
            {
                _view.GetItem(i, ref iid, out var unknown);
                var item = (IShellItem)unknown;
                var name = NameOf(item, SIGDN_DESKTOPABSOLUTEPARSING);
                Marshal.ReleaseComObject(item);
                if (!wanted.TryGetValue(name, out var target)) continue;
                _view.Item(i, out var pidl);
                pidls.Add(pidl);
                points.Add(target);
            }
            if (pidls.Count > 0)
                _view.SelectAndPositionItems((uint)pidls.Count, pidls.ToArray(), points.ToArray(), SVSI_POSITIONITEM);
            return pidls.Count;
        }
        finally
        {
            foreach (var pidl in pidls) Native.CoTaskMemFree(pidl);
        }
    }

    static string NameOf(IShellItem item, uint sigdn)
    {
        item.GetDisplayName(sigdn, out var text);
        try { return Marshal.PtrToStringUni(text) ?? ""; }
        finally { Native.CoTaskMemFree(text); }
    }

    public void Dispose() => Marshal.ReleaseComObject(_view);
}
