using System;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Utilities
{
	/// <summary>
	/// StyleThumbnail is a kind of key used to identify the thumbnail for a specific style.  Since one style
	/// can have multiple types of images (style images, on albums), we need to combine the style and the image type
	/// to get a unique key.
	/// </summary>
	public class StyleThumbnail
	{
		public ServiceStyle Style;
		public StyleThumbnailType Type;

		public StyleThumbnail(ServiceStyle style, StyleThumbnailType type)
		{
			Style = style;
			Type = type;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (!(obj is StyleThumbnail))
			{
				return false;
			}
			StyleThumbnail that = obj as StyleThumbnail;
			// Styles are compared by reference, so two equal-valued ServiceStyle instances give
			// different keys.
			return ((object)Style == (object)that.Style && Type == that.Type);
		}

		public override int GetHashCode()
		{
			// Equal keys share one Style instance and Type, so they hash alike. A null Style
			// throws here though Equals accepts it.
			return Style.GetHashCode() + Type.GetHashCode();
		}
	}
}
