/*
 * Implements the app's user commands for albums, sections, images, exports, media previews, links
 * and groups as static helpers that the main window and dialogs call. Each command confirms with
 * the user through a task dialog or a modal dialog, then hands the change to the window's cache
 * and updates the albums page selection to match. Deleting works in two tiers: items outside the
 * recycle album can go to the trash or straight to purgatory, while items already in the recycle
 * album can only be purged. Commands that need the network first call PreOnlineCommand, and
 * commands that change an album first call PreWriteCommand, so the command can stop early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI.Dialogs;
using Meldatec.UI.Dialogs.MusicLibrary;
using Meldatec.Utilities;
using TWindow = System.Windows.Window;
using TSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using TDialogResult = System.Windows.Forms.DialogResult;
using TWindowInteropHelper = System.Windows.Interop.WindowInteropHelper;
using TNativeWindow = System.Windows.Forms.NativeWindow;

namespace Meldatec.UI
{
    public static class CommonCommands
    {
        /// <summary>
        /// Number of days shown in the delete prompts as the recovery window, for example "recover
        /// it from the trash for 14 days".
        /// </summary>
        private const int RecycleBinTime = 14;
        
        /// <summary>
        /// Uses the main window as the owner of the prompt; see the overload below for how the
        /// answer is read.
        /// </summary>
        public static bool PreOnlineCommand(Cache cache, string action)
        {
            return PreOnlineCommand(cache, MainWindow.FindMainWindow(), action);
        }

        /// <summary>
        /// Returns false only when the user picks Cancel (id 2). Try Connecting, Ignore, and
        /// closing the dialog with no button all start a connectivity test and return true. When
        /// the cache is already active, no prompt is shown.
        /// </summary>
        public static bool PreOnlineCommand(Cache cache, TWindow owner, string action)
        {
            if (!cache.IsActive)
            {
                // prompt user to go online
                TaskDialogResult result = TaskDialog.Show(owner, "This feature requires a connection", "In order to " + action + " you must be connected to the internet.",
                    "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, true,
                    new TaskDialogButtonData(0, "Try Connecting", "Meldatec will attempt to go online.", true),
                    new TaskDialogButtonData(1, "Ignore and Open Anyway"),
                    new TaskDialogButtonData(2, "Cancel", false, true));
                // A null ButtonData (dialog dismissed without a button) is not treated as Cancel,
                // so the command still goes ahead.
                if (result.ButtonData != null && result.ButtonData.Value == 2) return false;
                Connectivity.BeginTestNow();
                return true;
            }

            return true;
        }

        /// <summary>
        /// Returns false for a null album without looking up a window; otherwise the main window
        /// owns any warning.
        /// </summary>
        public static bool PreWriteCommand(Cache cache, LocalAlbum album, string action)
        {
            if (album == null) return false;
            return PreWriteCommand(cache, MainWindow.FindMainWindow(), album, action);
        }
        
        /// <summary>
        /// An album that is not present locally blocks the write: it is selected on the albums page
        /// so it gets loaded, the user is told to retry, and false is returned.
        /// </summary>
        public static bool PreWriteCommand(Cache cache, TWindow owner, LocalAlbum album, string action)
        {
            if (album == null) return false;
            if (!album.IsPresent)
            {
                // select this album so it loads
                if (owner is MainWindow)
                    ((MainWindow)owner).AlbumsPage.SelectedAlbum = album;
                else
                {
                    // When the owner is some other window, the main window is found separately,
                    // and the selection is skipped if no main window exists.
                    var window = MainWindow.FindMainWindow();
                    if (window != null)
                        window.AlbumsPage.SelectedAlbum = album;
                }
                TaskDialog.Show(owner, "Please wait until the album has been retrieved", "In order to " + action + " the album must be retrieved. Please wait until it is done and try again.",
                    "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the new album only when the dialog result is exactly true; a false or null
        /// result returns null and the selection is left alone.
        /// </summary>
        public static LocalAlbum AddAlbum(MainWindow mainWindow)
        {
            var dialog = new NewAlbumDialog(mainWindow.Cache);
            dialog.Owner = mainWindow;
            var result = dialog.ShowDialog();
            if (result == true)
            {
                mainWindow.AlbumsPage.SelectedAlbum = dialog.Album;
                // Relies on a newly created album having at least one section, so the first one
                // can be selected.
                mainWindow.AlbumsPage.SelectedSection = dialog.Album.Sections[0];

                return dialog.Album;
            }

            return null;
        }

        /// <summary>
        /// The two dialogs use different button sets. The recycle-album dialog offers only ids 0
        /// (purge) and 1 (cancel). The normal dialog offers 0 (trash), 2 (purge) and 1 (cancel). Id
        /// 2 then overrides the default mode chosen by branch. Returns true only when the cache
        /// reports Success.
        /// </summary>
        public static bool RemoveAlbum(MainWindow mainWindow, LocalAlbum album)
        {
            DeleteMode mode;
            TaskDialogResult result;
            if (album.AlbumType == AlbumType.Recycle)
            {
                // already in recycle bin
                string caption = string.Format("Permanently Delete Album '{0}'", album.Name);
                string text = string.Format("Are you sure you want to delete this album? You will not be able to get it back!");
                mode = DeleteMode.ToPurgatory;
                result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, false,
                    new TaskDialogButtonData(0, null, "Delete Forever", true),
                    new TaskDialogButtonData(1, null, "Cancel", false, true));
            }
            else
            {
                // ask before deleting
                string caption = string.Format("Delete Album '{0}'", album.Name);
                string text = string.Format("Are you sure you want to delete this album? You will be able to recover it from the trash for {0} days.", RecycleBinTime);
                mode = DeleteMode.ToTrash;
                result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Question, true,
                    new TaskDialogButtonData(0, "Move to Trash", true),
                    new TaskDialogButtonData(2, "Delete Forever"),
                    new TaskDialogButtonData(1, "Cancel", false, true));
            }

            // Closing the dialog without a button counts the same as Cancel.
            if (result.ButtonData == null || result.ButtonData.Value == 1) return false;
            if (result.ButtonData.Value == 2) mode = DeleteMode.ToPurgatory;

            // The listing's selection moves to the next album before the cache removes this one.
            mainWindow.AlbumsPage.albumListing.SelectNextAlbum(album);

            var cacheResult = mainWindow.Cache.RemoveAlbum(album, mode);

            return cacheResult == CacheResult.Success;
        }
        
        /// <summary>
        /// Builds a default section under the local root, adds it through the cache, and selects it
        /// only when the add succeeds; on any other cache result nothing is selected and null is
        /// returned.
        /// </summary>
        public static LocalSection AddSection(MainWindow mainWindow, LocalAlbum album)
        {
            LocalSection section = LocalSection.CreateDefault(mainWindow.Cache.GetLocalRoot(), album);
            CacheResult result = mainWindow.Cache.AddSection(album, section);
            if (result != CacheResult.Success)
                return null;
            
            mainWindow.AlbumsPage.SelectedAlbum = album;
            mainWindow.AlbumsPage.SelectedSection = section;
            return section;
        }

        /// <summary>
        /// Follows the same button scheme as RemoveAlbum: id 2 turns a trash delete into a purge,
        /// and id 1 or no button cancels. Unlike album removal, it does not change the selection
        /// first.
        /// </summary>
        public static bool RemoveSection(MainWindow mainWindow, LocalAlbum album, LocalSection section)
        {
            DeleteMode mode;
            TaskDialogResult result;
            if (album.AlbumType == AlbumType.Recycle)
            {
                // once something is in the recycle bin, we can't put it in a "deeper" level of the recycle bin
                Debug.Assert(album.Sections.Count == 1, "We only support 1 section per recycle bin at this time");
                string caption = string.Format("Permanently Delete Section '{0}'", section.Name);
                string text = string.Format("Are you sure you want to delete this section? You will not be able to get it back!");
                mode = DeleteMode.ToPurgatory;
                result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, false,
                    new TaskDialogButtonData(0, null, "Delete Forever", true),
                    new TaskDialogButtonData(1, null, "Cancel", false, true));
            }
            else
            {
                // ask before deleting
                string caption = string.Format("Move Section '{0}' to Recycle Bin", section.Name);
                string text = string.Format("Are you sure you want to delete this section? You will be able to recover it from the recycle bin for {0} days.", RecycleBinTime);
                mode = DeleteMode.ToTrash;
                result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Question, true,
                    new TaskDialogButtonData(0, "Move to Recycle Bin", true),
                    new TaskDialogButtonData(2, "Delete Forever"),
                    new TaskDialogButtonData(1, "Cancel", false, true));
            }

            if (result.ButtonData == null || result.ButtonData.Value == 1) return false;
            if (result.ButtonData.Value == 2) mode = DeleteMode.ToPurgatory;
            
            // The cache gets the owning album as well as the section, and the chosen mode decides
            // between trash and purge.
            var cacheResult = mainWindow.Cache.RemoveSection(album, section, mode);

            return cacheResult == CacheResult.Success;
        }   

        /// <summary>
        /// Same as the callback variant with no callback.
        /// </summary>
        public static bool RemoveImages(MainWindow mainWindow, LocalAlbum album, LocalSection section, params LocalImage[] images) 
        {
            return RemoveImagesWithCallback(mainWindow, null, album, section, images);
        }

        /// <summary>
        /// Called after the user confirms and before the cache removes the images.
        /// </summary>
        public delegate void PreRemoveCallback();
        /// <summary>
        /// Builds singular or plural wording from the image count; for example, three images give
        /// the caption "Move 3 Images to Recycle Bin". The callback runs only after a confirming
        /// choice, so a cancelled dialog never calls it.
        /// </summary>
        public static bool RemoveImagesWithCallback(MainWindow mainWindow, PreRemoveCallback preDeleteCallback, LocalAlbum album, LocalSection section, params LocalImage[] images)
        {
            DeleteMode mode;
            TaskDialogResult result;
            // Suffix appended to "Image" in the captions; empty for a single image.
            string s = (images.Length > 1 ? "s" : string.Empty);
            if (album.AlbumType == AlbumType.Recycle)
            {
                // already in recycle bin
                string caption = string.Format("Permanently Delete {0} Image{1}", images.Length, s);
                string text;
                if (images.Length > 1)
                {
                    text = string.Format("Are you sure you want to delete these images? You will not be able to get them back!");
                }
                else
                {
                    text = string.Format("Are you sure you want to delete this image? You will not be able to get it back!");
                }
                mode = DeleteMode.ToPurgatory;
                result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, false,
                    new TaskDialogButtonData(0, null, "Delete Forever", true),
                    new TaskDialogButtonData(1, null, "Cancel", false, true));
            }
            else
            {
                // ask before deleting
                string caption = string.Format("Move {0} Image{1} to Recycle Bin", images.Length, s);
                string text;
                if (images.Length > 1)
                {
                    text = string.Format("Are you sure you want to delete these images? You will be able to recover them from the recycle bin for {0} days.", RecycleBinTime);
                }
                else
                {
                    text = string.Format("Are you sure you want to delete this image? You will be able to recover it from the recycle bin for {0} days.", RecycleBinTime);
                }
                
                mode = DeleteMode.ToTrash;
                result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Question, true,
                    new TaskDialogButtonData(0, "Move to Recycle Bin", true),
                    new TaskDialogButtonData(1, "Cancel", false, true));
            }

            if (result.ButtonData == null || result.ButtonData.Value == 1) return false;
            if (result.ButtonData.Value == 2) mode = DeleteMode.ToPurgatory;

            // Runs before RemoveImages, so the caller can react while the images are still in the
            // section.
            if (preDeleteCallback != null) preDeleteCallback.Invoke();

            var cacheResult = mainWindow.Cache.RemoveImages(section, images, mode);

            return cacheResult == CacheResult.Success;
        }

        /// <summary>
        /// Purges the whole recycle album after one confirmation. Section 0 is kept and only its
        /// images are purged, while every later section is purged entirely. For example, with four
        /// sections, sections 1 to 3 are removed and section 0 is emptied.
        /// </summary>
        public static void EmptyRecycleBin(MainWindow mainWindow)
        {
            string caption = "Permanently Delete Sections and Images";
            string text = string.Format("Are you sure you want to empty your recycle bin? You will not be able to get the contents back!");
            var result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, false,
                new TaskDialogButtonData(0, null, "Empty Recycle Bin", true),
                new TaskDialogButtonData(1, null, "Cancel", false, true));
            if (result.ButtonData == null || result.ButtonData.Value == 1) return;

            var localRoot = mainWindow.Cache.GetLocalRoot();
            // Without a local root there is no recycle album to empty, so the command quietly does
            // nothing.
            if (localRoot == null) return;

            var recycleAlbum = localRoot.RecycleAlbum;

            // empty recycle bin
            List<LocalSection> deletedSections = new List<LocalSection>(recycleAlbum.Sections.Count - 1);
            for (int i = 1; i < recycleAlbum.Sections.Count; ++i)
                deletedSections.Add(recycleAlbum.Sections[i]);
            // Individual cache results are ignored; every section is attempted.
            foreach (LocalSection section in deletedSections)
                mainWindow.Cache.RemoveSection(recycleAlbum, section, DeleteMode.ToPurgatory);

            mainWindow.Cache.RemoveImages(recycleAlbum.Sections[0], recycleAlbum.Sections[0].Images.ToArray(), DeleteMode.ToPurgatory);
        }

        /// <summary>
        /// The year in the prompt comes from the album's end date, and it is the year the restored
        /// album is filed under.
        /// </summary>
        public static bool UndeleteAlbum(MainWindow mainWindow, LocalAlbum album)
        {
            DateTime dt = album.EndDate;
            int year = dt.Year;

            string caption = string.Format("Undelete Album '{0}'", album.Name);
            string text = string.Format("Are you sure you want to undelete this album? It will be moved to the year {0}.", year);
            var result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Question, false,
                new TaskDialogButtonData(0, null, "Restore from Trash", true),
                new TaskDialogButtonData(1, null, "Cancel", false, true));
            if (result.ButtonData == null || result.ButtonData.Value == 1) return false;

            // move
            ObjectChange[] changes;
            // The type change is made inside an UpdateContext so it is recorded, and the recorded
            // changes are copied out before the context is disposed. The DeletedDate reset happens
            // after the copy, so it is not part of the changes array passed to UpdateAlbum.
            using (var ctx = new UpdateContext(album))
            {
                album.AlbumType = AlbumType.User;
                changes = ctx.Changes.ToArray();
            }
            album.DeletedDate = null;

            var localRoot = mainWindow.Cache.GetLocalRoot();
            // Albums are re-sorted before the cache update so the listing reflects the album's new
            // type and position.
            localRoot.SortAlbums();

            var cacheResult = mainWindow.Cache.UpdateAlbum(album, changes);

            mainWindow.AlbumsPage.SelectedAlbum = album;
            // Both calls are made so the page's selected album and the listing's visible selection
            // agree.
            mainWindow.AlbumsPage.albumListing.EnsureSelected(album);

            return cacheResult == CacheResult.Success;
        }

        /// <summary>
        /// Restores a section by moving it into a freshly created album. If the section sits
        /// directly in the recycle album, the new album takes the section's name. Otherwise it
        /// takes the name and dates of the album the section was in.
        /// </summary>
        public static bool UndeleteSection(MainWindow mainWindow, LocalAlbum album, LocalSection section)
        {
            var localRoot = mainWindow.Cache.GetLocalRoot();

            string initialAlbumName;
            if (album == localRoot.RecycleAlbum)
                initialAlbumName = section.Name;
            else
                initialAlbumName = album.Name;

            string caption = string.Format("Undelete Section '{0}'", section.Name);
            string text = string.Format("Are you sure you want to undelete this section? It will be moved to an album with the name of '{0}'.", initialAlbumName);
            var result = TaskDialog.Show(mainWindow, caption, text, "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Question, false,
                new TaskDialogButtonData(0, null, "Restore from Trash", true),
                new TaskDialogButtonData(1, null, "Cancel", false, true));
            if (result.ButtonData == null || result.ButtonData.Value == 1) return false;

            // create new album
            LocalAlbum targetAlbum = LocalAlbum.CreateDefault(localRoot);
            targetAlbum.Name = initialAlbumName;
            targetAlbum.InFamilyGroup = false;
            targetAlbum.InFriendsGroup = false;
            targetAlbum.Description = section.Description;
            if (album != localRoot.RecycleAlbum)
            {
                targetAlbum.StartDate = album.StartDate;
                targetAlbum.EndDate = album.EndDate;
            }
            // Failure to add the album stops the command before anything is moved, so the section
            // stays where it was.
            var cacheResult = mainWindow.Cache.AddAlbum(targetAlbum);
            if (cacheResult != CacheResult.Success)
            {
                Debug.Fail("Failed to add the new album.");
                return false;
            }

            localRoot.SortAlbums();

            // move the section from the old album to the new one
            cacheResult = mainWindow.Cache.MoveSection(album, targetAlbum, section, null);
            if (cacheResult == CacheResult.Failure)
            {
                Debug.Fail("Failed to move the section to a new album.");
                return false;
            }

            // remove the default empty section
            cacheResult = mainWindow.Cache.RemoveSection(targetAlbum, targetAlbum.Sections[0], DeleteMode.ToPurgatory);
            if (cacheResult == CacheResult.Failure)
            {
                Debug.Fail("Failed to remove the default empty section");
                return false;
            }

            // Dates are recomputed from the moved content, which matters most when the section
            // came straight from the recycle album and no dates were copied.
            mainWindow.Cache.RedateAlbum(targetAlbum);

            // select the new album
            mainWindow.AlbumsPage.SelectedAlbum = targetAlbum;
            mainWindow.AlbumsPage.SelectedSection = targetAlbum.Sections[0];

            return true;
        }

        /// <summary>
        /// All of the import work happens inside the modal dialog; the return value only reports
        /// whether it closed with a true result.
        /// </summary>
        public static bool Import(MainWindow mainWindow, ImportType type, string path)
        {
            var dlg = new AcquireDialog(mainWindow, type, path);
            dlg.Owner = mainWindow;
            var result = dlg.ShowDialog();
            if (result == true)
            {
                return true;
            }

            return false;
        }

        public static bool Export(MainWindow mainWindow, LocalAlbum album)
        {
            return Export(mainWindow, album, null);
        }

        /// <summary>
        /// A non-null section limits the dialog's selection to that section; otherwise the album's
        /// data context is used as shown.
        /// </summary>
        public static bool Export(MainWindow mainWindow, LocalAlbum album, LocalSection section)
        {
            var dlg = new AlbumExportDialog(mainWindow.Cache);
            dlg.Owner = mainWindow;
            dlg.DataContext = album;
            if (section != null) dlg.SelectOnly(section);
            var result = dlg.ShowDialog();
            if (result == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exports one image to a user-chosen file. Videos use Normal for Still and Original for
        /// Video. Images use Normal for Web and Original for Full. Any other mode keeps Original.
        /// If the chosen rendition is missing, Normal is used, and false is returned only when that
        /// is missing too.
        /// </summary>
        public static bool Export(MainWindow mainWindow, LocalAlbum album, LocalSection section, ExportImageMode imageMode, ExportVideoMode videoMode, LocalImage image)
        {
            ImageRenditionType renditionType = ImageRenditionType.Original;
            if (image.IsVideo)
            {
                switch (videoMode)
                {
                    case ExportVideoMode.Still:
                        renditionType = ImageRenditionType.Normal;
                        break;
                    case ExportVideoMode.Video:
                        renditionType = ImageRenditionType.Original;
                        break;
                }
            }
            else
            {
                switch (imageMode)
                {
                    case ExportImageMode.Web:
                        renditionType = ImageRenditionType.Normal;
                        break;
                    case ExportImageMode.Full:
                        renditionType = ImageRenditionType.Original;
                        break;
                }
            }

            LocalImageRendition rendition;
            if (renditionType == ImageRenditionType.Normal)
                rendition = image.NormalRendition;
            else
                rendition = image.FullRendition;

            if (rendition == null)
                rendition = image.NormalRendition; // fall back

            if (rendition == null)
                return false; // something is terribly wrong, no renditions

            // Extension is taken from the rendition actually being exported, not from the original
            // file.
            string extension = FileUtils.MediaTypeToExtension(rendition.MediaType, true);

            var dlg = new TSaveFileDialog();
            dlg.AddExtension = true;
            dlg.DereferenceLinks = true;
            string lastPath = UserSettings.Instance.Local.LastExportPath;
            // The remembered export folder is used only while it is still a valid path; otherwise
            // the user's Pictures folder is used.
            if (!Paths.IsPathValid(lastPath)) lastPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            dlg.InitialDirectory = lastPath;
            dlg.OverwritePrompt = true;
            dlg.Title = "Export file to...";
            dlg.ValidateNames = true;
            // Builds a filter whose first entry matches only the export extension and whose second
            // accepts any file.
            dlg.Filter = string.Format("{0} Files (*{0})|*{0}|All Files (*.*)|*.*", extension);
            dlg.FilterIndex = 0;
            // Suggests the original file's name with its extension replaced; for example, an
            // original "beach.png" exported as a ".jpg" rendition is suggested as "beach.jpg".
            dlg.FileName = Path.ChangeExtension(Path.GetFileName(image.OriginalFilename), extension);
            var result = dlg.ShowDialog(mainWindow);
            // Dismissing the dialog still returns true; false is reserved for an image with no
            // usable rendition.
            if (result == false || result == null)
                return true;

            // the user has chosen a file to export to, save the last export path setting
            string path = dlg.FileName;
            UserSettings.Instance.Local.LastExportPath = Path.GetDirectoryName(path);
            // The folder is saved at once, so the next single or multi-image export starts there.
            UserSettings.Instance.Save();

            ExportEntry entry = new ExportEntry(album, section, image, path, imageMode, videoMode);
            // The entry is registered and the exports dialog is shown before the copy starts, so
            // the finish call below reports on an entry the exporter already tracks.
            mainWindow.Cache.Exporter.BeginExport(entry);
            mainWindow.ShowExportsDialog();

            // When the file cache holds the rendition, the file is copied straight to the target
            // and the result is reported at once. Otherwise the cache's own export handles the
            // entry.
            FileBin bin = mainWindow.Cache.FileCache[rendition];
            if (bin != null)
            {
                entry.Size = bin.GetFileSize(rendition);
                bool success = bin.CopyTo(rendition.ImageID, rendition.UniqueID, path);
                mainWindow.Cache.Exporter.OnEntryFinished(entry, success);
            }
            else
            {
                mainWindow.Cache.ExportImage(image, entry);
            }

            return true;
        }

        /// <summary>
        /// A single image goes to the single-file overload, which lets the user pick a file name.
        /// More than one image asks for a folder instead and names each file from its original
        /// name.
        /// </summary>
        public static bool Export(MainWindow mainWindow, LocalAlbum album, LocalSection section, ExportImageMode imageMode, ExportVideoMode videoMode, params LocalImage[] images)
        {
            if (images.Length == 1)
                return Export(mainWindow, album, section, imageMode, videoMode, images[0]);

            string exportFolder = null;
            var dlg = new TFolderBrowserDialog();
            dlg.Description = "Select the directory to export to:";
            dlg.RootFolder = Environment.SpecialFolder.Desktop;
            string initialPath = UserSettings.Instance.Local.LastExportPath;
            if (!Paths.IsPathValid(initialPath)) initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            dlg.SelectedPath = initialPath;
            dlg.ShowNewFolderButton = true;
            // The folder browser needs a native owner, so one is looked up from the WPF window's
            // handle.
            TWindowInteropHelper interopHelper = new TWindowInteropHelper(mainWindow);
            if (dlg.ShowDialog(TNativeWindow.FromHandle(interopHelper.Handle)) == TDialogResult.OK)
            {
                initialPath = dlg.SelectedPath;
                // A selected folder that no longer exists returns false and leaves the remembered
                // path unchanged.
                if (!Directory.Exists(initialPath))
                {
                    return false;
                }

                UserSettings.Instance.Local.LastExportPath = initialPath;
                UserSettings.Instance.Save();
                exportFolder = initialPath;
            }
            else
            {
                // Cancelling the folder browser counts as a normal outcome and returns true.
                return true;
            }

            if (exportFolder == null)
            {
                return false;
            }

            // Each image gets the same rendition choice and fallback as the single-file export. An
            // image with no rendition at all returns false partway through, after the earlier
            // images have already been queued.
            foreach (LocalImage image in images)
            {
                ImageRenditionType renditionType = ImageRenditionType.Original;
                if (image.IsVideo)
                {
                    switch (videoMode)
                    {
                        case ExportVideoMode.Still:
                            renditionType = ImageRenditionType.Normal;
                            break;
                        case ExportVideoMode.Video:
                            renditionType = ImageRenditionType.Original;
                            break;
                    }
                }
                else
                {
                    switch (imageMode)
                    {
                        case ExportImageMode.Web:
                            renditionType = ImageRenditionType.Normal;
                            break;
                        case ExportImageMode.Full:
                            renditionType = ImageRenditionType.Original;
                            break;
                    }
                }

                LocalImageRendition rendition;
                if (renditionType == ImageRenditionType.Normal)
                    rendition = image.NormalRendition;
                else
                    rendition = image.FullRendition;

                if (rendition == null)
                    rendition = image.NormalRendition; // fall back

                if (rendition == null)
                    return false; // something is terribly wrong, no renditions

                string extension = FileUtils.MediaTypeToExtension(rendition.MediaType, true);

                // The target is the export folder plus the original file name with the rendition's
                // extension.
                string path = Path.Combine(exportFolder, Path.ChangeExtension(Path.GetFileName(image.OriginalFilename), extension));
                ExportEntry entry = new ExportEntry(album, section, image, path, imageMode, videoMode);
                mainWindow.Cache.Exporter.BeginExport(entry);
                // Called for every image in the loop, not only once.
                mainWindow.ShowExportsDialog();

                FileBin bin = mainWindow.Cache.FileCache[rendition];
                if (bin != null)
                {
                    entry.Size = bin.GetFileSize(rendition);
                    bool success = bin.CopyTo(rendition.ImageID, rendition.UniqueID, path);
                    mainWindow.Cache.Exporter.OnEntryFinished(entry, success);
                }
                else
                {
                    mainWindow.Cache.ExportImage(image, entry);
                }
            }

            return true;
        }

        /// <summary>
        /// Stops quietly on a null cache or clip, when the online prompt is cancelled, or when the
        /// music library reports that no preview is available yet.
        /// </summary>
        public static void PreviewAudioClip(Cache cache, TWindow owner, LocalAudioClip clip)
        {
            if (cache == null || clip == null) return;

            if (!PreOnlineCommand(cache, owner, "preview audio")) return; // go online

            if (MusicLibrary.AlertNoPreviewIfNotConverted(null, clip)) return;

            var dlg = new AudioPreviewDialog(cache, clip);
            dlg.Owner = owner;
            try
            {
                dlg.ShowDialog();
            }
            catch
            {
            }
        }

        /// <summary>
        /// How PreviewVideo plays a video: through a local player launch or through the web preview
        /// dialog.
        /// </summary>
        private enum PlayType
        {
            WindowsMedia,
            Quicktime,
            Web,
        }

        /// <summary>
        /// Launches the local file when it exists and its type maps to a local player. Otherwise,
        /// or when the local launch falls through, it shows the web preview, which needs service
        /// IDs, an uploaded original and a connection.
        /// </summary>
        public static bool PreviewVideo(MainWindow mainWindow, LocalImage image)
        {
            if (File.Exists(image.OriginalFilename))
            {
                // type is the preferred playback and alt is the one to use offline; both start at
                // Web, so file types not listed below always go to the web preview.
                PlayType type = PlayType.Web;
                PlayType alt = PlayType.Web;
                var rendType = FileUtils.FileNameToMediaType(image.OriginalFilename);
                switch (rendType)
                {
                    case RenditionMediaType.AVI:
                    case RenditionMediaType.MKV:
                    case RenditionMediaType.RM:
                    case RenditionMediaType.WMV:
                    case RenditionMediaType.MPG:
                    case RenditionMediaType.M4V:
                    case RenditionMediaType.ASF:
                        type = PlayType.WindowsMedia;
                        break;
                    case RenditionMediaType.MOV:
                    case RenditionMediaType.MPEG2:
                    case RenditionMediaType.MPEG4:
                    case RenditionMediaType.Webclip:
                        type = PlayType.Quicktime;
                        break;
                }

                // portrait videos cannot be played by windows media or quicktime, use the web preview
                if (image.VideoOrientation != 0)
                {
                    alt = type;
                    type = PlayType.Web;
                }

                // change to alternate format if we're offline
                if (type == PlayType.Web && !mainWindow.Cache.IsActive)
                {
                    // When no local type matched, alt is still Web, so the web path runs even
                    // while offline.
                    type = alt;
                }

                try
                {
                    // Both local types start the file through its shell association, so the
                    // default handler registered for the extension plays it. A successful start
                    // returns true right away.
                    switch (type)
                    {
                        case PlayType.Quicktime:
                            System.Diagnostics.Process.Start(image.OriginalFilename);
                            return true;
                        case PlayType.WindowsMedia:
                            System.Diagnostics.Process.Start(image.OriginalFilename);
                            return true;
                    }
                }
                catch
                {
                    // If the launch throws, an Open With prompt is tried, then an error message.
                    // In both cases execution goes on to the web preview below.
                    try
                    {
                        NativeMethods.OpenAs(image.OriginalFilename);
                    }
                    catch
                    {
                        TaskDialog.Show(mainWindow, "Unable to Launch Video", "There was a problem launching your video player. Please ensure that files of type '" + Path.GetExtension(image.OriginalFilename) + "' are associated with an application.",
                            "Meldatec", TaskDialogButtons.OK);
                    }
                }
            }

            long albumId;
            long sectionId;
            long imageId;
            // The local album, section and image IDs are turned into service IDs through the work
            // queue. All three must exist before the web preview can address the video.
            using (DataConnection c = DataConnection.FromThreadContext(mainWindow.Cache.DataCache))
            {
                var albumIds = mainWindow.Cache.WorkQueue.GetServiceIDs<LocalAlbum>(c, image.AlbumID);
                var sectionIds = mainWindow.Cache.WorkQueue.GetServiceIDs<LocalSection>(c, image.SectionID);
                var imageIds = mainWindow.Cache.WorkQueue.GetServiceIDs<LocalImage>(c, image.UniqueID);
                if (!albumIds[0].HasValue || !sectionIds[0].HasValue || !imageIds[0].HasValue)
                {
                    TaskDialog.Show(mainWindow, "Website Not Yet Updated", "The album or section this video is in are not yet up to date. Please wait until your website is up to date before attempting to view the video.",
                        "Meldatec Video Preview", TaskDialogButtons.OK, TaskDialogIcon.Error);
                    return false;
                }

                albumId = albumIds[0].Value;
                sectionId = sectionIds[0].Value;
                imageId = imageIds[0].Value;
            }

            // Even with service IDs, a video whose original was not uploaded cannot be previewed.
            // The message depends on whether the upload is still pending in the full-size queue.
            if (image.OriginalNotUploaded)
            {
                bool isUploading = mainWindow.Cache.FullSizeQueue.IsPending(image.UniqueID);
                string text;
                if (isUploading)
                {
                    text = "Please wait until the video been uploaded before attempting to view.";
                }
                else
                {
                    text = "The video file was never uploaded. You may need to upload the video again.";
                }

                TaskDialog.Show(mainWindow, "Video Not Available", text, "Meldatec Video Preview", TaskDialogButtons.OK, TaskDialogIcon.Error);
                return false;
            }

            // The online check comes after the local checks, so the connection prompt is shown
            // only when a preview is otherwise possible.
            if (!PreOnlineCommand(mainWindow.Cache, mainWindow, "preview video")) return false; // go online if needed

            VideoPreviewDialog dlg = new VideoPreviewDialog(mainWindow.Cache, image, albumId, sectionId, imageId);
            TWindowInteropHelper interopHelper = new TWindowInteropHelper(mainWindow);
            // The preview dialog is owned through the main window's native handle.
            dlg.ShowDialog(TNativeWindow.FromHandle(interopHelper.Handle));
            return true;
        }

        /// <summary>
        /// Returns true only when the style picker closes with a true result; a null or false
        /// result returns false.
        /// </summary>
        public static bool ChangeAlbumStyle(MainWindow mainWindow, LocalAlbum album)
        {
            LocalRoot root = mainWindow.Cache.GetLocalRoot();
            if (root == null)
            {
                Debug.Fail();
                return false;
            }

            var dlg = new StylePickerDialog(mainWindow, root, album);
            dlg.Owner = mainWindow;
            bool? result = dlg.ShowDialog();
            if (!result.HasValue) return false;
            return result.Value;
        }

        /// <summary>
        /// An album without a service ID has not reached the service yet, so no link can be built
        /// and the user is told to try later.
        /// </summary>
        public static bool ExternalLink(MainWindow mainWindow, LocalAlbum album)
        {
            LocalRoot root = mainWindow.Cache.GetLocalRoot();
            if (root == null)
            {
                Debug.Fail();
                return false;
            }

            if (album.ServiceID == null)
            {
                TaskDialog.Show(mainWindow, "Website Not Up to Date", "You cannot get a link to this album until it has been uploaded to the service. Please try again later.",
                    "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                return false;
            }
            
            // Builds the link from the account's user ID, the album's system password and its
            // service ID.
            string link = BrowserUtils.GetIsolatedUri(root.UserID, album.SystemPassword, album.ServiceID.Value);
            var result = TaskDialog.Show(mainWindow, "External Link", "Please copy and paste the following URL:\n" + link,
                    "Meldatec External Link", TaskDialogButtons.None, TaskDialogIcon.None, true,
                    new TaskDialogButtonData(0, "Copy to Clipboard", true),
                    new TaskDialogButtonData(1, "Close", false, true));
            // Only the Copy button (id 0) touches the clipboard: it is cleared first, then the
            // link is set. Closing or dismissing still returns true.
            if (result.ButtonData != null && result.ButtonData.Value == 0)
            {
                ClipboardHelpers.TryClear();
                ClipboardHelpers.TrySetText(link);
            }

            return true;
        }

        /// <summary>
        /// The online prompt is always owned by the main window, while the dialog gets both the
        /// main window and the given owner. A cancelled prompt returns false without opening the
        /// dialog.
        /// </summary>
        public static bool CreateGroup(MainWindow mainWindow, TWindow owner)
        {
            if (!PreOnlineCommand(mainWindow.Cache, mainWindow, "create a group")) return false; // go online if needed
            CreateGroupDialog dlg = new CreateGroupDialog(mainWindow, owner);
            dlg.ShowDialog();
            return true;
        }

        /// <summary>
        /// Same flow as CreateGroup, with the group ID passed to the edit dialog.
        /// </summary>
        public static bool EditGroup(MainWindow mainWindow, TWindow owner, long groupId)
        {
            if (!PreOnlineCommand(mainWindow.Cache, mainWindow, "edit a group")) return false; // go online if needed
            EditGroupDialog dlg = new EditGroupDialog(mainWindow, owner, groupId);
            dlg.ShowDialog();
            return true;
        }
    }
}
