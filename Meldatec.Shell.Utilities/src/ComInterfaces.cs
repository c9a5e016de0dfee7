/*
 * Declares managed COM interop views of the standard OLE data object and drop target interfaces,
 * so shell code can call into or implement them. Every method keeps its native HRESULT as an int
 * return value.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Meldatec.Shell.Utilities {

    /// <summary>
    /// The GUID is the system IID for IDataObject, and the methods follow its vtable order, so
    /// reordering them would make calls land on the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("0000010e-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataObject
    {
        /// <summary>
        /// PreserveSig stops failure HRESULTs from becoming exceptions, so callers must test the
        /// returned code.
        /// </summary>
        [PreserveSig]
        int GetData(ref FORMATETC format, ref STGMEDIUM medium);
        [PreserveSig]
        int GetDataHere(ref FORMATETC format, ref STGMEDIUM medium);
        [PreserveSig]
        int QueryGetData(ref FORMATETC format);
        [PreserveSig]
        int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut);
        /// <summary>
        /// The release flag is marshaled as a four-byte Win32 BOOL.
        /// </summary>
        [PreserveSig]
        int SetData(ref FORMATETC format, ref STGMEDIUM medium, [In][MarshalAs(UnmanagedType.Bool)] bool release);
        [PreserveSig]
        int EnumFormatEtc(UInt32 direction, ref object enumerator);
        [PreserveSig]
        int DAdvise(ref FORMATETC format, UInt32 advf, object adviseSink, ref UInt32 connection);
        [PreserveSig]
        int DUnadvise(UInt32 connection);
        [PreserveSig]
        int EnumDAdvise(ref object enumerator);
    }

    [ComImport]
    [Guid("00000122-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropTarget
    {
        /// <summary>
        /// The data object arrives as a raw interface pointer and must be converted before it can
        /// be used as IDataObject; pdwEffect is both read and written.
        /// </summary>
        [PreserveSig]
        int DragEnter(IntPtr pDataObj, UInt32 grfKeyState, POINTL pt, ref UInt32 pdwEffect);
        [PreserveSig]
        int DragOver(UInt32 grfKeyState, POINTL pt, ref UInt32 pdwEffect);
        [PreserveSig]
        int DragLeave();
        [PreserveSig]
        int Drop(IntPtr pDataObj, UInt32 grfKeyState, POINTL pt, ref UInt32 pdwEffect);
    }
}
