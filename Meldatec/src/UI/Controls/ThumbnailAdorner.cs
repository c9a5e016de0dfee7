/*
 * Draws a column of status icons for the LocalImage in its DataContext, one per flag that is set,
 * starting at a point snapped to a whole device pixel. The icon bitmaps are loaded once from this
 * assembly's resources, frozen and shared by every instance. The element redraws when the bound
 * image raises PropertyChanged and when a layout pass moves its snapped position. GetPixelOffset
 * computes that position through the transform helpers, and OnRender reads it from _pixelOffset.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Meldatec.ObjectModel;
using Meldatec.UI.Utilities;

namespace Meldatec.UI.Controls {
    public class ThumbnailAdorner : FrameworkElement {
        /// <summary>
        /// Created in the static constructor: DelayCreation defers decoding until first use, and
        /// OnLoad then reads the whole image into memory.
        /// </summary>
        private static BitmapSource _hiddenIcon;
        private static BitmapSource _tocLeadIcon;
        private static BitmapSource _albumLeadIcon;
        private static BitmapSource _sectionLeadIcon;
        private static BitmapSource _captionedIcon;
        private static BitmapSource _notUploadedIcon;
        private static BitmapSource _erroredIcon;

        /// <summary>
        /// Point in this element's own coordinates that falls on the device pixel nearest its
        /// origin; it stays (0,0) until a layout pass runs while the element is visible.
        /// </summary>
        private Point _pixelOffset;

        static ThumbnailAdorner() {
            string assemblyName = typeof(ThumbnailAdorner).Assembly.FullName;
            // Keeps the text before the first comma of the full assembly name, which is the simple
            // name the pack URI needs.
            assemblyName = assemblyName.Substring(0, assemblyName.IndexOf(','));
            // Pack URI into this assembly's resources, with {0} replaced by the icon file name.
            string uriPattern = "pack://application:,,,/" + assemblyName + ";component/Resources/Icons/{0}.png";

            // 'BitmapFrame' for properly handling 24 vs 32 bpp - http://msdn.microsoft.com/en-us/library/ms750457.aspx#Bitmap_Decoding
            _hiddenIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailHidden")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            _tocLeadIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailLead")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            _albumLeadIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailLeadAlbum")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            _sectionLeadIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailLeadSection")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            _captionedIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailCaption")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            _notUploadedIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailWaiting")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            _erroredIcon = BitmapFrame.Create(new Uri(string.Format(uriPattern, "ThumbnailError")), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);

            // Frozen bitmaps are immutable, so every instance can share them and read them from
            // any thread.
            _hiddenIcon.Freeze();
            _tocLeadIcon.Freeze();
            _albumLeadIcon.Freeze();
            _sectionLeadIcon.Freeze();
            _captionedIcon.Freeze();
            _notUploadedIcon.Freeze();
            _erroredIcon.Freeze();
        }

        public ThumbnailAdorner() {
            DataContextChanged += ThumbnailAdorner_DataContextChanged;

            LayoutUpdated += OnLayoutUpdated;

            // Not hit-testable, so clicks pass through to the elements beneath the icons.
            IsHitTestVisible = false;

            Unloaded += ThumbnailAdorner_Unloaded;
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters")]
        private void ThumbnailAdorner_Unloaded(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old LocalImage to the new one; without
        /// the removal, a replaced image would keep this element alive and keep invalidating it.
        /// </summary>
        private void ThumbnailAdorner_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            LocalImage oldvalue = e.OldValue as LocalImage;
            LocalImage newvalue = e.NewValue as LocalImage;

            if (null != oldvalue)
                oldvalue.PropertyChanged -= ImagePropertyChanged;

            if (null != newvalue)
                newvalue.PropertyChanged += ImagePropertyChanged;
        }

        /// <summary>
        /// Any property change, whatever its name, invalidates the visual, so OnRender rereads
        /// every flag.
        /// </summary>
        private void ImagePropertyChanged(object sender, PropertyChangedEventArgs e) {
            InvalidateVisual();
        }

        /// <summary>
        /// Asks for 19 by 19 device-independent units whatever space is offered.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            return new Size(19, 19);
        }

        protected override Size ArrangeOverride(Size finalSize) {
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Draws nothing without a LocalImage. Icons stack downward in a fixed order (hidden, album
        /// lead, section lead, captioned, not uploaded), each drawn below the previous by that
        /// icon's PixelHeight, with pixel dimensions used as sizes in device-independent units. For
        /// example, with hidden and captioned set and 16-pixel-tall icons, the captioned icon is
        /// drawn 16 units below the hidden one.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext) {
            LocalImage dataContext = DataContext as LocalImage;
            if (null == dataContext)
                return;
            
            bool hidden = dataContext.Hide;
            bool tocLead = false;
            bool albumLead = dataContext.IsAlbumLead;
            bool sectionLead = dataContext.IsSectionLead;
            // A null or empty caption counts as uncaptioned.
            bool captioned = !string.IsNullOrEmpty(dataContext.Caption);
            bool notUploaded = dataContext.OriginalNotUploaded;
            bool errored = 0 != (dataContext.ErrorFlag & 1);

            // Starting from the snapped offset lets the icon edges fall on whole device pixels.
            double x = _pixelOffset.X;
            double y = _pixelOffset.Y;

            if (hidden) {
                drawingContext.DrawImage(_hiddenIcon, new Rect(x, y, _hiddenIcon.PixelWidth, _hiddenIcon.PixelHeight));
                y += _hiddenIcon.PixelHeight;
            }
            if (tocLead) {
                drawingContext.DrawImage(_tocLeadIcon, new Rect(x, y, _tocLeadIcon.PixelWidth, _tocLeadIcon.PixelHeight));
                y += _tocLeadIcon.PixelHeight;
            }
            if (albumLead) {
                drawingContext.DrawImage(_albumLeadIcon, new Rect(x, y, _albumLeadIcon.PixelWidth, _albumLeadIcon.PixelHeight));
                y += _albumLeadIcon.PixelHeight;
            }
            if (sectionLead) {
                drawingContext.DrawImage(_sectionLeadIcon, new Rect(x, y, _sectionLeadIcon.PixelWidth, _sectionLeadIcon.PixelHeight));
                y += _sectionLeadIcon.PixelHeight;
            }
            if (captioned) {
                drawingContext.DrawImage(_captionedIcon, new Rect(x, y, _captionedIcon.PixelWidth, _captionedIcon.PixelHeight));
                y += _captionedIcon.PixelHeight;
            }
            if (notUploaded) {
                drawingContext.DrawImage(_notUploadedIcon, new Rect(x, y, _notUploadedIcon.PixelWidth, _notUploadedIcon.PixelHeight));
                y += _notUploadedIcon.PixelHeight;
            }
        }

        // from: MSDN forum
        // http://forums.msdn.microsoft.com/en-US/windowswpf/thread/b4fb9b67-b5a1-42e5-8466-39e1b97f6d98/
        private void OnLayoutUpdated(object sender, System.EventArgs e) {
            // LayoutUpdated fires after any layout pass, not just this element's. Each pass
            // therefore recomputes the snapped offset and redraws only when DoubleUtil.AreClose
            // reports that it moved; hidden elements skip the work.
            if (!IsVisible)
                return;

            Point currentOffset = GetPixelOffset();
            if (!DoubleUtil.AreClose(currentOffset, _pixelOffset)) {
                _pixelOffset = currentOffset;
                InvalidateVisual();
            }
        }

        // from: MSDN forum
        // http://forums.msdn.microsoft.com/en-US/windowswpf/thread/b4fb9b67-b5a1-42e5-8466-39e1b97f6d98/

        private Matrix GetVisualTransform(Visual v) {
            // Builds the matrix that maps v's coordinates into its parent's: v's own transform
            // first, then a translation by its offset within the parent. A null visual gives the
            // identity.
            if (null != v) {
                Matrix m = Matrix.Identity;

                Transform transform = VisualTreeHelper.GetTransform(v);
                if (null != transform) {
                    Matrix cm = transform.Value;
                    m = Matrix.Multiply(m, cm);
                }

                Vector offset = VisualTreeHelper.GetOffset(v);
                m.Translate(offset.X, offset.Y);

                return m;
            }

            return Matrix.Identity;
        }

        /// <summary>
        /// Maps a point through v's matrix, or through its inverse when inverse is set. With
        /// throwOnError false and a matrix that cannot be inverted, it returns (0,0) with success
        /// false; with throwOnError true, Invert throws instead. A null visual leaves the point
        /// unchanged.
        /// </summary>
        private Point TryApplyVisualTransform(Point point, Visual v, bool inverse, bool throwOnError, out bool success) {
            success = true;
            if (null != v) {
                Matrix transform = GetVisualTransform(v);

                if (inverse) {
                    if (!throwOnError && !transform.HasInverse) {
                        success = false;
                        return new Point();
                    }

                    transform.Invert();
                }
                point = transform.Transform(point);
            }

            return point;
        }

        private Point ApplyVisualTransform(Point point, Visual v, bool inverse) {
            bool success;
            // Throwing variant; the success flag is discarded.
            return TryApplyVisualTransform(point, v, inverse, true, out success);
        }

        private Point GetPixelOffset() {
            // Stays (0,0) when the element has no PresentationSource. Example with no transform or
            // offset on the root: at a device scale of 1.5, an origin at root x = 10.3 maps to
            // 15.45 pixels, rounds to 15, maps back to 10.0 and then to -0.3 in this element, so
            // drawing at x = -0.3 lands on pixel 15.
            Point offset = new Point();
            PresentationSource ps = PresentationSource.FromVisual(this);
            if (null != ps) {
                // Obtain the element that wraps the presentation source.
                Visual root = ps.RootVisual;

                // Transform (0,0) from this element up to pixels.
                offset = TransformToAncestor(root).Transform(offset);

                // Transform from this element's coordinate space to the pixel coordinate 
                // space. We are going from a lower to a higher (less precise to more
                // precise) coordinate space, so precision will not be lost.
                offset = ApplyVisualTransform(offset, root, false /* inverse */);

                // The element is now in pixels, so we should round it to get a precise
                // pixel offset. 
                Matrix m = ps.CompositionTarget.TransformToDevice;
                offset = m.Transform(offset);

                offset.X = System.Math.Round(offset.X);
                offset.Y = System.Math.Round(offset.Y);

                // Now transform the offset back into this element's coordinate space. We
                // are going from a higher to a lower (more precise to less
                // precise) coordinate space, so precision might be lost. This is the
                // reason for the adornments potentially being off by one pixel.
                offset = ps.CompositionTarget.TransformFromDevice.Transform(offset);
                offset = ApplyVisualTransform(offset, root, true /* inverse */);

                // Transform the offset from the root to this element.
                offset = root.TransformToDescendant(this).Transform(offset);
            }

            return offset;
        }
    }
}
