/*
 * Declares the COM shell-folder interface (IUnknown-based, with the given GUID) together with two
 * enums passed to its methods. The methods must stay in this order because COM calls them by
 * vtable slot, so reordering or removing one breaks every later call. Methods without PreserveSig
 * have a failing HRESULT turned into a COMException by the runtime. The PreserveSig methods return
 * the raw value, and the caller must check it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.InteropServices;


namespace StartMenuScanner.StartMenuScanner
{
    [ComImport,
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("000214E6-0000-0000-C000-000000000046")]
    public interface IShellFolder
    {
        void ParseDisplayName(
            IntPtr hwnd,
            IntPtr pbc,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            out uint pchEaten,
            out IntPtr ppidl,
            ref uint pdwAttributes);

        /// <summary>
        /// The returned int is the HRESULT; enumIDList is a raw interface pointer that the runtime
        /// does not wrap or release.
        /// </summary>
        [PreserveSig]
        int EnumObjects(
            IntPtr hWnd,
            SHCONTF flags,
            out IntPtr enumIDList);

        void BindToObject(
            IntPtr pidl,
            IntPtr pbc,
            [In] ref Guid riid,
            out IShellFolder ppv);

        void BindToStorage(
            IntPtr pidl,
            IntPtr pbc,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppv);

        /// <summary>
        /// The raw result comes back unchecked, so a failure code is not thrown.
        /// </summary>
        [PreserveSig]
        uint CompareIDs(
            int lParam,
            IntPtr pidl1,
            IntPtr pidl2);

        void CreateViewObject(
            IntPtr hwndOwner,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppv);

        void GetAttributesOf(
            uint cidl,
            [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
            ref SFGAO rgfInOut);

        IntPtr GetUIObjectOf(
            IntPtr hwndOwner,
            uint cidl,
            [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
            [In] ref Guid riid,
            out IntPtr rgfReserved);

        /// <summary>
        /// lpName is a raw pointer to a caller-supplied buffer that the shell fills in.
        /// </summary>
        void GetDisplayNameOf(
            IntPtr pidl,
            SHGNO uFlags,
            IntPtr lpName);

        IntPtr SetNameOf(
            IntPtr hwnd,
            IntPtr pidl,
            [MarshalAs(UnmanagedType.LPWStr)] string pszName,//the name of file 
            SHGNO uFlags);
    }

    /// <summary>
    /// Values combine bitwise; for example, INFOLDER | FORPARSING gives 0x8001.
    /// </summary>
    [Flags]
    public enum SHGNO
    {
        NORMAL = 0,
        INFOLDER = 1 << 0,
        FOREDITING = 0x1000,
        FORADDRESSBAR = 0x4000,
        FORPARSING = 0x8000
    }

    /// <summary>
    /// Not a flags enum: each value (4, 5, 6) is a single selector.
    /// </summary>
    public enum GetCommandStringInformations
    {
        VERB = 4,
        HELPTEXT = 5,
        VALIDATE = 6
    }
}
