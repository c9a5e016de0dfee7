/*
 * Puts nine thumbs over the crop border: the centre thumb moves the crop area, while four corner
 * and four side thumbs resize it. Each drag handler turns the thumb's screen delta into dx, dy, dw
 * and dh and converts them to image coordinates with Viewer.ScreenToImage. It applies them to a
 * copy of CropRectangle.Bounds, stores the copy back, then calls UpdateToAspectRatio and
 * EnsureBounds on the crop rectangle. When the aspect ratio is fixed, corner and side handlers
 * derive a second delta from the first through that ratio. SetConstrained hides all thumbs but the
 * centre and bottom-right ones.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

using Meldatec.ObjectModel;

namespace Meldatec.UI.Pages.Editor
{
    public class CropAdorner : Adorner
    {
        /// <summary>
        /// Converts screen deltas into image coordinates in every drag handler.
        /// </summary>
        public  ImageViewer                 Viewer;
        /// <summary>
        /// Adorned border; its ActualWidth and ActualHeight place the thumbs.
        /// </summary>
        public  Border                      CropVisual;
        /// <summary>
        /// Crop model whose Bounds, in image coordinates, every handler reads, edits and writes
        /// back.
        /// </summary>
        public  CropRectangle               CropRectangle;

             
        /// <summary>
        /// Holds the nine thumbs in creation order; the centre is added first, so the edge and
        /// corner thumbs are drawn over it.
        /// </summary>
        private VisualCollection     _visualChildren = null;
        private Thumb               _center     = null;
        private Thumb               _topLeft    = null;
        private Thumb               _topRight   = null;
        private Thumb               _bottomLeft = null;
        private Thumb               _bottomRight= null;
        private Thumb               _top        = null;
        private Thumb               _left       = null;
        private Thumb               _right      = null;
        private Thumb               _bottom     = null;

        public CropAdorner(ImageViewer viewer, Border cropVisual, CropRectangle cropRectangle) : 
            base(cropVisual)
        {
            Viewer              = viewer;
            CropVisual          = cropVisual;
            CropRectangle       = cropRectangle;

            _visualChildren = new VisualCollection(this);

            // Thumb styles are loaded from the theme dictionary each time an adorner is built; a
            // missing key leaves the style null.
            Uri resourceLocater = new Uri("Themes/StylesResourceDictionary.xaml", UriKind.Relative);
            ResourceDictionary dictionary = Application.LoadComponent(resourceLocater) as ResourceDictionary;
            Style cropStyle = dictionary["CropThumb"] as Style;
            Style centerStyle = dictionary["CropCenterThumb"] as Style;

            // The centre thumb is built here rather than through BuildThumb, so it gets no fixed
            // 16-pixel size.
            _center = new Thumb();
            _center.BeginInit();
            _center.Style     = centerStyle;
            _center.Cursor    = Cursors.SizeAll;
            _center.EndInit();
            _center.DragDelta += new DragDeltaEventHandler(CenterDragDelta);
            _visualChildren.Add(_center);

            _topLeft        = BuildThumb(cropStyle, Cursors.SizeNWSE, CornerDragDelta);
            _topRight       = BuildThumb(cropStyle, Cursors.SizeNESW, CornerDragDelta);
            _bottomLeft     = BuildThumb(cropStyle, Cursors.SizeNESW, CornerDragDelta);
            _bottomRight    = BuildThumb(cropStyle, Cursors.SizeNWSE, CornerDragDelta);
            _top            = BuildThumb(cropStyle, Cursors.SizeNS,   SideDragDelta);
            _left           = BuildThumb(cropStyle, Cursors.SizeWE,   SideDragDelta);
            _right          = BuildThumb(cropStyle, Cursors.SizeWE,   SideDragDelta);
            _bottom         = BuildThumb(cropStyle, Cursors.SizeNS,   SideDragDelta);
        }

        /// <summary>
        /// Creates a 16 by 16 thumb with the given style, cursor and drag handler and adds it to
        /// the visual children; the call order in the constructor decides the z-order.
        /// </summary>
        private Thumb BuildThumb(Style style, Cursor cursor, DragDeltaEventHandler handler)
        {
            Thumb thumb = new Thumb();

            thumb.BeginInit();
            thumb.Cursor        = cursor;
            thumb.Width         = 16.0;
            thumb.Height        = 16.0;
            thumb.Style         = style;
            thumb.EndInit();

            thumb.DragDelta += handler;
            _visualChildren.Add(thumb);

            return thumb;    
        }

        /// <summary>
        /// Exposing the collection through these two overrides is what makes WPF render and
        /// hit-test the thumbs.
        /// </summary>
        protected override Int32 VisualChildrenCount
        {
            get
            {
                return _visualChildren.Count;
            }
        }

        protected override Visual GetVisualChild(Int32 index)
        {
            return _visualChildren[index];
        }

        public void SetConstrained(bool isConstrained)
        {
            // Only the centre and bottom-right thumbs stay visible in constrained mode.
            _top.Visibility         = isConstrained ? Visibility.Collapsed : Visibility.Visible;
            _left.Visibility        = isConstrained ? Visibility.Collapsed : Visibility.Visible;
            _right.Visibility       = isConstrained ? Visibility.Collapsed : Visibility.Visible;
            _bottom.Visibility      = isConstrained ? Visibility.Collapsed : Visibility.Visible;
            _topLeft.Visibility     = isConstrained ? Visibility.Collapsed : Visibility.Visible;
            _topRight.Visibility    = isConstrained ? Visibility.Collapsed : Visibility.Visible;
            _bottomLeft.Visibility  = isConstrained ? Visibility.Collapsed : Visibility.Visible;

            // Rotates the crop rectangle when the image is wider than tall: a 3000 by 2000 image
            // triggers Rotate, a 2000 by 3000 one does not; turning constraint off only shows the
            // thumbs again.
            if (isConstrained)
            {
                Size ar = CropRectangle.ImageSize;
                if (ar.Width > CropRectangle.ImageSize.Height)
                {
                    CropRectangle.Rotate();
                }
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double width         = CropVisual.ActualWidth;
            double height        = CropVisual.ActualHeight;
            // Slot size comes from the adorner's own DesiredSize, not from the thumbs' 16-pixel
            // size.
            double thumbWidth    = DesiredSize.Width;
            double thumbHeight   = DesiredSize.Height;

            _center.Arrange(new Rect(0.0, 
                                     0.0, 
                                     thumbWidth, 
                                     thumbHeight));

            // Corner slots are offset by half a slot in both axes so each is centred on its corner
            // of CropVisual; with a 200 by 100 border, the bottom-right slot is centred on (200,
            // 100).
            _topLeft.Arrange(new Rect(0.0 - thumbWidth / 2, 
                                      0.0 - thumbHeight/ 2, 
                                      thumbWidth, 
                                      thumbHeight));

            _topRight.Arrange(new Rect(width - thumbWidth / 2, 
                                       0.0   - thumbHeight/ 2, 
                                       thumbWidth, 
                                       thumbHeight));

            _bottomLeft.Arrange(new Rect(0.0 - thumbWidth / 2, 
                                         height - thumbHeight / 2, 
                                         thumbWidth, 
                                         thumbHeight));

            _bottomRight.Arrange(new Rect(width - thumbWidth / 2, 
                                          height - thumbHeight / 2, 
                                          thumbWidth, 
                                          thumbHeight));

            // Side slots are centred across their own edge only: top and bottom start at x 0, left
            // and right at y 0.
            _top.Arrange(new Rect(0.0, 
                                  0.0 - thumbHeight / 2, 
                                  thumbWidth, 
                                  thumbHeight));

            _bottom.Arrange(new Rect(0.0, 
                                     height - thumbHeight / 2, 
                                     thumbWidth, 
                                     thumbHeight));

            _left.Arrange(new Rect(0.0 - thumbWidth / 2, 
                                   0.0, 
                                   thumbWidth, 
                                   thumbHeight));

            _right.Arrange(new Rect(width - thumbWidth / 2, 
                                    0.0, 
                                    thumbWidth, 
                                    thumbHeight));
            return finalSize;
        }

        private void CenterDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Rect is a struct, so Bounds is a copy that must be assigned back.
            Rect Bounds         = CropRectangle.Bounds;

            double dx           = e.HorizontalChange;
            double dy           = e.VerticalChange;

            double dw = 0.0, dh = 0.0;
            // dw and dh stay zero; only the move is converted.
            Viewer.ScreenToImage(ref dx, ref dy, ref dw, ref dh, false);

            Size imageSize  = CropRectangle.ImageSize;

            // The move is clamped at the top-left edge, then pushed back from the right and
            // bottom: with image width 1000, X 700 and width 400, Right is 1100 and X becomes 600.
            Bounds.X        = Math.Max(Bounds.X + dx, 0.0);
            Bounds.Y        = Math.Max(Bounds.Y + dy, 0.0);

            if (Bounds.Right > imageSize.Width)
            {
                Bounds.X -= Bounds.Right - imageSize.Width;
            }
            if (Bounds.Bottom > imageSize.Height)
            {
                Bounds.Y -= Bounds.Bottom - imageSize.Height;
            }

            CropRectangle.Bounds = Bounds;
            CropRectangle.UpdateToAspectRatio();
            CropRectangle.EnsureBounds();
        }

        private void CornerDragDelta(object sender, DragDeltaEventArgs e)
        {
            AspectRatioInfo ar = CropRectangle.AspectRatio;
            Size           aspectRatio = ar.GetRealAspectRatio(CropRectangle.ImageSize, CropRectangle.IsRotated);

            // GetRealAspectRatio gives an empty size for a free-form ratio, which selects the
            // custom branch.
            bool isCustom   = aspectRatio.IsEmpty;

            double dx = 0.0;    
            double dy = 0.0;    
            double dw = 0.0;    
            double dh = 0.0;

            // These are passed to UpdateToAspectRatio; each corner sets exactly one of them.
            bool changeWidth    = false;
            bool changeHeight   = false;
            bool changeX        = false;
            bool changeY        = false;

            // In free-form mode each corner feeds the deltas of the edges it touches: top-left
            // moves X and Y, bottom-right grows width and height.
            if (isCustom)
            {
                if (sender == _topLeft)
                {
                    dx = e.HorizontalChange;
                    dy = e.VerticalChange;
                    changeX = true;
                }
                else if (sender == _topRight)
                {
                    dy = e.VerticalChange;
                    dw = e.HorizontalChange;
                    changeY = true;
                }
                else if (sender == _bottomLeft)
                {
                    dx = e.HorizontalChange;
                    dh = e.VerticalChange;
                    changeHeight = true;
                }
                else if (sender == _bottomRight)
                {
                    dw = e.HorizontalChange;
                    dh = e.VerticalChange;
                    changeWidth = true;
                }
            }
            else
            {
                // With a fixed ratio each corner picks one screen change by comparing magnitudes
                // and computes the other delta from it through the ratio; for top-left at 3:2, a
                // drag of 5 across and 30 down gives dy 30 and dx 30 * 3 / 2 = 45.
                if (sender == _topLeft)
                {
                    if (Math.Abs(e.HorizontalChange) < Math.Abs(e.VerticalChange))
                    {
                        dx = e.VerticalChange * (aspectRatio.Width / aspectRatio.Height);
                        dy = e.VerticalChange;
                    }
                    else
                    {
                        dx = e.HorizontalChange;
                        dy = e.HorizontalChange * (aspectRatio.Height / aspectRatio.Width);
                    }

                    changeX = true;
                }
                else if (sender == _topRight)
                {
                    if (Math.Abs(e.HorizontalChange) < Math.Abs(e.VerticalChange))
                    {
                        dy = -(e.HorizontalChange * (aspectRatio.Height / aspectRatio.Width));
                        dw = e.HorizontalChange;
                    }
                    else
                    {
                        dy = -(e.VerticalChange * (aspectRatio.Width / aspectRatio.Height));
                        dw = e.VerticalChange;
                    }

                    changeY = true;
                }
                else if (sender == _bottomLeft)
                {
                    if (Math.Abs(e.HorizontalChange) < Math.Abs(e.VerticalChange))
                    {
                        dx = -(e.VerticalChange * (aspectRatio.Width / aspectRatio.Height));
                        dh = e.VerticalChange;
                    }
                    else
                    {
                        dx = -(e.HorizontalChange * (aspectRatio.Height / aspectRatio.Width));
                        dh = e.HorizontalChange;
                    }

                    changeHeight = true;
                }
                else if (sender == _bottomRight)
                {
                    if (Math.Abs(e.HorizontalChange) < Math.Abs(e.VerticalChange))
                    {
                        dw = e.HorizontalChange;
                        dh = e.HorizontalChange * (aspectRatio.Height / aspectRatio.Width);
                    }
                    else
                    {
                        dw = e.VerticalChange * (aspectRatio.Width / aspectRatio.Height);
                        dh = e.VerticalChange;
                    }

                    changeWidth = true;
                }
            }

            Rect rect           = CropRectangle.Bounds;

            // Conversion runs after the ratio step, so the ratio is applied to screen-space
            // deltas.
            Viewer.ScreenToImage(ref dx,
                                 ref dy,
                                 ref dw,
                                 ref dh,
                                 false);

            ApplyRectChanges(ref rect, dx, dy, dw, dh, isCustom);

            CropRectangle.Bounds = rect;
            CropRectangle.UpdateToAspectRatio(changeWidth, changeHeight, changeX, changeY);
            CropRectangle.EnsureBounds();
        }

        private void SideDragDelta(object sender, DragDeltaEventArgs e)
        {
            AspectRatioInfo ar  = CropRectangle.AspectRatio;

            Size aspectRatio    = ar.GetRealAspectRatio(CropRectangle.ImageSize, CropRectangle.IsRotated);
            bool isCustom       = aspectRatio.IsEmpty;

            double dx = 0.0;    
            double dy = 0.0;    
            double dw = 0.0;    
            double dh = 0.0; 

            // In free-form mode only the dragged edge moves; with a fixed ratio its delta also
            // drives the crossing dimension, so at 3:2 dragging the top edge 20 down gives dy 20
            // and dw -30.
            if (sender == _top)
            {
                if (isCustom)
                {
                    dy = e.VerticalChange;
                }
                else
                {
                    dw = -(e.VerticalChange * (aspectRatio.Width / aspectRatio.Height));
                    dy = e.VerticalChange;
                }
            }
            else if (sender == _bottom)
            {
                if (isCustom)
                {
                    dh = e.VerticalChange;
                }
                else
                {
                    dw = (e.VerticalChange * (aspectRatio.Width / aspectRatio.Height));
                    dh = e.VerticalChange;
                }
            }
            else if (sender == _left)
            {
                if (isCustom)
                {
                    dx = e.HorizontalChange;
                }
                else
                {
                    dx = e.HorizontalChange;
                    dh = -(e.HorizontalChange * (aspectRatio.Height / aspectRatio.Width));
                }
            }
            else if (sender == _right)
            {
                if (isCustom)
                {
                    dw = e.HorizontalChange;
                }
                else
                {
                    dw = e.HorizontalChange;
                    dh = (e.HorizontalChange * (aspectRatio.Height / aspectRatio.Width));
                }
            }
             
            Rect rect           = CropRectangle.Bounds;

            Viewer.ScreenToImage(ref dx,
                                 ref dy,
                                 ref dw,
                                 ref dh,
                                 false);

            ApplyRectChanges(ref rect, dx, dy, dw, dh, isCustom);

            CropRectangle.Bounds = rect;
            // As in the other handlers, EnsureBounds keeps the result inside the image after the
            // aspect ratio is reapplied.
            CropRectangle.UpdateToAspectRatio();
            CropRectangle.EnsureBounds();
        }

        /// <summary>
        /// Applies image-space deltas to bounds: dx and dy move the top-left corner, dw and dh grow
        /// the size, each trimmed against CropRectangle.ImageSize.
        /// </summary>
        private void ApplyRectChanges(ref Rect bounds, double dx, double dy, double dw, double dh, bool isCustom)
        {
            double imageWidth  = CropRectangle.ImageSize.Width;
            double imageHeight = CropRectangle.ImageSize.Height;

            // tx is negative only when the width after taking off dx would exceed the image width,
            // and then it reduces the move. If the left edge would pass 0, it is pinned there and
            // the width grows by the old X so the right edge stays put: X 10, width 200 and dx -30
            // give X 0, width 210.
            double tx = Math.Min(0.0, imageWidth - (bounds.Width - dx));
            double x  = bounds.X + dx - tx;
            if (x < 0.0)
            {
                bounds.Width -= (0.0 - bounds.X);
                bounds.X = 0.0;
                dx = 0.0;
            }

            // Same rule for the top edge, using ty and the height.
            double ty = Math.Min(0.0, imageHeight - (bounds.Height - dy));
            double y  = bounds.Y + dy - ty;
            if (y < 0.0)
            {
                bounds.Height -= (0.0 - bounds.Y);
                bounds.Y = 0.0;
                dy = 0.0;
            }

            // In free-form mode the width shrinks by as much as X moved, guarded by a
            // positive-width check, so the right edge holds still: X 100, width 300 and dx 20 give
            // X 120, width 280; with a fixed ratio the whole rectangle shifts instead.
            if (dx != 0.0 && x >= 0.0)
            {
                bounds.X += dx - tx;
                if (isCustom)
                {
                    if (bounds.Width - dx - tx > 0.0)
                    {
                        bounds.Width -= dx - tx;
                    }
                }
            }

            if (dy != 0.0 && y >= 0.0)
            {
                bounds.Y += dy - ty;
                if (isCustom)
                {
                    if (bounds.Height - dy - ty > 0.0)
                    {
                        bounds.Height -= dy - ty;
                    }
                }
            }

            // dw is first capped so the width cannot exceed the image width, skipped if the width
            // would not stay positive, then trimmed so Right stays inside the image: image width
            // 1000, X 200, width 700 and dw 200 give width 900 and Right 1100, so the width
            // becomes 800.
            if (dw != 0.0)
            {
                var new_tw  = Math.Min(0.0, imageWidth - (bounds.Width + dw));

                if ((bounds.Width + dw + new_tw) > 0.0)
                {
                    bounds.Width += (dw + new_tw);
                    if (bounds.Right > imageWidth)
                    {
                        bounds.Width = bounds.Width - (bounds.Right - imageWidth);
                    }
                }
            }
            // Height follows the same rule against the image height.
            if (dh != 0.0)
            {
                var new_th = Math.Min(0.0, imageHeight - (bounds.Height + dh));

                if ((bounds.Height + dh + new_th) > 0.0)
                {
                    bounds.Height += (dh + new_th);
                    if (bounds.Bottom > imageHeight)
                    {
                        bounds.Height = bounds.Height - (bounds.Bottom - imageHeight);
                    }
                }
            }
        }
    }
}
