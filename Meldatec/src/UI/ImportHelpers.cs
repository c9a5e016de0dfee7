using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;

using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.ObjectModel;
using Meldatec.UI.Dialogs;
using MeldatecUtilities;

namespace Meldatec.UI
{
    public static class ImportHelpers
    {
        /// <summary>
        /// Imports the passed-in files if pre-write commands succeed.
        /// Handles auto-renaming and directories of files.
        /// </summary>
        /// <param name="ownerWindow">Owner Window (used for gating dialog and restore from backup)</param>
        /// <param name="cache">Current cache</param>
        /// <param name="targetAlbum">Album to Import Into</param>
        /// <param name="targetSection">Section to Import Into</param>
        /// <param name="fileNames">Files or Folders to Import</param>
        /// <param name="renameAlbumToFolder">Rename the Album to the Folder Name of the import</param>
        public static bool TryImport(Window ownerWindow, Cache cache, LocalAlbum targetAlbum, LocalSection targetSection, int? targetOrdinal, string[] fileNames, bool renameAlbumToFolder)
        {
            // When the pre-write check fails, this returns false before files are expanded or the
            // album is renamed, so the album is left untouched.
            if (!CommonCommands.PreWriteCommand(cache, ownerWindow, targetAlbum, "add items"))
                return false;

            string folderName;

            //handle directory import
            string[] expandedFilenames = ExpandFiles(fileNames, out folderName);

            // Having nothing importable, such as empty input or a folder with no permitted files,
            // counts as success.
            if (expandedFilenames.Length == 0)
            {
                return true;
            }

            // folderName is set only when exactly one entry was passed and it resolved to a
            // directory, so a multi-file drop never renames the album.
            if (renameAlbumToFolder && folderName != null)
            {
                using (UpdateContext ctx = new UpdateContext(targetAlbum))
                {
                    targetAlbum.Name = folderName;
                    cache.UpdateAlbum(targetAlbum, ctx.Changes.ToArray());
                }
            }

            Importer importer = cache.Importer;
            PreimportResult result = importer.PreimportFiles(targetAlbum, targetSection, expandedFilenames);
            if (result.Status == PreimportStatus.Success)
            {
                importer.ImportFiles(targetAlbum, targetSection, targetOrdinal, result, false);
                return true;
            }
            else
            {
                // When the pre-check reports problems, the same preimport result is imported only
                // if the user accepts the gate dialog. Cancelling or closing the dialog returns
                // false.
                bool? value = new ImportGateDialog(cache, result) { Owner = ownerWindow }.ShowDialog();
                if (value == true && value.HasValue)
                {
                    importer.ImportFiles(targetAlbum, targetSection, targetOrdinal, result, false);
                    return true;
                }
                return false; //User Chose Not To/Could Not Import
            }
        }

        /// <summary>
        /// Expands directory uris into a list of all "valid" direct children. No recursion.
        /// </summary>
        public static string[] ExpandFiles(string[] fileNames, out string folderName)
        {
            folderName = null;

            if (fileNames == null || fileNames.Length == 0)
                return new string[0];

            List<string> expandedFilenames = new List<string>();

            //if only a single directory is being dropped, we handle it specially
            if (fileNames.Length == 1)
            {
                try
                {
                    // A single shortcut is replaced by its target and written back into the
                    // caller's array, so a shortcut to a folder expands like the folder itself. If
                    // resolving fails, the name stays as it was.
                    if (Path.GetExtension(fileNames[0]).ToLowerInvariant() == ".lnk")
                    {
                        using (MeldatecUtilities.ShellLink link = new MeldatecUtilities.ShellLink(fileNames[0]))
                           fileNames[0] = link.Target;
                    }
                }
                catch
                { };

                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(fileNames[0]);

                    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        folderName = Path.GetFileName(fileNames[0]);
                        // Only direct children whose names match a permitted extension are taken,
                        // with no recursion into subfolders. The exact extension check below still
                        // runs on them.
                        fileNames = GetDirectory(fileNames[0]);
                    }
                }
                catch
                { };
            }

            string[] permittedExtensions = ApplicationSettings.PermittedExtensions;

            Dictionary<string, string> extensions = new Dictionary<string, string>(permittedExtensions.Length);

            foreach (string ext in permittedExtensions)
            {
                // Keys are "." plus each permitted extension, so "jpg" becomes ".jpg", matching
                // the lower-cased result of Path.GetExtension. The values are unused because the
                // dictionary only serves as a set.
                extensions["." + ext] = null;
            }

            string extension;
            FileAttributes permissions;

            foreach (string fileName in fileNames)
            {

                permissions = File.GetAttributes(fileName);

                // we don't currently do anything with directories dropped in. 
                if ((permissions & FileAttributes.Directory) == FileAttributes.Directory)
                    continue; //shortcuts and the like.

                extension = Path.GetExtension(fileName).ToLowerInvariant();
                if (extensions.ContainsKey(extension))
                {
                    expandedFilenames.Add(fileName);
                }
            }

            // An ordinal case-insensitive sort gives a stable import order, for example "a.jpg"
            // before "B.jpg".
            expandedFilenames.Sort(StringComparer.OrdinalIgnoreCase);

            return expandedFilenames.ToArray();
        }

        private static string[] GetDirectory(string path)
        {
            List<string> files = new List<string>();

            foreach (string ext in ApplicationSettings.PermittedExtensions)
            {
                files.AddRange(Directory.GetFiles(path, string.Format("*.{0}", ext)));
            }

            return files.ToArray();
        }
    }
}
