namespace Meldatec.UI.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;
    using Meldatec.UI;
    using Meldatec.UI.Utilities;
    using Meldatec.ObjectModel;

    /// <summary>
    /// A VirtualizingPanel that displays its items in a horizontal row
    /// one item high.
    /// </summary>
    public class FilmstripItemPanel : VirtualizingPanel
    {
        #region Fields

        /// <summary>
        /// Shared by every panel instance. It rises by the number of newly realized containers in
        /// MeasureOverride and falls by the number removed in CleanUpItems, in the empty-range
        /// branch and on Unload.
        /// </summary>
        private static int aliveItems = 0;

        private bool NeedsChildMeasure;
        /// <summary>
        /// Null means the extent must be recomputed. CacheExtents sets both fields back to a value.
        /// </summary>
        private double? _cachedWidth;
        private double? _cachedHeight;
        /// <summary>
        /// GetVisibleRange reads _offset.X as the scroller position and compares it with the
        /// strip's left edge and the viewport width.
        /// </summary>
        private Point _offset;
        /// <summary>
        /// Holds one width-to-height ratio per item, by item index. 0.0 means not yet known and is
        /// filled lazily. When the count differs from Items.Count, FindX and FindIndexX clear the
        /// list and return -1.
        /// </summary>
        private List<double> _cachedAspectRatios = new List<double>();
        /// <summary>
        /// The total strip width and the item height from CalculateExtent. GetVisibleRange uses the
        /// width to decide whether any part of the strip is on screen.
        /// </summary>
        private Size _extent = new Size(0.0, 0.0);
        /// <summary>
        /// Taken from ParentViewportWidth/Height when that width is non-zero, otherwise from the
        /// owner's viewport. It equals the extent when there is no owner.
        /// </summary>
        private Size _viewport = new Size(0.0, 0.0);

        private delegate void CleanUpItemsDelegate(int firstVisibleItemIndex, int lastVisibleItemIndex);

        #endregion Fields

        #region ctor

        /// <summary>
        /// Initializes a new instance of the FilmstripItemPanel class.
        /// </summary>
        public FilmstripItemPanel()
        {
            // Releases every realized container when the panel leaves the tree, so the generator
            // does not keep containers for a panel that is gone.
            this.Unloaded += new RoutedEventHandler(FilmstripItemPanel_Unloaded);
        }

        /// <summary>
        /// Cleanup a panel before it is unloaded.
        /// </summary>
        /// <param name="sender">The object that invoked the event.</param>
        /// <param name="e">Event arguments that contain event data.</param>
        private void FilmstripItemPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            // Realized children and realized generator positions run in the same order. Position
            // (0,0) is the first realized item, so one index and count clear both.
            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            if (children.Count != 0)
            {
                // Remove all the items and their associated child elements
                // from the Children collection of this panel and dangling
                // panels.
                int itemCount = children.Count;
                // The generator is told first, then the matching children are removed. Both lists
                // must shrink together or later position-to-child lookups go out of step.
                generator.Remove(new GeneratorPosition(0, 0), itemCount);
                RemoveInternalChildRange(0, itemCount);
                aliveItems -= itemCount;
            }
        }

        #endregion ctor

        #region Attached Properties

        /// <summary>
        /// Identifies the FilmstripItemPanel.Left Attached Property.
        /// </summary>
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached(
            "Left",
            typeof(double),
            typeof(FilmstripItemPanel),
            new UIPropertyMetadata(0.0));

        /// <summary>
        /// Gets the distance (in logical pixel units) between the left and
        /// right edges of the bounding box of the item container and the value
        /// of the FilmstripItemPanel.Left attached property on the
        /// ItemContainer.
        /// </summary>
        /// <param name="obj">
        /// The FilmstripItemPanel.Left value is attached to and should be read from.
        /// </param>
        /// <returns>
        /// The distance (in logical pixel units) between the left and right
        /// edges of the bounding box of the item container and the value of
        /// the FilmstripItemPanel.Left attached property on the
        /// ItemContainer.
        /// </returns>
        public static double GetLeft(DependencyObject obj)
        {
            return (double)obj.GetValue(LeftProperty);
        }

        /// <summary>
        /// Sets the distance (in logical pixel units) between the left and
        /// right edges of the bounding box of the item container and the value
        /// of the FilmstripItemPanel.Left attached property on the
        /// ItemContainer.
        /// </summary>
        /// <param name="obj">
        /// The item for which the Left value is being set.
        /// </param>
        /// <param name="value">
        /// The Left value to be set on the visual.
        /// </param>
        public static void SetLeft(DependencyObject obj, double value)
        {
            // ArrangeChild writes Left and Top on every child it positions, so other code can read
            // where each thumbnail sits.
            obj.SetValue(LeftProperty, value);
        }

        /// <summary>
        /// Identifies the FilmstripItemPanel.Top Attached Property.
        /// </summary>
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached(
            "Top",
            typeof(double),
            typeof(FilmstripItemPanel),
            new UIPropertyMetadata(0.0));

        /// <summary>
        /// Gets the distance (in logical pixel units) between the top and
        /// bottom edges of the bounding box of the item container and the value
        /// of the FilmstripItemPanel.Top attached property on the
        /// ItemContainer.
        /// </summary>
        /// <param name="obj">
        /// The FilmstripItemPanel.Top value is attached to and should be read
        /// from.
        /// </param>
        /// <returns>
        /// The distance (in logical pixel units) between the top and bottom
        /// edges of the bounding box of the item container and the value of
        /// the FilmstripItemPanel.Top attached property on the
        /// ItemContainer.
        /// </returns>
        public static double GetTop(DependencyObject obj)
        {
            return (double)obj.GetValue(TopProperty);
        }

        /// <summary>
        /// Sets the distance (in logical pixel units) between the top and
        /// bottom edges of the bounding box of the item container and the
        /// FilmstripItemPanel.Top attached property on the ItemContainer.
        /// </summary>
        /// <param name="obj">
        /// The item for which the Top value is being set.
        /// </param>
        /// <param name="value">
        /// The Top value to be set on the visual.
        /// </param>
        public static void SetTop(DependencyObject obj, double value)
        {
            obj.SetValue(TopProperty, value);
        }

        #endregion Attached Properties

        #region Public Properties

        /// <summary>
        /// Identifies the EnableVirtualization dependency property.
        /// </summary>
        public static readonly DependencyProperty EnableVirtualizationProperty =
            DependencyProperty.Register(
            "EnableVirtualization",
            typeof(bool),
            typeof(FilmstripItemPanel),
            new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets a value that indicates whether virtualization should be
        /// enabled.
        /// </summary>
        public bool EnableVirtualization
        {
            get { return (bool)this.GetValue(EnableVirtualizationProperty); }
            set { this.SetValue(EnableVirtualizationProperty, value); }
        }

        /// <summary>
        /// Identifies the ItemSize dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemSizeProperty =
            DependencyProperty.Register(
            "ItemSize",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(200.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnItemSizeChanged));

        /// <summary>
        /// Gets or sets the size of the items within the virtualizing panel, in
        /// logical pixel units.
        /// </summary>
        public double ItemSize
        {
            get { return (double)this.GetValue(ItemSizeProperty); }
            set { this.SetValue(ItemSizeProperty, value); }
        }

        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the item
        /// size.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The size change event parameters.
        /// </param>
        private static void OnItemSizeChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                // Zeroes every cached ratio so all slot widths are rebuilt at the new size.
                // Realized children whose longer side differs from ItemSize are measured again in
                // MeasureOverride.
                panel.InvalidateExtents();
                panel.InvalidateArrange();
                panel.NeedsChildMeasure = true; // we need to re-measure children
                panel.InvalidateMeasure();
            }
        }

        /// <summary>
        /// While this is null, GetVisibleRange yields no range and MeasureOverride removes all
        /// realized children.
        /// </summary>
        private ScrollViewer _owner;
        /// <summary>
        /// Gets or sets the parent scroller associated with
        /// this panel.
        /// </summary>
        public ScrollViewer ScrollOwner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// Identifies the ScrollOwner dependency property.
        /// </summary>
        public static readonly DependencyProperty ScrollOwnerDPProperty =
            DependencyProperty.Register(
            "ScrollOwnerDP",
            typeof(ScrollViewer),
            typeof(FilmstripItemPanel),
            new UIPropertyMetadata(
                null,
                new PropertyChangedCallback(OnScrollOwnerDPChanged)));
        /// <summary>
        /// Gets or sets the parent scroller associated with
        /// this panel.
        /// </summary>
        public ScrollViewer ScrollOwnerDP
        {
            get { return (ScrollViewer)this.GetValue(ScrollOwnerDPProperty); }
            set { this.SetValue(ScrollOwnerDPProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// parent scroll owner.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnScrollOwnerDPChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                // Setting the property to the value it already holds raises no further change, so
                // this does not re-enter. The owner is then copied into _owner, which layout
                // reads.
                panel.ScrollOwnerDP = args.NewValue as ScrollViewer;
                panel.ScrollOwner = panel.ScrollOwnerDP;
                panel.SetVerticalOffset(0.0);
            }
        }

        /// <summary>
        /// Identifies the ParentHorizontalOffset dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentHorizontalOffsetProperty =
            DependencyProperty.Register(
            "ParentHorizontalOffset",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentHorizontalOffsetChanged));
        /// <summary>
        /// Gets or sets the horizontal offset of the parent scroller associated
        /// with this panel.
        /// </summary>
        public double ParentHorizontalOffset
        {
            get { return (double)this.GetValue(ParentHorizontalOffsetProperty); }
            set { this.SetValue(ParentHorizontalOffsetProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// horizontal offset.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentHorizontalOffsetChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                // Reads the offset from ScrollOwner rather than the new value, so ScrollOwner must
                // be set before this property changes.
                panel.SetHorizontalOffset(panel.ScrollOwner.HorizontalOffset);
            }
        }

        /// <summary>
        /// Identifies the ParentVerticalOffset dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentVerticalOffsetProperty =
            DependencyProperty.Register(
            "ParentVerticalOffset",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentVerticalOffsetChanged));
        /// <summary>
        /// Gets or sets the vertical offset of the parent scroller associated
        /// with this panel.
        /// </summary>
        public double ParentVerticalOffset
        {
            get { return (double)this.GetValue(ParentVerticalOffsetProperty); }
            set { this.SetValue(ParentVerticalOffsetProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// vertical offset.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentVerticalOffsetChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                // Like the horizontal case, this reads ScrollOwner, which must be non-null.
                panel.SetVerticalOffset(panel.ScrollOwner.VerticalOffset);
            }
        }

        /// <summary>
        /// Identifies the ParentSize dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentSizeProperty =
            DependencyProperty.Register(
            "ParentSize",
            typeof(Size),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(new Size(),
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentSizeChanged));
        /// <summary>
        /// Gets or sets the parent scroller size associated with this panel.
        /// </summary>
        public Size ParentSize
        {
            get { return (Size)this.GetValue(ParentSizeProperty); }
            set { this.SetValue(ParentSizeProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// parent size.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentSizeChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null && panel.ScrollOwner != null)
            {
                panel.ScrollOwner.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Identifies the ParentPanelWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentPanelWidthProperty =
            DependencyProperty.Register(
            "ParentPanelWidth",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentPanelWidthChanged));
        /// <summary>
        /// Gets or sets the parent panel width associated with this panel.
        /// </summary>
        public double ParentPanelWidth
        {
            get { return (double)this.GetValue(ParentPanelWidthProperty); }
            set { this.SetValue(ParentPanelWidthProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// parent panel width.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentPanelWidthChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Identifies the ParentPanelHeight dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentPanelHeightProperty =
            DependencyProperty.Register(
            "ParentPanelHeight",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentPanelHeightChanged));
        /// <summary>
        /// Gets or sets the parent panel height associated with this panel.
        /// </summary>
        public double ParentPanelHeight
        {
            get { return (double)this.GetValue(ParentPanelHeightProperty); }
            set { this.SetValue(ParentPanelHeightProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// parent panel height.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentPanelHeightChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Identifies the ParentViewportWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentViewportWidthProperty =
            DependencyProperty.Register(
            "ParentViewportWidth",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentViewportWidthChanged));
        /// <summary>
        /// Gets or sets the parent viewport width associated with this
        /// panel.
        /// </summary>
        public double ParentViewportWidth
        {
            get { return (double)this.GetValue(ParentViewportWidthProperty); }
            set { this.SetValue(ParentViewportWidthProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// parent viewport width.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentViewportWidthChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Identifies the ParentViewportHeight dependency property.
        /// </summary>
        public static readonly DependencyProperty ParentViewportHeightProperty =
            DependencyProperty.Register(
            "ParentViewportHeight",
            typeof(double),
            typeof(FilmstripItemPanel),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            OnParentViewportHeightChanged));
        /// <summary>
        /// Gets or sets the parent viewport height associated with this
        /// panel.
        /// </summary>
        public double ParentViewportHeight
        {
            get { return (double)this.GetValue(ParentViewportHeightProperty); }
            set { this.SetValue(ParentViewportHeightProperty, value); }
        }
        /// <summary>
        /// Changes the internal bookkeeping to account for a change in the
        /// parent viewport height.
        /// </summary>
        /// <param name="sender">
        /// The panel.
        /// </param>
        /// <param name="args">
        /// The change event parameters.
        /// </param>
        private static void OnParentViewportHeightChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            FilmstripItemPanel panel = sender as FilmstripItemPanel;
            if (panel != null)
            {
                panel.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Identifies the HorizontalPadding dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalPaddingProperty =
            DependencyProperty.Register(
            "HorizontalPadding",
            typeof(double),
            typeof(FilmstripItemPanel),
            new UIPropertyMetadata(0.0));

        /// <summary>
        /// Gets or sets the amount of horizontal padding, in logical pixel
        /// units.
        /// </summary>
        public double HorizontalPadding
        {
            get { return (double)this.GetValue(HorizontalPaddingProperty); }
            set { this.SetValue(HorizontalPaddingProperty, value); }
        }

        /// <summary>
        /// Identifies the HorizontalPitch dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalPitchProperty =
            DependencyProperty.Register(
            "HorizontalPitch",
            typeof(double),
            typeof(FilmstripItemPanel),
            new UIPropertyMetadata(0.0));

        /// <summary>
        /// Gets or sets the horizontal offset between the centers of adjacent
        /// frames in the filmstrip.
        /// </summary>
        public double HorizontalPitch
        {
            // Added after every item, including the last. Each slot is ItemSize * ratio +
            // HorizontalPitch wide.
            get { return (double)this.GetValue(HorizontalPitchProperty); }
            set { this.SetValue(HorizontalPitchProperty, value); }
        }

        #endregion Public Properties

        #region Layout Overrides

        /// <summary>
        /// Measures the size in layout required for child elements and
        /// determines a size for the FrameworkElement-derived class.
        /// </summary>
        /// <param name="availableSize">
        /// The available size that parent can give to the child.
        /// </param>
        /// <returns>
        /// The size that this element determines it needs during layout,
        /// based on its calculations of child object allotted sizes.
        /// </returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // If the item count changed, InvalidateExtents pads the ratio list with zeros up to
            // the new count, so each index up to Items.Count has a slot.
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            if (_cachedAspectRatios.Count != itemsControl.Items.Count)
            {
                InvalidateExtents();
            }

            // Runs before GetVisibleRange so the range is found from a current extent and
            // viewport.
            UpdateScrollInfo(availableSize);

            int firstVisibleItemIndex;
            int lastVisibleItemIndex;
            GetVisibleRange(out firstVisibleItemIndex, out lastVisibleItemIndex);

            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            // A first index of -1 means no owner, no items or a strip entirely outside the
            // viewport. That case falls to the branch that removes all children.
            if (!(firstVisibleItemIndex < 0) &&
                (lastVisibleItemIndex - firstVisibleItemIndex + 1 > 0))
            {
                // If the item is realized, Offset is 0 and Index is its child slot. Otherwise it
                // lies Offset items after realized item Index, so its new child goes at Index + 1.
                // Example: children for items 0..4 and index 7 give position (4,3) and child slot
                // 5.
                GeneratorPosition startPos = generator.GeneratorPositionFromIndex(firstVisibleItemIndex);
                int childIndex = (startPos.Offset == 0) ? startPos.Index : startPos.Index + 1;

                int itemsMeasured = 0;
                // Holds off dispatcher work while the generator batch is open, so no queued layout
                // or item change runs in the middle of generation.
                using (this.Dispatcher.DisableProcessing())
                {
                    // Passing true lets GenerateNext return containers that are already realized
                    // instead of skipping them, so one walk covers the whole range.
                    using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
                    {
                        this.NeedsChildMeasure = false;

                        // Loop over all the visible items and measure them.  Create
                        // new generated elements and initialize any new bookkeeping
                        // structures that those items need.
                        for (int itemIndex = firstVisibleItemIndex; itemIndex <= lastVisibleItemIndex; itemIndex++, childIndex++)
                        {
                            bool newlyRealized;

                            // Get or create the child
                            UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;

                            if (child != null)
                            {
                                if (newlyRealized)
                                {
                                    // Newly realized items are generated and inserted at the
                                    // appropriate child index position.
                                    if (childIndex >= children.Count)
                                    {
                                        this.AddInternalChild(child);
                                    }
                                    else
                                    {
                                        this.InsertInternalChild(childIndex, child);
                                    }

                                    // The container is prepared only after it has joined the
                                    // panel's children.
                                    generator.PrepareItemContainer(child);
                                    itemsMeasured++;

                                    // Measure the item.  Each item will be given the innermost
                                    // available.
                                    child.Measure(this.GetChildSize());

                                    // Cache the desired size.
                                    if (itemIndex < _cachedAspectRatios.Count)
                                    {
                                        double newRatio = child.DesiredSize.Width / child.DesiredSize.Height;
                                        _cachedAspectRatios[itemIndex] =
                                            (Double.IsNaN(newRatio) || Double.IsInfinity(newRatio)) ? 0.0 : newRatio;
                                    }
                                }
                                else
                                {
                                    // Child item was already realized.  If it desired size is
                                    // different than the size we would like it to be, re-measure
                                    // it.
                                    Size desiredSize = child.DesiredSize;
                                    // The longer side is compared with ItemSize. A 300 by 200
                                    // child at ItemSize 200 differs, so it is measured again on
                                    // each pass.
                                    double desiredItemLength = Math.Max(desiredSize.Width, child.DesiredSize.Height);

                                    if (!DoubleUtil.AreClose(desiredItemLength, this.ItemSize))
                                    {
                                        child.Measure(this.GetChildSize());
                                    }

                                    // Cache the desired size.
                                    if (itemIndex < _cachedAspectRatios.Count)
                                    {
                                        double newRatio = child.DesiredSize.Width / child.DesiredSize.Height;
                                        _cachedAspectRatios[itemIndex] =
                                            (Double.IsNaN(newRatio) || Double.IsInfinity(newRatio)) ? 0.0 : newRatio;
                                    }
                                }
                            }
                        }
                    }

                    // Keep track of the number of items we have realized
                    aliveItems += itemsMeasured;

                    // When the range spans every item, for example 0..9 of 10, nothing can lie
                    // outside it and the cleanup walk is skipped.
                    int itemsApproxCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
                    if ((lastVisibleItemIndex - firstVisibleItemIndex) !=
                        (itemsApproxCount - 1))
                    {
                        // Get rid of realized items that are outside the active
                        // range.
                        CleanUpItems(firstVisibleItemIndex, lastVisibleItemIndex);
                    }
                }
            }
            else if (this.InternalChildren.Count != 0)
            {
                // No items are all realized because none of them are visible.
                int childCount = children.Count;
                // Nothing is visible, so every realized container is dropped from both the
                // generator and the children.
                generator.Remove(new GeneratorPosition(0, 0), childCount);
                RemoveInternalChildRange(0, childCount);
                aliveItems -= childCount;
            }

            // Recomputed after realization so ratios measured from real children reach the extent
            // and the scroll info.
            Size extent = this.GetExtents(availableSize);
            UpdateScrollInfo(availableSize);

            // Layout rejects a NaN or infinite desired size from MeasureOverride, so such values
            // are reported as 0.
            if (Double.IsNaN(extent.Width))
            {
                extent.Width = 0.0;
            }

            if (Double.IsNaN(extent.Height))
            {
                extent.Height = 0.0;
            }

            if (Double.IsInfinity(extent.Width))
            {
                extent.Width = 0.0;
            }

            if (Double.IsInfinity(extent.Height))
            {
                extent.Height = 0.0;
            }

            return extent;
        }

        /// <summary>
        /// When overridden in a derived class, positions child elements and
        /// determines a size for a FrameworkElement derived class.
        /// </summary>
        /// <param name="finalSize">
        /// The final area within the parent that this object should use to
        /// arrange itself and its children.
        /// </param>
        /// <returns>
        /// The actual size that is used after the element is arranged in layout.
        /// </returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            // Arrange and Position Children.
            if (Children.Count > 0)
            {
                using (this.Dispatcher.DisableProcessing())
                {
                    // Determine the range of items included in the viewport.
                    int i = 0;
                    // Child i is the i-th realized container, so generator position (i,0) gives
                    // its item index.
                    foreach (UIElement child in Children)
                    {
                        int itemIndex = generator.IndexFromGeneratorPosition(
                            new GeneratorPosition(i++, 0));

                        this.ArrangeChild(itemIndex, child, finalSize);
                    }
                }
            }

            // The panel takes all the space offered. Children are placed by FindX regardless of
            // finalSize.
            return finalSize;
        }
        #endregion Layout Overrides
        #region Item Members

        /// <summary>
        /// Removes items that are no longer visible.
        /// </summary>
        /// <param name="minDesiredGenerated">
        /// The index of the first item that should be visible.
        /// </param>
        /// <param name="maxDesiredGenerated">
        /// The index of the last item that should be visible.
        /// </param>
        private void CleanUpItems(int minDesiredGenerated, int maxDesiredGenerated)
        {
            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            int itemsRemoved = 0;
            int count = 0;

            bool doANewRun = false;
            // Walks from the last child down so removing a run does not shift the indexes of
            // children still to be visited.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                GeneratorPosition childGeneratorPos = new GeneratorPosition(i, 0);
                int itemIndex = generator.IndexFromGeneratorPosition(childGeneratorPos);

                // Out-of-range children are counted into a run of adjacent children to remove in
                // one call.
                if (itemIndex < minDesiredGenerated || itemIndex > maxDesiredGenerated)
                {
                    if (!doANewRun)
                    {
                        doANewRun = true;
                    }

                    count++;
                }

                // A run ends at an in-range child or at child 0, then it is removed in one step.
                if ((itemIndex >= minDesiredGenerated && itemIndex <= maxDesiredGenerated) || i == 0)
                {
                    if (doANewRun)
                    {
                        // If the stopping child is itself out of range (only possible at child 0),
                        // the run starts there. Otherwise it starts just after it. Example:
                        // children for items 0..9 and a range of 3..6 remove 3 children from slot
                        // 7, then 3 from slot 0.
                        int genStartIndex = (itemIndex < minDesiredGenerated || itemIndex > maxDesiredGenerated) ? i : i + 1;
                        generator.Remove(new GeneratorPosition(genStartIndex, 0), count);
                        RemoveInternalChildRange(genStartIndex, count);
                        itemsRemoved += count;
                        doANewRun = false;
                        count = 0;
                    }
                }
            }

            aliveItems -= itemsRemoved;
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever there is a
        /// changed to the items source.
        /// </summary>
        /// <param name="sender">The object that invoked the event.</param>
        /// <param name="args">Event arguments that contain event data.</param>
        protected override void OnItemsChanged(
            object sender,
            ItemsChangedEventArgs args)
        {
            // Only realized containers are removed here, and ItemUICount is how many of them the
            // change touched. Added items get containers on the next measure.
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Reset removes the affected containers from child 0.
                    RemoveInternalChildRange(0, args.ItemUICount);
                    break;
            }
            // Grows or zeroes the ratio list so it again covers every item.
            this.InvalidateExtents();
        }

        /// <summary>
        /// Gets an Point representing the position of the associated item in
        /// the translated space of this element.
        /// </summary>
        /// <param name="item">
        /// The item to retrieve the position of.
        /// </param>
        /// <returns>
        /// A Point, representing where the item should be positioned
        /// in the translated space of this element.
        /// </returns>
        public Point GetItemPosition(object item)
        {
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);

            int itemIndex = itemsControl.Items.IndexOf(item);

            // An item not in the list is placed at the origin.
            if (itemIndex < 0)
            {
                return new Point(0, 0);
            }

            // Position the item along the filmstrip.
            return new Point(FindX(itemIndex), 0);
        }

        /// <summary>
        /// Gets the size and position of the associated item in the
        /// translated space of this element.
        /// </summary>
        /// <param name="item">
        /// The item to retrieve the bounds of.
        /// </param>
        /// <returns>
        /// A Rect, representing the size and position the item should be
        /// displayed at in the translated space of this element.
        /// </returns>
        public Rect GetItemBounds(object item)
        {
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);

            int itemIndex = itemsControl.Items.IndexOf(item);

            // An item not in the list gets an empty Rect.
            if (itemIndex < 0)
            {
                return new Rect();
            }

            double itemX = FindX(itemIndex);
            double itemY = 0.0; // always displayed centered in the filmstrip.
            // The width comes from the cached ratio; if FindX has just cleared a stale list, the
            // ratio is looked up directly.
            // ItemSize 200 and ratio 1.5 give a 300 by 200 rect.
            double ratio = itemIndex < _cachedAspectRatios.Count
                ? _cachedAspectRatios[itemIndex]
                : GetChildAspectRatio(itemsControl, itemIndex);
            return new Rect(itemX, itemY, this.ItemSize * ratio, this.ItemSize);
        }

        #endregion Item Members

        #region Private Methods and Properties

        /// <summary>
        /// Invalidates dependent calculations for items heights.
        /// </summary>
        private void InvalidateAllSizes()
        {
            _cachedWidth = null;
            _cachedHeight = null;
            // Leaves the list empty. The next InvalidateExtents refills it with zeros up to the
            // item count.
            _cachedAspectRatios.Clear();
        }

        /// <summary>
        /// Invalidates dependent calculations for items heights.
        /// </summary>
        /// <param name="index">
        /// Index of the item that changed.
        /// </param>
        private void InvalidateIndividualSize(int index)
        {
            _cachedWidth = null;
            _cachedHeight = null;
            _cachedAspectRatios[index] = 0.0;
        }

        /// <summary>
        /// Invalidates the visual item extents.
        /// </summary>
        private void InvalidateExtents()
        {
            _cachedWidth = null;
            _cachedHeight = null;
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            // On a count mismatch the list is only padded with zeros. Entries already present keep
            // their ratios, and a longer list is not shortened.
            if (_cachedAspectRatios.Count != itemsControl.Items.Count)
            {
                while (_cachedAspectRatios.Count < itemsControl.Items.Count)
                {
                    _cachedAspectRatios.Add(0.0);
                }
                return;
            }

            // With matching counts every ratio is reset to unknown, so each is looked up again
            // when next needed.
            for (int i = 0; i < _cachedAspectRatios.Count; i++)
            {
                _cachedAspectRatios[i] = 0.0;
            }
        }

        /// <summary>
        /// Measures the child whose data item is at the specified index.
        /// </summary>
        /// <param name="index">
        /// The index of the child element (data item) to measure.
        /// </param>
        /// <returns>
        /// The length of the child element in the direction of panel.
        /// </returns>
        private double MeasureSingleChild(int index)
        {
            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            // childIndex is worked out before generation, since it is needed to release the
            // container afterwards.
            GeneratorPosition startPos = generator.GeneratorPositionFromIndex(index);
            int childIndex = (startPos.Offset == 0) ? startPos.Index : startPos.Index + 1;

            bool newlyRealized;
            double childAspectRatio;
            // The container is realized only long enough to measure it. It is never added to the
            // panel's children here.
            using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
            {
                UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;
                if (newlyRealized)
                {
                    generator.PrepareItemContainer(child);
                }

                if (child == null)
                {
                    return 0.0;
                }

                child.Measure(this.GetChildSize());

                childAspectRatio = child.DesiredSize.Width / child.DesiredSize.Height;
            }

            // Don't leave unneeded items realized.
            if (newlyRealized)
            {
                generator.Remove(new GeneratorPosition(childIndex, 0), 1);
            }

            // 0/0 gives NaN and n/0 infinity. Storing 0.0 instead marks the ratio as unknown, so
            // it is looked up again later.
            if (Double.IsNaN(childAspectRatio) || Double.IsInfinity(childAspectRatio))
            {
                childAspectRatio = 0.0;
            }

            this._cachedAspectRatios[index] = childAspectRatio;
            return childAspectRatio;
        }

        /// <summary>
        /// Get an item's aspect ratio.
        /// </summary>
        /// <param name="itemsControl">
        /// The item's parent.
        /// </param>
        /// <param name="index">
        /// The item index.
        /// </param>
        /// <returns>
        /// The item's aspect ratio.
        /// </returns>
        private double GetChildAspectRatio(ItemsControl itemsControl, int index)
        {
            // Items that are not LocalImage get 0.0. Because 0.0 means unknown, they are asked
            // again on each pass, and their slot is only HorizontalPitch wide.
            LocalImage image = itemsControl.Items[index] as LocalImage;
            if (image == null)
            {
                return 0.0;
            }

            LocalImageRendition rendition = image.ThumbnailRendition;
            if (rendition != null && rendition.IsPresent)
            {
                return (double)rendition.Width / (double)rendition.Height;
            }

            // Without a present thumbnail a fixed ratio is returned, so no image has to be loaded.
            return 1.31632653061224; // typical aspect ratio saves lots of calculations
        }

        /// <summary>
        /// Calculate the extent by either scrolling or resizing to desired size.
        /// </summary>
        /// <param name="availableSize">
        /// Available size.
        /// </param>
        private void CacheExtents(Size availableSize)
        {
            double mypitch = this.HorizontalPitch;
            double localHorizontalPadding = this.HorizontalPitch;
            double itemsize = this.ItemSize;

            // MeasureOverride assumes the width calculated here and uses it to (not) remeasure children,
            // so be careful about assuming they are the same thing -- doing so can cause repeated measures
            // of children...
            this._cachedWidth = 0.0;
            this._cachedHeight = 0.0;
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);

            // Padding keeps every index below Items.Count valid for the loop below.
            if (this._cachedAspectRatios.Count < itemsControl.Items.Count)
            {
                InvalidateExtents();
            }

            for (int i = 0; i < itemsControl.Items.Count; i++)
            {
                double aspectRatio = this._cachedAspectRatios[i];
                if (aspectRatio == 0.0)
                {
                    aspectRatio = GetChildAspectRatio(itemsControl, i);
                    this._cachedAspectRatios[i] = aspectRatio;
                }
                // The width is the sum of the slots. ItemSize 100, pitch 10 and ratios 1.5 and 1.0
                // give 160 + 110 = 270.
                this._cachedWidth = (this._cachedWidth + (itemsize * aspectRatio + mypitch));
            }

            // Extent height at this point is just the height of one item container plus the padding.
            this._cachedHeight = itemsize + localHorizontalPadding;
        }

        /// <summary>
        /// Finds the X of the left edge of the item at a certain index.
        /// </summary>
        /// <param name="index">
        /// The index at which to find the base.
        /// </param>
        /// <returns>
        /// A X value.
        /// </returns>
        private double FindX(int index)
        {
            double mypitch = this.HorizontalPitch;
            double itemSize = this.ItemSize;

            double childXOffset = 0.0;

            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);

            // A stale ratio list clears the cache and returns -1 as a sentinel. Callers then place
            // the item at -1 until the list is rebuilt.
            if (itemsControl.Items.Count != _cachedAspectRatios.Count)
            {
                InvalidateAllSizes();
                return -1.0;
            }

            // The left edge is the sum of the slots before index. Index 0 is at 0. With the
            // numbers in CacheExtents, index 2 is at 270.
            for (int i = 0; i < index; i++)
            {
                double aspectRatio = this._cachedAspectRatios[i];
                if (aspectRatio == 0.0)
                {
                    aspectRatio = GetChildAspectRatio(itemsControl, i);
                    this._cachedAspectRatios[i] = aspectRatio;
                }
                childXOffset += (itemSize * aspectRatio + mypitch);
            }

            return childXOffset;
        }

        /// <summary>
        /// Finds the index of the item whose X spans a certain X.  If
        /// the exact has been disabled if an exact match cannot be
        /// found the index of the item immediately after the X will
        /// be returned, otherwise -1 will be returned.
        /// </summary>
        /// <param name="targetX">
        /// The target X to find the best fit item for.
        /// </param>
        /// <param name="exact">
        /// If true do not find an item that is not an exact match to the
        /// target X, otherwise the index of the item immediately after
        /// the X will be returned.
        /// </param>
        /// <returns>
        /// The index of the best fit item or -1 if an exact match was
        /// requested and no suitable match was found.
        /// </returns>
        private int FindIndexX(double targetX, bool exact)
        {
            double mypitch = this.HorizontalPitch;
            double childXOffset = 0.0;

            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);

            if (itemsControl.Items.Count != _cachedAspectRatios.Count)
            {
                InvalidateAllSizes();
                return -1;
            }

            // With an empty list the non-exact search returns Count - 1, which is -1.
            for (int i = 0; i < _cachedAspectRatios.Count; i++)
            {
                double aspectRatio = this._cachedAspectRatios[i];
                if (aspectRatio == 0.0)
                {
                    aspectRatio = GetChildAspectRatio(itemsControl, i);
                    this._cachedAspectRatios[i] = aspectRatio;
                }

                double itemWidth = this.ItemSize * aspectRatio + mypitch;
                if (exact)
                {
                    // Both ends are inclusive, so a point on a shared boundary matches the earlier
                    // item.
                    if (childXOffset <= targetX && childXOffset + itemWidth >= targetX)
                    {
                        return i;
                    }
                }
                else
                {
                    // Returns the first item whose left edge is at or past targetX. With slots at
                    // 0 and 160, a target of 100 gives index 1. The partly visible item before it
                    // comes back through the three-item margin in GetVisibleRange.
                    if (childXOffset >= targetX)
                    {
                        return i;
                    }
                }

                childXOffset += itemWidth;
            }

            if (exact)
            {
                return -1;
            }

            // A target past every left edge maps to the last item.
            return _cachedAspectRatios.Count - 1;
        }

        /// <summary>
        /// Calculates the extent.
        /// </summary>
        /// <param name="availableSize">
        /// The available size that was given by the layout system.
        /// </param>
        /// <param name="itemCount">
        /// The count of items.
        /// </param>
        /// <returns>
        /// The extent that was calculated.
        /// </returns>
        private Size CalculateExtent(Size availableSize, int itemCount)
        {
            CacheExtents(availableSize);

            if (!_cachedWidth.HasValue)
            {
                CacheExtents(availableSize);
                if (!_cachedWidth.HasValue)
                {
                    return Size.Empty;
                }
            }

            // The height is ItemSize alone. The padding added to _cachedHeight does not reach the
            // returned extent.
            return new Size(_cachedWidth.Value, this.ItemSize);
        }

        /// <summary>
        /// Finds the range of items to be visible on the filmstrip.
        /// </summary>
        /// <param name="firstVisibleItemIndex">
        /// Returns the index of the first item to be visible.
        /// </param>
        /// <param name="lastVisibleItemIndex">
        /// Returns the index of the last item to be visible.
        /// </param>
        private void GetVisibleRange(out int firstVisibleItemIndex, out int lastVisibleItemIndex)
        {
            // -1 for both means nothing to realize. MeasureOverride then removes every child.
            firstVisibleItemIndex = -1;
            lastVisibleItemIndex = -1;

            if (_owner == null)
            {
                return;
            }

            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            int itemsApproximateCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;

            if (itemsApproximateCount == 0)
            {
                return;
            }

            // Without virtualization every item is realized, whatever the viewport.
            if (!this.EnableVirtualization)
            {
                firstVisibleItemIndex = 0;
                lastVisibleItemIndex = itemsApproximateCount - 1;
                return;
            }

            // The strip's left edge in the scroller's coordinates plus the scroll offset, so both
            // tests below compare positions in the same space.
            double extentLeft = this.TranslatePoint(new Point(0, 0), _owner).X + _offset.X;
            double extentRight = extentLeft + this._extent.Width;
            if (extentRight < _offset.X)
            {
                // Not visible.
                return;
            }

            if (extentLeft > _offset.X + this._viewport.Width)
            {
                // Not visible.
                return;
            }

            // Determine the range of items included in the viewport.
            firstVisibleItemIndex = FindIndexX(_offset.X - extentLeft, false);
            lastVisibleItemIndex = FindIndexX(_offset.X - extentLeft + this._viewport.Width, false);

            // Make sure everything is inside the upper lower bounds.
            if (firstVisibleItemIndex < 0)
            {
                firstVisibleItemIndex = 0;
            }
            if (lastVisibleItemIndex < 0)
            {
                lastVisibleItemIndex = 0;
            }

            if (lastVisibleItemIndex >= itemsApproximateCount)
            {
                lastVisibleItemIndex = itemsApproximateCount;
            }

            // Add three items to the prepopulated region.
            firstVisibleItemIndex = Math.Max(0, firstVisibleItemIndex - 3);
            // Math.Min brings the last index back into 0..count-1 even after the earlier clamp to
            // count.
            lastVisibleItemIndex = Math.Min(itemsApproximateCount - 1, lastVisibleItemIndex + 3);
        }

        /// <summary>
        /// Calculates the size that a child layout at.
        /// </summary>
        /// <returns>
        /// The size the child will layout at.
        /// </returns>
        private Size GetChildSize()
        {
            // The width is unbounded so the child sizes itself by its image's aspect ratio. The
            // height is fixed at ItemSize.
            return new Size(double.PositiveInfinity, this.ItemSize);
        }

        /// <summary>
        /// Arranges a child that is in the i'th position.
        /// </summary>
        /// <param name="itemIndex">
        /// The index of the item being arranged.
        /// </param>
        /// <param name="child">
        /// The child visual to position..
        /// </param>
        /// <param name="finalSize">
        /// The size allocated by the layout engine.
        /// </param>
        private void ArrangeChild(int itemIndex, UIElement child, Size finalSize)
        {
            double childXOffset = this.FindX(itemIndex);
            // Children are placed at their own desired size, not at the slot width. The pitch gap
            // lies between slots.
            double childYOffset = 0.0; // always displayed centered in the filmstrip.
            double desiredWidth = child.DesiredSize.Width;

            SetLeft(child, childXOffset);
            SetTop(child, childYOffset);
            child.Arrange(new Rect(childXOffset, childYOffset, desiredWidth, child.DesiredSize.Height));
        }

        /// <summary>
        /// Gets the extent based on the available size.
        /// </summary>
        /// <param name="availableSize">
        /// The available size.
        /// </param>
        /// <returns>
        /// The extent size.
        /// </returns>
        private Size GetExtents(Size availableSize)
        {
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            int itemsApproximateCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
            Size extent = CalculateExtent(availableSize, itemsApproximateCount);
            return extent;
        }

        /// <summary>
        /// Recalculates the extent and the viewport from the parent
        /// scroller.
        /// </summary>
        /// <param name="availableSize">
        /// The space available for the filmstrip to render itself.
        /// </param>
        private void UpdateScrollInfo(Size availableSize)
        {
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            int itemsApproximateCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;

            Size newExtent = CalculateExtent(availableSize, itemsApproximateCount);

            if (newExtent != this._extent)
            {
                _extent = newExtent;
            }

            if (_owner != null)
            {
                Size newViewport;
                // A non-zero ParentViewportWidth takes priority. 0.0 means it is unset and the
                // owner's viewport is used.
                if (ParentViewportWidth != 0.0)
                {
                    newViewport = new Size(ParentViewportWidth, ParentViewportHeight);
                }
                else
                {
                    newViewport = new Size(_owner.ViewportWidth, _owner.ViewportHeight);
                }

                // A changed viewport zeroes every ratio and asks for a new measure. When this runs
                // inside MeasureOverride, that schedules another layout pass.
                if (this._viewport != newViewport)
                {
                    this._viewport = newViewport;
                    InvalidateExtents();
                    InvalidateMeasure();
                    InvalidateArrange();
                }
            }
            else
            {
                this._viewport = newExtent;
            }
        }

        #endregion Private Methods and Properties
        #region Internal Properties

        /// <summary>
        /// Used by the parent ItemsHost when the horizontal offset
        /// of the parent scrollviewer changes.
        /// </summary>
        /// <param name="offset">
        /// The horizontal offset to use.
        /// </param>
        public void SetHorizontalOffset(double offset)
        {
            this._offset.X = offset;
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Used by the parent ItemsHost when the vertical offset
        /// of the parent scrollviewer changes.
        /// </summary>
        /// <param name="offset">
        /// The vertical offset to use.
        /// </param>
        public void SetVerticalOffset(double offset)
        {
            // Any stored offset change re-runs measure, which recomputes which items are realized.
            this._offset.Y = offset;
            this.InvalidateMeasure();
        }
        #endregion Internal Properties
    }
}
