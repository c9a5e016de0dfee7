using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

using Meldatec.ObjectModel;

namespace Meldatec.UI
{
    /// <summary>
    /// Cut, copy and paste of items between sections and albums. Cut and Copy put the items on the
    /// clipboard (as an ImagesDragReference) and remember whether they are to be moved; Paste moves
    /// or copies them into the target section, as a drop of the same items would. Reset forgets
    /// them, so items of one signed-in cache are never pasted into another.
    /// </summary>
    public static class ClipboardHelpers
    {
        private static ImagesDragReference _items;
        private static ImageDragAction _action;

        public static void CutImages(Cache cache, LocalAlbum album, LocalSection section, List<LocalImage> images)
        {
            PutImages(album, section, images, ImageDragAction.Move);
        }

        public static void CopyImages(Cache cache, LocalAlbum album, LocalSection section, List<LocalImage> images)
        {
            PutImages(album, section, images, ImageDragAction.Copy);
        }

        private static void PutImages(LocalAlbum album, LocalSection section, List<LocalImage> images, ImageDragAction action)
        {
            long[] imageIds = new long[images.Count];
            for (int i = 0; i < images.Count; i++)
                imageIds[i] = images[i].UniqueID;

            ImagesDragReference items = new ImagesDragReference(album.UniqueID, section.UniqueID, imageIds);
            DataObject data = new DataObject();
            data.SetData(ImagesDragReference.DataFormat.Name, items);
            try
            {
                Clipboard.SetDataObject(data, false);
            }
            catch (ExternalException)
            {
                // The clipboard is held by another program; nothing is cut or copied.
                return;
            }

            _items = items;
            _action = action;
        }

        /// <summary>
        /// True while the clipboard still holds the items last cut or copied here.
        /// </summary>
        public static bool IsClipboardValid
        {
            get
            {
                if (_items == null)
                    return false;
                try
                {
                    return Clipboard.ContainsData(ImagesDragReference.DataFormat.Name);
                }
                catch (ExternalException)
                {
                    return false;
                }
            }
        }

        public static void PasteImages(MainWindow mainWindow, Cache cache, LocalAlbum album, LocalSection section)
        {
            if (!IsClipboardValid)
                return;

            ImagesDragReference items = _items;
            ImageDragAction action = _action;
            // Cut items leave their section, so they can be pasted once.
            if (action == ImageDragAction.Move)
                Reset();

            DragHelpers.HandleImageDragIn(mainWindow, cache, album, section, null,
                                          items.AlbumID, items.SectionID, items.ImageIDs, action);
        }

        /// <summary>
        /// Forgets the cut or copied items, so what is left of them on the clipboard can no
        /// longer be pasted. (Called from any thread, so it does not touch the clipboard.)
        /// </summary>
        public static void Reset()
        {
            _items = null;
        }

        public static void TryClear()
        {
            try
            {
                Clipboard.Clear();
            }
            catch (ExternalException)
            {
            }
        }

        public static void TrySetText(string text)
        {
            try
            {
                Clipboard.SetText(text);
            }
            catch (ExternalException)
            {
            }
        }
    }
}
