/*
 * Shows one album, set as the DataContext, as a column of sections inside PrimaryScrollViewer,
 * each section drawn by its own ThumbnailListBox. Mouse handlers on each list's root Grid turn
 * clicks, Ctrl/Shift clicks and rubber-band drags into selection changes, with the drag fields
 * below as shared state between mouse down, move and up. The list box that last took focus
 * (_focusedListBox) is the only place selection is read from: GetSelection, QuerySelection and the
 * selection-based CanExecute handlers all go through it, and OnFocusedSectionChanged switches it
 * and clears the previous list's selection. The constructor binds the routed commands, Loaded
 * copies those bindings onto the context menus and wires the shared caches, and most Executed
 * handlers hand the work to MainWindow.Cache, CommonCommands or ClipboardHelpers. The MainWindow
 * and AlbumsPage fields are read from Loaded onward, so the owner sets them before the panel
 * loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI.Controls;
using Meldatec.UI.Converters;
using Meldatec.UI.Dialogs;
using Meldatec.UI.Utilities;
using Meldatec.Utilities;
using Meldatec.BinaryDB;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Documents;
using System.IO;
using MeldatecUtilities;

namespace Meldatec.UI.Pages.Albums
{
   /// <summary>
   /// Interaction logic for ThumbnailPanel.xaml
   /// </summary>

   public partial class ThumbnailPanel : UserControl
   {
      /// <summary>
      /// Vertical pixels a section that began above the viewport must still show to stay the active
      /// section. In PrimaryScrollViewer_ScrollChanged, with a top offset of 1000, a section
      /// spanning 800 to 1150 does not qualify (1150 is not more than 1200), so the search moves on
      /// to the next section.
      /// </summary>
      private const double ScrollOverlap = 200;

      /// <summary>
      /// Where the left button went down, in the coordinates of _dragSource; UpdateDragRectangle
      /// measures the rubber band from this corner.
      /// </summary>
      private Point _dragStartPoint;
      /// <summary>
      /// Root Grid of the list that holds the mouse capture during a drag; GetGridParentListBox
      /// maps it back to its ThumbnailListBox.
      /// </summary>
      private Grid _dragSource;
      /// <summary>
      /// The "SelectionRect" element named in that grid's template. Its Visibility doubles as the
      /// flag that tells a real band from a plain click on mouse up.
      /// </summary>
      private Rectangle _dragRect;
      /// <summary>
      /// True from a mouse down that captured the mouse until the button is released or a drag-over
      /// cancels the band; MouseMove only updates the band while it is set.
      /// </summary>
      private bool _areDragging;
      /// <summary>
      /// Anchor item for Shift-click ranges. Plain and Ctrl clicks on an item set it, clicks on
      /// empty space and any visible rubber band clear it, and a range click drops it when the
      /// anchor is not an item of the clicked list.
      /// </summary>
      private Object _shiftStartItem;

      /// <summary>
      /// Taken from the resources at Loaded, so it is null before then; OnThumbnailSizeChanged
      /// returns early and ForceRedrawThumbnails keeps requeueing itself while it is null.
      /// </summary>
      private ItemCacheAccessor _itemCacheAccessor;

      /// <summary>
      /// Parameterless delegate type that lets the anonymous methods below be handed to
      /// Dispatcher.Invoke and BeginInvoke, which need a concrete delegate type.
      /// </summary>
      private delegate void DummyDelegate();

      /// <summary>
      /// The commands are static, so their key gestures are added once per program run here rather
      /// than per panel instance. Ctrl+Return opens the editor while Alt+Return shows properties,
      /// and both Delete and Shift+Delete route to RemoveImages.
      /// </summary>
      static ThumbnailPanel()
      {
         CutCommand.InputGestures.Add(new KeyGesture(Key.X, ModifierKeys.Control));
         CopyCommand.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Control));
         PasteCommand.InputGestures.Add(new KeyGesture(Key.V, ModifierKeys.Control));
         EditImageCommand.InputGestures.Add(new KeyGesture(Key.Return, ModifierKeys.Control));
         SelectAllCommand.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Control));
         RotateCcwCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));
         RotateCwCommand.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Control));
         HideCommand.InputGestures.Add(new KeyGesture(Key.H, ModifierKeys.Control));
         ViewItemPropertiesCommand.InputGestures.Add(new KeyGesture(Key.Return, ModifierKeys.Alt));
         RemoveImagesCommand.InputGestures.Add(new KeyGesture(Key.Delete));
         RemoveImagesCommand.InputGestures.Add(new KeyGesture(Key.Delete, ModifierKeys.Shift));
      }

      /// <summary>
      /// Each binding pairs a command with its handler and a CanExecute rule. The rules differ in
      /// whether the recycle bin album counts: the "Always" variants skip that check, so Cut, Copy,
      /// RemoveImages, EditImage and ViewItemProperties still work there.
      /// </summary>
      public ThumbnailPanel()
      {
         InitializeComponent();

         // Subscriptions are made here once per instance. DataContextChanged is what brings each
         // new album on screen.
         PrimaryScrollViewer.SizeChanged += this.PrimaryScrollViewer_SizeChanged;
         Loaded += this.ThumbnailPanel_Loaded;
         DataContextChanged += this.ThumbnailPanel_DataContextChanged;

         // Cut
         CommandBindings.Add(new CommandBinding(CutCommand, CutCommand_Executed, this.AnyItemsAlways_CanExecute));

         // Copy
         CommandBindings.Add(new CommandBinding(CopyCommand, CopyCommand_Executed, this.AnyItemsAlways_CanExecute));

         // Paste
         CommandBindings.Add(new CommandBinding(PasteCommand, PasteCommand_Executed, this.PasteCommand_CanExecute));

         // AddImages
         CommandBindings.Add(new CommandBinding(AddImagesCommand, AddImagesCommand_Executed, this.HasAlbum_CanExecute));

         // EditAlbum
         CommandBindings.Add(new CommandBinding(EditAlbumCommand, EditAlbumCommand_Executed, this.HasAlbum_CanExecute));

         // EditSection
         CommandBindings.Add(new CommandBinding(EditSectionCommand, EditSectionCommand_Executed, this.HasAlbum_CanExecute));

         // EditImage
         CommandBindings.Add(new CommandBinding(EditImageCommand, EditImageCommand_Executed, this.HasAnyAlways_CanExecute));

         // PreviewVideo
         CommandBindings.Add(new CommandBinding(PreviewVideoCommand, PreviewVideoCommand_Executed, this.PreviewVideoCommand_CanExecute));

         // SelectAll
         CommandBindings.Add(new CommandBinding(SelectAllCommand, SelectAllImagesCommand_Executed, this.HasAlbum_CanExecute));

         // SortByDate
         CommandBindings.Add(new CommandBinding(SortByDateCommand, SortByDateCommand_Executed, this.CanSort_CanExecute));

         // SortByFilename
         CommandBindings.Add(new CommandBinding(SortByFilenameCommand, SortByFilenameCommand_Executed, this.CanSort_CanExecute));

         // SortReverse
         CommandBindings.Add(new CommandBinding(SortReverseCommand, SortReverseCommand_Executed, this.CanSort_CanExecute));

         // SetTocLead
         CommandBindings.Add(new CommandBinding(SetTocLeadCommand, SetTocLeadCommand_Executed, this.ImageOnly_CanExecute));

         // SetAlbumLead
         CommandBindings.Add(new CommandBinding(SetAlbumLeadCommand, SetAlbumLeadCommand_Executed, this.SingleItem_CanExecute));

         // SetSectionLead
         CommandBindings.Add(new CommandBinding(SetSectionLeadCommand, SetSectionLeadCommand_Executed, this.SingleItem_CanExecute));

         // ExportWeb
         CommandBindings.Add(new CommandBinding(ExportWebCommand, ExportWebCommand_Executed, this.AnyItems_CanExecute));

         // ExportOriginal
         CommandBindings.Add(new CommandBinding(ExportOriginalCommand, ExportOriginalCommand_Executed, this.AnyItems_CanExecute));

         // RotateCcw
         CommandBindings.Add(new CommandBinding(RotateCcwCommand, RotateCcwCommand_Executed, this.AnyItems_CanExecute));

         // RotateCw
         CommandBindings.Add(new CommandBinding(RotateCwCommand, RotateCwCommand_Executed, this.AnyItems_CanExecute));

         // AutoLevel
         CommandBindings.Add(new CommandBinding(AutoLevelCommand, AutoLevelCommand_Executed, this.ImageOnly_CanExecute));

         // Hide
         CommandBindings.Add(new CommandBinding(HideCommand, HideCommand_Executed, this.AnyItems_CanExecute));

         // CaptionAll
         CommandBindings.Add(new CommandBinding(CaptionAllCommand, CaptionAllCommand_Executed, this.HasAny_CanExecute));

         // AlbumStyle
         CommandBindings.Add(new CommandBinding(AlbumStyleCommand, AlbumStyleCommand_Executed, this.HasAlbum_CanExecute));

         // ViewItemProperties
         CommandBindings.Add(new CommandBinding(ViewItemPropertiesCommand, ViewItemPropertiesCommand_Executed, this.HasAnyAlways_CanExecute));

         // OrderPrints
         CommandBindings.Add(new CommandBinding(OrderPrintsCommand, OrderPrintsCommand_Executed, this.OrderPrintsCommand_CanExecute));

         // SendMassage
         CommandBindings.Add(new CommandBinding(SendMessageCommand, SendMessageCommand_Executed, this.SendMessageCommand_CanExecute));

         // RemoveImages
         CommandBindings.Add(new CommandBinding(RemoveImagesCommand, RemoveImagesCommand_Executed, this.AnyItemsAlways_CanExecute));

         // EmptyRecycleBin
         CommandBindings.Add(new CommandBinding(EmptyRecycleBinCommand, EmptyRecycleBinCommand_Executed));

         // DeleteForever
         CommandBindings.Add(new CommandBinding(DeleteForeverCommand, DeleteForeverCommand_Executed, this.DeleteForeverCommand_CanExecute));

         // UndeleteAlbum
         CommandBindings.Add(new CommandBinding(UndeleteAlbumCommand, UndeleteAlbumCommand_Executed, this.UndeleteAlbumCommand_CanExecute));

         // UndeleteSection
         CommandBindings.Add(new CommandBinding(UndeleteSectionCommand, UndeleteSectionCommand_Executed, this.UndeleteSectionCommand_CanExecute));

         // Freeze resource BitmapSources so that Binding don't need to be continually updated

         foreach (Object o in this.Resources.Values)
         {
            // A frozen BitmapSource can no longer be changed, and setting any of its properties
            // afterwards throws InvalidOperationException, so these resources must be treated as
            // read-only from here on.
            if (o is BitmapSource)
            {
               BitmapSource bs = (BitmapSource)o;
               bs.Freeze();
            }
         }

         // System double-click interval in milliseconds, used by Thumbnail_MouseLeftButtonDown to
         // tell a double click from two single clicks.
         _doubleClickTime = NativeMethods.GetDoubleClickTime();
      }

      /// <summary>
      /// Runs once: the panel's page stays in the main window from its start, so it is loaded
      /// once and the StateChanged, StyleLoaded and AddRange calls below are made once.
      /// </summary>
      private void ThumbnailPanel_Loaded(object sender, RoutedEventArgs e)
      {
         // Setting _itemCacheAccessor here is what ends the retry loop in ForceRedrawThumbnails,
         // because its next queued call finds the accessor present.
         _itemCacheAccessor = this.Resources["ItemCacheAccessor"] as ItemCacheAccessor;
         if (_itemCacheAccessor != null)
         {
            _itemCacheAccessor.ImageCache = MainWindow.ImageCache;
         }

         StyleCacheAccessor styleCacheAccessor = this.Resources["StyleCacheAccessor"] as StyleCacheAccessor;
         if (styleCacheAccessor != null)
         {
            styleCacheAccessor.StyleCache = MainWindow.StyleCache;
         }

         // A style can finish loading on another thread; StyleCache_StyleLoaded moves its work
         // onto this panel's dispatcher.
         MainWindow.StyleCache.StyleLoaded += StyleCache_StyleLoaded;

         AlbumStyleToolTipConverter toolTipConverter = this.Resources["AlbumStyleToolTipConverter"] as AlbumStyleToolTipConverter;
         // The tooltip converter reads album style data from the window's cache.
         toolTipConverter.Cache = MainWindow.Cache;

         ImagePreviewAccessor previewAccessor = this.Resources["ImagePreviewAccessor"] as ImagePreviewAccessor;
         if (previewAccessor != null && MainWindow.Cache != null)
         {
            previewAccessor.FileCache = MainWindow.Cache.FileCache;
         }

         if (MainWindow != null)
         {
            MainWindow.StateChanged += MainWindow_StateChanged;
         }

         // Both section converters are given the page so they can compare a section against its
         // selected and active state.
         IsSectionSelectedConverter selectedConverter = this.Resources["IsSectionSelectedConverter"] as IsSectionSelectedConverter;
         if (selectedConverter != null)
         {
            selectedConverter.AlbumsPage = AlbumsPage;
         }

         IsSectionActiveConverter activeConverter = this.Resources["IsSectionActiveConverter"] as IsSectionActiveConverter;
         if (activeConverter != null)
         {
            activeConverter.AlbumsPage = AlbumsPage;
         }

         // Context menus are outside the visual tree, so they need the command bindings themselves
         ContextMenu thumbnailMenu = this.Resources["ThumbnailContextMenu"] as ContextMenu;
         if (thumbnailMenu != null)
         {
            // AddRange copies the bindings present at this moment, so a binding added to
            // this.CommandBindings later does not reach either menu.
            thumbnailMenu.CommandBindings.AddRange(this.CommandBindings);
         }

         ContextMenu listBoxMenu = this.Resources["ThumbnailListBoxContextMenu"] as ContextMenu;
         if (listBoxMenu != null)
         {
            listBoxMenu.CommandBindings.AddRange(this.CommandBindings);
         }
      }

      /// <summary>
      /// Runs on whatever thread raised StyleLoaded. Dispatcher.Invoke blocks that thread until the
      /// check has run on the UI thread at DataBind priority.
      /// </summary>
      private void StyleCache_StyleLoaded(object sender, StyleCacheEventArgs e)
      {
         Dispatcher.Invoke(DispatcherPriority.DataBind, (DummyDelegate)delegate()
         {
            LocalAlbum album = ActiveAlbum;

            // An album with no StyleID is invalidated on every style load; one with a StyleID is
            // invalidated only when the loaded style's ID matches it.
            if (album != null &&
                (!album.StyleID.HasValue || album.StyleID.Value == e.StyleID))
            {
               album.Invalidate();
            }
         });
      }

      /// <summary>
      /// Changing the offset makes the scroll viewer raise ScrollChanged and lay the thumbnails out
      /// again; 0.1 pixel is too small to show as movement, though repeated state changes add up.
      /// </summary>
      private void MainWindow_StateChanged(object sender, EventArgs e)
      {
         // Nudge the scroll viewer so that the thumbnails are laid out again
         double offset = PrimaryScrollViewer.VerticalOffset;
         PrimaryScrollViewer.ScrollToVerticalOffset(offset + 0.1);
      }

      private void PrimaryScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
      {
      }

      /// <summary>
      /// Runs whenever another album, or nothing, is shown. It moves the PropertyChanged
      /// subscription from the old album to the new one so that only the visible album drives
      /// ActiveAlbum_PropertyChanged.
      /// </summary>
      private void ThumbnailPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         LocalAlbum oldAlbum = e.OldValue as LocalAlbum;
         LocalAlbum newAlbum = e.NewValue as LocalAlbum;

         if (oldAlbum != null)
         {
            oldAlbum.PropertyChanged -= ActiveAlbum_PropertyChanged;
         }

         if (newAlbum != null)
         {
            // An album whose content is not present yet shows the loading grid until its IsPresent
            // change arrives in ActiveAlbum_PropertyChanged.
            if (!newAlbum.IsPresent)
            {
               LoadingLabel.Enabled = true;
               LoadingGrid.Visibility = Visibility.Visible;
            }
            else
            {
               LoadingLabel.Enabled = false;
               LoadingGrid.Visibility = Visibility.Collapsed;
            }

            newAlbum.PropertyChanged += ActiveAlbum_PropertyChanged;

            // IsDeletedAlbum is true for every album of the recycle bin type, while IsRecycleBin
            // is true only for the root's own RecycleAlbum. The DeleteForever and Undelete rules
            // draw the same distinction.
            IsDeletedAlbum = (newAlbum.AlbumType == AlbumType.RecycleBin);

            LocalRoot root = MainWindow.Cache.GetLocalRoot();
            IsRecycleBin = (newAlbum == root.RecycleAlbum);

            UpdateAlbumText(newAlbum);
            newAlbum.MarkLeadImages();
         }

         // Any DataContext that is not a LocalAlbum, null included, shows the empty-state grid,
         // whose click creates a new album.
         EmptyGrid.Visibility = (newAlbum == null) ? Visibility.Visible : Visibility.Collapsed;

         // The new album is redrawn and then shown from its top, whatever the previous album's
         // scroll position was.
         ForceRedrawThumbnails();

         PrimaryScrollViewer.ScrollToVerticalOffset(0);
      }

      /// <summary>
      /// Only three property names are handled here; every other change on the album is ignored.
      /// </summary>
      private void ActiveAlbum_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         if (e.PropertyName == "IsPresent")
         {
            LocalAlbum album = sender as LocalAlbum;

            if (album.IsPresent)
            {
               LoadingLabel.Enabled = false;
               LoadingGrid.Visibility = Visibility.Collapsed;

               // Makes the dock's Visibility binding read its source again now that the album's
               // content is present.
               BindingExpression bindingExpr = BindingOperations.GetBindingExpression(ThumbnailsDock, UIElement.VisibilityProperty);
               bindingExpr.UpdateTarget();

               // Lead markers are applied again because the album's images have only now arrived.
               album.MarkLeadImages();
            }
         }
         else if (e.PropertyName == "AlbumType")
         {
            LocalAlbum album = sender as LocalAlbum;
            IsDeletedAlbum = (album.AlbumType == AlbumType.RecycleBin);
         }
         else if (e.PropertyName == "Identity")
         {
            LocalAlbum album = sender as LocalAlbum;
            UpdateAlbumText(album);
         }
      }

      /// <summary>
      /// Counts images and adds up their OriginalFileSize over all sections. For example, sections
      /// holding one image and none give "1 Item, " followed by StringUtils' text for the size. It
      /// runs only for a newly shown album and on an Identity change, so nothing else in this class
      /// refreshes the count.
      /// </summary>
      private void UpdateAlbumText(LocalAlbum album)
      {
         int itemCount = 0;
         long totalSize = 0;

         foreach (LocalSection section in album.Sections)
         {
            itemCount += section.Images.Count;

            foreach (LocalImage image in section.Images)
            {
               totalSize += image.OriginalFileSize;
            }
         }

         if (itemCount == 1)
         {
            AlbumCountText = "1 Item";
         }
         else
         {
            AlbumCountText = itemCount + " Items";
         }

         // The count text from above gets the total size appended, so the property is assigned
         // twice.
         AlbumCountText = AlbumCountText + ", " + StringUtils.GetSizeString(totalSize);
      }

      /// <summary>
      /// Flushes pending inline edits before the page is left, so typed names are not lost.
      /// </summary>
      public void PreTransitionFrom()
      {
         SaveAllSections();
      }

      /// <summary>
      /// Saves the album's inline editor and every section editor that is open. Sections without a
      /// generated container, such as virtualized ones, are skipped.
      /// </summary>
      public void SaveAllSections()
      {
         if (ActiveAlbum == null) return;

         if (albumEditControl.IsEditing)
         {
            albumEditControl.Save();
         }

         foreach (LocalSection section in ActiveAlbum.Sections)
         {
            ContentPresenter container = SectionsContainer.ItemContainerGenerator.ContainerFromItem(section) as ContentPresenter;

            if (container == null) continue;

            SectionEditControl editControl;

            try
            {
               // FindName throws when the template is not applied to this container yet; such a
               // section is skipped rather than saved.
               editControl = container.ContentTemplate.FindName("sectionEditControl", container) as SectionEditControl;
            }
            catch
            {
               continue;
            }

            if (editControl != null && editControl.IsEditing)
            {
               editControl.Save();
            }
         }
      }

      /// <summary>
      /// The cast throws InvalidCastException unless the grid is the root of a ThumbnailListBox
      /// template, so only those grids may use the mouse handlers below.
      /// </summary>
      private ThumbnailListBox GetGridParentListBox(Grid grid)
      {
         // ThumbnailListBox, root Grid specified in CustomTemplate for ListBox
         return (ThumbnailListBox)grid.TemplatedParent;
      }

      /// <summary>
      /// A drag-and-drop entering the list ends any rubber band, hides it and releases the capture,
      /// so the drop is not held by the band's mouse capture.
      /// </summary>
      private void ThumbnailListBox_PreviewDragOver(object sender, DragEventArgs e)
      {
         if (_areDragging)
         {
            _areDragging = false;
            PrimaryScrollViewer.IsManualDragging = false;
            _dragRect.Visibility = Visibility.Collapsed;
            _dragSource.ReleaseMouseCapture();
         }
      }

      /// <summary>
      /// Only a click in the list that already has focus selects anything or starts a band. A click
      /// in another section just moves focus there, and the user clicks again to select.
      /// </summary>
      private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         // Save all edits in this section's text boxes since we may steal focus below
         SaveAllSections();

         // The click is handled by the grid, but focus is given to its list box, both keyboard
         // focus and the logical focus inside its focus scope.
         Grid grid = (Grid)sender;
         ThumbnailListBox listBox = GetGridParentListBox(grid);

         listBox.Focus();
         FocusManager.SetFocusedElement(listBox, listBox);
         
         // If the section is not focused, just let the click propagate to the list box so that it gets focused
         // This helps the user with the correct focus
         if (listBox != _focusedListBox)
         {
            // The section is made active and focused and the method returns without setting
            // Handled, so the click carries on to the list box and no selection or band starts.
            ActiveSection = listBox.DataContext as LocalSection;
            OnFocusedSectionChanged(listBox);
            return;
         }

         // Drag state is recorded before any early return below, so the mouse-up handler can still
         // read _dragRect even when no drag starts.
         _dragSource = grid;
         _dragStartPoint = e.GetPosition(_dragSource);
         _dragRect = (Rectangle)grid.FindName("SelectionRect");
         // The rectangle must be transparent to hit tests, or the test below and later ones would
         // hit it instead of the thumbnail under the pointer.
         _dragRect.IsHitTestVisible = false;

         // Check that this was clicking on an item and not elsewhere in the listbox
         ListBoxItem item = null;
         HitTestResult hitResult = VisualTreeHelper.HitTest(grid, _dragStartPoint);

         if (hitResult.VisualHit != null)
         {
            item = hitResult.VisualHit.FindAncestor<ListBoxItem>();
         }

         // Anything hit other than the grid itself, the band rectangle or part of a thumbnail
         // returns unhandled and starts no band.
         if (hitResult.VisualHit != grid && 
             hitResult.VisualHit != _dragRect && 
             item == null)
         {
            // We're not sure when this situation could occur, not handled yet
            e.Handled = false;
            return;
         }

         bool isShifted = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
         bool isCtrled = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
         bool isComplexClick = isShifted || isCtrled;

         if (item != null)
         {
            // we clicked on an item in the list box
            Object obj = item.DataContext;

            if (isComplexClick)
            {
               // Ctrl toggles the clicked item and makes it the anchor for a following Shift
               // click, leaving the rest of the selection as it is.
               if (isCtrled)
               {
                  _shiftStartItem = obj;

                  // add or remove item from selection
                  if (listBox.SelectedItems.Contains(obj))
                  {
                     listBox.SelectedItems.Remove(obj);
                  }
                  else
                  {
                     listBox.SelectedItems.Add(obj);
                  }
               }
               else
               {
                  if (_shiftStartItem == null)
                  {
                     // No start item from which to contiguously select
                     // Clear selection and select clicked item
                     _shiftStartItem = obj;
                     listBox.SelectedItems.Clear();
                     listBox.SelectedItems.Add(obj);
                  }
                  else
                  {
                     // select contiguous range from starting item to clicked item
                     int start = listBox.Items.IndexOf(_shiftStartItem);
                     int stop = listBox.Items.IndexOf(obj);

                     if ((start >= 0) && (stop >= 0))
                     {
                        if (stop < start)
                        {
                           int tmp = stop;
                           stop = start;
                           start = tmp;
                        }

                        listBox.SelectedItems.Clear();
                        for (int i = start; i <= stop; ++i)
                        {
                           listBox.SelectedItems.Add(listBox.Items[i]);
                        }
                     }
                     else
                     {
                        // The anchor belongs to another list or was removed from this one, so it
                        // is dropped and the selection is left unchanged; the next Shift click
                        // starts a new range.
                        _shiftStartItem = null;
                     }
                  }
               }
               // Ctrl and Shift clicks on an item finish here and never start a rubber band.
               e.Handled = true;
               return;
            }
            else
            {
               _shiftStartItem = obj;
               // user clicked on an item in a non-complex way
               // keep all current selections, if any,
               // unless that item was clicked.
               // Clicking an already current item will make it the only current
               // selection to allow a user to drag a rubber band dragging
               // a block of items, and then narrow the regions to a few with
               // a click, and then drag the items.
               if (!listBox.SelectedItems.Contains(obj))
               {
                  // An unselected item becomes the only selection and the click ends. An item that
                  // is already selected falls through and starts a band with the selection intact;
                  // if the mouse then barely moves, Grid_MouseLeftButtonUp narrows the selection
                  // to that item.
                  listBox.SelectedItems.Clear();
                  listBox.SelectedItems.Add(obj);
                  e.Handled = true;
                  return;
               }
            }
         }
         else
         {
            // Clicked on empty space
            if (!isComplexClick)
            {
               // A plain click on empty space clears the selection. With Ctrl or Shift held the
               // selection is kept, and the band that follows only adds to it.
               listBox.SelectedItems.Clear();
            }
            _shiftStartItem = null;
         }

         // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this grid even when
         // the pointer leaves it during the drag.
         _areDragging = true;
         PrimaryScrollViewer.IsManualDragging = true;
         _dragSource.CaptureMouse();

         // At this point the current position equals the start point, so the band has zero size
         // and stays collapsed until the pointer moves past the drag threshold.
         UpdateDragRectangle(e);

         e.Handled = true;
      }

      /// <summary>
      /// Ends a band, or turns a press that barely moved into a click. A click on an empty section
      /// opens the add-images dialog.
      /// </summary>
      private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
         Grid grid = sender as Grid;

         if (_areDragging)
         {
            // The band only becomes visible after moving beyond the system drag distance, so a
            // collapsed band here means the press counts as a click.
            bool isClick = (_dragRect.Visibility != Visibility.Visible);

            _areDragging = false;
            PrimaryScrollViewer.IsManualDragging = false;

            _dragRect.Visibility = Visibility.Collapsed;
            grid.ReleaseMouseCapture();

            if (isClick)
            {
               ThumbnailListBox list = GetGridParentListBox(grid);

               LocalSection section = list.DataContext as LocalSection;
               if (section != null && section.Images.Count == 0)
               {
                  EmptySection_MouseLeftButtonUp(sender, e);
               }
               else
               {
                  Point clickPoint = e.GetPosition(grid);
                  HitTestResult hitResult = VisualTreeHelper.HitTest(grid, clickPoint);

                  if (hitResult != null && hitResult.VisualHit != null)
                  {
                     ListBoxItem item = hitResult.VisualHit.FindAncestor<ListBoxItem>();
                     if (item != null)
                     {
                        // A click without a band always leaves exactly the item under the pointer
                        // selected; this is how a multi-selection narrows to one item.
                        list.SelectedItems.Clear();
                        list.SelectedItems.Add(item.DataContext);
                     }   
                  }
               }
            }
            else
            {
               // The release is marked handled only after a real band, so plain clicks still reach
               // the list box.
               e.Handled = true;
            }
         }
         else
         {
            // Are we the user defined Empty Section?
            ThumbnailListBox list = GetGridParentListBox(grid);
            LocalSection section = list.DataContext as LocalSection;
            if (section != null && section.Images.Count == 0)
            {
               EmptySection_MouseLeftButtonUp(sender, e);
            }
         }

         // The band is reset to a collapsed 1x1 box at the origin so the next drag does not flash
         // the old rectangle.
         if (_dragRect != null)
         {
            Canvas.SetLeft(_dragRect, 0.0);
            Canvas.SetTop(_dragRect, 0.0);
            _dragRect.Width = 1.0;
            _dragRect.Height = 1.0;
            _dragRect.Visibility = Visibility.Collapsed;
         }
      }

      private void Grid_MouseMove(object sender, MouseEventArgs e)
      {
         if (_areDragging)
         {            
            UpdateDragRectangle(e);
            e.Handled = true;
         }
      }

      /// <summary>
      /// Builds the band from the start point and the pointer, clamps it to the list, and updates
      /// the selection from the thumbnails it touches.
      /// </summary>
      private void UpdateDragRectangle(MouseEventArgs e)
      {
         Point currentPosition = e.GetPosition(_dragSource);

         // update the rubber band
         ThumbnailListBox listBox = GetGridParentListBox(_dragSource);

         Rect dragRect = new Rect(_dragStartPoint.X, _dragStartPoint.Y, 0, 0);
         // Negative sizes mean a drag up or left; the corner moves to the pointer and the size is
         // flipped. A start of (100,80) and a pointer at (40,120) give X=40, Y=80, width 60,
         // height 40.
         double dragRectWidth = currentPosition.X - _dragStartPoint.X;
         double dragRectHeight = currentPosition.Y - _dragStartPoint.Y;

         if (dragRectWidth < 0)
         {
            dragRect.X = currentPosition.X;
            dragRect.Width = -dragRectWidth;
         }
         else
         {
            dragRect.Width = dragRectWidth;
         }
         if (dragRectHeight < 0)
         {
            dragRect.Y = currentPosition.Y;
            dragRect.Height = -dragRectHeight;
         }
         else
         {
            dragRect.Height = dragRectHeight;
         }

         // Clamp to the grid
         if (dragRect.X < 0)
         {
            dragRect.Width += dragRect.X;
            dragRect.X = 0;
         }
         if (dragRect.Y < 0)
         {
            dragRect.Height += dragRect.Y;
            dragRect.Y = 0;
         }

         // The right and bottom edges are cut to the list's actual size; Math.Max keeps the width
         // and height from going negative.
         if (dragRect.Right > listBox.ActualWidth)
         {
            dragRect.Width = Math.Max(0, listBox.ActualWidth - dragRect.X);
         }
         if (dragRect.Bottom > listBox.ActualHeight)
         {
            dragRect.Height = Math.Max(0, listBox.ActualHeight - dragRect.Y);
         }

         // While both sides stay within the system drag distance plus one pixel, the movement
         // still counts as a click and the band stays hidden. With a drag distance of 4, a 5 by 5
         // box is still a click.
         if (dragRect.Width <= SystemParameters.MinimumHorizontalDragDistance + 1.0 && dragRect.Height <= SystemParameters.MinimumVerticalDragDistance + 1.0)
         {
            _dragRect.Visibility = Visibility.Collapsed;
            Canvas.SetLeft(_dragRect, 0.0);
            Canvas.SetTop(_dragRect, 0.0);
            _dragRect.Width = 1.0;
            _dragRect.Height = 1.0;
            return;
         }

         // we're now certain that a real rubber band is being refreshed
         _dragRect.Visibility = Visibility.Visible;

         // This prevents weird rubber banding if the user ultimately elects to start a normal shift/ctrl click
         _shiftStartItem = null;

         Canvas.SetLeft(_dragRect, dragRect.X);
         Canvas.SetTop(_dragRect, dragRect.Y);
         _dragRect.Width = dragRect.Width;
         _dragRect.Height = dragRect.Height;

         // Select thumbnails in the rubber band
         // A SelectionChange event will be triggered that then sets the thumbnail statuses to re-color the thumbnails

         bool additiveSelection = ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ||
                                   (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);

         // Every item is cast to LocalImage. Only thumbnails whose containers exist are tested, so
         // virtualized items keep their selection state.
         foreach (LocalImage item in listBox.Items)
         {
            ListBoxItem lvi = (ListBoxItem)listBox.ItemContainerGenerator.ContainerFromItem(item);
            if (lvi != null)
            {
               // Each thumbnail's bounds are shrunk by 4 pixels on every side, so the band has to
               // reach into the thumbnail itself, and are then moved to the thumbnail's position
               // from the panel, because descendant bounds are local to the item.
               Rect itemRect = VisualTreeHelper.GetDescendantBounds(lvi);
               itemRect.Inflate(-4, -4);

               itemRect.X += VirtualizingItemPanel.GetLeft(lvi);
               itemRect.Y += VirtualizingItemPanel.GetTop(lvi);

               if (lvi.IsSelected)
                  itemRect.Offset(2, 2);

               // Thumbnails the band touches are added. Without Ctrl or Shift, thumbnails it no
               // longer touches are removed, so the band follows the pointer both ways; with them
               // it only adds.
               if (itemRect.IntersectsWith(dragRect))
               {
                  if (!lvi.IsSelected)
                  {
                     listBox.SelectedItems.Add(item);
                  }
               }
               else if (!additiveSelection)
               {
                  if (lvi.IsSelected)
                  {
                     listBox.SelectedItems.Remove(item);
                  }
               }
            }
         }
      }

      #region Dependency Properties

      /// <summary>
      /// References to the hosting window and page, assigned by the owner. Loaded and most command
      /// handlers read them.
      /// </summary>
      public MainWindow MainWindow;
      public AlbumsPage AlbumsPage;

      /// <summary>
      /// Default thumbnail size 120. A change re-measures and re-arranges the panel and runs
      /// OnThumbnailSizeChanged.
      /// </summary>
      public static readonly DependencyProperty ThumbnailSizeProperty =
         DependencyProperty.Register("ThumbnailSize", typeof(double), typeof(ThumbnailPanel),
         new FrameworkPropertyMetadata(
            (double)120,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsArrange,
            new PropertyChangedCallback(OnThumbnailSizeChanged)));


      public static readonly DependencyProperty AlbumStatusTextProperty =
         DependencyProperty.Register("AlbumStatusText", typeof(string), typeof(ThumbnailPanel),
         new UIPropertyMetadata(null));
      public static readonly DependencyProperty AlbumCountTextProperty =
         DependencyProperty.Register("AlbumCountText", typeof(string), typeof(ThumbnailPanel),
         new UIPropertyMetadata(null));
      public static readonly DependencyProperty SelectionStatusTextProperty =
         DependencyProperty.Register("SelectionStatusText", typeof(string), typeof(ThumbnailPanel),
         new UIPropertyMetadata(null));


      /// <summary>
      /// Setting it runs OnSelectedSectionChanged, which scrolls the section into view and looks up
      /// its list box, unless _ignoreSectionScroll is set.
      /// </summary>
      public static readonly DependencyProperty SelectedSectionProperty =
         DependencyProperty.Register("SelectedSection", typeof(LocalSection), typeof(ThumbnailPanel),
         new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnSelectedSectionChanged)));

      /// <summary>
      /// Clears _focusedListBox first, then fills it again from the new section's container. Until
      /// that happens, GetSelection returns an empty list and the selection commands are disabled.
      /// </summary>
      private static void OnSelectedSectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
      {
         ThumbnailPanel panel = sender as ThumbnailPanel;

         if (panel != null)
         {
            // Invalidate the current focused list box after a SelectedSection change

            panel._focusedListBox = null;

            // Was the section actually deleted?
            int selectedSectionIndex = panel.SectionsContainer.Items.IndexOf(args.NewValue);

            // A value that is not among the shown sections, null included, leaves _focusedListBox
            // null.
            if (selectedSectionIndex < 0) return;

            // Get the container associated with the newly selected section
            ContentPresenter container = panel.SectionsContainer.ItemContainerGenerator.ContainerFromItem(args.NewValue) as ContentPresenter;

            if (container == null) return;

            // So we can trigger the focus setting on the first click

            if (!panel._ignoreSectionScroll)
            {
               // There is no point attempting to scroll to the section until it is layed out (for the first time only)
               Rect rect = VisualTreeHelper.GetDescendantBounds(container);

               // Empty bounds mean the section has not been laid out yet; the work is retried once
               // at Render priority, after layout.
               if (!rect.IsEmpty)
               {
                  // The request is a rectangle at the section's top-left corner, the section's
                  // width and the viewport's height, asking the scroll viewer to show the top of
                  // the section with up to a screenful of it.
                  Rect bringIntoViewRect = new Rect();

                  bringIntoViewRect.Width = rect.Width;
                  bringIntoViewRect.Height = panel.PrimaryScrollViewer.ViewportHeight;

                  container.BringIntoView(bringIntoViewRect);

                  try
                  {
                     // FindName throws when the template is not applied; the list box then stays
                     // unset.
                     panel._focusedListBox = container.ContentTemplate.FindName("listBox", container) as ThumbnailListBox;
                  }
                  catch
                  {
                  }
               }
               else
               {
                  // Queue another

                  panel.Dispatcher.BeginInvoke(DispatcherPriority.Render, (DummyDelegate)delegate()
                  {
                     // This is essentially the same code as above, but we're within the delegate so we can't use the rect variable second time around
                     Rect rect2 = VisualTreeHelper.GetDescendantBounds(container);

                     if (!rect2.IsEmpty)
                     {
                        Rect bringIntoViewRect = new Rect();

                        bringIntoViewRect.Width = rect2.Width;
                        bringIntoViewRect.Height = panel.PrimaryScrollViewer.ViewportHeight;

                        container.BringIntoView(bringIntoViewRect);    
                     }

                     try
                     {
                        panel._focusedListBox = container.ContentTemplate.FindName("listBox", container) as ThumbnailListBox;
                     }
                     catch
                     {
                     }
                  });
               }
            }
         }
      }

      /// <summary>
      /// The section under the scroll position or last clicked; PasteCommand_Executed falls back to
      /// it, and OnActiveSectionChanged updates it.
      /// </summary>
      public static readonly DependencyProperty ActiveSectionProperty =
         DependencyProperty.Register("ActiveSection", typeof(LocalSection), typeof(ThumbnailPanel),
         new UIPropertyMetadata(null));
      

      /// <summary>
      /// True for any album of the recycle bin type, set from DataContextChanged and from AlbumType
      /// changes.
      /// </summary>
      public static readonly DependencyProperty IsDeletedAlbumProperty =
         DependencyProperty.Register("IsDeletedAlbum", typeof(bool), typeof(ThumbnailPanel),
         new UIPropertyMetadata(false, OnIsDeletedAlbumChanged));

      private static void OnIsDeletedAlbumChanged(DependencyObject sender,
         DependencyPropertyChangedEventArgs args)
      {
         ThumbnailPanel td = sender as ThumbnailPanel;
      }
      #endregion
      
      /// <summary>
      /// Static routed commands shared by all instances. The first argument is the command's Text,
      /// and the bindings made in the constructor decide what each one does here.
      /// </summary>
      public static readonly RoutedUICommand CutCommand =
         new RoutedUICommand("Move the selected items to the clipboard", "CutCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand CopyCommand =
         new RoutedUICommand("Copy the selected items to the clipboard", "CopyCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand PasteCommand =
         new RoutedUICommand("Paste clipboard contents", "PasteCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand AddImagesCommand =
         new RoutedUICommand("Add images and videos", "AddImagesCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand EditAlbumCommand =
         new RoutedUICommand("Edit the current album", "EditAlbumCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand EditSectionCommand =
         new RoutedUICommand("Edit the current section", "EditSectionCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand EditImageCommand =
         new RoutedUICommand("Edit the currently selected item", "EditImageCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand PreviewVideoCommand =
         new RoutedUICommand("Preview the the currently selected video", "PreviewVideoCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SelectAllCommand =
         new RoutedUICommand("Select all images and videos in the current section", "SelectAllCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SortByDateCommand =
         new RoutedUICommand("Sort images/videos by their date", "SortByDateCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SortByFilenameCommand =
         new RoutedUICommand("Sort images/videos by their filename", "SortByFilenameCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SortReverseCommand =
         new RoutedUICommand("Reverse the order of images/videos", "SortReverseCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SetTocLeadCommand =
         new RoutedUICommand("Show the selected items on the table of contents", "SetTocLeadCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SetAlbumLeadCommand =
         new RoutedUICommand("Show the selected item next to the album", "SetAlbumLeadCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SetSectionLeadCommand =
         new RoutedUICommand("Show the selected item next to the section", "SetSectionLeadCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand ExportWebCommand =
         new RoutedUICommand("Export the selected items as they appear on the web", "ExportWebCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand ExportOriginalCommand =
         new RoutedUICommand("Export the selected items in their original format", "ExportOriginalCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand RotateCcwCommand =
         new RoutedUICommand("Rotate the currently selected items counter-clockwise", "RotateCcwCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand RotateCwCommand =
         new RoutedUICommand("Rotate the currently selected items clockwise", "RotateCwCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand AutoLevelCommand =
         new RoutedUICommand("Apply auto levels to the current images", "AutoLevelCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand HideCommand =
         new RoutedUICommand("Don't show the current item on the web", "HideCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand CaptionAllCommand =
         new RoutedUICommand("Caption items", "CaptionAllCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand AlbumStyleCommand =
         new RoutedUICommand("Change album style", "AlbumStyleCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand ViewItemPropertiesCommand =
         new RoutedUICommand("View the properties for the current item", "ViewItemPropertiesCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand OrderPrintsCommand =
         new RoutedUICommand("Order prints and gifts", "OrderPrintsCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand SendMessageCommand =
         new RoutedUICommand("Send a message about this album", "SendMessageCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand RemoveImagesCommand =
         new RoutedUICommand("Remove selected items", "RemoveImagesCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand EmptyRecycleBinCommand =
         new RoutedUICommand("Remove all images and sections", "EmptyRecycleBinCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand DeleteForeverCommand =
         new RoutedUICommand("Delete the current album forever", "DeleteForeverCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand UndeleteAlbumCommand =
         new RoutedUICommand("Restore the current album", "UndeleteAlbumCommand", typeof(ThumbnailPanel));
      public static readonly RoutedUICommand UndeleteSectionCommand =
         new RoutedUICommand("Restore the current section", "UndeleteSectionCommand", typeof(ThumbnailPanel));

      /// <summary>
      /// Null whenever the DataContext is not a LocalAlbum.
      /// </summary>
      public LocalAlbum ActiveAlbum
      {
         get { return DataContext as LocalAlbum; }
      }

      public double ThumbnailSize
      {
         get { return (double)GetValue(ThumbnailSizeProperty); }
         set { SetValue(ThumbnailSizeProperty, value); }
      }

      /// <summary>
      /// A size change only redraws when it crosses 150 in either direction. For example, 140 to
      /// 160 redraws and 160 to 200 does not.
      /// </summary>
      private static void OnThumbnailSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
      {
         ThumbnailPanel view = sender as ThumbnailPanel;
         if (view == null) return;

         // Only update the cache accessor size if we will cross a rendition size threshold as specified in ImageCacheRenditionConverter

         if (view._itemCacheAccessor == null) return;

         double oldThumbnailSize = (double)args.OldValue;
         double newThumbnailSize = (double)args.NewValue;

         if ((oldThumbnailSize < 150 && newThumbnailSize >= 150) ||
             (oldThumbnailSize >= 150 && newThumbnailSize < 150))
         {
            view.ForceRedrawThumbnails();
         }
      }

      /// <summary>
      /// Re-measures the panel, passes the size to the item cache accessor, and, for a present
      /// album, asks images with generated containers to redraw.
      /// </summary>
      private void ForceRedrawThumbnails()
      {
         // Force a re-layout on the thumbnail panel
         PrimaryScrollViewer.InvalidateMeasure();

         // Before Loaded the accessor is null. The call then requeues itself at Loaded priority,
         // below layout and the Loaded event, until Loaded sets the accessor.
         if (_itemCacheAccessor != null)
         {
            // Triggers the size key to be refreshed in the ItemCacheItemsHostLoader
            _itemCacheAccessor.DisplaySize = ThumbnailSize;
         }
         else
         {
            // The accessor is not available until the resources are loaded, so retry later
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (DummyDelegate)delegate()
            {
               // This retry also runs the album part below, on the first call as well as on every
               // retry.
               ForceRedrawThumbnails();            
            });
         }


         LocalAlbum album = DataContext as LocalAlbum;
         if (album != null && album.IsPresent)
         {
            // At 150 and above, the medium rendition of the whole album is queued up front; the
            // same 150 threshold decides redraws in OnThumbnailSizeChanged.
            if (ThumbnailSize >= 150)
            {
               MainWindow.ImageCache.EnqueueAlbum(album, ImageRenditionType.Medium);
            }

            foreach (LocalSection section in album.Sections)
            {
               ContentPresenter container = SectionsContainer.ItemContainerGenerator.ContainerFromItem(section) as ContentPresenter;

               if (container != null)
               {
                  ListBox list = container.ContentTemplate.FindName("listBox", container) as ListBox;

                  // Only images whose thumbnails exist are invalidated; virtualized ones draw with
                  // the new size when they are created.
                  foreach (LocalImage image in section.Images)
                  {
                     DependencyObject itemContainer = list.ItemContainerGenerator.ContainerFromItem(image);

                     if (itemContainer != null)
                     {
                        image.Invalidate();
                     }
                  }
               }
            }
         }
      }

      public String AlbumStatusText
      {
         get { return (String)GetValue(AlbumStatusTextProperty); }
         set { SetValue(AlbumStatusTextProperty, value); }
      }

      public String AlbumCountText
      {
         get { return (String)GetValue(AlbumCountTextProperty); }
         set { SetValue(AlbumCountTextProperty, value); }
      }

      public String SelectionStatusText
      {
         get { return (String)GetValue(SelectionStatusTextProperty); }
         set { SetValue(SelectionStatusTextProperty, value); }
      }   

      public LocalSection SelectedSection
      {
         get { return (LocalSection)GetValue(SelectedSectionProperty); }
         set { SetValue(SelectedSectionProperty, value); }
      }

      public LocalSection ActiveSection
      {
         get { return (LocalSection)GetValue(ActiveSectionProperty); }
         set { SetValue(ActiveSectionProperty, value); }
      }

      public bool IsDeletedAlbum
      {
         get { return (bool)GetValue(IsDeletedAlbumProperty); }
         set { SetValue(IsDeletedAlbumProperty, value); }
      }

      public static readonly DependencyProperty IsRecycleBinProperty = DependencyProperty.Register("IsRecycleBin", typeof(bool), typeof(ThumbnailPanel), new UIPropertyMetadata(false));

      public bool IsRecycleBin
      {
         get { return (bool)GetValue(IsRecycleBinProperty); }
         set { SetValue(IsRecycleBinProperty, value); }
      }

      /// <summary>
      /// Set by OnFocusedSectionChanged while it assigns SelectedSection, so that
      /// OnSelectedSectionChanged neither scrolls nor looks up the list box.
      /// </summary>
      bool _ignoreSectionScroll;
      /// <summary>
      /// List box whose selection every selection command works on; null when no section has focus.
      /// </summary>
      ThumbnailListBox _focusedListBox;
      /// <summary>
      /// Pending keyboard-navigation target, kept between ThumbnailListBox_FocusRequest and
      /// generator_StatusChanged until the item's container exists.
      /// </summary>
      ThumbnailListBox _navigationListBox;
      object _navigationTargetItem;
      /// <summary>
      /// Double-click interval in milliseconds and the last thumbnail clicked with its time, used
      /// only by Thumbnail_MouseLeftButtonDown.
      /// </summary>
      uint _doubleClickTime;
      DateTime? _lastThumbnailClickTime;
      Object _lastThumbnailClicked;

      #region Event handles

      /// <summary>
      /// Selection changes, focus, keyboard focus and mouse presses in a list all route to
      /// OnFocusedSectionChanged, so whichever list the user touches becomes the focused section.
      /// </summary>
      private void ThumbnailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         OnFocusedSectionChanged((ThumbnailListBox)sender);
      }

      private void ThumbnailListBox_GotFocus(object sender, RoutedEventArgs e)
      {
         OnFocusedSectionChanged((ThumbnailListBox)sender);
      }

      private void ThumbnailListBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
      {
         OnFocusedSectionChanged((ThumbnailListBox)sender);
      }

      private void ThumbnailListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
      {
         OnFocusedSectionChanged((ThumbnailListBox)sender);
      }

      /// <summary>
      /// Raised when arrow navigation runs past the edge of a list. Up or Left moves to the
      /// previous section and selects its last thumbnail, while Down or Right moves to the next and
      /// selects its first. Pressing Up in the second of four sections selects the last thumbnail
      /// of the first.
      /// </summary>
      private void ThumbnailListBox_FocusRequest(object sender, FocusRequestEventArgs e)
      {
         ThumbnailListBox currentList = sender as ThumbnailListBox;
         LocalSection currentSection = (LocalSection)currentList.DataContext;
         LocalAlbum album = ActiveAlbum;

         FocusNavigationDirection dir = e.Direction;
         
         int searchDir;

         switch (dir)
         {
            case FocusNavigationDirection.Up:
            case FocusNavigationDirection.Left:
               searchDir = -1;
               break;
            case FocusNavigationDirection.Right:
            case FocusNavigationDirection.Down:
            default:
               searchDir = 1;
               break;
         }

         // At the first or last section there is nowhere to go and focus stays where it is.
         int newIndex = album.Sections.IndexOf(currentSection) + searchDir;

         // At the first or last section already
         if (newIndex < 0) return;
         if (newIndex >= album.Sections.Count) return;

         LocalSection destSection = album.Sections[newIndex];

         ContentPresenter container = SectionsContainer.ItemContainerGenerator.ContainerFromItem(destSection) as ContentPresenter;

         ThumbnailListBox targetList = container.ContentTemplate.FindName("listBox", container) as ThumbnailListBox;

         // Scrolls the target list to view, allowing the operations below to work at the list level, thumbnail item level
         targetList.BringIntoView();

         if (targetList.Items.Count > 0)
         {
            // For up, grab last thumbnail, for down grab first thumbnail

            switch (e.Direction)
            {
               case FocusNavigationDirection.Left:
               case FocusNavigationDirection.Up:
                  // Setting SelectedIndex replaces the target list's selection with that one
                  // thumbnail.
                  targetList.SelectedIndex = targetList.Items.Count - 1;
                  break;
               case FocusNavigationDirection.Right:
               case FocusNavigationDirection.Down:
                  targetList.SelectedIndex = 0;
                  break;
            }

            // Get the thumbnail for the target list
            object targetItem = targetList.SelectedItem;

            VirtualizingItemPanel panel = targetList.FindChild<VirtualizingItemPanel>();

            ItemContainerGenerator gen = panel.ItemContainerGenerator as ItemContainerGenerator;

            // Get the item's visual
            UIElement itemContainer = gen.ContainerFromItem(targetItem) as UIElement;

            // The thumbnail's container already exists, so it can take focus at once.
            if (itemContainer != null)
            {
               // Make sure it is up close regardless of if we did the bring into view above or not

               targetList.ScrollIntoView(targetItem);
               
               // This immediate item focus is very snappy - no delay as the ContainerFromItem worked above
               Keyboard.Focus(itemContainer);
            }
            else
            {
               // We're going to be coming back into view after an async process has completed

               Rect itemBounds = panel.GetItemBounds(targetList.SelectedIndex, true);

               targetList.BringIntoView(itemBounds); // visualize the target item so the script engine will locate it
               targetList.Focus();

               // This force the ListBox to get focus
               Keyboard.Focus(targetList);

               // A single pending target is kept. A second request made before generation finishes
               // overwrites the first and adds one more handler; only the handler of the target's
               // list acts on it.
               _navigationListBox = targetList;
               _navigationTargetItem = targetItem;              

               // This occurs well after ItemsGeneratorStatusChanged
               gen.StatusChanged += generator_StatusChanged;
            }
         }
         else
         {
            targetList.Focus();

            // This force the ListBox to get focus
            Keyboard.Focus(targetList);
         }

      }

      /// <summary>
      /// Acts once containers are generated and unsubscribes; other statuses leave the handler
      /// subscribed for the next change.
      /// </summary>
      void generator_StatusChanged(object sender, EventArgs e)
      {
         ItemContainerGenerator gen = sender as ItemContainerGenerator;

         if (gen.Status == GeneratorStatus.ContainersGenerated)
         {
            gen.StatusChanged -= generator_StatusChanged;

            ThumbnailListBox list = _navigationListBox;
            object target = _navigationTargetItem;

            // A handler left by an earlier request finds nothing pending, or a target in another list.
            if (list == null || list.FindChild<VirtualizingItemPanel>().ItemContainerGenerator != gen)
               return;

            // The pending target is cleared before focusing so that a later status change does not
            // act on it again.
            _navigationListBox = null;
            _navigationTargetItem = null;

            UIElement container2 = gen.ContainerFromItem(target) as UIElement;

            // Fixes the difference between the virtualized scroll offset and the actual scroll view for thumbnails of different heights
            list.ScrollIntoView(target);

            Keyboard.Focus(container2);
         }
      }

      /// <summary>
      /// Clicking a grid's background gives that grid keyboard focus.
      /// </summary>
      private void Grid_MouseDown(object sender, MouseEventArgs e)
      {
         Grid grid = sender as Grid;

         // When a background grid is clicked, we can also give it focus to sub-components
         grid.Focus();
      }

      /// <summary>
      /// Clearing the old list's selection keeps a selection in at most one section. Requerying
      /// CanExecute makes command state follow the new selection source.
      /// </summary>
      void OnFocusedSectionChanged(ThumbnailListBox newListBox)
      {
         if (_focusedListBox != null && _focusedListBox != newListBox)
         {
            _focusedListBox.SelectedItems.Clear();
         }

         if (_focusedListBox != newListBox)
         {
            _focusedListBox = newListBox;
            // The SelectedSection assignment runs OnSelectedSectionChanged, which clears
            // _focusedListBox and, with the flag set, does not fill it again. A later call here
            // for the same list sets it again without changing SelectedSection, so the callback
            // does not run.
            _ignoreSectionScroll = true;
            SelectedSection = (LocalSection)_focusedListBox.DataContext;
            Keyboard.Focus(newListBox);
            _ignoreSectionScroll = false;
         }

         CommandManager.InvalidateRequerySuggested();
      }
      #endregion

      /// <summary>
      /// The old and new active sections are both invalidated so anything drawn from the active
      /// state updates. A scroll that keeps the same section invalidates it twice.
      /// </summary>
      void OnActiveSectionChanged(LocalSection section)
      {
         // Only invalidate the old section

         if (ActiveSection != null)
         {
            ActiveSection.Invalidate();
         }

         ActiveSection = section;
         section.Invalidate();
      }

      /// <summary>
      /// Finds the active section after a vertical scroll by checking sections in order. The first
      /// one is taken that either began above the top and still reaches ScrollOverlap beyond it, or
      /// begins inside the viewport.
      /// </summary>
      private void PrimaryScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
      {
         if (e.VerticalChange != 0)
         {
            double topOffset = e.VerticalOffset;
            double height = e.ViewportHeight;
            double bottomOffset = topOffset + height;

            for (int i = 0; i < SectionsContainer.Items.Count; i++)
            {
               DependencyObject obj = SectionsContainer.ItemContainerGenerator.ContainerFromIndex(i);

               if (obj is ContentPresenter)
               {
                  ContentPresenter cp = (ContentPresenter)obj;

                  double sectionTop = FillStackPanel.GetTop(cp);
                  double sectionBottom = sectionTop + cp.ActualHeight;

                  // With a top offset of 1000 and a 600 pixel viewport, a section from 900 to 1300
                  // wins (1300 is more than 1200); if it ended at 1100, a following section
                  // starting at 1100 would win, since it starts before 1600.
                  if (sectionTop < topOffset)
                  {
                     if (sectionBottom > topOffset + ScrollOverlap)
                     {
                        OnActiveSectionChanged((LocalSection)cp.DataContext);
                        return;
                     }
                  }
                  else
                  {
                     // The first section starting within the viewport becomes active
                     if (sectionTop <= bottomOffset)
                     {
                        OnActiveSectionChanged((LocalSection)cp.DataContext);
                        return;
                     }
                  }
               }
            }
         }
      }

      #region Public Interface

      /// <summary>
      /// Get the thumbnails that are currently selected in the listbox
      /// </summary>
      /// <returns></returns>
      public List<LocalImage> GetSelection()
      {
         List<LocalImage> imgs = new List<LocalImage>();

         // A new list is built on every call; with no focused section it stays empty, which
         // disables every selection-based command.
         if (_focusedListBox == null) return imgs;

         foreach (Object o in _focusedListBox.SelectedItems)
         {
            imgs.Add((LocalImage)o);
         }

         return imgs;
      }


      /// <summary>
      /// Scrolls a section's container into view and then the image within it. A section without a
      /// generated container is left alone, and an unloaded one is finished at ApplicationIdle.
      /// </summary>
      public void ScrollImageIntoView(LocalSection section, LocalImage image)
      {
         // The index is only needed to estimate bounds when the image's container is virtualized.
         int imageIndex = section.Images.IndexOf(image);

         DependencyObject obj = SectionsContainer.ItemContainerGenerator.ContainerFromItem(section);

         if (obj != null)
         {
            ContentPresenter cp = (ContentPresenter)obj;

            cp.BringIntoView();

            if (cp.IsLoaded)
            {
               ScrollImageIntoViewCore(cp, image, imageIndex);
            }
            else
            {
               Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ScrollImageIntoViewCoreDelegate(ScrollImageIntoViewCore), cp, image, imageIndex);
            }
         }
      }

      private delegate void ScrollImageIntoViewCoreDelegate(ContentPresenter container, LocalImage image, int index);

      /// <summary>
      /// A realized thumbnail is scrolled to and focused, then focus moves to the list itself. A
      /// virtualized one has its estimated bounds brought into view and the list takes focus.
      /// </summary>
      private void ScrollImageIntoViewCore(ContentPresenter container, LocalImage image, int index)
      {
         ThumbnailListBox list = container.ContentTemplate.FindName("listBox", container) as ThumbnailListBox;

         VirtualizingItemPanel panel = list.FindChild<VirtualizingItemPanel>();

         ItemContainerGenerator gen = panel.ItemContainerGenerator as ItemContainerGenerator;

         // Get the item's visual
         UIElement objectContainer = gen.ContainerFromItem(image) as UIElement;

         if (objectContainer != null)
         {
            // Make sure it is up close regardless of if we did the bring into view above or not

            list.ScrollIntoView(image);

            // This immediate item focus is very snappy - no delay as the ContainerFromItem worked above
            Keyboard.Focus(objectContainer);
            Keyboard.Focus(list);
         }
         else
         {
            // The item is virtualized, so bring its estimated bounds into view

            Rect itemBounds = panel.GetItemBounds(index, true);

            list.BringIntoView(itemBounds); // visualize the target item so the script engine will locate it
            list.Focus();

            // This force the ListBox to get focus
            Keyboard.Focus(list);
         }
      }
      #endregion
      #region Command Execute

      /// <summary>
      /// Marking the query handled stops it from routing further up the tree. Commands bound here
      /// need a shown album that is not of the recycle bin type.
      /// </summary>
      private void HasAlbum_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         if (ActiveAlbum != null &&
             ActiveAlbum.AlbumType != AlbumType.RecycleBin)
         {
            e.CanExecute = true;
         }
         else
         {
            e.CanExecute = false;
         }
      }

      private void EditAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         BeginEditAlbum(ActiveAlbum);
      }

      /// <summary>
      /// The nearest ContentPresenter above the source must be a section container whose template
      /// holds "sectionEditControl", or BeginEditSection's cast fails.
      /// </summary>
      private void EditSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         ContentPresenter container = ((DependencyObject)e.OriginalSource).FindAncestor<ContentPresenter>();

         BeginEditSection(container);
      }

      /// <summary>
      /// Commands started from the album level act on the album's first section; ones started from
      /// a section act on that section; any other DataContext gives null.
      /// </summary>
      LocalSection GetSortSection(object originalSource)
      {
         object db = ((FrameworkElement)originalSource).DataContext;

         if (db is LocalAlbum)
         {
            LocalAlbum album = db as LocalAlbum;

            return album.Sections[0];
         }
         else
         {
            return db as LocalSection;
         }
      }

      /// <summary>
      /// Sorting needs at least two images, so a single-image section has the sort commands
      /// disabled.
      /// </summary>
      private void CanSort_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            e.CanExecute = false;
            return;
         }

         LocalSection section = GetSortSection(e.OriginalSource);

         if (section != null)
         {
            e.CanExecute = section.Images.Count >= 2;
         }
         else
         {
            e.CanExecute = false;
         }
      }

      /// <summary>
      /// Orders items by file name, ignoring directory and letter case. Items without a file name
      /// go last, and two such items keep their UniqueID order.
      /// </summary>
      public class ImageFileComparer : IComparer<LocalImage>
      {
         #region IComparer<LocalImage> Members

         public int Compare(LocalImage x, LocalImage y)
         {
            if (x.OriginalFilename == null &&
                y.OriginalFilename == null)
            {
               // Keep default original sorting
               return Comparer<long>.Default.Compare(x.UniqueID, y.UniqueID);
            }

            if (x.OriginalFilename == null)
            {
               return 1;
            }

            if (y.OriginalFilename == null)
            {
               return -1;
            }

            string leftStr = System.IO.Path.GetFileName(x.OriginalFilename).ToLowerInvariant();
            string rightStr = System.IO.Path.GetFileName(y.OriginalFilename).ToLowerInvariant();

            if (leftStr.Length == rightStr.Length &&
               leftStr.Length > 4)
            {
               // Names of equal length above four characters where one starts with "dsc" and the
               // other with "mov" are compared from the fourth character on. "dsc00012.jpg"
               // against "mov00011.avi" compares "00012.jpg" with "00011.avi", so the second sorts
               // first.
               if ((leftStr.StartsWith("dsc") && rightStr.StartsWith("mov")) ||
                  (leftStr.StartsWith("mov") && rightStr.StartsWith("dsc")))
               {
                  // However, if the compared filenames are the same length above and just have differing prefixes, sort them before their suffix
                  return String.Compare(leftStr, 3, rightStr, 3, leftStr.Length - 3);
               }
               else
               {
                  return String.Compare(leftStr, rightStr);
               }

            }

            return String.Compare(leftStr, rightStr);
         }
         #endregion
      }

      /// <summary>
      /// Sorts the section in place under the list's SyncRoot and captures the new UniqueID order
      /// as an ordinal string, then hands that string to the cache outside the lock.
      /// </summary>
      private void SortByDateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section = GetSortSection(e.OriginalSource);
         if (section != null)
         {
            string ordinal;
            lock (section.Images.SyncRoot)
            {
               section.Images.Sort((a, b) =>
               {
                  DateTime? aDateTime = a.ImageDate;
                  DateTime? bDateTime = b.ImageDate;

                  // Undated items go last, ordered by UniqueID among themselves. Images 7 without
                  // a date, 3 dated earlier and 5 dated later end up as 3, 5, 7.
                  if (!aDateTime.HasValue && !bDateTime.HasValue)
                  {
                     return Comparer<long>.Default.Compare(a.UniqueID, b.UniqueID);
                  }
                  else if (!aDateTime.HasValue)
                  {
                     return 1;
                  }

                  else if (!bDateTime.HasValue)
                  {
                     return -1;
                  }

                  return DateTime.Compare(aDateTime.Value, bDateTime.Value);
               });

               long[] order = StringOrdinal.ExtractOrder<LocalImage>(section.Images, MemberType.Property, "UniqueID");
               ordinal = StringOrdinal.FromArray(order);
            }

            MainWindow.Cache.ReorderImages(section, ordinal);
         }
      }

      private void SortByFilenameCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section = GetSortSection(e.OriginalSource);
         if (section != null)
         {
            string ordinal;
            lock (section.Images.SyncRoot)
            {
               section.Images.Sort(new ImageFileComparer());

               long[] order = StringOrdinal.ExtractOrder<LocalImage>(section.Images, MemberType.Property, "UniqueID");
               ordinal = StringOrdinal.FromArray(order);
            }

            MainWindow.Cache.ReorderImages(section, ordinal);
         }
      }

      /// <summary>
      /// Reverses the current order, whatever it came from, and saves it the same way as the sorts
      /// above.
      /// </summary>
      private void SortReverseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section = GetSortSection(e.OriginalSource);
         if (section != null)
         {
            string ordinal;
            lock (section.Images.SyncRoot)
            {
               section.Images.Reverse();

               long[] order = StringOrdinal.ExtractOrder<LocalImage>(section.Images, MemberType.Property, "UniqueID");
               ordinal = StringOrdinal.FromArray(order);
            }

            MainWindow.Cache.ReorderImages(section, ordinal);
         }
      }

      /// <summary>
      /// Needs a shown album that is not of the recycle bin type and at least one image in any
      /// section. The selection plays no part.
      /// </summary>
      private void HasAny_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;
         e.CanExecute = false;

         LocalAlbum album = ActiveAlbum;
         if (album == null || album.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         // True if any section contains an image
         foreach (LocalSection section in album.Sections)
         {
            if (section.Images.Count > 0)
            {
               e.CanExecute = true;
               break;
            }
         }
      }

      /// <summary>
      /// Same test as HasAny_CanExecute, but recycle bin albums count too.
      /// </summary>
      private void HasAnyAlways_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;
         e.CanExecute = false;

         LocalAlbum album = ActiveAlbum;
         if (album == null)
         {
            return;
         }

         // True if any section contains an image
         foreach (LocalSection section in album.Sections)
         {
            if (section.Images.Count > 0)
            {
               e.CanExecute = true;
               break;
            }
         }
      }
      
      /// <summary>
      /// Enabled for exactly one selected item in the focused list, outside recycle bin albums.
      /// </summary>
      private void SingleItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;
         e.CanExecute = false;

         if (ActiveAlbum == null)
         {
            return;
         }

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         List<LocalImage> selection = this.GetSelection();

         e.CanExecute = (selection.Count == 1);
      }

      private void SingleItemAlways_CanExecute(object sender, CanExecuteRoutedEventArgs e)      
      {
         e.Handled = true;

         List<LocalImage> selection = this.GetSelection();

         e.CanExecute = (selection.Count == 1);
      }

      /// <summary>
      /// Enabled for one or more selected items in the focused list, outside recycle bin albums.
      /// </summary>
      private void AnyItems_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = false;

         if (ActiveAlbum == null)
         {
            return;
         }

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         List<LocalImage> selection = this.GetSelection();

         e.CanExecute = (selection.Count > 0);
      }

      /// <summary>
      /// No album check, so the commands bound to this stay enabled inside recycle bin albums
      /// whenever something is selected.
      /// </summary>
      private void AnyItemsAlways_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         List<LocalImage> selection = this.GetSelection();

         e.CanExecute = (selection.Count > 0);
      }

      /// <summary>
      /// A non-empty selection with no video in it. Three images and one video leave the command
      /// disabled.
      /// </summary>
      private void ImageOnly_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;
         e.CanExecute = false;

         if (ActiveAlbum == null)
         {
            return;
         }

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         List<LocalImage> selection = this.GetSelection();

         if (selection.Count > 0)
         {
            e.CanExecute = true;

            foreach (LocalImage img in selection)
            {
               if (img.IsVideo)
               {
                  e.CanExecute = false;
                  break;
               }
            }
         }
      }

      private void VideoOnly_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;
         e.CanExecute = false;

         if (ActiveAlbum == null)
         {
            return;
         }

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         List<LocalImage> selection = this.GetSelection();

         if (selection.Count > 0)
         {
            e.CanExecute = true;

            foreach (LocalImage img in selection)
            {
               if (!img.IsVideo)
               {
                  e.CanExecute = false;
                  break;
               }
            }
         }
      }

      /// <summary>
      /// Fills in the focused list's section and its selection. It returns false with a null
      /// section when no list has focus and false when nothing is selected, so every caller acts
      /// only on what the focused list has selected.
      /// </summary>
      private bool QuerySelection(out LocalSection section, out List<LocalImage> selection)
      {
         // Only need to get this for copy/paste/export/add.
         section = null;
         selection = null;

         ThumbnailListBox list = _focusedListBox;
         if (list == null) return false;

         section = (LocalSection)list.DataContext;

         selection = GetSelection();         

         return (selection.Count > 0);
      }

      /// <summary>
      /// Cut and Copy hand the section and its selected items to the clipboard helpers, together
      /// with the album and the cache.
      /// </summary>
      private void CutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         ClipboardHelpers.CutImages(this.MainWindow.Cache, ActiveAlbum, section, selection);
      }

      private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         ClipboardHelpers.CopyImages(this.MainWindow.Cache, ActiveAlbum, section, selection);
      }

      /// <summary>
      /// Starts enabled and turns off when there is no album, when the album is of the recycle bin
      /// type, or when the clipboard does not hold valid content.
      /// </summary>
      private void PasteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = true;

         // We can copy from recycle albums as of 2.9 now that services support it
         if (ActiveAlbum == null || ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            e.CanExecute = false;
         }

         if (!ClipboardHelpers.IsClipboardValid) 
         { 
            e.CanExecute = false; 
         }
      }

      private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;

         LocalSection targetSection;

         // From a menu, pasting goes to the selected section; from the keyboard, the active
         // section comes first. Either way the album's first section is the last fallback.
         if (e.Source is MenuItem)
         {
            targetSection = this.SelectedSection ?? album.Sections[0];
         }
         else
         {
            targetSection = ActiveSection ?? this.SelectedSection ?? album.Sections[0];
         }

       
         if (targetSection == null)
         {
            return;
         }

         // PreWriteCommand decides whether the album may be written to; when it returns false
         // nothing is pasted.
         if (!CommonCommands.PreWriteCommand(this.MainWindow.Cache, this.MainWindow, album, "paste items"))
         {
            return;
         }

         ClipboardHelpers.PasteImages(this.MainWindow, this.MainWindow.Cache, album, targetSection);
      }

      /// <summary>
      /// Toggles between all and none: with 5 of 5 selected, the command clears the selection; with
      /// 3 of 5 it selects all five.
      /// </summary>
      private void SelectAllImagesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         ThumbnailListBox list = _focusedListBox;
         if (list == null) return;

         // Deselect all if already all selected
         if (list.SelectedItems.Count == list.Items.Count)
         {
            list.SelectedItems.Clear();
            return;
         }

         list.SelectAll();
      }

      private void RotateCcwCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;
         // The wait cursor is cleared in finally so an exception from the cache does not leave it
         // showing. Rotate270 turns each image by 270 degrees clockwise, which is a quarter turn
         // counter-clockwise.
         Mouse.OverrideCursor = Cursors.Wait;

         try
         {
            foreach (LocalImage img in selection)
            {
               MainWindow.Cache.RotateImage(img, true, System.Windows.Media.Imaging.Rotation.Rotate270);
            }
         }
         finally
         {
            Mouse.OverrideCursor = null;
         }
      }

      private void RotateCwCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;
         Mouse.OverrideCursor = Cursors.Wait;

         try
         {
            foreach (LocalImage img in selection)
            {
               MainWindow.Cache.RotateImage(img, true, System.Windows.Media.Imaging.Rotation.Rotate90);
            }
         }
         finally
         {
            Mouse.OverrideCursor = null;
         }
      }

      /// <summary>
      /// Applies auto levels to each selected image in turn, under the wait cursor.
      /// </summary>
      private void AutoLevelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;
         Mouse.OverrideCursor = Cursors.Wait;

         try
         {
            foreach (LocalImage img in selection)
            {
               MainWindow.Cache.AutoLevelImage(img, true);
            }
         }
         finally
         {
            Mouse.OverrideCursor = null;
         }
      }

      /// <summary>
      /// Adds a featured image record to the root for each selected image that is not featured yet,
      /// then sends the full list and the new records to the cache.
      /// </summary>
      private void SetTocLeadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;
         LocalRoot root = MainWindow.Cache.GetLocalRoot();

         if (root == null) return;

         List<LocalFeaturedImage> newFeaturedImages = new List<LocalFeaturedImage>(selection.Count);

         // For each selected image insert a featured image into the root collection
         foreach (LocalImage image in selection)
         {
             // Images already featured are skipped by UniqueID, so running the command twice adds
             // no duplicates.
             if (root.FindFeaturedImage(image.UniqueID) == null)
             {
                 LocalFeaturedImage featImage = Factory.Create<LocalFeaturedImage>(root.DataCache);
                 featImage.UniqueID = MainWindow.Cache.AllocateID();
                 featImage.AlbumID = section.AlbumID;
                 featImage.ServiceID = image.ServiceID;
                 featImage.LocalID = image.UniqueID;
                 newFeaturedImages.Add(featImage);
                 root.FeaturedImages.Add(featImage);
             }
         }
         
         // Add any new
         MainWindow.Cache.AddFeaturedImages(root.FeaturedImages.ToArray(), newFeaturedImages.ToArray());
         
         // When the table of contents does not use the selected featured images, the user is asked
         // to switch modes. Cancelling or closing the dialog leaves the mode as it is, but the
         // featured images added above stay.
         if (root.WebsiteInfo.LeadImageMode != FeaturedImageMode.All_selected_in_Sections)
         {
            TaskDialogResult r = TaskDialog.Show(this.MainWindow, "Featured Images Mode",
               "You currently have the featured images on your table of contents set to random. To see the images you just selected, you must change it to use them.",
               "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Question, true,
               new TaskDialogButtonData(0, "Use Selected Images", true),
               new TaskDialogButtonData(1, "Cancel", false, true)
               );

            if (r.ButtonData == null || r.ButtonData.Value == 1)
            {
               return;
            }

            ObjectChange[] changes;

            // The change made inside the using is what ctx.Changes records, and those changes go
            // to UpdateWebsiteInfo.
            using (UpdateContext ctx = new UpdateContext(root.WebsiteInfo))
            {
               root.WebsiteInfo.LeadImageMode = FeaturedImageMode.All_selected_in_Sections;

               changes = ctx.Changes.ToArray();
            }

            MainWindow.Cache.UpdateWebsiteInfo(root.WebsiteInfo, changes);
         }
      }
      /// <summary>
      /// Makes the first selected item the album lead, or clears the lead when that item already is
      /// the lead.
      /// </summary>
      private void SetAlbumLeadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         LocalAlbum album = ActiveAlbum;

         if (album == null) return;

         // Clear old lead if set
         foreach (LocalSection s in album.Sections)
         {
            // The loop stops at the first flagged image in each section, so at most one
            // IsAlbumLead flag per section is cleared.
            foreach (LocalImage img in s.Images)
            {
               if (img.IsAlbumLead)
               {
                  img.IsAlbumLead = false;
                  img.Invalidate();
                  break;
               }
            }
         }

         // Is the lead image supposed to be unset or changed?

         bool makeLead;

         // When the clicked item already is the lead, the lead is cleared, which makes the
         // command a toggle. Only selection[0] is used.
         if (album.LeadImage != null)
         {
            // With lead 42 and selection[0] also 42, makeLead is false, LeadImage becomes null and
            // no image is flagged, so the album has no lead.
            makeLead = (album.LeadImage.UniqueID != selection[0].UniqueID);
         }
         else
         {
            makeLead = true;
         }

         ObjectChange[] changes;

         using (UpdateContext ctx = new UpdateContext(album))
         {
            if (makeLead)
            {
               album.LeadImage = Backend.ServiceReference.FromUniqueID<LocalImage>(selection[0].UniqueID);
            }
            else
            {
               album.LeadImage = null;
            }

            changes = ctx.Changes.ToArray();
         }

         // The cache is only updated when the UpdateContext recorded a change.
         if (changes.Length > 0)
         {
            MainWindow.Cache.UpdateAlbum(album, changes);
         }

         if (makeLead)
         {
            // Invalidate new lead
            selection[0].IsAlbumLead = true;
            selection[0].Invalidate();
         }
      }

      /// <summary>
      /// The same toggle as SetAlbumLeadCommand_Executed, applied to the focused section's lead and
      /// its IsSectionLead flags.
      /// </summary>
      private void SetSectionLeadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         // Clear old lead if set
         foreach (LocalImage img in section.Images)
         {
            if (img.IsSectionLead)
            {
               img.IsSectionLead = false;
               img.Invalidate();
               break;
            }
         }

         // Is the lead image supposed to be unset or changed?

         bool makeLead;

         if (section.LeadImage != null)
         {
            makeLead = (section.LeadImage.UniqueID != selection[0].UniqueID);
         }
         else
         {
            makeLead = true;
         }

         ObjectChange[] changes;

         using (UpdateContext ctx = new UpdateContext(section))
         {
            if (makeLead)
            {
               section.LeadImage = Backend.ServiceReference.FromUniqueID<LocalImage>(selection[0].UniqueID);
            }
            else
            {
               section.LeadImage = null;
            }

            changes = ctx.Changes.ToArray();
         }

         if (changes.Length > 0)
         {
            MainWindow.Cache.UpdateSection(section, changes);
         }

         if (makeLead)
         {
            // Invalidate new lead
            selection[0].IsSectionLead = true;
            selection[0].Invalidate();
         }
      }
      /// <summary>
      /// Both export commands pass the selection to CommonCommands.Export; they differ only in the
      /// image mode, Web or Full.
      /// </summary>
      private void ExportWebCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         CommonCommands.Export(this.MainWindow, ActiveAlbum, section, ExportImageMode.Web, ExportVideoMode.Video, selection.ToArray());
      }

      private void ExportOriginalCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         CommonCommands.Export(this.MainWindow, ActiveAlbum, section, ExportImageMode.Full, ExportVideoMode.Video, selection.ToArray());
      }

      /// <summary>
      /// The target section comes from the DataContext of the element the command started on. The
      /// album-level CanExecute does not look at that, so a source that is not a section returns
      /// silently.
      /// </summary>
      private void AddImagesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;

         // In new multi-section this could also be the selected section (exteneded selection context menu)
         FrameworkElement element = e.OriginalSource as FrameworkElement;

         LocalSection activeSection = element.DataContext as LocalSection;

         // Should never be null (see CanExecuteHandled)
         if (album == null || activeSection == null)
         {
            return;
         }

         AlbumsPage.ShowAddImagesDialog(album, activeSection);
      }

      /// <summary>
      /// Switches to the editor and opens the first selected item; with nothing selected it opens
      /// the active section when that has images, and otherwise the whole album.
      /// </summary>
      private void EditImageCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         bool isSelection = QuerySelection(out section, out selection);
         // QuerySelection can return false with an empty but non-null selection; the section is
         // then replaced by ActiveSection.
         if (!isSelection) section = ActiveSection;

         MainWindow.TransitionTo(MainWindowView.EditorPage);

         if (selection != null && selection.Count > 0)
         {
            MainWindow.EditorPage.MoveTo(section, selection[0]);
         }
         else
         {
            if (section != null && section.Images.Count > 0)
            {
               MainWindow.EditorPage.MoveTo(section);
            }
            else
            {
               // Edit the current album
               LocalAlbum album = ActiveAlbum;
               MainWindow.EditorPage.MoveTo(album);
            }

         }
      }

      /// <summary>
      /// Enabled for exactly one selected video that has a rendition. The full import rendition is
      /// preferred over the full rendition; a present rendition always allows preview, while a
      /// missing one needs the cache to be active.
      /// </summary>
      private void PreviewVideoCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;
         e.CanExecute = false;

         if (ActiveAlbum == null)
            return;

         List<LocalImage> selection = GetSelection();

         if (selection.Count == 1)
         {
            LocalImage img = selection[0];

            if (!img.IsVideo)
            {
               e.CanExecute = false;
            }
            else
            {
               LocalImageRendition r = img.FullImportRendition;
               if (r == null)
                  r = img.FullRendition;

               // Then try to play the file
               if (r != null)
               {
                  if (r.IsPresent)
                  {
                     e.CanExecute = true;
                  }
                  else
                  {
                     e.CanExecute = MainWindow.Cache.IsActive;
                  }
               }
            }

         }
      }

      private void PreviewVideoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         if (ActiveAlbum == null)
            return;

         List<LocalImage> selection = GetSelection();

         if (selection.Count == 1)
         {
            LocalImage img = selection[0];

            if (!img.IsVideo)
            {
               return;
            }

            CommonCommands.PreviewVideo(this.MainWindow, img);

         }
      }

      /// <summary>
      /// Flips Hide on each selected item locally, then sends the new values to the cache in at
      /// most two batches, one per value, and re-dates the album.
      /// </summary>
      private void HideCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;
         if (!QuerySelection(out section, out selection)) return;

         // For now, enqueue these in two requests for batch updating
         List<long> showIDs = new List<long>(selection.Count);
         List<long> hideIDs = new List<long>(selection.Count);

         foreach (LocalImage img in selection)
         {
            // Process the opposite value since we're toggling
            if (img.Hide)
            {
               hideIDs.Add(img.UniqueID);
            }
            else
            {
               showIDs.Add(img.UniqueID);
            }

            // Toggle old value
            using (UpdateContext ctx = new UpdateContext(img))
            {
               img.Hide = !img.Hide;
            }
         }

         if (showIDs.Count > 0)
         {
            LocalImage delta = Factory.Create<LocalImage>();
            delta.Hide = true;

            ObjectChange[] changes = new ObjectChange[] { new ObjectChange("Hide", true) };

            // Queue the image update first since it contains the dependency on the parent object
            MainWindow.Cache.UpdateImages(section.AlbumID, section.UniqueID, showIDs.ToArray(), delta, changes);
         }

         if (hideIDs.Count > 0)
         {
            LocalImage delta = Factory.Create<LocalImage>();
            delta.Hide = false;

            ObjectChange[] changes = new ObjectChange[] { new ObjectChange("Hide", false) };

            // Queue the image update first since it contains the dependency on the parent object
            MainWindow.Cache.UpdateImages(section.AlbumID, section.UniqueID, hideIDs.ToArray(), delta, changes);
         }

         if (showIDs.Count > 0 || hideIDs.Count > 0)
         {
            MainWindow.Cache.RedateAlbum(section.AlbumID);
         }
      }

      /// <summary>
      /// Just switches to the captioning page; no selection is passed.
      /// </summary>
      private void CaptionAllCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         MainWindow.TransitionTo(MainWindowView.CaptionerPage);
      }

      /// <summary>
      /// Opens the style picker modally over the main window for the shown album.
      /// </summary>
      private void AlbumStyleCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalRoot root = MainWindow.Cache.GetLocalRoot();
         LocalAlbum album = DataContext as LocalAlbum;

         StylePickerDialog dlg = new StylePickerDialog(this.MainWindow, root, album);
         dlg.Owner = this.MainWindow;
         dlg.ShowDialog();
      }

      /// <summary>
      /// Shows properties for the first selected item, or, with no selection, for the first image
      /// of the first section that has any; an album with no images shows nothing.
      /// </summary>
      private void ViewItemPropertiesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection activeSection = null;
         LocalImage activeImage = null;

         List<LocalImage> selection;
         if (QuerySelection(out activeSection, out selection))
         {
            activeImage = selection[0];
         }
         else
         {
            // Find the first section with an image in it
            foreach (LocalSection section in ActiveAlbum.Sections)
            {
               if (section.Images.Count > 0)
               {
                  activeSection = section;
                  activeImage = section.Images[0];
                  break;
               }
            }
         }

         if (activeImage == null)
            return;

         ItemPropertiesDialog dlg = new ItemPropertiesDialog(this.MainWindow.Cache);
         dlg.Owner = this.MainWindow;
         dlg.ImageCache = MainWindow.ImageCache;
         dlg.Album = ActiveAlbum;
         dlg.ActiveSection = activeSection;
         dlg.ActiveImage = activeImage;
         dlg.ShowDialog();
      }

      /// <summary>
      /// Needs an active cache, a shown album that is not of the recycle bin type, and at least one
      /// image.
      /// </summary>
      private void OrderPrintsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = false;

         if (MainWindow == null || !MainWindow.Cache.IsActive)
         {
            return;
         }

         LocalAlbum album = ActiveAlbum;

         if (album == null ||
             album.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         foreach (LocalSection section in album.Sections)
         {
            if (section.Images.Count > 0)
            {
               e.CanExecute = true;
               break;
            }
         }
      }

      /// <summary>
      /// Checks that the album, its sections and its images exist on the service before opening the
      /// order page; only pending full-size uploads lead to a warning the user can skip.
      /// </summary>
      private void OrderPrintsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;

         if (album.ServiceID == null)
         {
            TaskDialog.Show(this.MainWindow, "Unable to order prints", "The album is in is not yet available on the web. Please wait until your website is up to date.", "Meldatec", TaskDialogButtons.OK);
            return;
         }

         // Permissions are pretty heavily checked from the CanExecute above, no need in checking here again.

         // Check all sections for non service objects
         int sectionsNotOnline = 0;
         int imagesNotOnline = 0;

         // Count the number of full-size images or videos that haven't uploaded the original yet, best effort
         int imagesPending = 0;
         int imagesUnknown = 0;

         // A section without a service ID ends the whole scan. An image without one ends only its
         // own section's scan, so the counters say whether a problem exists, not how many.
         foreach (LocalSection section in album.Sections)
         {
            if (section.ServiceID == null)
            {
               sectionsNotOnline++;
               break;
            }

            foreach (LocalImage image in section.Images)
            {
               if (image.ServiceID == null)
               {
                  imagesNotOnline++;
                  break;
               }

               if (image.OriginalNotUploaded)
               {
                  // An original that is queued counts as pending and triggers the warning below;
                  // one that is not queued is counted separately and does not block ordering.
                  if (MainWindow.Cache.FullSizeQueue.IsPending(image.UniqueID))
                  {
                     // Item is in queue waiting for background process
                     imagesPending++;
                  }
                  else
                  {
                     // Item may be in process, although We can't tell 100% if it's running.
                     imagesUnknown++;
                  }
               }
            }
         }

         if (sectionsNotOnline > 0)
         {
            TaskDialog.Show(this.MainWindow, "Unable to order prints", "At least one section is in is not yet available on the web. Please wait until your website is up to date.", "Meldatec", TaskDialogButtons.OK);
            return;
         }

         if (imagesNotOnline > 0)
         {
            TaskDialog.Show(this.MainWindow, "Unable to order prints", "At least one image or video is not yet available on the web. Please wait until your website is up to date.", "Meldatec", TaskDialogButtons.OK);
            return;
         }

         if (imagesPending > 0)
         {
            // When a batch operation is currently in progress to upload full-size images, we need to warn about print quality
            TaskDialogResult result = TaskDialog.Show(this.MainWindow, "High quality prints not ready yet",
               "At least one original image or video has not been uploaded to the service yet. " +
               "It is recommended that you wait until all have uploaded before ordering prints.",
               "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, true,
               new TaskDialogButtonData(0, "Continue to Prints and Gifts", "You may not get high quality prints.", false, false),
               new TaskDialogButtonData(1, "Cancel", true, true));

            // Cancel, or closing the dialog without a button, stops the order.
            if (result.ButtonData == null || result.ButtonData.Value == 1)
            {
               return;
            }
         }

         // The browser is opened with the cache's session and user ID and the album's service ID.
         BrowserUtils.LaunchOrderPrints(MainWindow.Cache.SessionCookie, MainWindow.Cache.UserID, album.ServiceID.Value);
      }

      /// <summary>
      /// Same rule as OrderPrintsCommand_CanExecute.
      /// </summary>
      private void SendMessageCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = false;

         if (MainWindow == null || !MainWindow.Cache.IsActive)
         {
            return;
         }

         LocalAlbum album = ActiveAlbum;

         if (album == null ||
             album.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         foreach (LocalSection section in album.Sections)
         {
            if (section.Images.Count > 0)
            {
               e.CanExecute = true;
               break;
            }
         }
      }

      /// <summary>
      /// Runs the same online checks as ordering prints, without the upload warning, before opening
      /// the message page.
      /// </summary>
      private void SendMessageCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;

         if (album.ServiceID == null)
         {
            TaskDialog.Show(this.MainWindow, "Unable to send message", "The album is in is not yet available on the web. Please wait until your website is up to date.", "Meldatec", TaskDialogButtons.OK);
            return;
         }

         // Check all sections for non service objects
         int sectionsNotOnline = 0;
         int imagesNotOnline = 0;

         foreach (LocalSection section in album.Sections)
         {
            if (section.ServiceID == null)
            {
               sectionsNotOnline++;
               break;
            }

            foreach (LocalImage image in section.Images)
            {
               if (image.ServiceID == null)
               {
                  imagesNotOnline++;
                  break;
               }
            }
         }

         if (sectionsNotOnline > 0)
         {
            TaskDialog.Show(this.MainWindow, "Unable to send message", "At least one section is in is not yet available on the web. Please wait until your website is up to date.", "Meldatec", TaskDialogButtons.OK);
            return;
         }

         if (imagesNotOnline > 0)
         {
            TaskDialog.Show(this.MainWindow, "Unable to send message", "At least one image or video is not yet available on the web. Please wait until your website is up to date.", "Meldatec", TaskDialogButtons.OK);
            return;
         }

         BrowserUtils.LaunchSendMessage(MainWindow.Cache.SessionCookie, MainWindow.Cache.UserID, album.ServiceID.Value);
      }

      /// <summary>
      /// Hands the focused section's selection to CommonCommands.RemoveImages.
      /// </summary>
      private void RemoveImagesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalSection section;
         List<LocalImage> selection;   
         if (!QuerySelection(out section, out selection)) return;

         CommonCommands.RemoveImages(this.MainWindow, ActiveAlbum, section, selection.ToArray());
      }
      /// <summary>
      /// This command's binding has no CanExecute handler, so WPF treats it as executable wherever
      /// it routes to this panel.
      /// </summary>
      private void EmptyRecycleBinCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;
         CommonCommands.EmptyRecycleBin(this.MainWindow);
      }

      /// <summary>
      /// Only for albums of the recycle bin type other than the root's RecycleAlbum itself, that
      /// is, deleted albums shown from the bin.
      /// </summary>
      private void DeleteForeverCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = false;

         if (ActiveAlbum != null && ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            LocalRoot root = MainWindow.Cache.GetLocalRoot();
            e.CanExecute = (ActiveAlbum != root.RecycleAlbum);
         }
      }

      private void DeleteForeverCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;

         CommonCommands.RemoveAlbum(this.MainWindow, album);
      }

      /// <summary>
      /// Same rule as DeleteForever: an album can be restored only when it is a deleted album, not
      /// the bin itself.
      /// </summary>
      private void UndeleteAlbumCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = false;

         if (ActiveAlbum != null && ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            LocalRoot root = MainWindow.Cache.GetLocalRoot();
            e.CanExecute = (ActiveAlbum != root.RecycleAlbum);
         }
      }

      private void UndeleteAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         LocalAlbum album = ActiveAlbum;

         CommonCommands.UndeleteAlbum(this.MainWindow, album);
      }

      /// <summary>
      /// In the bin itself, any section but the first can be restored, and a source that is not a
      /// section gives index -1 and stays disabled. In a deleted album, every section qualifies.
      /// </summary>
      private void UndeleteSectionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         e.Handled = true;

         e.CanExecute = false;

         if (ActiveAlbum != null && ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            LocalRoot root = MainWindow.Cache.GetLocalRoot();
            LocalAlbum recycleAlbum = root.RecycleAlbum;

            // Protect Recycle Album section from command execution (index 0)
            if (ActiveAlbum == recycleAlbum)
            {
               LocalSection section = ((FrameworkElement)e.OriginalSource).DataContext as LocalSection;
               e.CanExecute = (recycleAlbum.Sections.IndexOf(section) > 0);
            }
            else
            {
               // Can execute from a section in a deleted album
               e.CanExecute = true; 
            }
         }
      }

      private void UndeleteSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;

         // 2.11: context menu moved to album/section level so that 1 item doesn't have to be selected
         LocalSection section = ((FrameworkElement)e.OriginalSource).DataContext as LocalSection;

         CommonCommands.UndeleteSection(this.MainWindow, album, section);
      }

      #endregion

      #region Inline Album/Section Editing

      /// <summary>
      /// Enter commits the name by running the LostFocus handler; Escape puts the stored name back
      /// into the box from its binding source.
      /// </summary>
      private void albumNameTextBox_KeyUp(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.Return || e.Key == Key.Enter)
         {
            e.Handled = true;
            albumNameTextBox_LostFocus(sender, new RoutedEventArgs(e.RoutedEvent, e.Source));
         }
         else if (e.Key == Key.Escape)
         {
            e.Handled = true;
            TextBox textBox = (TextBox)e.Source;
            BindingExpression bindingExpr = textBox.GetBindingExpression(TextBox.TextProperty);
            bindingExpr.UpdateTarget();
         }
      }

      /// <summary>
      /// Saves the typed album name. An empty box is stored as "Album", and the box is refreshed
      /// from the album so it shows what was stored.
      /// </summary>
      private void albumNameTextBox_LostFocus(object sender, RoutedEventArgs e)
      {
         TextBox textBox = (TextBox)e.Source;

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         LocalAlbum album = (LocalAlbum)textBox.DataContext;

         if (album == null)
         {
            return;
         }

         string newName = textBox.Text;

         if (String.IsNullOrEmpty(newName))
         {
            newName = "Album";
         }

         ObjectChange[] changes;

         using (UpdateContext ctx = new UpdateContext(album))
         {
            album.Name = newName;

            changes = ctx.Changes.ToArray();
         }

         BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
         bindingExpression.UpdateTarget();

         // The root's albums are re-sorted only when the name really changed.
         if (changes.Length > 0)
         {
            MainWindow.Cache.UpdateAlbum(album, changes);

            LocalRoot root = MainWindow.Cache.GetLocalRoot();
            root.SortAlbums();
         }
      }

      private void AlbumEdit_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
      {
         if (ActiveAlbum == null)
            return;

         BeginInlineEditAlbum();
      }

      /// <summary>
      /// Runs when editing starts and when it ends; only the end plays the closing animation.
      /// </summary>
      private void albumEditControl_IsEditingChanged(object sender, EventArgs e)
      {
         AlbumEditControl control = (AlbumEditControl)sender;

         if (control.IsEditing)
         {
            // Control will pass through here if the EnterEdit call failed
            return;
         }


         EndInlineEditAlbum();
      }

      /// <summary>
      /// Albums of the recycle bin type cannot be edited. The opening animation comes from the
      /// resources of the nearest Grid above the edit control.
      /// </summary>
      private void BeginInlineEditAlbum()
      {
         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         albumEditControl.AlbumsPage = AlbumsPage;
         albumEditControl.IsEditing = true;

         Grid container = albumEditControl.FindAncestor<Grid>();

         Storyboard sb = (Storyboard)container.Resources["BeginEditTimeline"];

         container.BeginStoryboard(sb);
      }

      private void EndInlineEditAlbum()
      {
         Grid container = albumEditControl.FindAncestor<Grid>();

         Storyboard sb = (Storyboard)container.Resources["EndEditTimeline"];

         container.BeginStoryboard(sb);
      }

      /// <summary>
      /// Opens the full album editor on the given album, with style editing on and the new-album
      /// flag off.
      /// </summary>
      private void BeginEditAlbum(LocalAlbum album)
      {
         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         MainWindow.AlbumEditPage.IsStyleEdit = true;
         MainWindow.AlbumEditPage.IsNewAlbum = false;
         MainWindow.AlbumEditPage.DataContext = album;
         MainWindow.TransitionTo(MainWindowView.AlbumEditPage);
      }

      /// <summary>
      /// Lets the user change the album's style and redraws the album only when the style changed.
      /// </summary>
      private void AlbumStyle_Clicked(object sender, MouseButtonEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = ActiveAlbum;
         if (album == null)
            return;

         if (album.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         LocalRoot root = MainWindow.Cache.GetLocalRoot();
         if (root == null) return;

         bool styleChanged = CommonCommands.ChangeAlbumStyle(this.MainWindow, album);

         if (styleChanged)
         {
            album.Invalidate();
         }
      }

      /// <summary>
      /// Section counterpart of the album name keys: Enter commits and Escape restores.
      /// </summary>
      private void sectionNameTextBox_KeyUp(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.Return || e.Key == Key.Enter)
         {
            e.Handled = true;
            sectionNameTextBox_LostFocus(sender, new RoutedEventArgs(e.RoutedEvent, e.Source));
         }
         else if (e.Key == Key.Escape)
         {
            e.Handled = true;
            TextBox textBox = (TextBox)e.Source;
            BindingExpression bindingExpr = textBox.GetBindingExpression(TextBox.TextProperty);
            bindingExpr.UpdateTarget();
         }
      }

      /// <summary>
      /// Saves the typed section name, storing an empty box as "Section", and updates the cache
      /// only when the name changed.
      /// </summary>
      private void sectionNameTextBox_LostFocus(object sender, RoutedEventArgs e)
      {
         TextBox textBox = (TextBox)e.Source;

         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         LocalSection section = (LocalSection)textBox.DataContext;

         if (section == null)
         {
            return;
         }

         string newName = textBox.Text;

         if (String.IsNullOrEmpty(newName))
         {
            newName = "Section";
         }

         ObjectChange[] changes;

         using (UpdateContext ctx = new UpdateContext(section))
         {
            section.Name = newName;

            changes = ctx.Changes.ToArray();
         }

         BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
         bindingExpression.UpdateTarget();

         if (changes.Length > 0)
         {
            AlbumsPage.MainWindow.Cache.UpdateSection(section, changes);
         }
      }

      /// <summary>
      /// Starts editing the section whose container holds the clicked element.
      /// </summary>
      private void SectionEdit_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
      {
         ContentPresenter cp = ((DependencyObject)sender).FindAncestor<ContentPresenter>();

         BeginEditSection(cp);
      }

      /// <summary>
      /// Only the end of editing plays the closing animation for the section's container.
      /// </summary>
      private void sectionEditControl_IsEditingChanged(object sender, EventArgs e)
      {
         SectionEditControl control = (SectionEditControl)sender;

         if (control.IsEditing)
         {
            // Control will pass through here if the EnterEdit call failed
            return;
         }

         ContentPresenter cp = control.FindAncestor<ContentPresenter>();

         EndEditSection(cp, control);
      }

      /// <summary>
      /// The album listing's Rename, Rename Section and Edit Section, once the album is selected
      /// and laid out (after the context menu has given the focus back): the album's or the
      /// section's name box takes the focus, and saves on LostFocus or Enter, or the section's edit
      /// control opens.
      /// </summary>
      public void BeginEditFromListing(LocalSection section, bool editSection)
      {
         // Running at ApplicationIdle lets layout and input finish first, so the section's
         // container exists when it is looked up.
         Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
         {
            if (section == null)
            {
               albumNameTextBox.Focus();
               return;
            }

            // Setting SelectedSection also scrolls that section into view through
            // OnSelectedSectionChanged.
            SelectedSection = section;
            ContentPresenter container = SectionsContainer.ItemContainerGenerator.ContainerFromItem(section) as ContentPresenter;
            if (container == null) return;

            if (editSection)
               BeginEditSection(container);
            else
               ((TextBox)container.ContentTemplate.FindName("sectionNameTextBox", container)).Focus();
         }));
      }

      /// <summary>
      /// Albums of the recycle bin type cannot be edited. The section's edit control and its
      /// "PART_Content" panel come from the container's template, and the opening animation comes
      /// from that template's resources.
      /// </summary>
      private void BeginEditSection(ContentPresenter p)
      {
         if (ActiveAlbum.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         SectionEditControl editControl = (SectionEditControl)p.ContentTemplate.FindName("sectionEditControl", p);

         editControl.AlbumsPage = AlbumsPage;
         editControl.IsEditing = true;
         editControl.DataContext = editControl.DataContext; // Since the DataContext won't be automatically propagated

         Panel container = (Panel)p.ContentTemplate.FindName("PART_Content", p);

         Storyboard sb = (Storyboard)p.ContentTemplate.Resources["BeginEditTimeline"];

         container.BeginStoryboard(sb);
      }

      /// <summary>
      /// Plays the template's closing animation on the section's content panel.
      /// </summary>
      private void EndEditSection(ContentPresenter p, SectionEditControl editControl)
      {
         Panel container = (Panel)p.ContentTemplate.FindName("PART_Content", p);

         Storyboard sb = (Storyboard)p.ContentTemplate.Resources["EndEditTimeline"];

         container.BeginStoryboard(sb);
      }

      /// <summary>
      /// Two clicks on the same thumbnail within the system interval open it in the editor. With a
      /// 500 ms interval, clicks at 0 and 300 open it; clicks at 0 and 700 do not, but the time
      /// moves to 700, so a third click at 900 opens it. A click on another thumbnail starts over.
      /// </summary>
      private void Thumbnail_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
      {
         // Implements simple DoubleClick vs two single clicks

         if (sender != _lastThumbnailClicked)
         {
            _lastThumbnailClickTime = DateTime.Now;
            _lastThumbnailClicked = sender;

            return;
         }

         if (_lastThumbnailClickTime != null)
         {
            TimeSpan timeSpan = DateTime.Now - _lastThumbnailClickTime.Value;
            _lastThumbnailClickTime = DateTime.Now;

            if (timeSpan.TotalMilliseconds > _doubleClickTime)
            {
               return;
            }
         }
         else
         {
            _lastThumbnailClickTime = DateTime.Now;
            return;
         }

         // If we're still here, a double click fired 
         _lastThumbnailClickTime = null;
         _lastThumbnailClicked = null;

         e.Handled = true;

         MainWindow.TransitionTo(MainWindowView.EditorPage);

         LocalImage imgObj = ((FrameworkElement)sender).DataContext as LocalImage;

         if (imgObj != null)
         {
            MainWindow.EditorPage.MoveTo(imgObj);
         }
      }

      /// <summary>
      /// Clicking the empty state creates an album and, when one was created, opens it in the album
      /// editor.
      /// </summary>
      private void EmptyGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
         e.Handled = true;

         LocalAlbum album = CommonCommands.AddAlbum(this.MainWindow);

         if (album != null)
         {
            BeginEditAlbum(album);
         }
      }

      /// <summary>
      /// Clicking an empty section outside recycle bin albums opens the add-images dialog for that
      /// section.
      /// </summary>
      private void EmptySection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
         Grid grid = sender as Grid;

         LocalAlbum album = ActiveAlbum;
         if (album == null)
            return;

         if (album.AlbumType == AlbumType.RecycleBin)
         {
            return;
         }

         // The col span requires > 1 render width despite bounds to always trap the event
         LocalSection section = grid.DataContext as LocalSection;

         if (section.Images.Count == 0)
            AlbumsPage.ShowAddImagesDialog(album, section);
      }
      #endregion
   }
}
