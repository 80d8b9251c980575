/*
 * Declares Explorer's COM interfaces for reaching and driving the desktop's icon view.
 * DesktopView.Open walks them in order: IShellWindows finds the desktop window, its
 * IServiceProvider yields the top-level IShellBrowser, and that browser hands out the active view,
 * which is cast to IFolderView2. IFolderView2 then counts, reads, positions and moves items, and
 * IShellItem supplies each item's names. Each Guid must match the shell's interface, and each
 * declared method takes one vtable slot, so reordering or removing a line makes later calls reach
 * the wrong method.
 */
using System.Runtime.InteropServices;

namespace DesktopIcons.Core.Interop;

// Explorer's COM interfaces, declared in vtable order. Methods Core never calls are kept only as
// placeholders so the ones it does call land in the right slots.

[ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
interface IShellWindows
{
    int Count { get; }
    [return: MarshalAs(UnmanagedType.IDispatch)] object Item(object index);
    [return: MarshalAs(UnmanagedType.IUnknown)] object _NewEnum();
    int Register([MarshalAs(UnmanagedType.IDispatch)] object pid, int hwnd, int swClass);
    int RegisterPending(int lThreadId, ref object pvarloc, ref object pvarlocRoot, int swClass);
    void Revoke(int lCookie);
    void OnNavigate(int lCookie, ref object pvarLoc);
    void OnActivated(int lCookie, bool fActive);
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object FindWindowSW(ref object pvarLoc, ref object? pvarLocRoot, int swClass, out int pHWND, int swfwOptions);
}

[ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IServiceProvider
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, leaving the caller to pass it
    /// to Marshal.ThrowExceptionForHR.
    /// </summary>
    [PreserveSig]
    int QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
}

[ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellBrowser
{
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp(bool fEnterMode);
    void InsertMenusSB(IntPtr hmenuShared, IntPtr lpMenuWidths);
    void SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject);
    void RemoveMenusSB(IntPtr hmenuShared);
    void SetStatusTextSB(IntPtr pszStatusText);
    void EnableModelessSB(bool fEnable);
    void TranslateAcceleratorSB(IntPtr pmsg, ushort wID);
    void BrowseObject(IntPtr pidl, uint wFlags);
    void GetViewStateStream(uint grfMode, out IntPtr ppStrm);
    void GetControlWindow(uint id, out IntPtr phwnd);
    void SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret);
    /// <summary>
    /// Comes back as a bare IUnknown; the caller's cast to IFolderView2 is what queries for that
    /// interface.
    /// </summary>
    void QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object ppshv);
}

[ComImport, Guid("1AF3A467-214F-4298-908E-06B03E0B39F9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IFolderView2
{
    // IFolderView
    void GetCurrentViewMode(out uint pViewMode);
    void SetCurrentViewMode(uint viewMode);
    void GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    /// <summary>
    /// The PIDL returned is owned by the caller and must be freed with CoTaskMemFree, as GetIcons
    /// and SetPositions do in their finally blocks.
    /// </summary>
    void Item(int iItemIndex, out IntPtr ppidl);
    void ItemCount(uint uFlags, out int pcItems);
    void Items(uint uFlags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    void GetSelectionMarkedItem(out int piItem);
    void GetFocusedItem(out int piItem);
    /// <summary>
    /// Takes a PIDL from Item; the point is in the view's own frame, which DesktopIcon keeps.
    /// </summary>
    void GetItemPosition(IntPtr pidl, out POINT ppt);
    void GetSpacing(out POINT ppt);
    void GetDefaultSpacing(out POINT ppt);
    [PreserveSig] int GetAutoArrange();
    void SelectItem(int iItem, uint dwFlags);
    /// <summary>
    /// The PIDLs and points are matched by index, cidl of each, marshalled as plain C arrays.
    /// </summary>
    void SelectAndPositionItems(uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
        [MarshalAs(UnmanagedType.LPArray)] POINT[] apt, uint dwFlags);
    // IFolderView2
    void SetGroupBy(IntPtr key, bool fAscending);
    void GetGroupBy(IntPtr pkey, out bool pfAscending);
    void SetViewProperty(IntPtr pidl, IntPtr propkey, IntPtr propvar);
    void GetViewProperty(IntPtr pidl, IntPtr propkey, IntPtr ppropvar);
    void SetTileViewProperties(IntPtr pidl, IntPtr pszPropList);
    void SetExtendedTileViewProperties(IntPtr pidl, IntPtr pszPropList);
    void SetText(int iType, IntPtr pwszText);
    /// <summary>
    /// The mask names which flags change and dwFlags gives their new values, so passing both bits
    /// with 0 clears auto-arrange and snap-to-grid.
    /// </summary>
    void SetCurrentFolderFlags(uint dwMask, uint dwFlags);
    void GetCurrentFolderFlags(out uint pdwFlags);
    void GetSortColumnCount(out int pcColumns);
    void SetSortColumns(IntPtr rgSortColumns, int cColumns);
    void GetSortColumns(IntPtr rgSortColumns, int cColumns);
    /// <summary>
    /// The item comes back as the interface whose IID is passed, here IShellItem, and the caller
    /// releases it.
    /// </summary>
    void GetItem(int iItem, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    void GetVisibleItem(int iStart, bool fPrevious, out int piItem);
    void GetSelectedItem(int iStart, out int piItem);
    void GetSelection(bool fNoneImpliesFolder, out IntPtr ppsia);
    void GetSelectionState(IntPtr pidl, out uint pdwFlags);
    void InvokeVerbOnSelection(IntPtr pszVerb);
    void SetViewModeAndIconSize(int uViewMode, int iImageSize);
    void GetViewModeAndIconSize(out int puViewMode, out int piImageSize);
}

[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellItem
{
    void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
    void GetParent(out IShellItem ppsi);
    /// <summary>
    /// The returned string is task memory the caller frees, as NameOf does after copying it.
    /// </summary>
    void GetDisplayName(uint sigdnName, out IntPtr ppszName);
}
