/*
 * Makes the thumbnail ListBox a drop target for image drags and works out where between thumbnails
 * a drop lands. Drops are refused while the enclosing ThumbnailPanel shows a face-based smart
 * album; otherwise DragHelpers decides whether the data is an image drag. GetTargetControl finds
 * the ListBoxItem under the pointer, or the nearest one in the wrapping panel. GetAdjacentControl
 * steps to a neighbour only when it sits on the same row. OnDropCompleted resolves the section and
 * insertion index and hands everything to DragHelpers.HandleImageDragIn as a Move or Copy.
 * TargetUI must be set to a ListBox inside a ThumbnailPanel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;

using Meldatec.ObjectModel;
using Meldatec.MediaService;
using Meldatec.UI.DragDrop;
using Meldatec.UI.Utilities;
using Meldatec.UI.Controls;
using Meldatec.UI.Pages.Albums;

namespace Meldatec.UI.Pages.Albums
{
    public class ThumbnailPanelTargetAdvisor : IDropTargetAdvisor
    {
        private UIElement _targetUI;
        public UIElement TargetUI
        {
            get { return _targetUI; }
            set { _targetUI = value; }
        }

        public bool IsValidDataObject(IDataObject obj)
        {
            // The panel is looked up from TargetUI on each call, so the check uses whichever album
            // is active at that moment.
            ThumbnailPanel panel = WpfUtils.FindAncestor<ThumbnailPanel>(_targetUI);
            LocalAlbum album = panel.ActiveAlbum;
            if (album.AlbumType == AlbumType.SmartAlbumByFace) return false;
            return DragHelpers.IsValidImageDragIn(obj);
        }

        public UIElement GetVisualFeedback(IDataObject obj, DragDropEffects dropEffects)
        {
            // Both paths return null, so no custom feedback element is supplied.
            if (!DragHelpers.IsValidImageDragIn(obj))
                return null;

            return null;
        }

        public void OnDropCompleted(IDataObject obj, Point dropPoint, Control targetControl, DragDropEffects dropEffects)
        {
            ListBox list = (ListBox)_targetUI;

            // The list's DataContext is the section being shown; a drop on a list bound to
            // anything else is ignored.
            LocalSection section = list.DataContext as LocalSection;
            if (section == null)
                return;

            // Figure out the image the photos were dropped adjacent to (if any)
            LocalImage image = null;
            int? targetIndex = null;
            if (targetControl != null)
            {
                image = targetControl.DataContext as LocalImage;
                // Stays null when no item was targeted; a targeted control whose data is not in
                // this section gives -1.
                targetIndex = section.Images.IndexOf(image);
            }

            ThumbnailPanel panel = WpfUtils.FindAncestor<ThumbnailPanel>(_targetUI);
            LocalAlbum album = panel.ActiveAlbum;

            // Only an exact Move maps to Move; Copy, a combined Copy|Move, or None all become
            // Copy.
            ImageDragAction action = dropEffects == DragDropEffects.Move ? ImageDragAction.Move : ImageDragAction.Copy;
            DragHelpers.HandleImageDragIn(panel.MainWindow, panel.MainWindow.Cache, album, section, targetIndex, obj, action, false);
        }

        public DropReorderMode GetReorderMode(DragEventArgs e)
        {
            // Valid image drags are placed next to existing items; any other data gets no
            // reordering.
            if (DragHelpers.IsValidImageDragIn(e.Data))
                return DropReorderMode.Adjacency;

            return DropReorderMode.Unsupported;
        }

        public Orientation ReorderOrientation
        {
            get { return Orientation.Horizontal; }
        }

        public double ReorderMargin
        {
            get { return 5; }
        }

        public Control GetTargetControl(DragEventArgs e)
        {
            ListBox control = (ListBox)e.Source;
            if (control == null)
                return null;

            Point pt = e.GetPosition(control);

            // Hit-tests the visual under the pointer, then climbs to its item container.
            DependencyObject obj = control.InputHitTest(pt) as DependencyObject;
            if (obj == null)
                return null;

            ListBoxItem item = WpfUtils.FindAncestor<ListBoxItem>(obj);
            if (item == null)
            {
                // The pointer is over empty space, such as past the end of a row, so the wrap
                // panel's closest index is used. A container is fetched only when that index is in
                // range, and an item with no generated container still gives null.
                VirtualizingItemPanel itemPanel = WpfUtils.FindChild<VirtualizingItemPanel>(control);
                int index = itemPanel.GetClosestIndex(pt);
                if ((index >= 0) && (index < control.Items.Count))
                    item = control.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
            }

            return item;
        }

        public Control GetAdjacentControl(DragEventArgs e, Control control, int delta)
        {
            ListBox listbox = (ListBox)e.Source;
            if (listbox == null)
                return null;

            // A null control comes from a GetTargetControl call that returned null (for example, a
            // drag below the end of a row).
            if (control == null)
            {
                // This is the horizontal-wrap item control, which means that this call
                // was originally for the GetTargetControl that returned null (because
                // of dragging below the end of a row).

                if (listbox.Items.Count == 0)
                    return null;

                // Return the final item as the proper replacement target
                return listbox.ItemContainerGenerator.ContainerFromIndex(listbox.Items.Count - 1) as Control;
            }

            // Example: an item at index 3 with delta -1 gives index 2; delta +1 from the last item
            // goes past Items.Count and returns null.
            int index = listbox.ItemContainerGenerator.IndexFromContainer(control) + delta;
            if ((index < 0) || (index >= listbox.Items.Count))
                return null;

            Control other = listbox.ItemContainerGenerator.ContainerFromIndex(index) as Control;
            if (other == null)
                return null;

            // In a horizontal-wrap mode, we don't have a vertical or horizontal orientation
            // so we need to make sure that the target we return is actually on the same
            // row
            Vector offset1 = VisualTreeHelper.GetOffset(control);
            Vector offset2 = VisualTreeHelper.GetOffset(other);

            // Rows are told apart by vertical offset. Items 100 high at Y 0 and Y 100 differ by
            // 100, which is not less than the height, so they are on different rows and null is
            // returned.
            if (Math.Abs(offset1.Y - offset2.Y) >= other.ActualHeight)
                return null;

            return other;
        }

        /// <summary>
        /// Expanding is not supported, so ExpandControl is never given work to do.
        /// </summary>
        public bool SupportsExpanding
        {
            get { return false; }
        }

        public void ExpandControl(Control control)
        {
        }
    }
}
