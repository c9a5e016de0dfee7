/*
 * Lets the user pick some sections of an album and a target folder, then queues one export per
 * chosen section. The constructor starts from the saved last export path, or My Pictures when that
 * path is not valid. The Loaded handler selects either the section given to SelectOnly or all of
 * them. Export checks the album with CommonCommands.PreWriteCommand, creates the folder and saves
 * it as the new last path. It then builds an ExportEntry per selected section under album and
 * section subfolders, registers it and starts the cache's section export.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Meldatec.Backend;
using Meldatec.ObjectModel;
using TFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using TDialogResult = System.Windows.Forms.DialogResult;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// Exports the sections of the album that is the DataContext into a folder, through the
	/// cache's section export; the exports window shows the progress.
	/// </summary>
	public partial class AlbumExportDialog : Window
	{
		private Cache _cache;
		/// <summary>
		/// Null means every section. It is read only in the Loaded handler, so a SelectOnly call
		/// made after construction but before the dialog shows still takes effect.
		/// </summary>
		private LocalSection _onlySection;

		public static readonly RoutedUICommand BrowseCommand = new RoutedUICommand( "Choose the folder to export to", "BrowseCommand", typeof( AlbumExportDialog ) );
		public static readonly RoutedUICommand ExportCommand = new RoutedUICommand( "Export the selected sections", "ExportCommand", typeof( AlbumExportDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Cancel the export", "CancelCommand", typeof( AlbumExportDialog ) );

		public AlbumExportDialog()
		{
			this.InitializeComponent();

			this.CommandBindings.Add( new CommandBinding( AlbumExportDialog.BrowseCommand, this.BrowseCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( AlbumExportDialog.ExportCommand, this.ExportCommand_Executed, this.ExportCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( AlbumExportDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		public AlbumExportDialog( Cache cache )
			: this()
		{
			_cache = cache;

			string path = UserSettings.Instance.Local.LastExportPath;
			if (!Paths.IsPathValid( path ))
				path = Environment.GetFolderPath( Environment.SpecialFolder.MyPictures );
			this.PathTextBox.Text = path;

			this.Loaded += new RoutedEventHandler( this.AlbumExportDialog_Loaded );
		}

		/// <summary>
		/// Selects only this section when the dialog opens; otherwise every section is selected.
		/// </summary>
		public void SelectOnly( LocalSection section )
		{
			_onlySection = section;
		}

		private void AlbumExportDialog_Loaded( object sender, RoutedEventArgs e )
		{
			if (_onlySection != null)
				this.SectionsListBox.SelectedItems.Add( _onlySection );
			else
				this.SectionsListBox.SelectAll();
		}

		/// <summary>
		/// Every character not allowed in a file name becomes an underscore, then surrounding
		/// spaces are trimmed, so "Trip: Day 1?" becomes "Trip_ Day 1_". An empty or all-space name
		/// gives an empty string, and Path.Combine then returns the parent folder itself.
		/// </summary>
		private static string MakeFolderName( string name )
		{
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace( c, '_' );
			return name.Trim();
		}

		private void BrowseCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			TFolderBrowserDialog dlg = new TFolderBrowserDialog();
			dlg.Description = "Select the directory to export to:";
			dlg.SelectedPath = this.PathTextBox.Text;
			dlg.ShowNewFolderButton = true;
			if (dlg.ShowDialog() == TDialogResult.OK)
				this.PathTextBox.Text = dlg.SelectedPath;
		}

		private void ExportCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// Only checks that some path text exists. Whether the folder can be created is found
			// out when Export runs.
			e.CanExecute = this.SectionsListBox.SelectedItems.Count > 0 && this.PathTextBox.Text.Trim().Length > 0;
		}

		private void ExportCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			LocalAlbum album = this.DataContext as LocalAlbum;
			// PreWriteCommand decides whether this album may be exported now. When it returns
			// false the dialog stays open.
			if (!CommonCommands.PreWriteCommand( _cache, this, album, "export" ))
				return;

			string folder = this.PathTextBox.Text.Trim();
			// A folder that cannot be created leaves the dialog open with the error shown.
			if (!Paths.EnsureDirectoryExists( folder ))
			{
				TaskDialog.Show( this, "Cannot export to this folder", "The folder " + folder + " could not be created.", "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error );
				return;
			}

			// Saved before any export starts, so the next dialog opens at this folder even if an
			// export later fails.
			UserSettings.Instance.Local.LastExportPath = folder;
			UserSettings.Instance.Save();

			ExportImageMode imageMode = this.ImageWebRadioButton.IsChecked == true ? ExportImageMode.Web : ExportImageMode.Full;
			ExportVideoMode videoMode = this.VideoStillRadioButton.IsChecked == true ? ExportVideoMode.Still : ExportVideoMode.Video;
			string albumFolder = Path.Combine( folder, MakeFolderName( album.Name ) );

			// Walking album.Sections rather than the selection starts the exports in the album's
			// section order.
			foreach (LocalSection section in album.Sections)
			{
				if (!this.SectionsListBox.SelectedItems.Contains( section ))
					continue;

				// The section export writes its files into the folder the target names, so the
				// target ends with a separator.
				string target = Path.Combine( albumFolder, MakeFolderName( section.Name ) ) + Path.DirectorySeparatorChar;
				ExportEntry entry = new ExportEntry( album, section, target, imageMode, videoMode );
				// The entry is handed to the exporter before the cache's section export for it
				// begins.
				_cache.Exporter.BeginExport( entry );
				_cache.ExportSection( section, entry );
			}

			this.DialogResult = true;
			this.Close();

			// Owner is read after Close. The exports window opens only when MainWindow owned the
			// dialog.
			MainWindow mainWindow = this.Owner as MainWindow;
			if (mainWindow != null)
				mainWindow.ShowExportsDialog();
		}

		private void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.DialogResult = false;
			this.Close();
		}
	}
}
