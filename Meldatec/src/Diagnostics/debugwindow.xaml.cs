/*
 * Diagnostics window for one user's local data. It can pack the database, delete cached
 * "Rendition-*" files, and compare rendition files on disk against an expected set, deleting the
 * extras after confirmation. Each action puts up a wait cursor and disables the window, then
 * restores both in a finally block so that an exception cannot leave the window locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

using Meldatec.Backend;
using Meldatec.Operations;

namespace Meldatec.Diagnostics
{
	public partial class DebugWindow : Window
	{
		/// <summary>
		/// Selects which user's database and file cache every button acts on.
		/// </summary>
		private long _userId;

		public DebugWindow(long userId)
		{
			InitializeComponent();

			_userId = userId;
		}

		private void PackButton_Click(object sender, RoutedEventArgs e)
		{
			// The window is disabled so that a second click cannot start another pack while this
			// one runs on the UI thread.
			Cursor = Cursors.Wait;
			ForceCursor = true;
			IsEnabled = false;

			try {
				DataManagement.PackDatabase(_userId);
			} finally {
				ForceCursor = false;
				Cursor = Cursors.Arrow;
				IsEnabled = true;
			}
		}

		private void ClearAllButton_Click(object sender, RoutedEventArgs e)
		{
			MessageBox.Show(this, "Not implemented");
		}
		
		private void ClearFilesButton_Click(object sender, RoutedEventArgs e)
		{
			MessageBoxResult result = MessageBox.Show(this, "Are you sure you want to clear all files? If imports/fullsize uploads are in progress they will FAIL!", "Meldatec Diagnostics", MessageBoxButton.YesNo);
			// Only an explicit No cancels; Yes goes ahead with the deletion.
			if (result == MessageBoxResult.No)
				return;

			string path = Paths.GetFileCachePath(_userId);

			Cursor = Cursors.Wait;
			ForceCursor = true;
			IsEnabled = false;

			try {
				// The check is on the parent of the cache path, so the scan runs only when that
				// parent exists.
				if (Directory.Exists(Path.GetDirectoryName(path))) {
					string[] files = Directory.GetFiles(path, "Rendition-*");
					foreach (string file in files) {
						// A file that cannot be deleted, for example one still in use, is skipped
						// so the others are still removed.
						try {
							File.Delete(file);
						} catch {}
					}
				}

			} finally {
				ForceCursor = false;
				Cursor = Cursors.Arrow;
				IsEnabled = true;
			}
		}

		private void FixLeaksButton_Click(object sender, RoutedEventArgs e)
		{
			string path = Paths.GetFileCachePath(_userId);

			Cursor = Cursors.Wait;
			ForceCursor = true;
			IsEnabled = false;

			try {
				Dictionary<string, long> filesNotOnDisk = new Dictionary<string,long>();
				List<string> filesNotInDB = new List<string>();
				List<string> renditionsOnDisk = new List<string>();

				if (Directory.Exists(Path.GetDirectoryName(path))) {
					renditionsOnDisk.AddRange(Directory.GetFiles(path, "Rendition-*"));

					// A disk file with a matching key in filesNotOnDisk is struck from it; any
					// other disk file is counted as unknown to the database.
					foreach (string file in renditionsOnDisk) {
						if (filesNotOnDisk.ContainsKey(file)) {
							filesNotOnDisk.Remove(file);
						} else
							filesNotInDB.Add(file);
					}
				}

				// The early return still passes through the finally block, which re-enables the
				// window.
				if (filesNotOnDisk.Count == 0 && filesNotInDB.Count == 0) {
					MessageBox.Show(this, "No file errors found.", "Meldatec Diagnostics");
					return;
				}

				StringBuilder report = new StringBuilder();
				report.AppendFormat("Report:\n");
				report.AppendFormat("{0} files found on disk that did not exist in the DB.\n", filesNotInDB.Count);
				report.AppendFormat("{0} missing files on disk that the DB thinks it has.\n", filesNotOnDisk.Count);
				report.Append("Do you want to fix these errors? (files will be deleted!)");

				MessageBoxResult choice = MessageBox.Show(this, report.ToString(), "Meldatec Diagnostics", MessageBoxButton.YesNo, MessageBoxImage.Error);
				
				if (choice == MessageBoxResult.No)
					return;

				// Only files unknown to the database are deleted; entries left in filesNotOnDisk
				// appear in the report but nothing acts on them.
				foreach (string file in filesNotInDB) {
					try {
						File.Delete(file);
					} catch {}
				}


			} finally {
				ForceCursor = false;
				Cursor = Cursors.Arrow;
				IsEnabled = true;
			}
		}
	}
}
