/*
 * Shows the editor page's current multi-level image centred in a scroll viewer, sized to fit the
 * viewer and then multiplied by the zoom, and picks the image level matching that on-screen size.
 * The image, a tiled straighten grid and a canvas holding the crop frame share one host grid, so
 * all three line up, and _scale converts between host pixels and image pixels. The image and the
 * three mode flags are bound to the nearest EditorPage ancestor; changes to them switch rotation,
 * grid, cursor and crop frame. Size changes, zoom changes and the image's own PropertyChanged
 * events all lead to UpdateImageLevels, which recomputes the source, the host size and the crop
 * frame.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

using Meldatec.Imaging;

namespace Meldatec.UI.Pages.Editor
{
    /// <summary>
    /// Shows the editor page's current image, fitted to the viewer and zoomed by ZoomSlider, with
    /// the tools of the page's modes: the crop frame (CropRectangle, with CropAdorner's handles)
    /// while the page is cropping, RedeyeRequest on a click while it removes red eye, and the
    /// StraightenAngle preview with an optional grid while it straightens. Image coordinates are
    /// pixels of GetRealSize().
    /// </summary>
    public class ImageViewer : Grid
    {
        /// <summary>
        /// The slider's full range maps linearly onto zoom 1 to 4: with a 0 to 10 slider at 5,
        /// fraction 0.5 gives zoom 2.5.
        /// </summary>
        private const double MaximumZoom = 4.0;
        /// <summary>
        /// Each tile of this many screen pixels draws only its top and left edge, so the tiles join
        /// into a square grid.
        /// </summary>
        private const double GridSpacing = 40.0;

        private static readonly DependencyProperty MultiImageProperty =
            DependencyProperty.Register("MultiImage", typeof(RenderedMultiImage), typeof(ImageViewer), new UIPropertyMetadata(null, OnMultiImageChanged));
        private static readonly DependencyProperty IsCroppingProperty =
            DependencyProperty.Register("IsCropping", typeof(bool), typeof(ImageViewer), new UIPropertyMetadata(false, OnIsCroppingChanged));
        private static readonly DependencyProperty IsRemovingRedeyeProperty =
            DependencyProperty.Register("IsRemovingRedeye", typeof(bool), typeof(ImageViewer), new UIPropertyMetadata(false, OnModeChanged));
        private static readonly DependencyProperty IsStraighteningProperty =
            DependencyProperty.Register("IsStraightening", typeof(bool), typeof(ImageViewer), new UIPropertyMetadata(false, OnModeChanged));

        private readonly ScrollViewer _scrollViewer;
        private readonly Grid _imageHost;
        private readonly Image _image;
        private readonly RotateTransform _rotation;
        private readonly Rectangle _straightenGrid;
        private readonly Canvas _cropCanvas;
        private readonly Border _cropVisual;
        /// <summary>
        /// Crop bounds live here in image pixels; _cropVisual only mirrors them on screen.
        /// </summary>
        private readonly CropRectangle _cropRectangle = new CropRectangle();
        /// <summary>
        /// Present only while cropping and an adorner layer was found; EndCrop sets it back to
        /// null.
        /// </summary>
        private CropAdorner _cropAdorner;

        private Slider _zoomSlider;
        private bool _allowZooming = true;
        private double _zoom = 1.0;
        private double _straightenAngle;
        private bool _showStraightenGrid;
        /// <summary>
        /// Set while a refresh is queued, so a burst of image changes causes one update.
        /// </summary>
        private bool _isRefreshPending;

        // Screen pixels per image pixel, as last laid out.
        private double _scale = 1.0;

        public event EventHandler<RedeyeEventArgs> RedeyeRequest;

        public ImageViewer()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;

            _image = new Image();
            // The host is sized to the fitted image, so Fill keeps the aspect ratio already worked
            // out in GetDisplaySize.
            _image.Stretch = Stretch.Fill;
            _rotation = new RotateTransform();
            // A render transform leaves layout unchanged, so straightening turns the image around
            // its centre without moving the host, the crop frame or the scroll extent.
            _image.RenderTransformOrigin = new Point(0.5, 0.5);
            _image.RenderTransform = _rotation;
            _image.MouseLeftButtonDown += Image_MouseLeftButtonDown;

            GeometryDrawing gridLines = new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)), 1.0),
                new GeometryGroup { Children = { new LineGeometry(new Point(0, 0), new Point(GridSpacing, 0)), new LineGeometry(new Point(0, 0), new Point(0, GridSpacing)) } });
            DrawingBrush gridBrush = new DrawingBrush(gridLines);
            gridBrush.TileMode = TileMode.Tile;
            gridBrush.Viewport = new Rect(0, 0, GridSpacing, GridSpacing);
            gridBrush.ViewportUnits = BrushMappingMode.Absolute;
            gridBrush.Viewbox = new Rect(0, 0, GridSpacing, GridSpacing);
            gridBrush.ViewboxUnits = BrushMappingMode.Absolute;
            _straightenGrid = new Rectangle();
            _straightenGrid.Fill = gridBrush;
            // The grid sits above the image; without this, clicks would not reach the image.
            _straightenGrid.IsHitTestVisible = false;
            _straightenGrid.Visibility = Visibility.Collapsed;

            _cropVisual = new Border();
            _cropVisual.BorderBrush = Brushes.White;
            _cropVisual.BorderThickness = new Thickness(1.0);
            _cropVisual.Visibility = Visibility.Collapsed;
            _cropCanvas = new Canvas();
            _cropCanvas.Children.Add(_cropVisual);

            _imageHost = new Grid();
            _imageHost.HorizontalAlignment = HorizontalAlignment.Center;
            _imageHost.VerticalAlignment = VerticalAlignment.Center;
            // Added in this order, the grid and crop canvas are drawn over the image.
            _imageHost.Children.Add(_image);
            _imageHost.Children.Add(_straightenGrid);
            _imageHost.Children.Add(_cropCanvas);

            _scrollViewer = new ScrollViewer();
            _scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scrollViewer.Focusable = false;
            _scrollViewer.Content = _imageHost;
            Children.Add(_scrollViewer);

            _cropRectangle.BoundsChanged += CropRectangle_BoundsChanged;
            // The fit depends on ActualWidth and ActualHeight, so resizing must recompute the
            // level and host size.
            SizeChanged += delegate { UpdateImageLevels(); };

            // The image and the modes are those of the editor page that holds the viewer.
            BindToPage(MultiImageProperty, "CurrentMultiImage");
            BindToPage(IsCroppingProperty, "IsCropping");
            BindToPage(IsRemovingRedeyeProperty, "IsRemovingRedeye");
            BindToPage(IsStraighteningProperty, "IsStraightening");
        }

        private void BindToPage(DependencyProperty property, string path)
        {
            Binding binding = new Binding(path);
            // Until the viewer is inside an EditorPage these bindings find no source, and the
            // image and modes keep their defaults.
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(EditorPage), 1);
            SetBinding(property, binding);
        }

        #region Public members

        public Slider ZoomSlider
        {
            get { return _zoomSlider; }
            // The setter only mirrors the enabled state; ZoomSlider_ValueChanged works only if it
            // is hooked to the slider's ValueChanged.
            set
            {
                _zoomSlider = value;
                if (_zoomSlider != null)
                    _zoomSlider.IsEnabled = _allowZooming;
            }
        }

        /// <summary>
        /// Switching zooming off goes back to the fitted size and disables the zoom slider.
        /// </summary>
        public bool AllowZooming
        {
            get { return _allowZooming; }
            set
            {
                _allowZooming = value;
                if (!value)
                    ResetZoom();
                if (_zoomSlider != null)
                    _zoomSlider.IsEnabled = value;
            }
        }

        public CropRectangle CropRectangle
        {
            get { return _cropRectangle; }
        }

        public AspectRatioInfo CropAspectRatio
        {
            get { return _cropRectangle.AspectRatio; }
            set
            {
                _cropRectangle.AspectRatio = value;
                // The constrained state is passed on only while the adorner exists; StartCrop sets
                // it when the adorner is created.
                if (_cropAdorner != null && value != null)
                    _cropAdorner.SetConstrained(_cropRectangle.IsConstrained);
            }
        }

        /// <summary>
        /// The straighten preview angle in degrees, shown while the page straightens.
        /// </summary>
        public double StraightenAngle
        {
            get { return _straightenAngle; }
            set
            {
                _straightenAngle = value;
                UpdateModes();
            }
        }

        public bool ShowStraightenGrid
        {
            get { return _showStraightenGrid; }
            set
            {
                _showStraightenGrid = value;
                UpdateModes();
            }
        }

        public void ZoomSlider_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (!_allowZooming || _zoomSlider == null)
                return;

            // Math.Max keeps a zero-width range from dividing by zero; the fraction is then 0 and
            // the zoom stays 1.
            double fraction = (_zoomSlider.Value - _zoomSlider.Minimum) / Math.Max(1.0, _zoomSlider.Maximum - _zoomSlider.Minimum);
            _zoom = 1.0 + fraction * (MaximumZoom - 1.0);
            UpdateImageLevels();
        }

        /// <summary>
        /// Goes back to showing the whole image fitted to the viewer.
        /// </summary>
        public void ResetZoom()
        {
            _zoom = 1.0;
            // If the slider is hooked to ZoomSlider_ValueChanged, this raises it, which computes
            // the same zoom of 1.
            if (_zoomSlider != null)
                _zoomSlider.Value = _zoomSlider.Minimum;
            UpdateImageLevels();
            // At zoom 1 the image fits, so offsets from a zoomed view are reset to the origin.
            _scrollViewer.ScrollToHorizontalOffset(0.0);
            _scrollViewer.ScrollToVerticalOffset(0.0);
        }

        /// <summary>
        /// The size of the image as edited, in the pixels of its largest level; crop and red-eye
        /// coordinates are given in this size.
        /// </summary>
        public Size GetRealSize()
        {
            RenderedMultiImage multiImage = CurrentImage;
            if (multiImage == null)
                return Size.Empty;

            // Walks level values from Massive down to 0 and returns the first size with positive
            // width and height.
            for (int level = (int)MultiImageLevel.Massive; level >= 0; level--)
            {
                Size size = multiImage.GetSize((MultiImageLevel)level);
                if (!size.IsEmpty && size.Width > 0 && size.Height > 0)
                    return size;
            }

            // With no level size known, the pixel size of the shown bitmap is used, which is null
            // before UpdateImageLevels sets a source.
            BitmapSource shown = _image.Source as BitmapSource;
            return (shown != null) ? new Size(shown.PixelWidth, shown.PixelHeight) : Size.Empty;
        }

        /// <summary>
        /// The level that fits the image's size on screen.
        /// </summary>
        public MultiImageLevel GetCurrentLevel()
        {
            Size shown = GetDisplaySize(GetRealSize());
            // With no viewer size or image yet, Small is returned.
            if (shown.IsEmpty)
                return MultiImageLevel.Small;
            return MultiImage.GetLevel(shown.Width, shown.Height);
        }

        /// <summary>
        /// Shows the current level of the image at the current size.
        /// </summary>
        public void UpdateImageLevels()
        {
            RenderedMultiImage multiImage = CurrentImage;
            Size realSize = GetRealSize();
            Size shown = GetDisplaySize(realSize);

            _image.Source = (multiImage != null) ? multiImage[GetCurrentLevel()] : null;
            // GetRealSize may have depended on the bitmap fallback, which only works once the
            // source is set, so the sizes are computed again.
            if (_image.Source != null && realSize.IsEmpty)
            {
                realSize = GetRealSize();
                shown = GetDisplaySize(realSize);
            }

            if (shown.IsEmpty)
            {
                _scale = 1.0;
                // NaN lets the host size itself to its content, with a scale of 1.
                _imageHost.Width = _imageHost.Height = double.NaN;
            }
            else
            {
                // The same fit and zoom multiply both sides, so the width ratio holds for height
                // too. For example, 4000 by 3000 in an 800 by 600 viewer fits at 0.2; at zoom 2
                // the host is 1600 by 1200 and _scale is 0.4.
                _scale = shown.Width / realSize.Width;
                _imageHost.Width = shown.Width;
                _imageHost.Height = shown.Height;
            }

            // Scale changes move the crop frame, which is kept in image pixels.
            UpdateCropVisual();
        }

        /// <summary>
        /// Converts a position and size on screen into image pixels. With isPoint the position is
        /// taken relative to the viewer, otherwise x and y are distances like w and h.
        /// </summary>
        public void ScreenToImage(ref double x, ref double y, ref double w, ref double h, bool isPoint)
        {
            if (isPoint)
            {
                // The host is centred and may be scrolled, so its origin inside the viewer is
                // subtracted before scaling.
                Point origin = _imageHost.TranslatePoint(new Point(0.0, 0.0), this);
                x -= origin.X;
                y -= origin.Y;
            }

            // At a scale of 0.4, 100 host pixels become 250 image pixels.
            x /= _scale;
            y /= _scale;
            w /= _scale;
            h /= _scale;
        }

        public class RedeyeEventArgs : EventArgs
        {
            /// <summary>
            /// In image pixels, measured from the top-left of the image.
            /// </summary>
            public readonly Point Location;
            public readonly Size ImageDimensions;

            public RedeyeEventArgs(Point location, Size imageDimensions)
            {
                Location = location;
                ImageDimensions = imageDimensions;
            }
        }

        #endregion

        private RenderedMultiImage CurrentImage
        {
            get { return (RenderedMultiImage)GetValue(MultiImageProperty); }
        }

        /// <summary>
        /// The image fitted into the viewer (never enlarged), times the zoom.
        /// </summary>
        private Size GetDisplaySize(Size realSize)
        {
            if (realSize.IsEmpty || realSize.Width <= 0 || realSize.Height <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
                return Size.Empty;

            // The fit is capped at 1, so a 400 by 300 image in an 800 by 600 viewer shows at 400
            // by 300 at zoom 1.
            double fit = Math.Min(1.0, Math.Min(ActualWidth / realSize.Width, ActualHeight / realSize.Height));
            return new Size(realSize.Width * fit * _zoom, realSize.Height * fit * _zoom);
        }

        private static void OnMultiImageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ImageViewer viewer = (ImageViewer)sender;
            INotifyPropertyChanged oldImage = args.OldValue as INotifyPropertyChanged;
            INotifyPropertyChanged newImage = args.NewValue as INotifyPropertyChanged;
            // The handler moves to the new image, so the old image's changes no longer refresh
            // this viewer.
            if (oldImage != null)
                oldImage.PropertyChanged -= viewer.MultiImage_PropertyChanged;
            if (newImage != null)
                newImage.PropertyChanged += viewer.MultiImage_PropertyChanged;
            viewer.UpdateImageLevels();
        }

        /// <summary>
        /// The image changed (a level loaded, an edit was made): shown again once, later, on the
        /// viewer's thread.
        /// </summary>
        private void MultiImage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isRefreshPending)
                return;
            _isRefreshPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)delegate
            {
                // Cleared before updating, so changes raised during the update queue another
                // refresh.
                _isRefreshPending = false;
                UpdateImageLevels();
            });
        }

        private static void OnModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((ImageViewer)sender).UpdateModes();
        }

        private void UpdateModes()
        {
            bool isStraightening = (bool)GetValue(IsStraighteningProperty);
            // The angle is applied only while straightening, so leaving that mode shows the image
            // upright again.
            _rotation.Angle = isStraightening ? _straightenAngle : 0.0;
            _straightenGrid.Visibility = (isStraightening && _showStraightenGrid) ? Visibility.Visible : Visibility.Collapsed;
            // A null cursor lets the image inherit the cursor of its parents.
            _image.Cursor = (bool)GetValue(IsRemovingRedeyeProperty) ? Cursors.Cross : null;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(bool)GetValue(IsRemovingRedeyeProperty))
                return;

            // Marked handled only in red-eye mode, so clicks in other modes keep routing.
            e.Handled = true;
            // The position is taken relative to the host, then divided by the scale to give image
            // pixels.
            Point position = e.GetPosition(_imageHost);
            EventHandler<RedeyeEventArgs> handler = RedeyeRequest;
            if (handler != null)
                handler(this, new RedeyeEventArgs(new Point(position.X / _scale, position.Y / _scale), GetRealSize()));
        }

        #region Crop

        private static void OnIsCroppingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ImageViewer viewer = (ImageViewer)sender;
            if ((bool)args.NewValue)
                viewer.StartCrop();
            else
                viewer.EndCrop();
        }

        /// <summary>
        /// The frame starts on the whole image, fitted to the chosen aspect ratio.
        /// </summary>
        private void StartCrop()
        {
            Size realSize = GetRealSize();
            // Without an image size the frame stays hidden and no adorner is made.
            if (realSize.IsEmpty)
                return;

            if (_cropRectangle.AspectRatio == null)
                _cropRectangle.AspectRatio = AspectRatios.Items[0];
            _cropRectangle.IsRotated = false;
            _cropRectangle.ImageSize = realSize;
            _cropRectangle.Bounds = new Rect(realSize);
            _cropRectangle.UpdateToAspectRatio();
            _cropRectangle.EnsureBounds();

            // Made visible first, because UpdateCropVisual returns early while the frame is
            // hidden.
            _cropVisual.Visibility = Visibility.Visible;
            UpdateCropVisual();

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(_cropVisual);
            // The adorner is made once per crop and only when the frame is inside an adorner
            // layer; without one the frame shows with no handles.
            if (layer != null && _cropAdorner == null)
            {
                _cropAdorner = new CropAdorner(this, _cropVisual, _cropRectangle);
                layer.Add(_cropAdorner);
                _cropAdorner.SetConstrained(_cropRectangle.IsConstrained);
            }
        }

        private void EndCrop()
        {
            if (_cropAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(_cropVisual);
                if (layer != null)
                    layer.Remove(_cropAdorner);
                // Cleared so the next StartCrop creates a new adorner.
                _cropAdorner = null;
            }
            _cropVisual.Visibility = Visibility.Collapsed;
        }

        private void CropRectangle_BoundsChanged(object sender, EventArgs e)
        {
            UpdateCropVisual();
        }

        private void UpdateCropVisual()
        {
            // Hidden means not cropping, so bounds changes outside crop mode are ignored.
            if (_cropVisual.Visibility != Visibility.Visible)
                return;

            Rect bounds = _cropRectangle.Bounds;
            Canvas.SetLeft(_cropVisual, bounds.X * _scale);
            Canvas.SetTop(_cropVisual, bounds.Y * _scale);
            // Width and Height can't be negative, so a negative bound size is shown as zero.
            _cropVisual.Width = Math.Max(0.0, bounds.Width * _scale);
            _cropVisual.Height = Math.Max(0.0, bounds.Height * _scale);
        }

        #endregion
    }
}
