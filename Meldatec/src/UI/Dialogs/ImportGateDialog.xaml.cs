/*
 * The dialog is built either from a preimport result or from an action name and a byte count. The
 * constructors set the caption, the message and which buttons are visible, and each of the three
 * command handlers closes the dialog. The failed-files case shows Import only when some files
 * passed, and Import is the only way out that gives DialogResult true. Upgrade passes the session
 * cookie and the upgrade address to BrowserUtils.Launch and, like Cancel, gives false. The storage
 * message reads the space used from the cache's local root, so _cache must be set before
 * ShowCapacity runs.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Meldatec.Backend.Queues;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using MeldatecUtilities;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// The check before an import or copy that did not pass: it lists the files that cannot be
	/// imported and why, or tells that the item limit or the account's storage would be exceeded.
	/// Only the first case can go on (DialogResult true) with the files that passed.
	/// </summary>
	public partial class ImportGateDialog : Window
	{
		/// <summary>
		/// Both argument constructors set this before ShowCapacity or the Upgrade command reads it.
		/// The parameterless constructor leaves it null.
		/// </summary>
		private Cache _cache;

		public static readonly RoutedUICommand ImportCommand = new RoutedUICommand( "Import the files that passed the check", "ImportCommand", typeof( ImportGateDialog ) );
		public static readonly RoutedUICommand UpgradeCommand = new RoutedUICommand( "Add more storage to your account", "UpgradeCommand", typeof( ImportGateDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Cancel the import", "CancelCommand", typeof( ImportGateDialog ) );

		public ImportGateDialog()
		{
			this.InitializeComponent();

			// The bindings are added in the shared constructor, so both argument constructors,
			// which chain to it, get all three handlers.
			this.CommandBindings.Add( new CommandBinding( ImportGateDialog.ImportCommand, this.ImportCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( ImportGateDialog.UpgradeCommand, this.UpgradeCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( ImportGateDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		public ImportGateDialog( Cache cache, PreimportResult result )
			: this()
		{
			_cache = cache;

			switch (result.Status)
			{
				case PreimportStatus.ExceedsAccountCapacity:
					// "Import" is lower-cased into the caption, giving "Not enough storage space
					// to import".
					ShowCapacity( "Import", result.EstimatedSize );
					break;

				case PreimportStatus.ExceedsItemLimit:
					this.CaptionText.Text = "Too many items";
					this.MessageText.Text = String.Format( "An album can hold up to {0} items, and a section up to {1}. Import fewer files, or import them into another album or section.",
						CommonSettings.Client.AlbumMaximumImages, CommonSettings.Client.SectionMaximumImages );
					break;

				default:
					this.CaptionText.Text = "Some files cannot be imported";
					// The total is the failed files plus the passing ones. For example, 3 failed
					// and 7 passed gives "3 of the 10 files cannot be imported:".
					this.MessageText.Text = String.Format( "{0} of the {1} files cannot be imported:", result.FailedFiles.Count, result.FailedFiles.Count + result.Files.Count );
					this.FailedFilesListView.ItemsSource = result.FailedFiles;
					this.FailedFilesListView.Visibility = Visibility.Visible;
					// Import is made visible only when at least one file passed, since with none
					// there is nothing to go on with.
					if (result.Files.Count > 0)
						this.ImportButton.Visibility = Visibility.Visible;
					break;
			}
		}

		/// <summary>
		/// The storage check of an action (such as "Copy") that needs the given number of bytes.
		/// </summary>
		public ImportGateDialog( Cache cache, string action, long size )
			: this()
		{
			_cache = cache;

			ShowCapacity( action, size );
		}

		private void ShowCapacity( string action, long size )
		{
			// When there is no local root, nothing counts as used, so the whole capacity is
			// reported as free.
			long used = 0;
			LocalRoot root = _cache.GetLocalRoot();
			if (root != null)
				used = root.TotalSpaceUsed;

			// Free space is clamped at zero. With a capacity of 5 GB and 6 GB used, it shows 0
			// rather than a negative size.
			long free = Math.Max( 0, CommonSettings.User.Capacity - used );

			// The action is lower-cased for the caption, so "Copy" reads "Not enough storage space
			// to copy". The action must not be null.
			this.CaptionText.Text = "Not enough storage space to " + action.ToLowerInvariant();
			this.MessageText.Text = String.Format( "This needs {0}, but only {1} of your {2} of storage is free. Add more storage to your account, or free some space by deleting albums or items.",
				StringUtils.GetSizeString( size ), StringUtils.GetSizeString( free ), StringUtils.GetSizeString( CommonSettings.User.Capacity ) );
			this.UpgradeButton.Visibility = Visibility.Visible;
		}

		private void ImportCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			// Marking the command handled stops it from routing on to other bindings.
			e.Handled = true;

			this.DialogResult = true;
			this.Close();
		}

		private void UpgradeCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			BrowserUtils.Launch( BrowserUtils.UpgradeToPremiumUri, _cache.SessionCookie );

			// Even after opening the upgrade page, the dialog returns false, so the import or copy
			// does not go on from this dialog.
			this.DialogResult = false;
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
