using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Utilities
{
	/// <summary>
	/// The style thumbnails shown by the style pickers and the album pages. Images are read from
	/// the user's misc cache; a style whose thumbnails are not there yet is asked of the service
	/// once per version (Cache.RetrieveStyle), and StyleLoaded tells when it has been answered.
	/// StyleLoaded is raised on a worker thread.
	/// </summary>
	public class StyleCache
	{
		private readonly Cache _cache;
		private readonly object _syncRoot = new object();
		private readonly Dictionary<StyleThumbnail, BitmapSource> _images = new Dictionary<StyleThumbnail, BitmapSource>();
		private readonly Dictionary<StyleThumbnail, WeakReference> _weakImages = new Dictionary<StyleThumbnail, WeakReference>();

		// Style ID -> version asked of the service; answered ones are not asked again.
		private readonly Dictionary<long, int> _pending = new Dictionary<long, int>();
		private readonly Dictionary<long, int> _answered = new Dictionary<long, int>();

		public event EventHandler<StyleCacheEventArgs> StyleLoaded;

		public StyleCache(Cache cache)
		{
			_cache = cache;
			_cache.StyleRetrieved += Cache_StyleRetrieved;
		}

		public Cache Cache
		{
			get { return _cache; }
		}

		/// <summary>
		/// The thumbnail if it is in memory or on disk, else null.
		/// </summary>
		public BitmapSource TryGetImage(StyleThumbnail thumbnail)
		{
			if (thumbnail.Style == null)
				return null;

			lock (_syncRoot)
			{
				BitmapSource image;
				if (_images.TryGetValue(thumbnail, out image))
					return image;

				WeakReference weak;
				if (_weakImages.TryGetValue(thumbnail, out weak))
				{
					_weakImages.Remove(thumbnail);
					image = weak.Target as BitmapSource;
					if (image != null)
					{
						_images[thumbnail] = image;
						return image;
					}
				}
			}

			byte[] data = _cache.MiscCache.Read(MiscCache.GetKey(thumbnail.Style, thumbnail.Type));
			if (data == null)
				return null;

			BitmapImage bitmap = new BitmapImage();
			try
			{
				bitmap.BeginInit();
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.StreamSource = new MemoryStream(data);
				bitmap.EndInit();
				bitmap.Freeze();
			}
			catch (Exception)
			{
				// A damaged file counts as missing.
				return null;
			}

			lock (_syncRoot)
			{
				_images[thumbnail] = bitmap;
			}
			return bitmap;
		}

		/// <summary>
		/// Starts getting a thumbnail that TryGetImage does not have. True while the style is being
		/// fetched (StyleLoaded follows); false when there is nothing more to wait for.
		/// </summary>
		public bool BeginGetImage(StyleThumbnail thumbnail, bool retrieve)
		{
			ServiceStyle style = thumbnail.Style;
			if (style == null || !retrieve)
				return false;

			lock (_syncRoot)
			{
				int version;
				if (_pending.TryGetValue(style.ServiceID, out version) && version == style.Version)
					return true;
				if (_answered.TryGetValue(style.ServiceID, out version) && version == style.Version)
					return false;
				_pending[style.ServiceID] = style.Version;
			}

			if (_cache.RetrieveStyle(style.ServiceID, style.Version) == CacheResult.Success)
				return true;

			lock (_syncRoot)
			{
				_pending.Remove(style.ServiceID);
			}
			return false;
		}

		/// <summary>
		/// Asks the service for the thumbnails of every style that lacks one of this type on disk.
		/// </summary>
		public void EnqueueThumbnailType(StyleThumbnailType type)
		{
			LocalRoot root = _cache.GetLocalRoot();
			if (root == null)
				return;

			List<ServiceStyle> missing = new List<ServiceStyle>();
			lock (_syncRoot)
			{
				foreach (ServiceStyle style in root.Styles)
				{
					int version;
					if ((_pending.TryGetValue(style.ServiceID, out version) || _answered.TryGetValue(style.ServiceID, out version))
						&& version == style.Version)
						continue;
					if (_cache.MiscCache.Exists(MiscCache.GetKey(style, type)))
						continue;

					_pending[style.ServiceID] = style.Version;
					missing.Add(style);
				}
			}

			_cache.RetrieveStyles(missing.ToArray());
		}

		/// <summary>
		/// Lets the images that nothing shows any more be collected; they are read again when
		/// needed.
		/// </summary>
		public void Weaken()
		{
			lock (_syncRoot)
			{
				foreach (KeyValuePair<StyleThumbnail, BitmapSource> entry in _images)
					_weakImages[entry.Key] = new WeakReference(entry.Value);
				_images.Clear();
			}
		}

		private void Cache_StyleRetrieved(object sender, ItemRetrievedEventArgs<ServiceStyle> e)
		{
			long styleId = e.Value.ServiceID;
			lock (_syncRoot)
			{
				int version;
				if (_pending.TryGetValue(styleId, out version))
				{
					_pending.Remove(styleId);
					_answered[styleId] = version;
				}

				// Drop what was held for the style, so the new files are read.
				foreach (StyleThumbnail thumbnail in new List<StyleThumbnail>(_images.Keys))
				{
					if (thumbnail.Style.ServiceID == styleId)
						_images.Remove(thumbnail);
				}
				foreach (StyleThumbnail thumbnail in new List<StyleThumbnail>(_weakImages.Keys))
				{
					if (thumbnail.Style.ServiceID == styleId)
						_weakImages.Remove(thumbnail);
				}
			}

			EventHandler<StyleCacheEventArgs> handler = StyleLoaded;
			if (handler != null)
				handler(this, new StyleCacheEventArgs(styleId));
		}
	}
}
