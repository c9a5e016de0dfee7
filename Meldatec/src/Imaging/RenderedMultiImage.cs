/*
 * Exposes a TransformGraph's output as a MultiImage. Sizes come from the graph, and missing levels
 * are rendered by the graph. A level counts as cached if either the base cache or the graph's
 * transform cache holds a bitmap for the target kernel.
 */
using System.Windows;
using System.Windows.Media.Imaging;

using Meldatec.MediaService;
using Meldatec.ObjectModel;

namespace Meldatec.Imaging
{
	public class RenderedMultiImage : MultiImage
	{
		public readonly TransformGraph	Graph;
		private bool					_isDisposed;
		
		public RenderedMultiImage( TransformGraph graph ) : base( graph.SourceKernel.Source.Image )
		{
			Graph = graph;
		}
		
		protected override void Dispose( bool user )
		{
			// This guard makes repeated Dispose calls reach the base only once.
			if( _isDisposed )
				return;
			_isDisposed = true;
			base.Dispose( user );
		}
		
		public override Size GetSize( MultiImageLevel level )
		{
			return Graph.GetSize( level );
		}
		
		override public bool IsCached( MultiImageLevel level )
		{
			// fall back to the transform cache if the level is not cached here
			bool ans = base.IsCached( level );
			if( !ans )
				ans = Graph.TransformCache.GetCached( Graph.TargetKernel, level ) != null;
			return ans;
		}
		
		protected override BitmapSource PopulateLevel( MultiImageLevel level, bool force )
		{
			return Graph.Render( level, true, Graph.IsIncrementalActive );
		}
	}
}
