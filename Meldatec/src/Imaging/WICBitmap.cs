using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Meldatec.Imaging
{
	/// <summary>
	/// Gives TransformContext the pixel memory of a WriteableBitmap to edit in place.
	/// </summary>
	public class WICBitmap : IDisposable
	{
		private WriteableBitmap _bitmap;

		public WICBitmap(BitmapSource bitmap)
		{
			_bitmap = (WriteableBitmap)bitmap;
		}

		public int PixelWidth { get { return _bitmap.PixelWidth; } }
		public int PixelHeight { get { return _bitmap.PixelHeight; } }

		public WICBitmapLock Lock()
		{
			return new WICBitmapLock(_bitmap);
		}

		public void Dispose()
		{
			_bitmap = null;
		}
	}

	/// <summary>
	/// The bitmap's back buffer while it is edited. WPF's own lock is taken only on release, to
	/// mark the whole bitmap changed, and not once the bitmap has been frozen.
	/// </summary>
	public class WICBitmapLock : IDisposable
	{
		private WriteableBitmap _bitmap;

		public readonly WICBitmapBuffer Data;

		internal WICBitmapLock(WriteableBitmap bitmap)
		{
			_bitmap = bitmap;
			Data = new WICBitmapBuffer(bitmap.BackBuffer);
		}

		public void Dispose()
		{
			if (_bitmap != null && !_bitmap.IsFrozen)
			{
				_bitmap.Lock();
				_bitmap.AddDirtyRect(new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
				_bitmap.Unlock();
			}
			_bitmap = null;
		}
	}

	public class WICBitmapBuffer
	{
		public readonly IntPtr Buffer;

		public WICBitmapBuffer(IntPtr buffer)
		{
			Buffer = buffer;
		}
	}
}
