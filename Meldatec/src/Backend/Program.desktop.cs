/*
 * Queues image import requests and hands them to subscribers, and registers the program with the
 * Windows still-image service so device events can launch it. Register creates an IStillImage COM
 * object through Sti.dll and records a command line that runs Meldatec.ShellWrapper.exe from this
 * assembly's directory. EnqueueImport may be called from any thread: it adds to a list guarded by
 * _syncRoot and raises ImportWaiting. A later FlushPendingImports empties that list and raises
 * ImportRequested once per entry, in the order queued. The remaining types describe the native
 * interface and structures to the marshaller.
 */
namespace Meldatec.Backend
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.IO;
    using Meldatec.Utilities;

    #region Event Arguments

    /// <summary>
    /// Carries one queued import to ImportRequested handlers; both fields are readonly, so the pair
    /// cannot change after construction.
    /// </summary>
    public class AcquisitionEventArgs : EventArgs
    {
        #region Fields

        public readonly ImportType Type;
        public readonly string Path;

        #endregion //Fields

        #region Constructors
        public AcquisitionEventArgs(ImportType type, string path)
        {
            Type = type;
            Path = path;
        }

        #endregion //Constructors
    }

    #endregion //Event Arguments

    public static class Acquisition
    {
        #region Shell Imports

        [DllImport("Sti.dll", CharSet = CharSet.Unicode)]
        public static extern uint StiCreateInstanceW(
            IntPtr hinst,
            Int32 dwVer,
            [MarshalAs(UnmanagedType.Interface)] out IStillImage ppSti,
            IntPtr punkOuter);

        /// <summary>
        /// With InterfaceIsIUnknown the marshaller calls methods by their slot in the COM vtable,
        /// so the declaration order must match the native interface exactly; reordering, adding or
        /// removing a method shifts every later call to the wrong slot.
        /// </summary>
        [Guid("641BD880-2DC8-11D0-90EA-00AA0060F86C")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IStillImage
        {
            void Initialize(IntPtr hinst, [In] Int32 dwVersion);
            void GetDeviceList([In] Int32 dwType, [In] Int32 dwFlags, out Int32 pdwItemsReturned, [In, Out] IntPtr ppBuffer);
            void GetDeviceInfo([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In, Out] IntPtr ppBuffer);
            void CreateDevice([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In] int dwMode, [In, Out] IntPtr pDevice, [In, Out] IntPtr punkOuter);
            void GetDeviceValue([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In, MarshalAs(UnmanagedType.LPWStr)] string pValueName, [In, Out] ref Int32 pType, [In, Out] System.Text.StringBuilder pData, [In, Out] ref Int32 cbData);
            void SetDeviceValue([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In, MarshalAs(UnmanagedType.LPWStr)] string pValueName, [In] Int32 Type, [In, Out] IntPtr pData, [In] Int32 cbData);
            void GetSTILaunchInformation([In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string pwszDeviceName, [In, Out] ref Int32 pdwEventCode, [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string pwszEventName);
            void RegisterLaunchApplication([In, MarshalAs(UnmanagedType.LPWStr)] string pwszAppName, [In, MarshalAs(UnmanagedType.LPWStr)] string pwszCommandLine);
            void UnregisterLaunchApplication([In, MarshalAs(UnmanagedType.LPWStr)] string pwszAppName);
            void EnableHwNotifications([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In] bool bNewState);
            void GetHwNotificationState([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In, Out] ref bool pbCurrentState);
            void RefreshDeviceBus([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName);
            void LaunchApplicationForDevice([In, MarshalAs(UnmanagedType.LPWStr)] string pwszDeviceName, [In, MarshalAs(UnmanagedType.LPWStr)] string pwszAppName, [In, Out] IntPtr pStiNofify);
            void SetupDeviceParameters([In, Out] ref STI_DEVICE_INFORMATIONW pDeviceInfo);
            void WriteToErrorLog([In] int dwMessageType, [In, MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STI_DEV_CAPS
        {
            public int dwGeneric;
        }

        public enum STI_DEVICE_TYPE : int
        {
            StiDeviceTypeDefault = 0,
            StiDeviceTypeScanner = 1,
            StiDeviceTypeDigitalCamera = 2,
            StiDeviceTypeStreamingVideo = 3
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STI_DEVICE_INFORMATIONW
        {
            const int STI_MAX_INTERNAL_NAME_LENGTH = 128;

            public int dwSize;
            public STI_DEVICE_TYPE DeviceType;
            /// <summary>
            /// ByValTStr embeds a fixed 128-character buffer in the struct itself, while the LPWStr
            /// fields below are marshalled as pointers to separately allocated strings.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STI_MAX_INTERNAL_NAME_LENGTH)]
            public string szDeviceInternalName;
            public STI_DEV_CAPS DeviceCapabilities;
            public Int32 dwHardwareConfiguration;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszVendorDescription;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszDeviceDescription;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszPortName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszPropProvider;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszLocalName;
        }

        #endregion //Shell Imports

        #region Events

        public static event EventHandler ImportWaiting;
        public static event EventHandler<AcquisitionEventArgs> ImportRequested;

        #endregion //Events

        #region Data and Services

        static object _syncRoot = new object();
        static List<KeyValuePair<ImportType, string>> _imports = new List<KeyValuePair<ImportType, string>>();

        #endregion //Data and Services

        #region Public Members

        public static void Register()
        {
            IStillImage stiObject = null;

            // A zero HRESULT is the only success case; any other value, or a null object, leaves
            // the registration undone without raising an exception.
            uint hr = StiCreateInstanceW(NativeMethods.GetModuleHandleW(null), 0x01000002, out stiObject, IntPtr.Zero);
            if (hr == 0 && stiObject != null)
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(Acquisition).Module.Assembly.Location), "Meldatec.ShellWrapper.exe");
                // The path is quoted so a directory containing spaces still parses as one
                // argument, e.g. C:\Program Files\Meldatec gives "C:\Program
                // Files\Meldatec\Meldatec.ShellWrapper.exe" /import sti.
                string cmd = "\"" + path + "\" /import sti";

                stiObject.RegisterLaunchApplication("Meldatec", cmd);
                // Releases the runtime callable wrapper now rather than waiting for finalization.
                Marshal.ReleaseComObject(stiObject);
            }
        }

        public static void EnqueueImport(ImportType type, string path)
        {
            lock (_syncRoot)
            {
                _imports.Add(new KeyValuePair<ImportType, string>(type, path));
            }

            // ImportWaiting is raised outside the lock, on the caller's thread, with a null
            // sender; copying the delegate first keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            EventHandler ewaiting = ImportWaiting;
            if (ewaiting != null) ewaiting(null, EventArgs.Empty);
        }

        public static void FlushPendingImports()
        {
            // Copying and clearing under the lock, then raising events outside it, lets other
            // threads keep enqueuing while handlers run; anything enqueued during the loop waits
            // for the next flush.
            List<KeyValuePair<ImportType, string>> pending = new List<KeyValuePair<ImportType, string>>();
            lock (_syncRoot)
            {
                pending.AddRange(_imports);
                _imports.Clear();
            }

            foreach (KeyValuePair<ImportType, string> import in pending)
            {
                // With no ImportRequested subscriber the entries are still lost, because the list
                // was already cleared. Duplicates are not merged: two identical enqueues produce
                // two events.
                EventHandler<AcquisitionEventArgs> erequested = ImportRequested;
                if (erequested != null) erequested(null, new AcquisitionEventArgs(import.Key, import.Value));
            }
        }

        #endregion //Public Members
    }
}
