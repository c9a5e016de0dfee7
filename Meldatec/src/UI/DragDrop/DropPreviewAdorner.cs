/*
 * The feedback element is wrapped in a ContentPresenter, which is the adorner's only visual child
 * and sizes it to its desired size. Left and Top are stored and applied in GetDesiredTransform as
 * a translation after the base transform. Setting them alone does not move the preview, so callers
 * set both and then call UpdatePosition to make the adorner layer update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Meldatec.UI.DragDrop
{
    /// <summary>
    /// Shows the feedback element of a drag over the adorned drop target, at Left/Top in the
    /// target's coordinates. It takes no mouse input, so the drop still reaches the target.
    /// </summary>
    public class DropPreviewAdorner : Adorner
    {
        private readonly ContentPresenter _presenter;
        private double _left;
        private double _top;

        public DropPreviewAdorner(UIElement feedbackUI, UIElement adornedElt)
            : base(adornedElt)
        {
            _presenter = new ContentPresenter();
            _presenter.Content = feedbackUI;
            // Both the presenter and the adorner are left out of hit testing, so the element under
            // the preview still gets the drag events.
            _presenter.IsHitTestVisible = false;
            AddVisualChild(_presenter);
            IsHitTestVisible = false;
        }

        public double Left
        {
            get { return _left; }
            set { _left = value; }
        }

        public double Top
        {
            get { return _top; }
            set { _top = value; }
        }

        /// <summary>
        /// Moves the preview to the current Left/Top.
        /// </summary>
        public void UpdatePosition()
        {
            // Parent is an AdornerLayer only once the adorner has been added to one. Before that,
            // this does nothing.
            AdornerLayer layer = Parent as AdornerLayer;
            if (layer != null)
                layer.Update(AdornedElement);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _presenter.Measure(constraint);
            return _presenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _presenter.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return _presenter;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            // For example, Left 30 and Top 10 draw the preview 30 units right of and 10 units
            // below where the base transform alone would place it.
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_left, _top));
            return result;
        }
    }
}
