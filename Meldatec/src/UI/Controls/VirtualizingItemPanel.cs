/*
 * Lays out generated item containers as uniform ItemSize squares, and creates containers only for
 * items near the visible part of an external ScrollViewer. Items are either wrapped into rows that
 * grow downward (Vertical) or placed in one horizontal strip (Horizontal). The panel does not
 * scroll itself: the ScrollViewer arrives through ScrollOwnerDP, and its offsets and viewport are
 * pushed in through the Parent* properties, each of which stores state or invalidates layout. Each
 * measure pass recomputes extent and viewport, derives the visible index range from them and the
 * stored offset, generates and measures containers for that range, and removes containers outside
 * it. Arrange then positions every realized child from its item index, using the per-row count
 * cached during measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Collections.Specialized;
using Meldatec.UI.Utilities;


namespace Meldatec.UI.Controls
{
  public class VirtualizingItemPanel : VirtualizingPanel
  {
    private delegate void CleanUpItemsDelegate(int firstVisibleItemIndex, int lastVisibleItemIndex);

    public VirtualizingItemPanel()
    {
      this.Unloaded += VirtualizingItemPanel_Unloaded;
    }

    /// <summary>
    /// Returns every realized container to the generator and drops it from the children when the
    /// panel leaves the tree, so a later load starts from an empty generator; aliveItems is reduced
    /// by the same count, as MeasureOverride and CleanUpItems also do.
    /// </summary>
    void VirtualizingItemPanel_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
      UIElementCollection children = this.InternalChildren;
      IItemContainerGenerator generator = this.ItemContainerGenerator;

      if( children.Count != 0 )
      {
        int count = children.Count;
        generator.Remove(new GeneratorPosition(0, 0), count);
        this.RemoveInternalChildRange(0, count);
        aliveItems -= count;
      }
    }


    /// <summary>
    /// Tally of realized containers shared by every instance of the panel: raised by containers
    /// created in MeasureOverride and lowered by each removal path in this class.
    /// </summary>
    private static int aliveItems = 0;
    /// <summary>
    /// Attached Left and Top hold the position each child was last arranged at; ArrangeChild writes
    /// them and GetItemBounds reads them back for realized items.
    /// </summary>
    public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(VirtualizingItemPanel), new UIPropertyMetadata(0.0));
    public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(VirtualizingItemPanel), new UIPropertyMetadata(0.0));
    public static double GetLeft(DependencyObject obj)
    {
      return (double)obj.GetValue(VirtualizingItemPanel.LeftProperty);
    }

    public static void SetLeft(DependencyObject obj, double value)
    {
      obj.SetValue(VirtualizingItemPanel.LeftProperty, value);
    }

    public static double GetTop(DependencyObject obj)
    {
      return (double)obj.GetValue(VirtualizingItemPanel.TopProperty);
    }

    public static void SetTop(DependencyObject obj, double value)
    {
      obj.SetValue(VirtualizingItemPanel.TopProperty, value);
    }

    /// <summary>
    /// _extent is the full content size from CalculateExtent and _viewport the visible size; both
    /// are set in UpdateScrollInfo and feed the visible-range and centering math.
    /// </summary>
    private Size _extent = new Size(0, 0);
    private Size _viewport = new Size(0, 0);





    /// <summary>
    /// When false, GetVisibleRange reports the whole item list, so every item gets a container,
    /// though only while a scroll owner is set.
    /// </summary>
    public static readonly DependencyProperty EnableVirtualizationProperty = DependencyProperty.Register("EnableVirtualization", typeof(bool), typeof(VirtualizingItemPanel), new UIPropertyMetadata(true));
    public bool EnableVirtualization
    {
      get { return (bool)this.GetValue(EnableVirtualizationProperty); }
      set { this.SetValue(EnableVirtualizationProperty, value); }
    }

    public static readonly DependencyProperty OrientationProperty =
      DependencyProperty.Register("Orientation", typeof(System.Windows.Controls.Orientation), typeof(VirtualizingItemPanel),
            new UIPropertyMetadata(System.Windows.Controls.Orientation.Horizontal));
    public Orientation Orientation
    {
      get { return (Orientation)this.GetValue(OrientationProperty); }
      set { this.SetValue(OrientationProperty, value); }
    }

    public static readonly DependencyProperty ItemSizeProperty =
      DependencyProperty.Register("ItemSize", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(200.0,
              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
              OnItemSizeChanged));
    public double ItemSize
    {
      get { return (double)this.GetValue(ItemSizeProperty); }
      set { this.SetValue(ItemSizeProperty, value); }
    }

    /// <summary>
    /// Changing ItemSize invalidates measure; the next pass remeasures already realized children
    /// because their desired size no longer matches the new ItemSize.
    /// </summary>
    static private void OnItemSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if(panel != null)
      {
        panel.NeedsChildMeasure = true;
        panel.InvalidateMeasure();
      }
    }

    private bool NeedsChildMeasure;

    /// <summary>
    /// Per-row count from the most recent CalculateChildrenPerRow call, whichever caller made it;
    /// ArrangeChild reads it in fast mode instead of recomputing.
    /// </summary>
    private int _lastChildrenPerRow;

    /// <summary>
    /// Scroll viewer used for the viewport size and for translating the panel's position; while it
    /// is null, GetVisibleRange finds no visible items and measure removes all children.
    /// </summary>
    private ScrollViewer _owner;
    public ScrollViewer ScrollOwner
    {
      get { return _owner; }
      set { _owner = value; }
    }

    public static readonly DependencyProperty ScrollOwnerDPProperty =
      DependencyProperty.Register("ScrollOwnerDP", typeof(ScrollViewer), typeof(VirtualizingItemPanel),
            new UIPropertyMetadata(null, OnScrollOwnerDPChanged));
    public ScrollViewer ScrollOwnerDP
    {
      get { return (ScrollViewer)this.GetValue(ScrollOwnerDPProperty); }
      set { this.SetValue(ScrollOwnerDPProperty, value); }
    }
    /// <summary>
    /// Mirrors the new scroll viewer into ScrollOwner, which the layout code reads, and resets the
    /// stored vertical offset to 0 for the new owner.
    /// </summary>
    static private void OnScrollOwnerDPChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.ScrollOwnerDP = args.NewValue as ScrollViewer;
        panel.ScrollOwner = panel.ScrollOwnerDP;
        panel.SetVerticalOffset(0);
      }
    }



    /// <summary>
    /// Scroll offset of the owner, set only through SetHorizontalOffset and SetVerticalOffset and
    /// compared against the panel position in GetVisibleRange.
    /// </summary>
    Point _offset;

    public static readonly DependencyProperty ParentHorizontalOffsetProperty = DependencyProperty.Register("ParentHorizontalOffset", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(0.0,
              FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentHorizontalOffsetChanged));
    public double ParentHorizontalOffset
    {
      get { return (double)this.GetValue(ParentHorizontalOffsetProperty); }
      set { this.SetValue(ParentHorizontalOffsetProperty, value); }
    }
    /// <summary>
    /// The new value is not used: the callback copies the offset straight from ScrollOwner, so
    /// ScrollOwner must be set before this property changes. The vertical callback below works the
    /// same way.
    /// </summary>
    static private void OnParentHorizontalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.SetHorizontalOffset(panel.ScrollOwner.HorizontalOffset);
      }
    }


    public static readonly DependencyProperty ParentVerticalOffsetProperty = DependencyProperty.Register("ParentVerticalOffset", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(0.0,
              FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentVerticalOffsetChanged));
    public double ParentVerticalOffset
    {
      get { return (double)this.GetValue(ParentVerticalOffsetProperty); }
      set { this.SetValue(ParentVerticalOffsetProperty, value); }
    }
    static private void OnParentVerticalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.SetVerticalOffset(panel.ScrollOwner.VerticalOffset);
      }
    }


    public static readonly DependencyProperty ParentViewportWidthProperty = DependencyProperty.Register("ParentViewportWidth", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(0.0,
              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentViewportWidthChanged));
    public double ParentViewportWidth
    {
      get { return (double)this.GetValue(ParentViewportWidthProperty); }
      set { this.SetValue(ParentViewportWidthProperty, value); }
    }
    /// <summary>
    /// Viewport width and height replace the owner's ViewportWidth and ViewportHeight in
    /// UpdateScrollInfo whenever the width is nonzero; changing either re-runs measure.
    /// </summary>
    static private void OnParentViewportWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.InvalidateMeasure();
      }
    }


    public static readonly DependencyProperty ParentViewportHeightProperty = DependencyProperty.Register("ParentViewportHeight", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(0.0, 
              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentViewportHeightChanged));
    public double ParentViewportHeight
    {
      get { return (double)this.GetValue(ParentViewportHeightProperty); }
      set { this.SetValue(ParentViewportHeightProperty, value); }
    }
    static private void OnParentViewportHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.InvalidateMeasure();
      }
    }


    public static readonly DependencyProperty ParentSizeProperty = DependencyProperty.Register("ParentSize", typeof(Size), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(new Size(),
              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentSizeChanged));
    public Size ParentSize
    {
      get { return (Size)this.GetValue(ParentSizeProperty); }
      set { this.SetValue(ParentSizeProperty, value); }
    }
    /// <summary>
    /// Invalidates the measure of the scroll owner rather than of this panel; nothing happens while
    /// no owner is set.
    /// </summary>
    static private void OnParentSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        if( panel.ScrollOwner != null )
          panel.ScrollOwner.InvalidateMeasure();
      }
    }



         /// <summary>
         /// When nonzero, replaces the available width in MeasureOverride and the width used to
         /// count items per row in GetVisibleRange, so both agree on the row layout.
         /// </summary>
         public static readonly DependencyProperty ParentPanelWidthProperty = DependencyProperty.Register("ParentPanelWidth", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(0.0,
              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentPanelWidthChanged));
    public double ParentPanelWidth
    {
      get { return (double)this.GetValue(ParentPanelWidthProperty); }
      set { this.SetValue(ParentPanelWidthProperty, value); }
    }
    static private void OnParentPanelWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.InvalidateMeasure();
      }
    }



    public static readonly DependencyProperty ParentPanelHeightProperty = DependencyProperty.Register("ParentPanelHeight", typeof(double), typeof(VirtualizingItemPanel),
            new FrameworkPropertyMetadata(0.0,
              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
              OnParentPanelHeightChanged));
    public double ParentPanelHeight
    {
      get { return (double)this.GetValue(ParentPanelHeightProperty); }
      set { this.SetValue(ParentPanelHeightProperty, value); }
    }
    static private void OnParentPanelHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      VirtualizingItemPanel panel = sender as VirtualizingItemPanel;
      if( panel != null )
      {
        panel.InvalidateMeasure();
      }
    }

    #region Dancing stars

    /// <summary>
    /// Width subtracted before counting how many items fit in a row, and added to the vertical
    /// extent width.
    /// </summary>
    public static readonly DependencyProperty HorizontalPaddingProperty = DependencyProperty.Register("HorizontalPadding", typeof(double), typeof(VirtualizingItemPanel),
            new UIPropertyMetadata(0.0));
    public double HorizontalPadding
    {
      get { return (double)this.GetValue(HorizontalPaddingProperty); }
      set { this.SetValue(HorizontalPaddingProperty, value); }
    }

    /// <summary>
    /// Gap added after each column: it shifts item lefts in CalculateItemSize and widens each step
    /// of the horizontal visible-range math and of GetClosestIndex.
    /// </summary>
    public static readonly DependencyProperty HorizontalPitchProperty =
     DependencyProperty.Register("HorizontalPitch", typeof(double), typeof(VirtualizingItemPanel),
            new UIPropertyMetadata(0.0));
    public double HorizontalPitch
    {
      get { return (double)this.GetValue(HorizontalPitchProperty); }
      set { this.SetValue(HorizontalPitchProperty, value); }
    }

    #endregion

    /// <summary>
    /// UpdateScrollInfo must run first because GetVisibleRange reads the _extent and _viewport it
    /// sets; then containers are realized for the range, the rest are cleaned up, and the computed
    /// extent becomes the desired size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
      if( ParentPanelWidth != 0 )
      {
        availableSize = new Size(ParentPanelWidth, availableSize.Height);
      }



      UpdateScrollInfo(availableSize);

      int firstVisibleItemIndex;
      int lastVisibleItemIndex;
      GetVisibleRange(out firstVisibleItemIndex, out lastVisibleItemIndex);


      UIElementCollection children = this.InternalChildren;
      IItemContainerGenerator generator = this.ItemContainerGenerator;

      // A range exists only when GetVisibleRange returned a nonnegative first index and at least
      // one item; otherwise the else branch below drops every child.
      if( firstVisibleItemIndex >= 0
        && lastVisibleItemIndex + 1 - firstVisibleItemIndex > 0 )
      {
        GeneratorPosition startPos = generator.GeneratorPositionFromIndex(firstVisibleItemIndex);
        // GeneratorPositionFromIndex gives the nearest realized child and an offset from it;
        // offset 0 means the first item already has a container at that child index, otherwise its
        // new container belongs just after that child, hence Index + 1.
        int childIndex = (startPos.Offset == 0) ? startPos.Index : startPos.Index + 1;
        int newlyRealized = 0;

        // Dispatcher processing stays suspended while containers are generated, prepared, measured
        // and cleaned up.
        using( DispatcherProcessingDisabled dispatcherProcessingDisabled = this.Dispatcher.DisableProcessing() )
        {
          // allowStartAtRealizedItem is true, so GenerateNext returns the existing containers of
          // already realized items and flags only new ones.
          using( generator.StartAt(startPos, GeneratorDirection.Forward, true) )
          {
            NeedsChildMeasure = false;
            for( int itemIndex = firstVisibleItemIndex; itemIndex <= lastVisibleItemIndex; ++itemIndex, ++childIndex )
            {
              bool newlyRealizedFlag;
              UIElement child = generator.GenerateNext(out newlyRealizedFlag) as UIElement;
              if( newlyRealizedFlag )
              {
                
                // Inserting at childIndex keeps InternalChildren in item order, which
                // ArrangeOverride and CleanUpItems rely on when they map child i to generator
                // position (i, 0).
                if( childIndex >= children.Count )
                {
                  this.AddInternalChild(child);
                }
                else
                {
                  this.InsertInternalChild(childIndex, child);
                }
                generator.PrepareItemContainer(child);
                newlyRealized++;

                child.Measure(this.GetChildSize());
              }
              else
              {
                if( child != null )
                {
                  // An existing container is remeasured only when its larger desired dimension is
                  // not close to ItemSize, which is the case after ItemSize changes.
                  double childSize = Math.Max(child.DesiredSize.Width, child.DesiredSize.Height);
                  if (!DoubleUtil.AreClose(childSize, ItemSize))
                  {
                    child.Measure(this.GetChildSize());
                  }
                }
              }
            }
          }

          aliveItems += newlyRealized;
          // clean up nonvisible items
          ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
          int numItems = itemsControl.HasItems ? itemsControl.Items.Count : 0;
          // When the range spans the whole list (last minus first equals the item count minus 1),
          // no container can lie outside it, so cleanup is skipped.
          if( (lastVisibleItemIndex - firstVisibleItemIndex) != (numItems - 1) )
          {
            this.CleanUpItems(firstVisibleItemIndex, lastVisibleItemIndex);
          }
        }
      }
      else if( children.Count != 0 )
      {
        // No visible range: every container goes back to the generator and the children collection
        // is emptied.
        int count = children.Count;
        generator.Remove(new GeneratorPosition(0, 0), count);
        this.RemoveInternalChildRange(0, count);
        aliveItems -= count;
      }


      {

        // The extent becomes the desired size, with NaN and infinity replaced by 0. For example,
        // with an infinite width and no realized children the row count is 0, so itemCount / 0
        // gives infinity, or NaN when itemCount is also 0.
        Size extent = this.GetExtents(availableSize);
       
        if( Double.IsNaN(extent.Width) ) extent.Width = 0;
        if( Double.IsNaN(extent.Height) ) extent.Height = 0;

        if( Double.IsInfinity(extent.Width) ) extent.Width = 0;
        if( Double.IsInfinity(extent.Height) ) extent.Height = 0;

        return extent;
      }
    }

    /// <summary>
    /// Arranges each realized child at the rectangle for its item index and returns finalSize
    /// unchanged; positions use the row count cached by the latest CalculateChildrenPerRow call.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
      IItemContainerGenerator generator = this.ItemContainerGenerator;
      if( this.Children.Count > 0 )
      {
        using( DispatcherProcessingDisabled dispatcherProcessingDisabled = this.Dispatcher.DisableProcessing() )
        {
          int counter = 0;

          foreach( UIElement child in this.Children )
          {
            // find out which item index this child is associated with.
            int itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(counter++, 0));
            this.ArrangeChild(itemIndex, child, finalSize);
          }
        }
      }

      return finalSize;
    }

    /// <summary>
    /// Removes every realized container whose item index lies outside
    /// minDesiredGenerated..maxDesiredGenerated, taking each consecutive run off the generator and
    /// the children together.
    /// </summary>
    private void CleanUpItems(int minDesiredGenerated, int maxDesiredGenerated)
    {
      UIElementCollection children = this.InternalChildren;
      IItemContainerGenerator generator = this.ItemContainerGenerator;

      int removedCount = 0;
      int removedCountInSequence = 0;
      bool inRemovedSequence = false;
      // Walking from the last child down means each removal shifts only children already visited.
      // Example: children for items 0..9 with range 3..6 remove a run of 3 at index 7 when child 6
      // is reached, then a run of 3 at index 0 when the loop reaches 0.
      for( int i = children.Count-1; i >= 0; --i )
      {
        GeneratorPosition childPos = new GeneratorPosition(i, 0);
        int itemIndex = generator.IndexFromGeneratorPosition(childPos);
        bool canRemoveThisChild = itemIndex < minDesiredGenerated || itemIndex > maxDesiredGenerated;
        if( canRemoveThisChild )
        {
          if( !inRemovedSequence )
          {
            inRemovedSequence = true;
          }
          removedCountInSequence++;
        }
        // Are we in removal mode, and have reached a child position
        // that should not be removed (or we're at index 0)?
        if( !canRemoveThisChild || i == 0)
        {
          // A run ends at a kept child or at child 0; it starts at i when child 0 is itself
          // removable, otherwise at i + 1, the first removable child after the kept one.
          if( inRemovedSequence )
          {
            // Calculate the position to start removing from
            int removalIndex = canRemoveThisChild ? i : i + 1;
            GeneratorPosition removalPos = new GeneratorPosition(removalIndex, 0);
            try
            {
              generator.Remove(removalPos, removedCountInSequence);
            }
            catch
            {
              //NOTE: happened once when visual tree was removed because generator lost sync state with the panel
              //just ignore
            }
            // Children are removed whether or not the generator call above threw.
            this.RemoveInternalChildRange(removalIndex, removedCountInSequence);

            // Handle all the side-effects of this removal
            removedCount += removedCountInSequence;
           
            inRemovedSequence = false;
            removedCountInSequence = 0;
          }
        }
      }

      aliveItems -= removedCount;
    }

    /// <summary>
    /// Removes the UI children of removed, replaced or moved items at their generator position, and
    /// on Reset removes ItemUICount children from index 0; other actions change no children here.
    /// </summary>
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
      switch( args.Action )
      {
        case NotifyCollectionChangedAction.Remove:
        case NotifyCollectionChangedAction.Replace:
        case NotifyCollectionChangedAction.Move:
          RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
          break;
        case NotifyCollectionChangedAction.Reset:
          RemoveInternalChildRange(0, args.ItemUICount);
          break;
      }
    }





    /// <summary>
    /// Maps a point in panel coordinates to an item index in the wrapped layout: the row comes from
    /// Y over ItemSize, the column from X over ItemSize plus HorizontalPitch, ignoring the
    /// centering offset. Example: ItemSize 200, pitch 10 and ActualWidth 650 give 3 per row; point
    /// (430, 410) is row 2, column 2, index 8. The row-count call also overwrites
    /// _lastChildrenPerRow.
    /// </summary>
    public int GetClosestIndex(Point p)
    {
      Size childSize = GetChildSize(); //NOTE: We override this always as a uniform size so cheating
      int numInRow = this.CalculateChildrenPerRow(new Size(this.ActualWidth, 1));
      int rowsAboveTarget = (int)(p.Y / childSize.Height);
      int inRowsClosestIndex = ((int)(p.X / (childSize.Width + this.HorizontalPitch)));
      return (rowsAboveTarget * numInRow) + inRowsClosestIndex;
    }

    public Rect GetItemBounds(int index)
    {
      return GetItemBounds(index, false);
    }

    /// <summary>
    /// Returns the arranged rectangle of a realized item from its attached Left and Top and its
    /// desired size. For an unrealized item it returns Rect.Empty, or, with guessOnFailure, a
    /// rectangle computed from the index and the current viewport.
    /// </summary>
    public Rect GetItemBounds(int index, bool guessOnFailure)
    {
      GeneratorPosition itemPos = this.ItemContainerGenerator.GeneratorPositionFromIndex(index);
      // A nonzero Offset means no container exists for this index, marked by -1.
      int newGen = (itemPos.Offset == 0) ? itemPos.Index : -1;
      if( newGen < 0 )
      {
        if( guessOnFailure )
        {
          return CalculateItemSize(index, this._viewport, false);
        }
        else
        {
          return Rect.Empty;
        }
      }
      UIElement child = InternalChildren[newGen];
      double left = VirtualizingItemPanel.GetLeft(child);
      double top = VirtualizingItemPanel.GetTop(child);

      return new Rect(new Point(left, top), child.DesiredSize);
    }

    /// <summary>
    /// Vertical: the width fits the per-row count plus padding, and the height is whole rows of
    /// ItemSize. Example: 10 items, 3 per row and ItemSize 200 give ceil(10/3) = 4 rows, so 600 by
    /// 800. Horizontal: one strip of itemCount steps of ItemSize plus pitch, ItemSize tall.
    /// </summary>
    private Size CalculateExtent(Size availableSize, int itemCount)
    {
      int childrenPerRow = CalculateChildrenPerRow(availableSize);

      if( this.Orientation == System.Windows.Controls.Orientation.Vertical )
        return new Size(Math.Ceiling(childrenPerRow * (ItemSize) + HorizontalPadding), Math.Ceiling(Math.Ceiling(ItemSize) * Math.Ceiling(((double)itemCount / (double)childrenPerRow))));
      else
        return new Size(Math.Ceiling((itemCount) * (ItemSize + HorizontalPitch)), (ItemSize));
    }






    /// <summary>
    /// Yields the item indices to realize, or -1 for both when there are none (no owner, no items,
    /// or the panel lies wholly outside the viewport). The range covers the visible items plus a
    /// margin, one row on each side when Vertical and three items when Horizontal, clamped to the
    /// list.
    /// </summary>
    private void GetVisibleRange(out int firstVisibleItemIndex, out int lastVisibleItemIndex)
    {
      firstVisibleItemIndex = -1;
      lastVisibleItemIndex = -1;

      if( _owner == null ) return;

      ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
      int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;

      // means empty ItemsControl...probably during list initialization
      if( itemCount == 0 ) return;

      if( !EnableVirtualization )
      {
        firstVisibleItemIndex = 0;
        lastVisibleItemIndex = itemCount - 1;
        return;
      }

      if( this.Orientation == System.Windows.Controls.Orientation.Vertical )
      {
        // TranslatePoint gives the panel's top relative to the owner; adding _offset.Y puts it on
        // the same scale as the visible band from _offset.Y to _offset.Y plus the viewport height
        // tested next.
        Point relativePos = this.TranslatePoint(new Point(), _owner);
        double firstVisibleTopRelativeToParent = relativePos.Y + _offset.Y;
        double firstVisibleBottomRelativeToParent = firstVisibleTopRelativeToParent + _extent.Height;
        // The panel is skipped when its bottom is above the visible band or its top is below it.
        if( firstVisibleBottomRelativeToParent < _offset.Y )
          return;
        if( firstVisibleTopRelativeToParent > _offset.Y + _viewport.Height )
          return;

      Size sizeAvailable = _viewport;
      // Uses ParentPanelWidth, when set, so the row count matches the one MeasureOverride used.
      if (ParentPanelWidth != 0) sizeAvailable = new Size(ParentPanelWidth , 0);

        int childrenPerRow = CalculateChildrenPerRow(sizeAvailable);
        // Rows come from the distance scrolled past the panel top, rounded up, times items per
        // row. Example: offset 450, panel top 50, ItemSize 200, 3 per row, viewport height 600:
        // first = ceil(400/200)*3 = 6, last = ceil(1000/200)*3 - 1 = 14, widened below to 3..17
        // within the item count. Rounding the first row up can skip a partly visible row, which
        // the one-row margin brings back.
        firstVisibleItemIndex = (int)Math.Ceiling((_offset.Y - firstVisibleTopRelativeToParent) / ItemSize) * childrenPerRow;
        lastVisibleItemIndex = (int)Math.Ceiling((_offset.Y - firstVisibleTopRelativeToParent + _viewport.Height) / ItemSize) * childrenPerRow - 1;
      
        



        if( firstVisibleItemIndex < 0 )
          firstVisibleItemIndex = 0;
        if( lastVisibleItemIndex < 0 )
          lastVisibleItemIndex = 0;
        // Clamping to itemCount here is tightened to itemCount - 1 by the Math.Min below.
        if( lastVisibleItemIndex >= itemCount )
          lastVisibleItemIndex = (int)itemCount;

        firstVisibleItemIndex = Math.Max(0, firstVisibleItemIndex - childrenPerRow);
        lastVisibleItemIndex = Math.Min(itemCount - 1, lastVisibleItemIndex + childrenPerRow);
      }
      else
      {
        // Horizontal case: the same visibility test on X, with each item taking ItemSize plus
        // HorizontalPitch.
        double firstVisibleLeftRelativeToParent = this.TranslatePoint(new Point(), _owner).X + _offset.X;
        double firstVisibleRightRelativeToParent = firstVisibleLeftRelativeToParent + _extent.Width;
        if( firstVisibleRightRelativeToParent < _offset.X )
          return;
        if( firstVisibleLeftRelativeToParent > _offset.X + _viewport.Width )
          return;

        double visibleItemWidth = this.ItemSize + HorizontalPitch;
        // Example: offset 500, panel left 0, ItemSize 200, pitch 50, viewport width 600: first =
        // ceil(500/250) = 2, last = ceil(1100/250) - 1 = 4, widened below to 0..7 within the item
        // count.
        firstVisibleItemIndex = (int)Math.Ceiling((_offset.X - firstVisibleLeftRelativeToParent) / visibleItemWidth);
        lastVisibleItemIndex = (int)Math.Ceiling((_offset.X - firstVisibleLeftRelativeToParent + _viewport.Width) / visibleItemWidth) - 1;


        if( firstVisibleItemIndex < 0 )
          firstVisibleItemIndex = 0;
        if( lastVisibleItemIndex < 0 )
          lastVisibleItemIndex = 0;
        if( lastVisibleItemIndex >= itemCount )
          lastVisibleItemIndex = (int)itemCount;



        firstVisibleItemIndex = Math.Max(0, firstVisibleItemIndex - 3);
        lastVisibleItemIndex = Math.Min(itemCount - 1, lastVisibleItemIndex + 3);
      }
    }

    private Size GetChildSize()
    {
      return new Size(this.ItemSize, this.ItemSize);
    }

    /// <summary>
    /// Computes an item's rectangle in the wrapped layout: row and column come from the index, left
    /// from the column times ItemSize plus pitch, and the leftover viewport width is then spread
    /// across the columns. fast reuses the cached row count; otherwise it is recomputed from
    /// finalSize, which also updates the cache.
    /// </summary>
    private Rect CalculateItemSize(int itemIndex, Size finalSize, bool fast)
    {
      double childHeight = ItemSize;
      int childrenPerRow = this._lastChildrenPerRow;
      if (!fast)
      {
        childrenPerRow = CalculateChildrenPerRow(finalSize);
      }
      int itemRow = itemIndex / childrenPerRow;
      int itemCol = itemIndex % childrenPerRow;

      double left = itemCol * ItemSize;
      double top = itemRow * ItemSize;

      left += itemCol * HorizontalPitch;

      // Adjust for the space of the entire viewport.  
      double remainder = ((this._viewport.Width - this._extent.Width) / childrenPerRow);
      // Example: viewport 650 and extent 600 (3 items of 200, no padding or pitch) give a
      // remainder of 50/3, so column 1 starts at 200 + 16.67 + 8.33 = 225 and the three columns
      // sit centered with 16.67 between items.
      left += (itemCol * remainder);

      left += (remainder / 2);  // CENTER IT :)

      return new Rect(left, top, this.ItemSize, this.ItemSize);
    }

    /// <summary>
    /// Records the computed position in the Left and Top attached properties before arranging, so
    /// GetItemBounds can report it later.
    /// </summary>
    private void ArrangeChild(int itemIndex, UIElement child, Size finalSize)
    {
      Rect layout = CalculateItemSize(itemIndex, finalSize, true);
      SetLeft(child, layout.X);
      SetTop(child, layout.Y);
      child.Arrange(layout);
    }

    /// <summary>
    /// Counts the items that fit across the width after padding, at least 1; with an infinite width
    /// it falls back to the number of realized children, which can be 0. Example: width 650,
    /// padding 0 and ItemSize 200 give (int)(650 / 200) = 3. Every call stores the result for fast
    /// arrange.
    /// </summary>
    private int CalculateChildrenPerRow(Size availableSize)
    {
      int childrenPerRow;
      if( availableSize.Width == Double.PositiveInfinity )
        childrenPerRow = this.Children.Count;
      else
        childrenPerRow = Math.Max(1, (int)((Math.Ceiling(availableSize.Width - HorizontalPadding) / Math.Ceiling(ItemSize))));
      this._lastChildrenPerRow = childrenPerRow;
      return childrenPerRow;
    }

    private Size GetExtents(Size availableSize)
    {
      ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
      int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;

        Size weReturned = this.CalculateExtent(availableSize, itemCount);
      
      return weReturned;
    }


    /// <summary>
    /// Stores the extent for the available size and picks the viewport: ParentViewportWidth and
    /// ParentViewportHeight when the width is nonzero, else the owner's viewport. A changed
    /// viewport invalidates measure and arrange so layout runs again with it; without an owner the
    /// viewport is set equal to the extent.
    /// </summary>
    private void UpdateScrollInfo(Size availableSize)
    {
      ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
      int itemCount = itemsControl.HasItems ? itemsControl.Items.Count : 0;
      Size extent = this.CalculateExtent(availableSize, itemCount);
      if( extent != this._extent )
      {
        this._extent = extent;
      }

      if( _owner != null )
      {
        Size viewport;
        if (ParentViewportWidth != 0)
        {
          viewport = new Size(ParentViewportWidth, ParentViewportHeight);
        }
        else
        {
          viewport = new Size(_owner.ViewportWidth, _owner.ViewportHeight);
        }
        if( this._viewport != viewport )
        {

          this._viewport = viewport;
          this.InvalidateMeasure();
          this.InvalidateArrange();
        }
      }
      else
      {
        this._viewport = extent;
      }
    }

    /// <summary>
    /// Each offset setter stores its coordinate and invalidates measure, so the next pass
    /// recomputes the visible range and realizes or drops containers.
    /// </summary>
    public void SetHorizontalOffset(double offset)
    {
      this._offset.X = offset;
      this.InvalidateMeasure();
    }

    public void SetVerticalOffset(double offset)
    {
      this._offset.Y = offset;
      this.InvalidateMeasure();
    }

  }
}
