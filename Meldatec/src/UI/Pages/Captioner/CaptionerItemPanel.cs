using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Meldatec.UI.Pages.Captioner
{
    /// <summary>
    /// Vertical list panel that realizes containers only for rows in or next to the scroll owner's
    /// viewport. Child i in the internal child list always matches generator position (i, 0).
    /// Arrange, cleanup and unload all rely on that, so children must only be added or removed
    /// together with the generator.
    /// </summary>
    public class CaptionerItemPanel : VirtualizingPanel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached(
          "Left", typeof(double), typeof(CaptionerItemPanel),
          new UIPropertyMetadata((double)0));

        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached(
          "Top", typeof(double), typeof(CaptionerItemPanel),
          new UIPropertyMetadata((double)0));

        public static readonly DependencyProperty EnableVirtualizationProperty = DependencyProperty.Register(
          "EnableVirtualization", typeof(bool), typeof(CaptionerItemPanel),
          new UIPropertyMetadata(true));

        /// <summary>
        /// Row height in device-independent units, 200 by default. It affects measure and arrange,
        /// and the callback also flags the children for re-measure.
        /// </summary>
        public static readonly DependencyProperty ItemSizeProperty = DependencyProperty.Register(
          "ItemSize", typeof(double), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                                               FrameworkPropertyMetadataOptions.AffectsArrange,
                                               new PropertyChangedCallback(OnItemSizeChanged)
                                               ));

        public static readonly DependencyProperty ScrollOwnerDPProperty = DependencyProperty.Register(
          "ScrollOwnerDP", typeof(ScrollViewer), typeof(CaptionerItemPanel),
          new UIPropertyMetadata(null,
                                 new PropertyChangedCallback(OnScrollOwnerDPChanged)));

        public static readonly DependencyProperty ParentVerticalOffsetProperty = DependencyProperty.Register(
          "ParentVerticalOffset", typeof(double), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange,
                                        new PropertyChangedCallback(OnParentVerticalOffsetChanged)));

        public static readonly DependencyProperty ParentSizeProperty = DependencyProperty.Register(
          "ParentSize", typeof(Size), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(new Size(), FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                    FrameworkPropertyMetadataOptions.AffectsArrange,
          new PropertyChangedCallback(OnParentSizeChanged)));

        public static readonly DependencyProperty ParentPanelWidthProperty = DependencyProperty.Register(
          "ParentPanelWidth", typeof(double), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                                             FrameworkPropertyMetadataOptions.AffectsArrange,
          new PropertyChangedCallback(OnParentPanelWidthChanged)));

        public static readonly DependencyProperty ParentPanelHeightProperty = DependencyProperty.Register(
          "ParentPanelHeight", typeof(double), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                                             FrameworkPropertyMetadataOptions.AffectsArrange,
          new PropertyChangedCallback(OnParentPanelHeightChanged)));

        public static readonly DependencyProperty ParentViewportWidthProperty = DependencyProperty.Register(
          "ParentViewportWidth", typeof(double), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                                             FrameworkPropertyMetadataOptions.AffectsArrange,
          new PropertyChangedCallback(OnParentViewportWidthChanged)));

        public static readonly DependencyProperty ParentViewportHeightProperty = DependencyProperty.Register(
          "ParentViewportHeight", typeof(double), typeof(CaptionerItemPanel),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                                             FrameworkPropertyMetadataOptions.AffectsArrange,
          new PropertyChangedCallback(OnParentViewportHeightChanged)));

        /// <summary>
        /// Gap added below each row, so one row takes ItemSize + Pitch. A change to Pitch alone
        /// does not invalidate measure or arrange.
        /// </summary>
        public static readonly DependencyProperty PitchProperty = DependencyProperty.Register(
          "Pitch", typeof(double), typeof(CaptionerItemPanel),
          new UIPropertyMetadata(0.0));

        /// <summary>
        /// Shared by every instance of the panel. It is a running count of containers realized
        /// minus containers removed across all panels.
        /// </summary>
        private static int aliveItems = 0;

        private delegate void CleanUpItemsDelegate(int firstVisibleItemIndex, int lastVisibleItemIndex);

        private bool NeedsChildMeasure = false;
        private ScrollViewer _owner;
        private Point _offset;
        private Size _extent = new Size(0, 0), _viewport = new Size(0, 0);

        public static double GetLeft(DependencyObject obj)
        {
            return (double)obj.GetValue(LeftProperty);
        }

        public static void SetLeft(DependencyObject obj, double value)
        {
            obj.SetValue(LeftProperty, value);
        }

        public static double GetTop(DependencyObject obj)
        {
            return (double)obj.GetValue(TopProperty);
        }

        public static void SetTop(DependencyObject obj, double value)
        {
            obj.SetValue(TopProperty, value);
        }

        public CaptionerItemPanel()
        {
            this.Unloaded += new RoutedEventHandler(CaptionerItemPanel_Unloaded);
        }

        void CaptionerItemPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            // Clear all children when the panel is unloaded.
            if (children.Count != 0)
            {
                int range = children.Count;
                // The generator is cleared before the visual children, so both lists stay in step.
                // Position (0, 0) is the first realized container.
                generator.Remove(new GeneratorPosition(0, 0), range);
                RemoveInternalChildRange(0, range);
                // Keeps the shared count in step with the containers just discarded.
                aliveItems -= range;
            }
        }

        public bool EnableVirtualization
        {
            get { return (bool)GetValue(EnableVirtualizationProperty); }
            set { SetValue(EnableVirtualizationProperty, value); }
        }

        public double ItemSize
        {
            get { return (double)GetValue(ItemSizeProperty); }
            set { SetValue(ItemSizeProperty, value); }
        }

        private static void OnItemSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                panel.InvalidateArrange();
                // Cleared again at the start of the next realization loop in MeasureOverride.
                panel.NeedsChildMeasure = true;
                panel.InvalidateMeasure();
            }
        }

        public ScrollViewer ScrollOwner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public ScrollViewer ScrollOwnerDP
        {
            get { return (ScrollViewer)GetValue(ScrollOwnerDPProperty); }
            set { SetValue(ScrollOwnerDPProperty, value); }
        }

        private static void OnScrollOwnerDPChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                // Writing back the same value raises no further change callback, so this does not
                // recurse.
                panel.ScrollOwnerDP = args.NewValue as ScrollViewer;
                panel.ScrollOwner = panel.ScrollOwnerDP;
                // A newly attached scroll owner starts the panel at the top.
                panel.SetVerticalOffset(0);
            }
        }

        public double ParentVerticalOffset
        {
            get { return (double)GetValue(ParentVerticalOffsetProperty); }
            set { SetValue(ParentVerticalOffsetProperty, value); }
        }

        private static void OnParentVerticalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                // The offset comes from the scroll owner's current VerticalOffset; the new
                // property value is not read.
                panel.SetVerticalOffset(panel.ScrollOwner.VerticalOffset);
            }
        }

        public Size ParentSize
        {
            get { return (Size)GetValue(ParentSizeProperty); }
            set { SetValue(ParentSizeProperty, value); }
        }

        private static void OnParentSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                if (panel.ScrollOwner != null)
                    panel.ScrollOwner.InvalidateMeasure();
            }
        }

        public double ParentPanelWidth
        {
            get { return (double)GetValue(ParentPanelWidthProperty); }
            set { SetValue(ParentPanelWidthProperty, value); }
        }

        private static void OnParentPanelWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        public double ParentPanelHeight
        {
            get { return (double)GetValue(ParentPanelHeightProperty); }
            set { SetValue(ParentPanelHeightProperty, value); }
        }

        private static void OnParentPanelHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        public double ParentViewportWidth
        {
            get { return (double)GetValue(ParentViewportWidthProperty); }
            set { SetValue(ParentViewportWidthProperty, value); }
        }

        private static void OnParentViewportWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        public double ParentViewportHeight
        {
            get { return (double)GetValue(ParentViewportHeightProperty); }
            set { SetValue(ParentViewportHeightProperty, value); }
        }

        private static void OnParentViewportHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            CaptionerItemPanel panel = sender as CaptionerItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        public double Pitch
        {
            get { return (double)GetValue(PitchProperty); }
            set { SetValue(PitchProperty, value); }
        }


        // Measure the children
        // Override from FrameworkElement
        protected override Size MeasureOverride(Size availableSize)
        {
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            
            // We have to re-do the measure if the offset has changed.
            UpdateScrollInfo(availableSize);
            int start, end;
            GetVisibleRange(out start, out end);

            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            // True only when there is at least one item to show. For example, start 3 and end 3
            // give one item, while the -1/-1 "nothing visible" result fails the first test.
            if (start >= 0 && end + 1 - start > 0)
            {
                // Get the generator position of the first visible data item
                GeneratorPosition startPos = generator.GeneratorPositionFromIndex(start);

                // Get index where we'd insert the child for this position. If the item is realized
                // (position.Offset == 0), it's just position.Index, otherwise we have to add one to
                // insert after the corresponding child
                int childIndex = (startPos.Offset == 0) ? startPos.Index : startPos.Index + 1;

                int itemsCreated = 0;
                // Queued dispatcher work is held back while containers are generated and inserted,
                // so nothing can observe the child list half-built.
                using (Dispatcher.DisableProcessing())
                {
                    // Passing true lets generation start at an already realized item, so existing
                    // containers are handed back with newlyRealized false instead of being
                    // recreated.
                    using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
                    {
                        NeedsChildMeasure = false;
                        for (int itemIndex = start; itemIndex <= end; ++itemIndex, ++childIndex)
                        {
                            bool newlyRealized;

                            // Get or create the child
                            UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;
                            if (newlyRealized)
                            {
                                // Figure out if we need to insert the child at the end or somewhere in the middle
                                if (childIndex >= children.Count)
                                {
                                    base.AddInternalChild(child);
                                }
                                else
                                {
                                    base.InsertInternalChild(childIndex, child);
                                }
                                // Prepared only after insertion, so the container already has this
                                // panel as its visual parent.
                                generator.PrepareItemContainer(child);
                                itemsCreated++;
                            }
                            // Every container in the range is measured, including reused ones,
                            // with the width from measure and a height of ItemSize.
                            if (child != null)
                                child.Measure(GetChildSize());
                        }
                    }

                    // Add the number of children we just made to our global total.
                    aliveItems += itemsCreated;

                    // If the currently visible range is not the whole list, remove unused children.
                    int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
                    // The range covers the whole list only when it is 0..itemCount-1, given the
                    // clamping in GetVisibleRange. For example, 10 items shown as 0..9 give 9 == 9
                    // and need no cleanup.
                    if ((end - start) != (itemCount - 1))
                    {
                        CleanUpItems(start, end);
                    }
                }
            }
            else if (children.Count != 0)
            {
                // Nothing is visible, so remove all children.
                int range = children.Count;
                // Same paired removal as on unload, so the generator and the child list stay in
                // step.
                generator.Remove(new GeneratorPosition(0, 0), range);
                RemoveInternalChildRange(0, range);
                aliveItems -= range;
            }
            
            // Get the new extents size
            Size extents = GetExtents(availableSize);

            // Safety-net.  Normalize our extents to ensure they always contain real values.
            if (Double.IsNaN(extents.Width)) extents.Width = 0;
            // WPF throws if MeasureOverride returns NaN or Infinity, and availableSize.Width is
            // infinite when the parent does not constrain width.
            if (Double.IsNaN(extents.Height)) extents.Height = 0;
            if (Double.IsInfinity(extents.Width)) extents.Width = 0;
            if (Double.IsInfinity(extents.Height)) extents.Height = 0;

            return extents;
        }

        // Position the children
        // Override from FrameworkElement
        protected override Size ArrangeOverride(Size finalSize)
        {
            IItemContainerGenerator generator = this.ItemContainerGenerator;
            
            if (Children.Count > 0)
            {
                // Arrange only those items which are actually being displayed.
                using (Dispatcher.DisableProcessing())
                {
                    int count = 0;
                    foreach (UIElement child in Children)
                    {
                        // Generator position (count, 0) is the count-th realized container, which
                        // gives its item index and so its row.
                        int itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(count++, 0));
                        ArrangeChild(itemIndex, child, finalSize);
                    }
                }               
            }
            
            return finalSize;
        }

        // Removes the realized children whose items lie outside the given range.
        private void CleanUpItems(int minDesiredGenerated, int maxDesiredGenerated)
        {
            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            int cleanedUp = 0;
            int rangeCount = 0;
            bool pendingRemoval = false;
            // Walks backwards so removing a run does not shift the indexes of children not yet
            // visited.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                GeneratorPosition childGeneratorPos = new GeneratorPosition(i, 0);
                int itemIndex = generator.IndexFromGeneratorPosition(childGeneratorPos);
                bool outOfRange = itemIndex < minDesiredGenerated || itemIndex > maxDesiredGenerated;
                if (outOfRange)
                {
                    pendingRemoval = true;
                    rangeCount++;
                }

                // Remove a contiguous run of out-of-range children once it ends.
                if (!outOfRange || i == 0)
                {
                    if (pendingRemoval)
                    {
                        // A run ended by an in-range child starts one after it. A run still open
                        // at index 0 starts at 0. For example, children for items 2..6 with range
                        // 4..5 remove item 6 at index 4 (count 1), then items 2 and 3 at index 0
                        // (count 2).
                        int rangeStart = outOfRange ? i : i + 1;
                        generator.Remove(new GeneratorPosition(rangeStart, 0), rangeCount);
                        RemoveInternalChildRange(rangeStart, rangeCount);
                        cleanedUp += rangeCount;
                        pendingRemoval = false;
                        rangeCount = 0;
                    }
                }
            }

            aliveItems -= cleanedUp;
        }

        // Override from VirtualizingPanel
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:                    
                    // The generator has already dropped its containers for these items, so only
                    // the matching visual children are removed here. Added items get containers on
                    // the next measure.
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Reset removes from the first child, however many containers the generator
                    // reports.
                    RemoveInternalChildRange(0, args.ItemUICount);
                    break;
            }            
        }

        // Helper method to calculate the extents of the panel, this is based on the availableSize
        // and the number of children.

        private Size CalculateExtent(Size availableSize, int itemCount)
        {
            // One row plus its gap. For example, 50 items with ItemSize 200 and Pitch 10 give a
            // height of 10500, including the gap after the last row. With zero items the height is
            // 0.
            double itemLength = ItemSize + Pitch;
            double extentLength = itemCount * itemLength;
            return new Size(availableSize.Width, extentLength);
        }
        
        // This method figures out what the first and last visibile items are based
        // on the current offset of the panel. For example, if the panel is scrolled
        // to show items 5-10, this method calculates first=5, last=10. The calculation
        // is based on the offset - it doesn't attempt to find out which items are
        // actually visible.
        private void GetVisibleRange(out int firstVisibleItemIndex, out int lastVisibleItemIndex)
        {
            firstVisibleItemIndex = -1;
            lastVisibleItemIndex = -1;

            // Without a scroll owner nothing is realized, even though UpdateScrollInfo then treats
            // the whole extent as the viewport.
            if (_owner == null) return;

            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
            if (itemCount == 0) return;

            // With virtualization off, every item gets a container regardless of scroll position.
            if (!EnableVirtualization)
            {
                firstVisibleItemIndex = 0;
                lastVisibleItemIndex = itemCount - 1;
            }
            else
            {
                // Compute the extents of the virtualized panel's area that is covered by the
                // viewport stack.
                double panelStart = TranslatePoint(new Point(0, 0), _owner).Y + _offset.Y;
                double panelEnd = panelStart + _extent.Height;

                // Check if the panel is outside of the bounds of the parent.  If so, we
                // can just return that nothing is visible at the moment.
                if (panelEnd < _offset.Y)
                {
                    return;
                }
                else if (panelStart > (_offset.Y + _viewport.Height))
                {
                    return;
                }

                // Compute which portion of the panel is intersecting the parent's
                // viewport.

                // Now that we know how much of the panel is within the viewport of the
                // parent, we can figure out which items are actually visible by getting
                // the index of the item closest to the start and end of the panel.
                firstVisibleItemIndex = FindIndexY(_offset.Y - panelStart);
                // For example, an offset of 500, panelStart 0, viewport height 400 and a row
                // length of 210 give first = 500/210 = 2 and last = 900/210 = 4. Padding then
                // widens this to 1..5.
                lastVisibleItemIndex = FindIndexY((_offset.Y - panelStart) + _viewport.Height);
                if (firstVisibleItemIndex < 0) firstVisibleItemIndex = 0;
                if (lastVisibleItemIndex < 0) lastVisibleItemIndex = 0;
                if (lastVisibleItemIndex >= itemCount) lastVisibleItemIndex = itemCount;
                // Finally, let's add one item of padding so we don't early-eject items we might need.
                firstVisibleItemIndex = Math.Max(0, firstVisibleItemIndex - 1);
                // This clamp also keeps an index set to itemCount on the line above within
                // 0..itemCount-1.
                lastVisibleItemIndex = Math.Min(itemCount - 1, lastVisibleItemIndex + 1);
            }
        }

        int FindIndexY(double y)
        {
            double itemLength = ItemSize + Pitch;
            // Truncates toward zero, so a slightly negative y such as -50/210 gives 0 rather than
            // -1.
            int index = (int)(y / itemLength);
            return index;

        }
        // This method returns the size that each child item should be,
        // this is basically the viewport for one item.

        /// <summary>
        /// Returns size for each item
        /// </summary>

        private Size GetChildSize()
        {
            double height = ItemSize;
            // Width is the width from measure, which may be infinite. WPF accepts an infinite size
            // when measuring a child.
            return new Size(_extent.Width, height);
        }

        
        // This method positions one item in the panel. Even though the panel doesn't
        // size children, we already calculate the size during measure because we need
        // it to figure out how many to create. We therefore use the cached value at this
        // point instead of re-measuring (and this avoids having special-case logic
        // for items that were just created versus those that were not).
        private void ArrangeChild(int itemIndex, UIElement child, Size finalSize)
        {
            double itemLength = ItemSize + Pitch;
            // For example, item 3 with ItemSize 200 and Pitch 10 lands at y = 630 and is 200 high,
            // leaving a 10 gap before the next row.
            double y = itemIndex * itemLength;
            SetTop(child, y); //This line not really necessary

            // The position comes only from the item index. The Top attached value does not feed
            // back into it.
            child.Arrange(new Rect(0, y, finalSize.Width, ItemSize));
        }
        
        // This method figures out what the new extent of the panel is. This has nothing
        // to do with how many items are actually shown, its based on what the size should
        // be.
        private Size GetExtents(Size availableSize)
        {
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
            
            Size extent = CalculateExtent(availableSize, itemCount);

            return extent;
        }

        // This method re-calculates the values for the scroll info; this happens when something
        // non-visual has changed (like an item being added or a new scroller being attached).
        private void UpdateScrollInfo(Size availableSize)
        {
          
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
            
            Size extent = CalculateExtent(availableSize, itemCount);

            // Remember the extent if it has changed.
            if (extent != _extent)
            {
                _extent = extent;
            }

            if (ScrollOwner != null)
            {
                Size viewport;
                // A nonzero ParentViewportWidth makes both parent viewport properties take
                // precedence over the scroll owner's own viewport.
                if (ParentViewportWidth != 0)
                {
                    viewport = new Size(ParentViewportWidth, ParentViewportHeight);
                }
                else
                {
                    viewport = new Size(ScrollOwner.ViewportWidth, ScrollOwner.ViewportHeight);
                }
                if (_viewport != viewport)
                {
                    _viewport = viewport;
                    // Invalidating from inside MeasureOverride schedules another layout pass, so
                    // the visible range is recomputed against the new viewport.
                    this.InvalidateMeasure();
                    this.InvalidateArrange();
                }
            }
            else
            {
                _viewport = extent;
            }
        }

        public void SetHorizontalOffset(double offset)
        {
            // Writes the Y offset, the same field SetVerticalOffset writes.
            _offset.Y = offset;
            InvalidateMeasure();
        }

        public void SetVerticalOffset(double offset)
        {
            _offset.Y = offset;
            InvalidateMeasure();
        }

    }
}
