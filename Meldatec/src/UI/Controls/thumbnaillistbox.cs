/*
 * Supplies ListBox item containers from a queue of released containers before creating new ones,
 * and hides and resets each container when the list releases it. Up and Down keys that would move
 * focus past the first or last item, or that reach the list itself, are consumed and reported
 * through FocusRequest with their direction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls; 
using System.Windows.Input;
using System.Windows.Threading;





namespace Meldatec.UI.Controls
{
  public class ThumbnailListBox : ListBox
  {

    #region public events
    public event EventHandler<FocusRequestEventArgs> FocusRequest;
    #endregion
    /// <summary>
    /// Released containers waiting for reuse; 300 is only the initial capacity.
    /// </summary>
    readonly Queue<WimpyReference<ListBoxItem>> _itemPool = new Queue<WimpyReference<ListBoxItem>>(300);


    

    public ThumbnailListBox()
    {
     

      this.Unloaded += ThumbnailListBox_Unloaded;
    }

    void ThumbnailListBox_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    protected override System.Windows.DependencyObject GetContainerForItemOverride()
    {
      ListBoxItem container = null;
      // Dequeues until an entry passes IsAlive and converts to a non-null ListBoxItem, discarding
      // the others; an empty queue yields a new CustomListBoxItem, returned without the visibility
      // steps below.
      while( true )
      {
        if( _itemPool.Count == 0 )
        {
          container = new CustomListBoxItem();
          return container;
        }

        WimpyReference<ListBoxItem> reference = _itemPool.Dequeue();
        if( reference.IsAlive )
        {
          container = (ListBoxItem)reference;
          if( container != null )
            break;
        }
      }
      container.Visibility = Visibility.Visible;

      // Reused containers were hidden on release, along with their image; the template must
      // contain a part named ContentPresenter whose content template has one named Image.
      ContentPresenter content = (ContentPresenter)container.Template.FindName("ContentPresenter", container);
      Image image = (Image)content.ContentTemplate.FindName("Image", content);
      image.Visibility = Visibility.Visible;
      return container;
    }

    /// <summary>
    /// Hides the container and its image, clears data, selection and content, then queues it for
    /// GetContainerForItemOverride.
    /// </summary>
    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {

      ListBoxItem listBoxItem = (ListBoxItem)element;

      listBoxItem.Visibility = Visibility.Hidden;
      listBoxItem.InvalidateVisual();
      listBoxItem.DataContext = null;
      listBoxItem.IsSelected = false;
      listBoxItem.Content = null;
      ContentPresenter content = (ContentPresenter)listBoxItem.Template.FindName("ContentPresenter", listBoxItem);
      Image image = (Image)content.ContentTemplate.FindName("Image", content);
      image.Visibility = Visibility.Hidden;
      image.InvalidateVisual();

      _itemPool.Enqueue(new WimpyReference<ListBoxItem>(listBoxItem));
    }




    protected override void OnKeyDown(KeyEventArgs e)
    {
      bool eventHandled = false;
      switch( e.Key )
      {

        case Key.Up:
        case Key.Down:
          {
            ListBoxItem listBoxItem = e.OriginalSource as ListBoxItem;
            FocusNavigationDirection direction = KeyToTraversalDirection(e.Key);

            // Focus leaves the list only at its edge: when PredictFocus finds no element in that
            // direction, the key is consumed and FocusRequest raised; otherwise base ListBox
            // navigation runs.
            if( listBoxItem != null && ItemsControlFromItemContainer(listBoxItem) == this )
            {
              DependencyObject predictedFocus = listBoxItem.PredictFocus(direction);

              if( predictedFocus == null )
              {
                eventHandled = true;

                if( FocusRequest != null )
                  FocusRequest(this, new FocusRequestEventArgs(direction));
              }
            }
            else if( e.OriginalSource == this )
            {
              eventHandled = true;

              if( FocusRequest != null )
                FocusRequest(this, new FocusRequestEventArgs(direction));
            }

          }
          break;


      }



      if( eventHandled )
      {
        e.Handled = true;
      }
      else
      {
        base.OnKeyDown(e);
      }
    }

    /// <summary>
    /// Only Up and Down reach this from OnKeyDown; any key other than the four arrows throws
    /// NotSupportedException.
    /// </summary>
    static FocusNavigationDirection KeyToTraversalDirection(Key key)
    {
      switch( key )
      {
        case Key.Left:
          return FocusNavigationDirection.Left;

        case Key.Up:
          return FocusNavigationDirection.Up;

        case Key.Right:
          return FocusNavigationDirection.Right;

        case Key.Down:
          return FocusNavigationDirection.Down;

        default:
          throw new NotSupportedException();
      }
    }

  }


  /// <summary>
  /// Carries the navigation direction of a FocusRequest.
  /// </summary>
  public class FocusRequestEventArgs : EventArgs
  {

    #region public properties

    public readonly FocusNavigationDirection Direction;

    #endregion

    #region public interface

    public FocusRequestEventArgs(FocusNavigationDirection direction)
    {

      Direction = direction;
    }

    #endregion
  }


}
