/*
 * Defines the kernels that make up a transform chain, and the recursive pull that renders it.
 * Render on a kernel first tries its cached output. Otherwise it renders its input kernel into the
 * shared context, applies its own step in RenderCore, and caches the result per level. Kernels
 * that edit pixels in place use the context's locked bits, which stay acquired across consecutive
 * such kernels and are committed before any kernel that works on whole bitmaps. A source kernel
 * supplies the image, a chained kernel renders another graph as its source, action kernels rotate,
 * crop, straighten or filter, and the target kernel ends the chain.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using System.Windows;

namespace Meldatec.Imaging {

	public abstract class TransformKernel {

		/// <summary>
		/// Incremented by the graph whenever its kernel list changes; the graph bumps only the
		/// target's version.
		/// </summary>
		public int Version;

		public TransformKernel InputKernel;
		public TransformKernel OutputKernel;

		/// <summary>
		/// Removes cached output for this kernel and, recursively, for every kernel downstream of
		/// it, since their results were built from this one.
		/// </summary>
		public void Invalidate(TransformContext context) {
			context.TransformCache.Remove(this);
			if(OutputKernel != null)
				OutputKernel.Invalidate(context);
		}

		public TransformResult Render(TransformContext context) {
			if(this.UsesCache) {
				// A cache hit at the requested level ends the render without visiting any input
				// kernel.
				BitmapSource input = context.TransformCache.GetCached(this, context.Level);
				if(input != null) {
					context.Current = input;
					return TransformResult.Success;
				}
			}

			MultiImageLevel neededLevel = context.Level;
			// The input is rendered at the level this kernel asks for, which may differ from the
			// caller's. The caller's level is restored before RenderCore, so the result is
			// produced and cached at the requested level.
			context.Level = this.GetLevelCore(neededLevel);

			bool renderInput = true;
			// In an interactive incremental render, a stored input for this kernel lets it skip
			// all upstream kernels. Bits are acquired on that stored bitmap so the kernel can
			// reapply its step to it.
			if(this.SupportsIncremental && context.IsInteractive && context.IsIncrementalActive) {
				BitmapSource input = context.TransformCache.GetCached(this, context.Level, true);
				if(input != null) {
					context.Current = input;
					renderInput = false;
					context.AcquireBits(true);
				}
			}

			bool needsRefetch = false;
			if(renderInput) {
				if(InputKernel != null) {
					// NeedsRefetch from upstream is remembered and passed on once this kernel has
					// rendered, while Failure stops the render at once.
					TransformResult inputRenderResult = InputKernel.Render(context);
					switch(inputRenderResult) {
						case TransformResult.Success:
							break;
						case TransformResult.NeedsRefetch:
							needsRefetch = true;
							break;
						case TransformResult.Failure:
							return TransformResult.Failure;
					}
				}

				// A kernel that does not use bits needs a finished bitmap, so pixels still locked
				// by upstream filter kernels are frozen and released here.
				if(context.AreBitsValid && !UsesBits) {
					context.CommitBits();
				}

				// The rendered input is stored in the incremental slot before this kernel modifies
				// it, so the next interactive render can start from it.
				if(this.SupportsIncremental && context.IsInteractive && context.IsIncrementalActive) {
					//// copy current (which has been incrementally modified if necessary).
					//// store it independently of the normal result
					context.AcquireBits();
					context.TransformCache.SetCached(this, context.Level, context.Current, true);
					context.Graph.TrimCache();
				}
			}

			context.Level = neededLevel;
			TransformResult result = RenderCore(context);
			if(result == TransformResult.NeedsRefetch)
				needsRefetch = true;

			if(result != TransformResult.Failure) {
				// Interactive renders commit after every kernel. Otherwise the bits stay locked
				// for the next kernel that uses them.
				if(context.IsInteractive && context.AreBitsValid)
					context.CommitBits();

				if(UsesCache) {
					context.TransformCache.SetCached(this, context.Level, context.Current);
					context.Graph.TrimCache();
				}

				if(!needsRefetch)
					return TransformResult.Success;
				else
					return TransformResult.NeedsRefetch;
			} 
			
			
			// Any failure clears the whole cache, not just this kernel's entries.
			context.TransformCache.Clear();
			return TransformResult.Failure;
		}

		protected virtual bool UsesCache {
			get { return true; }
		}

		protected virtual bool SupportsIncremental {
			get { return false; }
		}
		protected abstract bool UsesBits {
			get;
		}
		protected virtual MultiImageLevel GetLevelCore(MultiImageLevel desiredLevel) {
			return desiredLevel;
		}

		protected abstract TransformResult RenderCore(TransformContext context);
	}

	public class SourceKernel : TransformKernel {
		public readonly MultiImage Source;

		public SourceKernel(MultiImage source) {
			Source = source;
		}

		/// <summary>
		/// The source image is fetched from the MultiImage on each render instead of being cached
		/// by kernel.
		/// </summary>
		protected override bool UsesCache {
			get {
				return false;
			}
		}
		protected override bool UsesBits {
			get { return false; }
		}

		protected override TransformResult RenderCore(TransformContext context) {
			if(Source == null)
				return TransformResult.Failure;

			// When the two-argument lookup yields nothing, the one-argument indexer supplies an
			// image and NeedsRefetch is returned, which Render reports through its needsRefetch
			// flag.
			context.Current = Source[context.Level, !context.IsInteractive];
			if(context.Current == null) {
				context.Current = Source[context.Level];
				return TransformResult.NeedsRefetch;
			}
			return TransformResult.Success;
		}
	}

	public class ChainedKernel : SourceKernel {
		public readonly TransformGraph SourceGraph;

		public ChainedKernel(TransformGraph sourceGraph)
			: base(sourceGraph.SourceKernel.Source) {
			SourceGraph = sourceGraph;
		}

		protected override bool UsesCache {
			get {
				return true;
			}
		}

		protected override TransformResult RenderCore(TransformContext context) {
			if(SourceGraph == null)
				return TransformResult.Failure;

			// The source graph is rendered interactively with incremental mode off, and its own
			// cache and kernels apply.
			context.Current = SourceGraph.Render(context.Level, true, false);
			if(context.Current == null)
				return TransformResult.Failure;

			// If the level computed from the rendered dimensions is above the requested one, the
			// image is scaled so its longer side matches the rendition's preferred size. For
			// example, 2800x2100 with a preferred size of 1400 becomes 1400x1050, scale 0.5 on
			// both axes. Without a rendition the image is kept as rendered.
			MultiImageLevel level = MultiImage.GetLevel(context.Current.Width, context.Current.Height);
			if(level > context.Level) {
				LocalImageRendition rendition = context.Source.GetRendition(context.Level, true);
				if(rendition != null) {
					float width = context.Current.PixelWidth;
					float height = context.Current.PixelHeight;
					
					float desiredWidth = Transformer.GetPreferredSize(rendition.RenditionType);
					if(Transformer.ScaleDimensions(ref width, ref height, desiredWidth)) {
						double scaleX = width / context.Current.PixelWidth;
						double scaleY = height / context.Current.PixelHeight;
						TransformedBitmap resize = new TransformedBitmap(context.Current, new ScaleTransform(scaleX, scaleY));
						resize.Freeze();
						context.Current = resize;
					}
				} // else leave well enough alone...
			}

			return TransformResult.Success;
		}
	}

	public class TargetKernel : TransformKernel {
		protected override bool UsesCache {
			get {
				return true;
			}
		}

		protected override bool UsesBits {
			get { return false; }
		}

		/// <summary>
		/// Adds no step of its own. Because it is cached and does not use bits, it commits any
		/// locked bits and stores the final image per level.
		/// </summary>
		protected override TransformResult RenderCore(TransformContext context) {
			return TransformResult.Success;
		}
	}

	public abstract class ActionKernel : TransformKernel {
		public TransformAction Action;

		public ActionKernel(TransformAction action) {
			Action = action;
		}
	}

	/// <summary>
	/// Filter kernels work in place on the pixels provided by the TransformContext bits.
	/// </summary>
	public class FilterKernel : ActionKernel {

		public FilterKernel(TransformAction action)
			: base(action) {
		}

		protected override bool UsesBits { get { return true; } }

		/// <summary>
		/// Only brightness-contrast filters take part in incremental rendering.
		/// </summary>
		protected override bool SupportsIncremental {
			get {
				switch(this.Action.TransformType) {
					case TransformType.FilterBrightnessContrast:
						return true;
				}
				return false;
			}
		}

		protected override TransformResult RenderCore(TransformContext context) {
			if(Action == null)
				return TransformResult.Failure;

			// Bits are acquired only if no upstream filter already holds them, so consecutive
			// filters modify the same locked buffer.
			if(!context.AreBitsValid)
				context.AcquireBits();

			return ApplySingleTransform(context.Scan0, context.Stride, context.Width, context.Height, context.Bpp, context.PixelOrder, Action);
		}

		private static TransformResult ApplySingleTransform(IntPtr scan0, int stride, int width, int height, int bpp, Seltazo.PixelOrder pixelOrder, TransformAction action) {
			switch(action.TransformType) {
				case TransformType.RedEye:
					System.Windows.Rect rect = action.Rectangle;
					if(rect.IsEmpty) {
						return TransformResult.Failure;
					}

					System.Drawing.Rectangle TEMP_rect;
					int TEMP_size = action.Parameter;
					// When both render dimensions differ from the size the action was recorded at,
					// the start point and size are scaled by the width ratio. A recorded width of
					// 2000 rendered at 500 gives scale 0.25, so X 800 becomes 200 and size 40
					// becomes 10.
					if((width != action.ImageSize.Width) && (height != action.ImageSize.Height)) {
						double scale = width / action.ImageSize.Width;
						TEMP_rect = new System.Drawing.Rectangle((int)Math.Floor(rect.X * scale), (int)Math.Floor(rect.Y * scale), 0, 0);	// uses just the upper left corner as start point, grows down and right.
						TEMP_size = (int)(TEMP_size * scale);
					} else {
						TEMP_rect = new System.Drawing.Rectangle((int)Math.Floor(rect.X), (int)Math.Floor(rect.Y), 0, 0);				// uses just the upper left corner as start point, grows down and right.
					}

					Seltazo.ImgGraphics.RemoveRedEye2(scan0, stride, width, height, bpp, pixelOrder, TEMP_rect, TEMP_size);

					bool fetchLargerImage = false;
					if(!fetchLargerImage) {
						return TransformResult.Success;
					} else {
						return TransformResult.NeedsRefetch;
					}

				case TransformType.FlipHorizontal:
					Seltazo.ImgGraphics.FlipHorizontal(scan0, stride, width, height, bpp, pixelOrder);
					break;

				case TransformType.FlipVertical:
					Seltazo.ImgGraphics.FlipVertical(scan0, stride, width, height, bpp, pixelOrder);
					break;

				case TransformType.FilterAntique:
					Seltazo.ImgGraphics.Antique(scan0, stride, width, height, bpp, pixelOrder);
					break;

				case TransformType.FilterColor_Sepia:
					Seltazo.ImgGraphics.Sepia2(scan0, stride, width, height, bpp, pixelOrder);
					break;

				case TransformType.FilterColor_Grayscale:
					Seltazo.ImgGraphics.Grayscale(scan0, stride, width, height, bpp, pixelOrder);
					break;

				case TransformType.FilterAutoBasics:
					Seltazo.ImgGraphics.AutoLevels(scan0, stride, width, height, bpp, pixelOrder);
					break;

				case TransformType.FilterContrast:
					// The parameter is reinterpreted as a signed byte without overflow checking,
					// so 200 becomes -56.
					Seltazo.ImgGraphics.Contrast(scan0, stride, width, height, bpp, pixelOrder, unchecked((sbyte)action.Parameter));
					break;

				case TransformType.FilterBrightness:
					Seltazo.ImgGraphics.Brightness(scan0, stride, width, height, bpp, pixelOrder, action.Parameter);
					break;

				case TransformType.FilterSharpen:
					Seltazo.ImgGraphics.Sharpen(scan0, stride, width, height, bpp, pixelOrder, 11);
					break;

				case TransformType.SharpenAction:
					Seltazo.ImgGraphics.UnsharpMask(scan0, stride, width, height, bpp, pixelOrder, action.Parameter);
					break;

				case TransformType.FilterBrightnessContrast:
					Seltazo.ImgGraphics.BrightnessContrast(scan0, stride, width, height, bpp, pixelOrder, action.Parameter, action.Parameter2);
					break;

				// Any transform type without a case here throws, and the exception leaves Render
				// instead of becoming Failure.
				default:
					throw new Exception("Not Implemented: " + action.TransformType);
			}

			return TransformResult.Success;
		}
	}

	public class RotateKernel : ActionKernel {
		public RotateKernel(TransformAction action)
			: base(action) {
		}

		protected override bool UsesBits {
			get { return false; }
		}

		protected override TransformResult RenderCore(TransformContext context) {
			TransformedBitmap rotate_bitmap;
			// RotateLeft turns by -90 degrees and any other action type by 90. The result is
			// copied into a frozen WriteableBitmap.
			if(Action.TransformType == TransformType.RotateLeft) {
				rotate_bitmap = new TransformedBitmap(context.Current, new RotateTransform(-90));
			} else {
				rotate_bitmap = new TransformedBitmap(context.Current, new RotateTransform(90));
			}

			WriteableBitmap writableBitmap = new WriteableBitmap(rotate_bitmap);
			writableBitmap.Freeze();
			context.Current = writableBitmap;
			return TransformResult.Success;
		}
	}

	public class CropKernel : ActionKernel {
		public CropKernel(TransformAction action)
			: base(action) {
		}

		protected override bool UsesBits {
			get { return false; }
		}

		/// <summary>
		/// Crop always renders its input at the Massive level, whatever level was asked for.
		/// </summary>
		protected override MultiImageLevel GetLevelCore(MultiImageLevel desiredLevel) {
			return MultiImageLevel.Massive;
		}

		protected override TransformResult RenderCore(TransformContext context) {
			BitmapSource current = context.Current;
			System.Windows.Rect rect = Action.Rectangle;
			if(rect.IsEmpty)
				return TransformResult.Failure;

			double kernelWidth = Action.ImageSize.Width;
			double kernelHeight = Action.ImageSize.Height;

			// The rectangle is in the coordinates of Action.ImageSize and is mapped onto the
			// current pixels, flooring the origin and ceiling the size. With ImageSize width 1000,
			// X 250 and width 500 on a 4000-pixel image give left 1000 and width 2000.
			int cropLeft = (int)Math.Floor(rect.X / kernelWidth * current.PixelWidth);
			int cropTop = (int)Math.Floor(rect.Y / kernelHeight * current.PixelHeight);
			int cropWidth = (int)Math.Ceiling(Action.Rectangle.Width / kernelWidth * current.PixelWidth);
			int cropHeight = (int)Math.Ceiling(Action.Rectangle.Height / kernelHeight * current.PixelHeight);

			using(Bitmap source = Transformer.ConvertToBitmap(current)) {
				using(System.Drawing.Image cropped = Seltazo.ImgGraphics.Crop(source, new System.Drawing.Rectangle(cropLeft, cropTop, cropWidth, cropHeight))) {
					context.Current = Transformer.ConvertToBitmapSource(cropped as System.Drawing.Bitmap);
					context.Current.Freeze();
				}
			}

			return TransformResult.Success;
		}
	}

	public class StraightenKernel : ActionKernel {
		public StraightenKernel(TransformAction action)
			: base(action) {
		}

		protected override bool UsesBits {
			get { return false; }
		}

		protected override TransformResult RenderCore(TransformContext context) {
			BitmapSource current = context.Current;
			// Parameter holds thousandths of a degree, so 2500 means 2.5 degrees.
			double straightenDegrees = (double)Action.Parameter / 1000;

			using(Bitmap bitmap = Transformer.ConvertToBitmap(current)) {
				using(System.Drawing.Image rotated = Seltazo.ImgGraphics.ArbitraryRotateAndCrop(bitmap, straightenDegrees)) {
					WriteableBitmap writableBitmap = new WriteableBitmap(Transformer.ConvertToBitmapSource(rotated as Bitmap));
					writableBitmap.Freeze();
					context.Current = writableBitmap;
				}
			}

			return TransformResult.Success;
		}
	}

}
