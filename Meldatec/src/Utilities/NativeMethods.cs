using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.Win32;
using System.Windows;
using System.Security.Permissions;
using System.Globalization;
using System.ComponentModel;

namespace Meldatec.Utilities
{
    using HWND = System.IntPtr;
    using LPITEMIDLIST = System.IntPtr;
    using LPCITEMIDLIST = System.IntPtr;
    using LPCTSTR = System.String;
    using UINT = System.UInt32;
    using INT = System.Int32;
    using LPARAM = System.IntPtr;
    using CallbackInstance = System.IntPtr;

    /// <summary>
    /// Win32 entry points and interop layouts used by the application.
    /// </summary>
    public static class NativeMethods
    {
        const uint SW_NORMAL = 1;

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandleW(string lpModuleName);

        [DllImport("user32", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern uint GetDoubleClickTime();

        /// <summary>
        /// HandleRef keeps the object that owns the handle alive until the native call returns.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto), SuppressUnmanagedCodeSecurity, SecurityCritical]
        public static extern bool PostMessage(HandleRef hwnd, int msg, int wparam, int lparam);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto), SuppressUnmanagedCodeSecurity, SecurityCritical]
        public static extern bool SetForegroundWindow(HandleRef hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto), SecurityCritical, SuppressUnmanagedCodeSecurity]
        public static extern int RegisterWindowMessage(string msg);

        [DllImport("user32.dll", CharSet = CharSet.Auto), SecurityCritical, SuppressUnmanagedCodeSecurity]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// NOTIFYICONDATA is a class, so passing it here marshals a pointer to its fields.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Auto)]
        public extern static int Shell_NotifyIcon(int message, NOTIFYICONDATA pnid);

        [DllImport("shell32")]
        static extern int SHGetMalloc([Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] IMalloc[] ppMalloc);

        [DllImport("shell32")]
        public static extern int SHGetFolderLocation(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwReserved, out IntPtr ppidl);

        [DllImport("shell32")]
        public static extern int SHParseDisplayName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszName,
            IntPtr pbc,
            out IntPtr ppidl,
            UInt32 sfgaoIn,
            out UInt32 psfgaoOut);

        [DllImport("shell32")]
        public static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lbpi);

        [DllImport("shell32", CharSet = CharSet.Auto)]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, IntPtr pszPath);

        /// <summary>
        /// Returns whatever the call placed in the single slot, which is null if nothing was
        /// written.
        /// </summary>
        public static IMalloc GetSHMalloc()
        {
            IMalloc[] ppMalloc = new IMalloc[1];
            SHGetMalloc(ppMalloc);
            return ppMalloc[0];
        }

        [DllImport("shell32", ExactSpelling = false, SetLastError = true)]
        static extern bool ShellExecuteEx(ref ShellExecuteInfo lpExecInfo);

        [Serializable]
        struct ShellExecuteInfo
        {
            public int Size;
            public uint Mask;
            public IntPtr hwnd;
            public string Verb;
            public string File;
            public string Parameters;
            public string Directory;
            public uint Show;
            public IntPtr InstApp;
            public IntPtr IDList;
            public string Class;
            public IntPtr hkeyClass;
            public uint HotKey;
            public IntPtr Icon;
            public IntPtr Monitor;
        }

        /// <summary>
        /// Shows the shell's chooser for opening file by using the "openas" verb. On failure the
        /// Win32Exception carries the error captured by SetLastError.
        /// </summary>
        public static void OpenAs(string file)
        {
            var info = new ShellExecuteInfo();
            // The unmanaged size differs between 32- and 64-bit processes because of the pointer
            // fields, so it is measured at run time instead of written as a constant.
            info.Size = Marshal.SizeOf(info);
            info.Verb = "openas";
            info.File = file;
            info.Show = NativeMethods.SW_NORMAL;
            if (!ShellExecuteEx(ref info))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Bits for BROWSEINFO.Flags. Combine them with bitwise OR.
        /// </summary>
        [Flags]
        public enum FolderBrowserOptions
        {
            None = 0,
            FolderOnly = 0x0001,
            FindComputer = 0x0002,
            /// <summary>
            /// Includes a status area in the Browse For Folder dialog box. The callback function can set the status text by sending messages to the dialog.
            /// </summary>
            ShowStatusText = 0x0004,
            ReturnAncestors = 0x0008,
            /// <summary>
            /// Includes an edit control in the browse dialog box that allows the user to type the name of an item.
            /// </summary>
            ShowEditBox = 0x0010,
            /// <summary>
            /// If the user types an invalid name into the edit box, the browse dialog box will call the application's BrowseCallbackProc with the BROWSEF_VALIDATEFAILED flag set.
            /// </summary>
            ValidateResult = 0x0020,
            /// <summary>
            /// Use the new user interface. Setting this flag provides the user a larger dialog box that can be resized. The dialog box has several new capabilities, including: drag- and-drop capability within the dialog box, reordering, shortcut menus, new folders, delete, and other shortcut menu commands.
            /// </summary>
            UseNewStyle = 0x0040,
            /// <summary>
            /// Use the new user interface and include an edit box. This is the same as BIF_USENEWUI | BIF_EDITBOX. 
            /// </summary>
            UseNewStyleWithEditBox = UseNewStyle | ShowEditBox,
            /// <summary>
            /// Allow URLs to be displayed or entered. (Requires <see cref="ShowEditBox"/> and <see cref="UseNewStyle"/>.
            /// </summary>
            AllowUrls = 0x0080,
            /// <summary>
            /// Version 4.71. Add a usage hint to the folder selection text.
            /// </summary>
            ShowUsageHint = 0x0100,
            /// <summary>
            /// Version 5.0. Do not include the New Folder button in the browse dialog box.
            /// </summary>
            HideNewFolderButton = 0x0200,
            GetShortcuts = 0x0400,
            /// <summary>
            /// Allow only computers in the Browse For Folder dialog box.
            /// </summary>
            BrowseComputers = 0x1000, 
            /// <summary>
            /// Allow only printers to be selected in the Browse For Folder dialog box.
            /// </summary>
            BrowsePrinters = 0x2000,
            /// <summary>
            /// Allow only files to be displayed or selected in the Browse For Folder dialog box. If this flag is not set, then both files and folders are displayed.
            /// </summary>
            BrowseFiles = 0x4000,
            BrowseShares = 0x8000,
        }

        /// <summary>
        /// Bits for NOTIFYICONDATA.uFlags, marking which fields the shell should read. Only the
        /// values matter, not the order of declaration.
        /// </summary>
        [Flags]
        public enum NotifyIconFlags
        {
            Icon = 0x00000002,
            Message = 0x00000001,
            ToolTip = 0x00000004,
            State = 0x00000008,
            Balloon = 0x00000010
        }

        /// <summary>
        /// SND_SYNC is zero, so it means "SND_ASYNC not set" and cannot be tested as a bit on its
        /// own.
        /// </summary>
        [Flags]
        enum PlaySoundFlags
        {
            SND_ALIAS = 0x00010000, // name is a WIN.INI [sounds] entry
            SND_APPLICATION = 0x00000080,  // look for application specific association
            SND_ASYNC = 0x00000001, // play asynchronously
            SND_FILENAME = 0x00020000,  // name is a filename
            SND_LOOP = 0x00000008,  // loop the sound until next sndPlaySound
            SND_MEMORY = 0x00000004,  // lpszSoundName points to a memory file
            SND_NODEFAULT = 0x00000002, // silence not default, if sound not found
            SND_NOSTOP = 0x00000010,  // don't stop any currently playing sound
            SND_NOWAIT = 0x00002000, // don't wait if the driver is busy
            SND_PURGE = 0x00000040,  // purge non-static events for task
            SND_RESOURCE = 0x00040000,  // name is a resource name or atom
            SND_SYNC = 0x00000000, // play synchronously (default)
        }

        [System.Security.SecurityCritical]
        [DllImport("winmm.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
        static extern bool PlaySound(string soundName, IntPtr hmod, PlaySoundFlags soundFlags);

        /// <summary>
        /// Returns the default value of the current sound-scheme entry for soundName, or null when
        /// that key is missing. A default value that is not a string makes the cast throw.
        /// </summary>
        [System.Security.SecurityCritical]
        private static string GetSystemSound(string soundName)
        {
            string sound = null;
            // For "Notification" this gives AppEvents\Schemes\Apps\.Default\Notification\.current\
            // under HKEY_CURRENT_USER.
            var keyName = string.Format(CultureInfo.InvariantCulture, @"AppEvents\Schemes\Apps\.Default\{0}\.current\", soundName);
            
            var ps = new PermissionSet(null);
            ps.AddPermission(new RegistryPermission(RegistryPermissionAccess.Read, @"HKEY_CURRENT_USER\AppEvents\Schemes\Apps\.Default\"));
            ps.AddPermission(new EnvironmentPermission(PermissionState.Unrestricted));
            // The assert lets the read succeed for callers without registry permission.
            // RevertAssert in finally ends it even if the read throws.
            ps.Assert();

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(keyName))
                {
                    if (key != null)
                    {
                        sound = (string)key.GetValue("");
                    }
                    return sound;
                }
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }

        /// <summary>
        /// Plays the file configured for soundName without blocking. Nothing plays when no file is
        /// configured. NODEFAULT prevents a fallback system sound, and NOSTOP avoids cutting off a
        /// sound already playing.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public static void PlaySound(string soundName)
        {
            string name = GetSystemSound(soundName);
            
            if (!string.IsNullOrEmpty(name))
            {
                PlaySound(name, IntPtr.Zero, PlaySoundFlags.SND_ASYNC | PlaySoundFlags.SND_FILENAME | PlaySoundFlags.SND_NODEFAULT | PlaySoundFlags.SND_NOSTOP);
            }
        }

        public enum STRRET_TYPE : uint
        {
            STRRET_WSTR = 0,
            STRRET_OFFSET = 0x1,
            STRRET_CSTR = 0x2
        }

        /// <summary>
        /// cbSize is filled from the marshalled layout of this class. Each string is cut to its
        /// fixed buffer including the terminator, so szTip holds at most 127 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class NOTIFYICONDATA
        {
            public int cbSize = Marshal.SizeOf(typeof(NativeMethods.NOTIFYICONDATA));
            public IntPtr hWnd;
            public int uID;
            public NativeMethods.NotifyIconFlags uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
        } 

        /// <summary>
        /// Fields at offset 4 overlap as a union. uType tells which of them holds the value.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct STRRET
        {
            [FieldOffset(0)]
            public STRRET_TYPE uType;      /* One of STRRET_* values */
            [FieldOffset(4)]
            public IntPtr pOleStr;       /* must be freed by caller */
            [FieldOffset(4)]
            public IntPtr pStr;         /* NOT USED */
            [FieldOffset(4)]
            public uint uOffset;      /* Offset into SHITEMID */
            [FieldOffset(4)]
            public IntPtr cStr;         /* Buffer to fill in */
        }
        
        /// <summary>
        /// Methods return values directly, not HRESULTs, so PreserveSig stops the runtime from
        /// treating results as error codes.
        /// </summary>
        [ComImport, SuppressUnmanagedCodeSecurity]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("00000002-0000-0000-c000-000000000046")]
        public interface IMalloc
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            IntPtr Alloc(int cb);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            IntPtr Realloc(IntPtr pv, int cb);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            void Free(IntPtr pv);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetSize(IntPtr pv);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int DidAlloc(IntPtr pv);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            void HeapMinimize();
        }

        /// <summary>
        /// The Callback delegate must stay referenced by the caller for as long as the dialog is
        /// open. Otherwise the garbage collector may reclaim it while native code still calls it.
        /// </summary>
        public struct BROWSEINFO
        {
            public IntPtr HwndOwner;
            public IntPtr Root;
            [MarshalAs(UnmanagedType.LPStr)]
            public string DisplayName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Title;
            public uint Flags;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public WndProc Callback;
            public int LParam;
            public int Image;
        }

        public delegate IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
