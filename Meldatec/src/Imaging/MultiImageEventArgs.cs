/*
 * Event data that carries a rendered bitmap together with the multi-image, level and rendition it
 * was produced for, all fixed at construction.
 */
using System;

namespace Meldatec.Imaging
{
	public class MultiImageEventArgs : EventArgs
	{
		public readonly Meldatec.ObjectModel.LocalImage	Image;
		public readonly MultiImage						MultiImage;		// The MultiImage that is to render this target
		public readonly MultiImageLevel					Level;
		public readonly Meldatec.ObjectModel.LocalImageRendition	Rendition;
		public readonly System.Windows.Media.Imaging.BitmapSource	Bitmap;// contains the rendered image

		public MultiImageEventArgs( MultiImage image, MultiImageLevel level, Meldatec.ObjectModel.LocalImageRendition rendition, System.Windows.Media.Imaging.BitmapSource bitmap )
		{
			// Image is read from the passed MultiImage, so a null image throws here.
			Image = image.Image;
			MultiImage = image;
			Level = level;
			Rendition = rendition;
			Bitmap = bitmap;
		}
	}
}
