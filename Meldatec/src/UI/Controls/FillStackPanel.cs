using System;
using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI.Controls
{
    /// <summary>
    /// Stacks its children from top to bottom at full width. The last child also takes whatever
    /// height is left, so the space below the items belongs to it. GetTop gives where a child was
    /// placed.
    /// </summary>
    public class FillStackPanel : Panel
    {
        private static readonly DependencyProperty TopProperty =
            DependencyProperty.RegisterAttached("Top", typeof(double), typeof(FillStackPanel), new PropertyMetadata(0.0));

        public static double GetTop(UIElement element)
        {
            return (double)element.GetValue(TopProperty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size childAvailable = new Size(availableSize.Width, double.PositiveInfinity);
            double width = 0.0;
            double height = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(childAvailable);
                width = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double top = 0.0;
            int count = InternalChildren.Count;
            for (int i = 0; i < count; i++)
            {
                UIElement child = InternalChildren[i];
                double height = child.DesiredSize.Height;
                if (i == count - 1)
                    height = Math.Max(height, finalSize.Height - top);

                child.Arrange(new Rect(0.0, top, finalSize.Width, height));
                child.SetValue(TopProperty, top);
                top += height;
            }
            return finalSize;
        }
    }
}
