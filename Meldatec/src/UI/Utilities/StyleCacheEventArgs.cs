/*
 * Event data carrying the identifier of the style that a cache event concerns.
 */
using System;

namespace Meldatec.UI.Utilities
{
	public class StyleCacheEventArgs : EventArgs
	{
		public readonly long StyleID;

		public StyleCacheEventArgs(long styleId)
		{
			StyleID = styleId;
		}

	}
}
