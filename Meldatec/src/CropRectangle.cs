/*
 * Holds a WPF crop rectangle in image pixel coordinates, keeps it inside the image and, when an
 * aspect ratio applies, reshapes it to that ratio. Setting AspectRatio runs UpdateToAspectRatio,
 * and setting ImageSize runs EnsureBounds. The two methods call each other: UpdateToAspectRatio
 * ends with EnsureBounds, and EnsureBounds calls UpdateToAspectRatio again whenever it had to
 * clamp. Listeners follow the result through BoundsChanged, raised from the Bounds property
 * callback.
 */
using System ;
using System.Windows ;

namespace Meldatec {
  namespace UI {
    namespace Pages {
      namespace Editor {
        // CROP RECTANGLE:
        public class CropRectangle : DependencyObject {
          #region Events
          public event EventHandler BoundsChanged;
          #endregion // Events

          #region Properties
          public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register("AspectRatio", typeof(AspectRatioInfo), typeof(CropRectangle), new UIPropertyMetadata(null, new PropertyChangedCallback(OnAspectRatioChanged)));
          public AspectRatioInfo AspectRatio {
            get { return (AspectRatioInfo)GetValue(AspectRatioProperty); }
            set { SetValue(AspectRatioProperty, value); }
          } 
          static void OnAspectRatioChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            CropRectangle crop = sender as CropRectangle ;
            if(crop != null) crop.UpdateToAspectRatio() ; }

          public static readonly DependencyProperty IsRotatedProperty = DependencyProperty.Register("IsRotated", typeof(bool), typeof(CropRectangle), new UIPropertyMetadata(false, new PropertyChangedCallback(OnIsRotatedChanged)));
          public bool IsRotated {
            get { return (bool)GetValue(IsRotatedProperty); }
            set { SetValue(IsRotatedProperty, value); }
          } 
          static void OnIsRotatedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            CropRectangle crop = sender as CropRectangle ; }

          public static readonly DependencyProperty BoundsProperty = DependencyProperty.Register("Bounds", typeof(Rect), typeof(CropRectangle), new UIPropertyMetadata(new Rect(), new PropertyChangedCallback(OnBoundsChanged)));
          public Rect Bounds {
            get { return (Rect)GetValue(BoundsProperty); }
            set { SetValue(BoundsProperty, value); }
          } 
          /// <summary>
          /// WPF runs this callback only when the stored Rect actually changes, so assigning an
          /// equal Rect raises no BoundsChanged.
          /// </summary>
          static void OnBoundsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            CropRectangle crop = sender as CropRectangle ;
            if(crop != null && crop.BoundsChanged != null) crop.BoundsChanged(crop, EventArgs.Empty) ; }

          public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register("ImageSize", typeof(Size), typeof(CropRectangle), new UIPropertyMetadata(new Size(), new PropertyChangedCallback(OnImageSizeChanged)));
          public Size ImageSize {
            get { return (Size)GetValue(ImageSizeProperty); }
            set { SetValue(ImageSizeProperty, value); }
          } 
          static void OnImageSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            CropRectangle crop = sender as CropRectangle ;
            if(crop != null) crop.EnsureBounds() ; }

          public void Update() {
          }  // Update

          /// <summary>
          /// True when GetRealAspectRatio yields a non-empty size for the current image size and
          /// rotation, the same test UpdateToAspectRatio uses to decide whether to act.
          /// </summary>
          public bool IsConstrained {
            get { AspectRatioInfo ari = AspectRatio ;
              return !ari.GetRealAspectRatio(ImageSize, IsRotated).IsEmpty ; }
          }
          #endregion // Properties

          #region Methods
          public void UpdateToAspectRatio() {
            UpdateToAspectRatio(false, false, false, false) ; }

          /// <summary>
          /// The keep flags are checked in order, and the first true one wins. With none set, the
          /// branches change only Width or Height, so X and Y stay put.
          /// </summary>
          public void UpdateToAspectRatio(bool keepTopLeft, bool keepTopRight, bool keepBottomLeft, bool keepBottomRight) {
            AspectRatioInfo ari = AspectRatio ;
            Size ratio = ari.GetRealAspectRatio(ImageSize, IsRotated) ;
            if(ratio.IsEmpty) return ;
            Rect bounds = Bounds ;

            // Image height over width. When the image is wider than tall, ratioValue is inverted;
            // for example a 400x300 image gives 0.75, so a ratio of height 2 over width 3 becomes
            // 1.5.
            double isPortrait = ImageSize.Height / ImageSize.Width ;
            double ratioValue = ratio.Height / ratio.Width ;
            if(isPortrait < 1.0) ratioValue = 1.0 / ratioValue ;
            
            double currentRatio = bounds.Height / bounds.Width ;
            if(ratioValue != currentRatio) {
              // A target height/width larger than the current one means the box is too wide, so
              // width is reduced from the height; otherwise height is reduced from the width. For
              // example, bounds 200x100 with ratioValue 1.5 gives width 100/1.5 ≈ 66.7.
              if(ratioValue > currentRatio) {
                if(keepTopLeft) {
                  double width = bounds.Height / ratioValue ;
                  double height = width * ratioValue ;
                  bounds.Width = width ;
                  bounds.Height = height ;
                } else if(keepTopRight) {
                  double width = bounds.Height / ratioValue ;
                  // Shifting X by the removed width keeps the right edge where it was.
                  double dx = bounds.Width - width ;
                  bounds.X += dx ;
                  bounds.Width = width ;
                } else if(keepBottomLeft) {
                  double width = bounds.Height / ratioValue ;
                  bounds.Width = width ;
                } else if(keepBottomRight) {
                  double width = bounds.Height / ratioValue ;
                  double dx = bounds.Width - width ;
                  bounds.X += dx ;
                  bounds.Width = width ;
                } else {
                  bounds.Width = bounds.Height / ratioValue ;
                }
              } else {
                if(keepTopLeft) {
                  double height = bounds.Width * ratioValue ;
                  double width = height / ratioValue ;
                  bounds.Width = width ;
                  bounds.Height = height ;
                } else if(keepTopRight) {
                  double height = bounds.Width * ratioValue ;
                  bounds.Height = height ;
                } else if(keepBottomLeft) {
                  double height = bounds.Width * ratioValue ;
                  // Shifting Y by the removed height keeps the bottom edge where it was.
                  double dy = bounds.Height - height ;
                  bounds.Y += dy ;
                  bounds.Height = height ;
                } else if(keepBottomRight) {
                  double height = bounds.Width * ratioValue ;
                  double dy = bounds.Height - height ;
                  bounds.Y += dy ;
                  bounds.Height = height ;
                } else {
                  bounds.Height = bounds.Width * ratioValue ;
                }
              }
            }
            // If either side would fall under 119, the reshaped rectangle is dropped and Bounds is
            // left unchanged.
            if((bounds.Width < 119.0) || (bounds.Height < 119.0)) return ;
            Bounds = bounds ;
            EnsureBounds() ; }
          
          public void EnsureBounds() { EnsureBounds(0) ; }
          /// <summary>
          /// Moves the origin to at least 0,0, trims the right and bottom edges to the image, then
          /// grows each side to at least 100 or the image dimension, whichever is less. The flag f
          /// records whether anything had to be clamped.
          /// </summary>
          public void EnsureBounds(int r) {
            bool f = false ;
            Size s = ImageSize ;
            Rect b = Bounds ;
            if(b.X < 0.0) b.X = 0.0 ;
            if(b.Y < 0.0) b.Y = 0.0 ;
            if(b.Right > s.Width) { b.Width = Math.Max(0.0, s.Width - b.X) ; f = true ; }
            if(b.Bottom > s.Height) { b.Height = Math.Max(0.0, s.Height - b.Y) ; f = true ; }
            // GET THE *LEAST* OF THE IMAGE DIMENSION OR 100, TO ACCOUNT
            // FOR 100 MIN CROP:
            double smallestW = Math.Min(100, s.Width) ;
            double smallestH = Math.Min(100, s.Height) ;
            if(b.Width < smallestW) { b.Width = smallestW ; f = true ; }
            if(b.Height < smallestH) { b.Height = smallestH ; f = true ; }
            Bounds = b ;
            // After a clamp, the ratio is reapplied, which can move the box again. While r is
            // below 2 the check repeats with r+1; otherwise the box is reset to the minimum size
            // at the image origin.
            if(f) { UpdateToAspectRatio() ;
              if(r < 2) EnsureBounds(r+1) ;
              else { b.X = b.Y = 0.0 ; b.Width = smallestW ; b.Height = smallestH ; Bounds = b ; }
              Update() ; } }

          /// <summary>
          /// Swaps width and height while keeping the top-left corner, toggles IsRotated, then
          /// clamps the result to the image.
          /// </summary>
          public void Rotate() {
            Rect bounds = Bounds ;
            double w = bounds.Width ;
            bounds.Width = bounds.Height ;
            bounds.Height = w ;
            Bounds = bounds ;
            IsRotated = !IsRotated ;
            EnsureBounds() ;
            Update() ; }
          #endregion // Methods
        } // CropRectangle
      } // Editor
    } // Pages
  } // UI
} // Meldatec
