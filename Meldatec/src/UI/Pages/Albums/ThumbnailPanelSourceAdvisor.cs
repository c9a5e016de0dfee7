/*
 * Lets the thumbnail ListBox act as a drag source for images. A drag can start only from an
 * element inside a ListBoxItem whose DataContext is a LocalImage. The drag carries an
 * ImagesDragReference built from the list's whole current selection, not from the element under
 * the pointer. SourceUI must be set to that ListBox before GetDataObject runs. Copy and Move are
 * offered, and FinishDrag takes no action for either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;

using Meldatec.ObjectModel;
using Meldatec.MediaService;
using Meldatec.UI.DragDrop;
using Meldatec.UI.Utilities;
using Meldatec.UI.Pages.Albums;
using Meldatec.UI.Controls;

namespace Meldatec.UI.Pages.Albums
{
    public class ThumbnailPanelSourceAdvisor : IDragSourceAdvisor
    {
        private UIElement _sourceUI;
        public UIElement SourceUI
        {
            get { return _sourceUI; }
            set { _sourceUI = value; }
        }

        public DragDropEffects SupportedEffects
        {
            get
            {
                return
                    DragDropEffects.Copy |
                    DragDropEffects.Move;
            }
        }

        public bool IsDraggable(UIElement dragElement)
        {
            // Climbs from the pressed visual to its containing item, so a press on a thumbnail's
            // inner image or border still counts.
            ListBoxItem item = WpfUtils.FindAncestor<ListBoxItem>(dragElement);
            return (item != null) && item.DataContext is LocalImage;
        }

        public DataObject GetDataObject(UIElement draggedElement)
        {
            ListBox list = _sourceUI as ListBox;

            Int64 albumID = 0;
            Int64 sectionID = 0;
            List<Int64> photoIDs = new List<long>();
            foreach (object item in list.SelectedItems)
            {
                LocalImage photo = item as LocalImage;
                // Album and section IDs are overwritten on each pass, so the reference carries
                // those of the last selected image, while photo IDs keep selection order.
                albumID = photo.AlbumID;
                sectionID = photo.SectionID;
                photoIDs.Add(photo.UniqueID);
            }

            // With nothing selected there is no payload, and null is returned instead of an empty
            // reference.
            if (photoIDs.Count == 0)
                return null;

            ImagesDragReference dragRef = new ImagesDragReference(albumID, sectionID, photoIDs.ToArray());

            DataObject obj = new DataObject();
            // The reference is stored under its format's name.
            obj.SetData(ImagesDragReference.DataFormat.Name, dragRef);
            return obj;
        }

        public void FinishDrag(UIElement draggedElement, DragDropEffects finalEffects)
        {
            if ((finalEffects & DragDropEffects.Move) == DragDropEffects.Move)
            {
                // The move itself is handled by the drop target
            }
        }
    }
}
