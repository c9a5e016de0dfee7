using System;
using System.Windows;

using Meldatec.MediaService;

namespace Meldatec.Imaging
{
	/// <summary>
	/// A single action to be taken on an image.  In most cases,
	/// this is a set a params just like a dictionary.  However, in
	/// the case where the transform needs an input rectangle, you can set it explicitly here.  This will
	/// override other means of determining the input rectangle.
	/// </summary>
	public class TransformAction
	{
		public readonly TransformType	TransformType;
		/// <summary>
		/// Parameter and Parameter2 stay mutable while the other fields are readonly, so a caller
		/// can adjust an action after creating it.
		/// </summary>
		public int						Parameter;
		public int Parameter2;
		/// <summary>
		/// Rectangle and ImageSize are set only by the four-argument constructor; the other
		/// constructors leave them at their default values.
		/// </summary>
		public readonly Rect			Rectangle;
		public readonly Size			ImageSize;

		public TransformAction( TransformType transformType ) : this( transformType, 0 )
		{
		}
		
		public TransformAction( TransformType transformType, int parameter )
		{
			TransformType = transformType;
			Parameter = parameter;
		}
		
		public TransformAction( TransformType transformType, int parameter1, int parameter2 )
		{
			TransformType = transformType;
			Parameter = parameter1;
			Parameter2 = parameter2;
		}
		
		public TransformAction( TransformType transformType, int parameter, Rect rectangle, Size imageSize )
			: this( transformType, parameter )
		{
			Rectangle = rectangle;
			ImageSize = imageSize;
		}

		/// <summary>
		/// Some transforms cause the size of the image they operate on to change.  This property tells us whether
		/// we're one of those
		/// </summary>
		public bool ChangesSize
		{
			get
			{
				// Rotate, crop, resize and version actions may change the output dimensions, so
				// sizes computed after these steps cannot reuse the input size.
				switch( TransformType )
				{
				case TransformType.Rotate:
				case TransformType.Crop:
				case TransformType.Resize:
				case TransformType.Version:
					return true;
				default:
					return false;
				}
			}
		}

		/// <summary>
		/// Determines if the transform kernel needs to be refetched from the server
		/// </summary>
		public bool NeedsRefetch
		{
			get { return TransformNeedsRefetch( TransformType );}
		}

		public static bool TransformNeedsRefetch( TransformType transformType )
		{
			// Only rotate and version need the server copy again; crop and resize change size but
			// work on the data already held.
			switch( transformType )
			{
				case TransformType.Rotate:
				case TransformType.Version:
					return true;
				default:
					return false;
			}
		}
}
}
