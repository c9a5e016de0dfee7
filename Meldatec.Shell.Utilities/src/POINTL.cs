using System.Runtime.InteropServices;

namespace Meldatec.Shell.Utilities
{
    /// <summary>
    /// The OLE POINTL structure (two 32-bit screen coordinates) that IDropTarget receives by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINTL
    {
        public int x;
        public int y;
    }
}
