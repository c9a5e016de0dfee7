/*
 * The path box starts at the user's Pictures folder. Search walks the tree with FindMediaFolders
 * and lists every found folder as a ticked FolderEntry. Import is enabled only while at least one
 * entry is ticked. For each ticked folder it adds a new default album to the cache and passes the
 * folder to ImportHelpers.TryImport, aimed at that album's first section, then closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using TFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using TDialogResult = System.Windows.Forms.DialogResult;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// Mass import: finds the folders under a starting folder that hold images or videos, and
	/// imports each ticked folder into a new album named after it.
	/// </summary>
	public partial class ScavengeDialog : Window
	{
		/// <summary>
		/// One found folder in the list, ticked at first.
		/// </summary>
		public class FolderEntry : DependencyObject
		{
			/// <summary>
			/// The metadata default is true, so every found folder starts ticked. As a dependency
			/// property, a change to it notifies bindings.
			/// </summary>
			public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register( "IsChecked", typeof( bool ), typeof( FolderEntry ), new UIPropertyMetadata( true ) );

			public string Path { get; set; }

			public bool IsChecked
			{
				get { return (bool)GetValue( IsCheckedProperty ); }
				set { SetValue( IsCheckedProperty, value ); }
			}
		}

		/// <summary>
		/// The caller must set this before Import runs, since the import handler reads the local
		/// root and adds albums through it.
		/// </summary>
		public Cache Cache;

		public static readonly RoutedUICommand BrowseCommand = new RoutedUICommand( "Choose the folder to search", "BrowseCommand", typeof( ScavengeDialog ) );
		public static readonly RoutedUICommand SearchCommand = new RoutedUICommand( "Find the folders that hold images and videos", "SearchCommand", typeof( ScavengeDialog ) );
		public static readonly RoutedUICommand ImportCommand = new RoutedUICommand( "Import the ticked folders", "ImportCommand", typeof( ScavengeDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Close without importing", "CancelCommand", typeof( ScavengeDialog ) );

		public ScavengeDialog()
		{
			this.InitializeComponent();

			this.PathTextBox.Text = Environment.GetFolderPath( Environment.SpecialFolder.MyPictures );

			this.CommandBindings.Add( new CommandBinding( ScavengeDialog.BrowseCommand, this.BrowseCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( ScavengeDialog.SearchCommand, this.SearchCommand_Executed, this.SearchCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( ScavengeDialog.ImportCommand, this.ImportCommand_Executed, this.ImportCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( ScavengeDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		/// <summary>
		/// The folder and every folder below it that directly holds a file with a permitted
		/// extension. Folders that cannot be read are skipped.
		/// </summary>
		public static List<string> FindMediaFolders( string root )
		{
			// The walk is depth-first, using an explicit stack instead of recursion.
			List<string> result = new List<string>();
			Stack<string> pending = new Stack<string>();
			pending.Push( root );

			while (pending.Count > 0)
			{
				string folder = pending.Pop();
				// If reading a folder's files or subfolders throws IOException or
				// UnauthorizedAccessException, its subfolders are not searched. A folder already
				// added before the failure stays in the result.
				try
				{
					foreach (string file in Directory.GetFiles( folder ))
					{
						// GetExtension includes the dot, so "Photo.JPG" is checked as ".jpg".
						if (ApplicationSettings.IsPermittedExtension( System.IO.Path.GetExtension( file ).ToLowerInvariant() ))
						{
							// The loop stops at the first match, so a folder is listed once
							// however many media files it holds.
							result.Add( folder );
							break;
						}
					}

					// Children are pushed in reverse so they pop in their listed order. Children
					// A, B, C are pushed as C, B, A, and A's whole subtree is searched first.
					string[] children = Directory.GetDirectories( folder );
					for (int i = children.Length - 1; i >= 0; i--)
						pending.Push( children[i] );
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}

			return result;
		}

		private void BrowseCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			TFolderBrowserDialog dlg = new TFolderBrowserDialog();
			dlg.Description = "Select the folder to search for images and videos:";
			dlg.SelectedPath = this.PathTextBox.Text;
			if (dlg.ShowDialog() == TDialogResult.OK)
				this.PathTextBox.Text = dlg.SelectedPath;
		}

		private void SearchCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// Search is enabled only while the typed path passes Paths.IsPathValid.
			e.CanExecute = Paths.IsPathValid( this.PathTextBox.Text );
		}

		private void SearchCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			// The search runs on the UI thread, so the wait cursor shows while it blocks. Setting
			// the cursor to null afterwards restores the default.
			this.Cursor = Cursors.Wait;
			List<FolderEntry> entries = new List<FolderEntry>();
			foreach (string folder in FindMediaFolders( this.PathTextBox.Text ))
			{
				FolderEntry entry = new FolderEntry();
				entry.Path = folder;
				entries.Add( entry );
			}
			// Replacing ItemsSource discards the results of any earlier search.
			this.FoldersListBox.ItemsSource = entries;
			this.Cursor = null;

			if (entries.Count == 0)
			{
				TaskDialog.Show( this, "No folders found", "No images or videos were found in " + this.PathTextBox.Text + " or its subfolders.", "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Information );
			}
		}

		private void ImportCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// CanExecute starts false and stays false before any search, while ItemsSource is
			// null, or when every entry is unticked.
			e.CanExecute = false;

			IEnumerable<FolderEntry> entries = this.FoldersListBox.ItemsSource as IEnumerable<FolderEntry>;
			if (entries == null)
				return;

			foreach (FolderEntry entry in entries)
			{
				if (entry.IsChecked)
				{
					e.CanExecute = true;
					break;
				}
			}
		}

		private void ImportCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			LocalRoot root = this.Cache.GetLocalRoot();
			// Without a local root nothing is imported and the dialog stays open.
			if (root == null)
				return;

			// Each folder goes into its own new album, which the import renames after the folder.
			foreach (FolderEntry entry in (IEnumerable<FolderEntry>)this.FoldersListBox.ItemsSource)
			{
				if (!entry.IsChecked)
					continue;

				LocalAlbum album = LocalAlbum.CreateDefault( root );
				// If adding the album fails, that folder is skipped and the remaining ticked
				// folders still import.
				if (this.Cache.AddAlbum( album ) != CacheResult.Success)
					continue;

				// The album is added to the cache before the import is started into its first
				// section.
				ImportHelpers.TryImport( this, this.Cache, album, album.Sections[0], null, new string[] { entry.Path }, true );
			}

			this.DialogResult = true;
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
