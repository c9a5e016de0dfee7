using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows;
using System.Windows.Interop;

namespace Meldatec.UI.Utilities
{
	public class MouseUtils
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct Win32Point
		{
			public Int32 X;
			public Int32 Y;
		};
		[DllImport("user32.dll")]
		private static extern bool GetCursorPos(ref Win32Point pt);

		[DllImport("user32.dll")]
		private static extern bool ScreenToClient(IntPtr hwnd, ref Win32Point pt);

		/// <summary>
		/// Returns the cursor position in device pixels of the window's client area, shifted by the
		/// element's offset from the window root. The element must be in a window, since the
		/// presentation source is cast to HwndSource.
		/// </summary>
		public static Point GetMousePosition(Visual relativeTo)
		{
			Win32Point mouse;
			mouse = new Win32Point();
			GetCursorPos(ref mouse);

			// Result is the mouse position relative to the Visual passed in
			// Had to go through a HwndSource since this application is WPF/WinForms hybrid
			HwndSource presentationSource =
				(HwndSource)PresentationSource.FromVisual(relativeTo);
			ScreenToClient(presentationSource.Handle, ref mouse);
			// Offset of the element's origin within the root visual, e.g. an element at (20, 30)
			// turns a client point (100, 100) into (80, 70).
			GeneralTransform transform = relativeTo.TransformToAncestor(presentationSource.RootVisual);
			Point offset = presentationSource.CompositionTarget.TransformToDevice.Transform(transform.Transform(new Point(0, 0)));
			return new Point(mouse.X - offset.X, mouse.Y - offset.Y);
		}
	}
}
