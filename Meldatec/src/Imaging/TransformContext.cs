using System;
using System.Windows.Media.Imaging;
using Seltazo;

namespace Meldatec.Imaging {

	///<summary>
	/// This object is passed around the chain of TransformKernels as they are being rendered.
	/// The primary thing it provides access to is raw bitmap bits, locked through WIC
	/// so that they can be used in-place.
	/// Note that bits are acquired and committed on a per kernel basis only, because nested kernels
	/// may request bits that are acquired by outer kernels.
	///</summary>
	public class TransformContext : IDisposable {

		public readonly TransformGraph Graph;
		public readonly TransformCache TransformCache;
		public readonly MultiImage Source;

		/// <summary>
		/// Not readonly because each kernel switches it to the level it needs while its input
		/// renders, then restores it.
		/// </summary>
		public MultiImageLevel Level;
		public readonly bool IsInteractive;
		public readonly bool IsIncrementalActive;

		public BitmapSource  Current;
		public bool          AreBitsValid;
		public IntPtr Scan0;
		public int    Stride;
		public int    Width;
		public int    Height;
		public int    Bpp;
		public PixelOrder  PixelOrder;

		private WICBitmap     _wicBitmap;
		private WICBitmapLock _wicLock;		

		public TransformContext(TransformGraph graph, TransformCache transformCache, MultiImage source, MultiImageLevel level, bool isInteractive, bool isIncrementalActive) {
			this.Graph = graph;
			this.TransformCache = transformCache;
			this.Source = source;
			this.Level = level;
			this.IsInteractive = isInteractive;
			this.IsIncrementalActive = isIncrementalActive;
		}


		public void AcquireBits() {
			AcquireBits(false);
		}

		/// <summary>
		/// Any lock still held from an earlier kernel is released first. The flag is not read, so
		/// both overloads behave the same.
		/// </summary>
		public void AcquireBits(bool reuseCurrentBitmap) {
			DisposeBits();
			// Copies Current into a fully loaded bitmap before a writeable version is made from
			// it.
			Current = new CachedBitmap(Current, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			BitmapSource bitmap; 
			if (Current is WriteableBitmap) {
				bitmap = (WriteableBitmap)Current;
			
			} else {
				bitmap = new WriteableBitmap(Current);
			}

			Current = bitmap;
			_wicBitmap = new WICBitmap(bitmap);
			_wicLock = _wicBitmap.Lock();
 
			WICBitmapBuffer buffer = _wicLock.Data;
			Width  = _wicBitmap.PixelWidth;
			Height = _wicBitmap.PixelHeight;
			// Bytes per pixel, e.g. 32 bits gives 4.
			Bpp    = bitmap.Format.BitsPerPixel / 8;
			Scan0  = buffer.Buffer;
			// Stride includes row padding to a 4-byte boundary, e.g. width 101 at 3 bytes gives 304.
			Stride = ((_wicBitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
			
			PixelOrder = PixelOrder.RGB;

			AreBitsValid = true;
		}

		/// <summary>
		/// Current must be the WriteableBitmap set by AcquireBits. Freezing makes the edited pixels
		/// immutable before the lock is released.
		/// </summary>
		public void CommitBits() {
     		((WriteableBitmap)this.Current).Freeze();
			DisposeBits();
		}

		/// <summary>
		/// Can be called repeatedly, because each handle is nulled after disposal.
		/// </summary>
		private void DisposeBits() {
			 AreBitsValid = false;
			 if(_wicLock != null)
			 	_wicLock.Dispose();
			 _wicLock = null;
			 if(_wicBitmap != null)
			 	_wicBitmap.Dispose();
			 _wicBitmap = null;
		}

		#region IDisposable Members

		public void Dispose() {
			DisposeBits();

		}

		#endregion
	}	
}
