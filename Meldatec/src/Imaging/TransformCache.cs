/*
 * Stores bitmaps keyed first by transform kernel and then by level, in two separate maps: one for
 * outputs and one for inputs, chosen by the isInput flag. Every operation ends up locking the
 * instance, so calls from different threads do not interleave.
 */
using System.Windows.Media.Imaging;
using MeldatecUtilities;
using Meldatec.ObjectModel;

namespace Meldatec.Imaging
{
	/// <summary>
	/// Caches intermediate values
	/// </summary>
	public class TransformCache
	{
		///TransformKernel/Level to BitmapSource mapping
		private SmallDictionary<TransformKernel, SmallDictionary<MultiImageLevel, BitmapSource>> _cache =
			new SmallDictionary<TransformKernel, SmallDictionary<MultiImageLevel, BitmapSource>>();
		
		/// <summary>
		/// Only the isInput overloads read or write this input map, while Remove, ClearLevel and
		/// Clear empty it as well.
		/// </summary>
		private SmallDictionary<TransformKernel, SmallDictionary<MultiImageLevel, BitmapSource>> _inputCache =
			new SmallDictionary<TransformKernel, SmallDictionary<MultiImageLevel, BitmapSource>>();
		
		public void SetCached( TransformKernel kernel, MultiImageLevel level, BitmapSource value )
		{
			SetCached( kernel, level, value, false );
		}
		
		public void SetCached( TransformKernel kernel, MultiImageLevel level, BitmapSource value, bool isInput )
		{
			lock( this )
			{
				var cache = isInput ? _inputCache : _cache;
				SmallDictionary<MultiImageLevel, BitmapSource> levelCache;
				// The per-kernel level map is created on the first store, and a later store for
				// the same kernel and level overwrites the earlier bitmap.
				if( !cache.TryGetValue( kernel, out levelCache ) )
				{
					levelCache = new SmallDictionary<MultiImageLevel, BitmapSource>();
					cache[ kernel ] = levelCache;
				}
				levelCache[ level ] = value;
			}
		}
		
		public BitmapSource GetCached( TransformKernel kernel, MultiImageLevel level )
		{
			return GetCached( kernel, level, false );
		}
		
		public BitmapSource GetCached( TransformKernel kernel, MultiImageLevel level, bool isInput )
		{
			lock( this )
			{
				var cache = isInput ? _inputCache : _cache;
				SmallDictionary<MultiImageLevel, BitmapSource> levelCache;
				if( !cache.TryGetValue( kernel, out levelCache ) )
					return null;
				BitmapSource value;
				if( !levelCache.TryGetValue( level, out value ) )
					return null;
				return value;
			}
		}
		
		public void Remove( TransformKernel kernel )
		{
			Remove( kernel, false );
		}
		
		public void Remove( TransformKernel kernel, bool isInteractive )
		{
			lock( this )
			{
				SmallDictionary<MultiImageLevel, BitmapSource> cache;
				if( _cache.TryGetValue( kernel, out cache ) )
					cache.Clear();
				// Interactive removal keeps the kernel's input bitmaps. Level maps are emptied
				// rather than removed, so the kernel key stays present.
				if( !isInteractive && _inputCache.TryGetValue( kernel, out cache ) )
					cache.Clear();
			}
		}
		
		/// <summary>Clear all caches.</summary>
		public void Clear()
		{
			lock( this )
			{
				_cache.Clear();
				_inputCache.Clear();
			}
		}
		
		public void ClearLevel( MultiImageLevel level )
		{
			lock( this )
			{
				foreach( var value in _cache.Values )
					value.Remove( level );
				foreach( var value in _inputCache.Values )
					value.Remove( level );
			}
		}
	}
}
