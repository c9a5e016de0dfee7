/*
 * Keeps an editable list of image transforms as a doubly linked chain of kernels, running from a
 * source kernel through action kernels to a target kernel, and renders that chain on demand. Push
 * adds kernels just ahead of the target, and Pop and PopAll unlink them. Each edit drops cache
 * entries and raises Changed once the lock is released. Render builds a context for the call and
 * pulls the result from the target, which recurses back to the source. Access to the kernel list
 * is guarded by locking on the graph instance, and TrimCache keeps cached renders only for the
 * newest few kernels.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using Meldatec.MediaService;
using System.Collections.Generic;

namespace Meldatec.Imaging {
	public class TransformGraph : IDisposable {

		/// <summary>
		/// How many of the last kernels TrimCache keeps cached, on a normal and on a slow machine.
		/// </summary>
		public const int GoodCacheDepth = 4;
		public const int BadCacheDepth = 2;

		public readonly TransformCache TransformCache;
		public readonly SourceKernel SourceKernel;
		public readonly TargetKernel TargetKernel;

		/// <summary>
		/// Holds the action kernels in chain order: index 0 is fed by the source kernel, and the
		/// last entry feeds the target.
		/// </summary>
		public List<ActionKernel> Kernels;

		public bool IsIncrementalActive;

		public TransformGraph(MultiImage source) {
            TransformCache = new TransformCache();

			SourceKernel = new SourceKernel(source);
			TargetKernel = new TargetKernel();
			SourceKernel.OutputKernel = TargetKernel;
			TargetKernel.InputKernel = SourceKernel;

			Kernels = new List<ActionKernel>();
		}

		/// <summary>
		/// The chained kernel takes its Source from the other graph's source kernel, so this graph
		/// renders on top of that graph's finished output.
		/// </summary>
		public TransformGraph(TransformGraph chainSource) {
			TransformCache = new TransformCache();

			SourceKernel = new ChainedKernel(chainSource);
			TargetKernel = new TargetKernel();
			SourceKernel.OutputKernel = TargetKernel;
			TargetKernel.InputKernel = SourceKernel;

			Kernels = new List<ActionKernel>();
		}

        #region IDisposable Members

		/// <summary>
		/// Chained graphs are just passing ownership of their source, so they mustn't dispose of theirs.
		/// </summary>
        public void Dispose() {
			if(this.SourceKernel is ChainedKernel)
				return;
				
			this.SourceKernel.Source.Dispose();
        }

        #endregion

		public bool HasChanges {
			get { 
				lock(this) {
					return Kernels.Count > 0; 
				}
			}
		}

		public void Push(params TransformAction[] actions) {
			lock(this) { // avoid adding actions while rendering.
				foreach(TransformAction action in actions) {
					ActionKernel kernel;
					switch(action.TransformType) {
						case TransformType.RotateLeft:
						case TransformType.RotateRight:
							kernel = new RotateKernel(action);
							break;

						case TransformType.Straighten:
							kernel = new StraightenKernel(action);
							break;

						case TransformType.Crop:
							kernel = new CropKernel(action);
							break;

						default:
							kernel = new FilterKernel(action);
							break;
					}

					// Each new kernel is spliced between the current last kernel and the target,
					// so the actions run in the order given, after any that were pushed before.
					kernel.OutputKernel = TargetKernel;
					kernel.InputKernel = TargetKernel.InputKernel;
					TargetKernel.InputKernel.OutputKernel = kernel;
					TargetKernel.InputKernel = kernel;
					Kernels.Add(kernel);
				}

				// Bumping the target's version and dropping its cached output makes the next
				// Render pull through the new kernels instead of returning the previous final
				// image.
				TargetKernel.Version++;
				TransformCache.Remove(TargetKernel); // this will remove all old render ups/downs.

				TrimCache();
			}
			// Changed is raised after the lock is released, so handlers never run while the graph
			// is locked.
			OnChanged();
		}

		public TransformAction Pop() {
			TransformAction removedAction = null;
			ActionKernel kernel;
			lock(this) {
				if(Kernels.Count == 0)
					return null;

				// Only the last kernel can be removed. Its neighbours are relinked to each other,
				// and its cached output is dropped along with the target's.
				kernel = Kernels[Kernels.Count - 1];
				kernel.InputKernel.OutputKernel = kernel.OutputKernel;
				kernel.OutputKernel.InputKernel = kernel.InputKernel;
				Kernels.RemoveAt((Kernels.Count - 1));
				TransformCache.Remove(kernel);

				TargetKernel.Version++;
				TransformCache.Remove(TargetKernel); // this will remove all old render ups/downs.

				removedAction = kernel.Action;

				TrimCache();
			}
			OnChanged();
			return removedAction;
		}

		public TransformAction Peek() {
			lock(this) {
				if(Kernels.Count == 0)
					return null;

				return Kernels[(Kernels.Count - 1)].Action;
			}
		}

		public void PopAll() {
			lock(this) {
				// Linking the source straight to the target restores an empty chain, and the whole
				// cache is cleared rather than individual entries.
				SourceKernel.OutputKernel = TargetKernel;
				TargetKernel.InputKernel = SourceKernel;
				Kernels.Clear();
				TransformCache.Clear();
			}			
			OnChanged();
		}

		public event EventHandler Changed;
		public void OnChanged() {
			EventHandler changed = Changed;
			if(changed != null)
				changed(this, EventArgs.Empty);
		}

		public BitmapSource Render(MultiImageLevel desiredLevel, bool isInteractive, bool isIncrementalActive) {
			bool needsRefetch;
			return Render(desiredLevel, isInteractive, isIncrementalActive, out needsRefetch);
		}

		public BitmapSource Render(MultiImageLevel desiredLevel, bool isInteractive, bool isIncrementalActive, out bool needsRefetch) {
			// Leaving the block disposes the context, which releases any WIC lock a kernel still
			// holds. Current stays set and is returned, except after Failure, when null is
			// returned.
			using(TransformContext context = new TransformContext(this, TransformCache, this.SourceKernel.Source, desiredLevel, isInteractive, isIncrementalActive)) {
				TransformResult result = TargetKernel.Render(context);
				needsRefetch = (result == TransformResult.NeedsRefetch);
				if(result == TransformResult.Failure)
					return null;

				return context.Current;
			}
		}

		// NOTE: Rendering is done considering the source type (i.e. if we are rendering from a ChainedImage, allow the onword image to render first.)
		public System.Windows.Size GetSize(MultiImageLevel level) {
			System.Windows.Size size;
			// For a chained source, the source graph supplies a size that already includes its own
			// actions, and this graph's actions are applied on top. Example: a 4000x3000 source
			// with RotateLeft gives 3000x4000, and a crop 1000 wide recorded on a 2000-wide
			// ImageSize then gives width ceiling(0.5 × 3000) = 1500.
			if(this.SourceKernel is ChainedKernel)
				size = ((ChainedKernel)this.SourceKernel).SourceGraph.GetSize(level);
			else
				size = this.SourceKernel.Source.GetSize(level); 

			// An empty size short-circuits to a zero-by-zero size before any action is applied.
			if(size.IsEmpty) {
				return new System.Windows.Size();
			}

			lock(this) {
				foreach(ActionKernel kernel in Kernels) {
					size = Transformer.GetTransformedSize(size, kernel.Action);
				}
			}

			return size;
		}

		public TransformAction[] GetActions() {
			TransformAction[] output;
			lock(this) {
				output = new TransformAction[Kernels.Count];
				for(int i = 0; i < Kernels.Count; i++) {
					output[i] = Kernels[i].Action;	
				}
			}
			return output;
		}


		// FOR INCREMENTALS
		public void InvalidateLast() {
			InvalidateLast(false);
		}

		/// <summary>
		/// Drops the last kernel's cached output, passing isInteractive through to the cache, and
		/// the target's output, so the next render reapplies only the last action. Interactive
		/// calls skip Changed.
		/// </summary>
		public void InvalidateLast(bool isInteractive) {
			ActionKernel kernel;
			lock(this) {
				if(Kernels.Count == 0)
					return;

				kernel = Kernels[(Kernels.Count - 1)];
				TransformCache.Remove(kernel, isInteractive);
				TransformCache.Remove(TargetKernel);
			}

			if(!isInteractive) 
				OnChanged();
		}

		// FOR NON-INCREMENTAL
		public void InvalidateAll() {
			TransformCache.Clear();
			OnChanged();
		}

		public void InvalidateLevel(MultiImageLevel level) {
			TransformCache.ClearLevel(level);
			OnChanged();
		}

		internal void TrimCache() {
			// Keeps caches only for the newest goodDepth kernels. With six kernels and depth 4,
			// the entries for Kernels[0] and Kernels[1] are removed. Push and Pop call this while
			// holding the graph lock.
			int goodDepth = (System.Windows.SystemParameters.IsSlowMachine) ? BadCacheDepth : GoodCacheDepth;
			if(Kernels.Count > goodDepth) {
				for(int i = 0; i < Kernels.Count - goodDepth; i++) {
					ActionKernel kernel = Kernels[i];
					TransformCache.Remove(kernel);
				}
			}
		}
	}
}
