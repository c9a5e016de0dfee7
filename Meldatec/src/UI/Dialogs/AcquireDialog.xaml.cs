/*
 * Gathers media files from a folder tree and imports them into a newly created album. The
 * constructor fills in the prompt, the path for a folder import and a default album name. Browse
 * changes the path, and Import is enabled only while Paths.IsPathValid accepts it. Import collects
 * files from each folder that ScavengeDialog.FindMediaFolders returns, adds the new album to the
 * cache and selects it on the main window. It then hands the files to ImportHelpers.TryImport,
 * whose result becomes the DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using TFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using TDialogResult = System.Windows.Forms.DialogResult;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// Imports every image and video found on a removable drive or in a folder, subfolders
	/// included, into a new album. A still-image device has no folder of its own here, so its
	/// pictures are imported from the folder the user chooses.
	/// </summary>
	public partial class AcquireDialog : Window
	{
		/// <summary>
		/// Set only by the second constructor, and the import command reads its Cache and
		/// AlbumsPage, so the dialog must be built that way before Import runs.
		/// </summary>
		private MainWindow _mainWindow;

		public static readonly RoutedUICommand BrowseCommand = new RoutedUICommand( "Choose the folder to import from", "BrowseCommand", typeof( AcquireDialog ) );
		public static readonly RoutedUICommand ImportCommand = new RoutedUICommand( "Import the images and videos", "ImportCommand", typeof( AcquireDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Cancel the import", "CancelCommand", typeof( AcquireDialog ) );

		public AcquireDialog()
		{
			this.InitializeComponent();

			this.CommandBindings.Add( new CommandBinding( AcquireDialog.BrowseCommand, this.BrowseCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( AcquireDialog.ImportCommand, this.ImportCommand_Executed, this.ImportCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( AcquireDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		public AcquireDialog( MainWindow mainWindow, ImportType type, string path )
			: this()
		{
			_mainWindow = mainWindow;

			if (type == ImportType.Folder)
			{
				this.SourceText.Text = String.Format( "Import the images and videos in {0} and its subfolders.", path );
				this.PathTextBox.Text = path;
			}
			else
			{
				this.SourceText.Text = String.Format( "Import the images and videos of the device {0}. Choose the folder where its pictures are.", path );
			}

			// Formats with the invariant culture, so the month name is English whatever the user's
			// locale.
			this.AlbumNameTextBox.Text = "Imported " + DateTime.Now.ToString( "MMMM d, yyyy", DateTimeFormatInfo.InvariantInfo );
		}

		private void BrowseCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			TFolderBrowserDialog dlg = new TFolderBrowserDialog();
			dlg.Description = "Select the folder to import from:";
			// Opens the folder browser at whatever path is currently typed.
			dlg.SelectedPath = this.PathTextBox.Text;
			if (dlg.ShowDialog() == TDialogResult.OK)
				this.PathTextBox.Text = dlg.SelectedPath;
		}

		private void ImportCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// WPF re-asks this as commands are requeried, so the Import button follows edits to
			// the path box.
			e.CanExecute = Paths.IsPathValid( this.PathTextBox.Text );
		}

		private void ImportCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			Cache cache = _mainWindow.Cache;
			LocalRoot root = cache.GetLocalRoot();
			// With no local root there is nothing to add an album to, so the command ends and the
			// dialog stays open.
			if (root == null)
				return;

			List<string> files = new List<string>();
			// The search runs on the UI thread, and the wait cursor covers it.
			this.Cursor = Cursors.Wait;
			foreach (string folder in ScavengeDialog.FindMediaFolders( this.PathTextBox.Text ))
			{
				string folderName;
				// Each media folder is expanded on its own, and the folder name it reports is not
				// used.
				files.AddRange( ImportHelpers.ExpandFiles( new string[] { folder }, out folderName ) );
			}
			this.Cursor = null;

			if (files.Count == 0)
			{
				TaskDialog.Show( this, "Nothing to import", "No images or videos were found in " + this.PathTextBox.Text + ".", "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Information );
				return;
			}

			LocalAlbum album = LocalAlbum.CreateDefault( root );
			// A blank or whitespace-only name keeps the name CreateDefault gave.
			string name = this.AlbumNameTextBox.Text.Trim();
			if (!String.IsNullOrEmpty( name ))
				album.Name = name;

			// If the cache refuses the album, the dialog closes as cancelled and nothing is
			// imported.
			if (cache.AddAlbum( album ) != CacheResult.Success)
			{
				this.DialogResult = false;
				this.Close();
				return;
			}

			// The new album and its first section are selected before the import, and both this
			// and the import rely on CreateDefault giving at least one section.
			_mainWindow.AlbumsPage.SelectedAlbum = album;
			_mainWindow.AlbumsPage.SelectedSection = album.Sections[0];

			this.DialogResult = ImportHelpers.TryImport( this, cache, album, album.Sections[0], null, files.ToArray(), false );
			this.Close();
		}

		private void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.DialogResult = false;
			this.Close();
		}
	}
}
