/*
 * Carries the outcome of an asynchronous fetch to event handlers: the retrieved object, whether
 * the fetch succeeded and, for renditions, which image rendition was asked for. Fields are
 * readonly, so one instance can be shared among handlers without them changing its contents.
 */
using System;

using Meldatec.ObjectModel;
using Meldatec.MediaService;

namespace Meldatec
{
	/// <summary>
	/// T is bound to BaseObject, so only object-model types can be carried; Value may still hold a
	/// partial or null object when Successful is false.
	/// </summary>
	public class ItemRetrievedEventArgs<T> : EventArgs where T : BaseObject
	{
		public readonly T Value;
		public readonly bool Successful;
		
		public ItemRetrievedEventArgs(T value, bool successful) {
			Value = value;
			Successful = successful;
		}
	}

	public class RenditionRetrievedEventArgs : ItemRetrievedEventArgs<LocalImage>
	{
		public readonly ImageRenditionType RenditionType;
		
		public RenditionRetrievedEventArgs(LocalImage value, ImageRenditionType renditionType, bool successful) : base(value, successful) {
			RenditionType = renditionType;
		}
	}

	public class AlbumRenditionsRetrievedEventArgs : ItemRetrievedEventArgs<LocalAlbum>
	{
		public readonly ImageRenditionType RenditionType;
		
		public AlbumRenditionsRetrievedEventArgs(LocalAlbum value, ImageRenditionType renditionType, bool successful) : base(value, successful) {
			RenditionType = renditionType;
		}
	}
}
