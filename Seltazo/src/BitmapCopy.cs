using System;
using System.Runtime.InteropServices;

namespace Seltazo {
    #region BITMAPCOPY -----------------------
    /// <summary>
    /// Saves a copy of a Bitmap object's raw data in a locked memory space.
    /// </summary>
    public class BitmapCopy : IDisposable {
        #region fields

        public IntPtr Pointer; //locked memory copy of pixels
        public readonly Int32 Size;
        private Boolean _isDisposed = false; //for the IDisposable process

        #endregion fields

        #region external methods

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern void CopyMemory(IntPtr destination, IntPtr source, UInt32 length);

        #endregion external methods

        #region constructor

        public BitmapCopy(IntPtr scan0, Int32 stride, Int32 height) {
            // Whole rows including padding, e.g. stride 1200 by height 800 gives 960000 bytes.
            Size = stride * height;
            Pointer = Marshal.AllocHGlobal(Size); //locked memory copy of pixels; releases on dispose
            // Tells the garbage collector about the unmanaged block so it collects sooner.
            // RemoveMemoryPressure must later get this same Size to keep the counts balanced.
            GC.AddMemoryPressure(Size);
            // scan0 must point to at least Size readable bytes, such as locked bitmap data.
            CopyMemory(Pointer, scan0, (UInt32)Size);
        }

        #endregion constructor

        #region destructor

        ~BitmapCopy() {
            Dispose(false); //clean up even if not disposed by the user
        }

        #endregion destructor

        #region disposer

        /// <summary>
        /// Cleans up memory allocations of this instance.
        /// Call this method when NOT using a "using" block.
        /// </summary>
        public void Dispose() {
            Dispose(true); //code to clean-up initiated by user
            GC.SuppressFinalize(this); //don't run the destructor on shutdown
        }

        private void Dispose(Boolean user) {
            if(_isDisposed == false) {
                // Set before freeing, so a second Dispose call or the finalizer never frees the
                // block twice.
                _isDisposed = true;

                // Check pointer first in case it was never allocated
                if(Pointer != IntPtr.Zero) {
                    GC.RemoveMemoryPressure(Size);
                    Marshal.FreeHGlobal(Pointer);
                }
                Pointer = IntPtr.Zero; //mark it as deleted
            }
        }

        #endregion disposer
    }
    #endregion BITMAPCOPY ------------------
}
