/*
 * Shows the exporter's export entries and lets the user open a target file, cancel one export or
 * all of them, or clean up the list. The Cache constructor binds the four commands and hooks
 * Loaded and Closing. Loaded restores the saved window position and points Entries at the cache
 * exporter's collection; Closing saves the position back. The per-entry commands find their entry
 * through the DataContext of the element that raised them, so they can be invoked from item
 * templates. Cancel all and Cleanup derive their enabled state from Entries.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Meldatec.Backend;
using Meldatec.Collections;

namespace Meldatec.UI.Dialogs
{
	public partial class ExportProgressDialog : Window
	{
		private Cache _cache;

		/// <summary>
		/// Defaults to null and is set in Loaded to the exporter's own collection, so bindings
		/// observe the changes the exporter makes to it.
		/// </summary>
		public static readonly DependencyProperty EntriesProperty = DependencyProperty.Register( "Entries", typeof( SynchronizedObservableCollection<ExportEntry> ), typeof( ExportProgressDialog ), new UIPropertyMetadata( (SynchronizedObservableCollection<ExportEntry>)null ) );

		public static readonly RoutedUICommand ShowCommand = new RoutedUICommand( "View the selected item", "ShowCommand", typeof( ExportProgressDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Cancel the selected export", "CancelCommand", typeof( ExportProgressDialog ) );
		public static readonly RoutedUICommand CancelAllCommand = new RoutedUICommand( "Cancel all pending exports", "CancelAllCommand", typeof( ExportProgressDialog ) );
		public static readonly RoutedUICommand CleanupCommand = new RoutedUICommand( "Remove all completed exports", "CleanupCommand", typeof( ExportProgressDialog ) );

		public ExportProgressDialog()
		{
			this.InitializeComponent();
		}

		public ExportProgressDialog( Cache cache )
		{
			this.InitializeComponent();
			_cache = cache;

			this.CommandBindings.Add( new CommandBinding( ExportProgressDialog.ShowCommand, this.ShowCommand_Executed, this.ShowCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( ExportProgressDialog.CancelCommand, this.CancelCommand_Executed, this.CancelCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( ExportProgressDialog.CancelAllCommand, this.CancelAllCommand_Executed, this.CancelAllCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( ExportProgressDialog.CleanupCommand, this.CleanupCommand_Executed, this.CleanupCommand_CanExecute ) );

			this.Loaded += new RoutedEventHandler( this.ExportProgressDialog_Loaded );
			this.Closing += new CancelEventHandler( this.ExportProgressDialog_Closing );
		}

		private void ExportProgressDialog_Loaded( object sender, RoutedEventArgs e )
		{
			// Uses the same "ExportProgressDialog" key that Closing writes, so the window reopens
			// where it was last closed.
			UserSettings.Instance.Positions["ExportProgressDialog"].Apply( this );

			Entries = _cache.Exporter.Entries;
		}

		private void ExportProgressDialog_Closing( object sender, CancelEventArgs e )
		{
			// The position is stored and the settings persisted on every close.
			UserSettings.Instance.Positions["ExportProgressDialog"] = new PositionData( this );
			UserSettings.Instance.Save();
		}

		public SynchronizedObservableCollection<ExportEntry> Entries
		{
			get { return (SynchronizedObservableCollection<ExportEntry>)GetValue( EntriesProperty ); }
			set { SetValue( EntriesProperty, value ); }
		}

		#region Show Command
		private void ShowCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			e.CanExecute = true;
		}

		private void ShowCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			// The entry comes from the DataContext of the element that raised the command; any
			// other DataContext makes this a no-op.
			ExportEntry entry = (e.OriginalSource as FrameworkElement).DataContext as ExportEntry;
			if (null == entry)
				return;

			try
			{
				// With UseShellExecute and the "open" verb, the file opens in whatever application
				// is associated with it. ErrorDialog lets the system show its own error dialog,
				// and any exception is swallowed.
				ProcessStartInfo startInfo = new ProcessStartInfo( entry.TargetFile );
				startInfo.ErrorDialog = true;
				startInfo.UseShellExecute = true;
				startInfo.Verb = "open";
				Process.Start( startInfo );
			}
			catch { }
		}
		#endregion

		#region Cancel Command
		private void CancelCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			e.CanExecute = true;
		}

		private void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			ExportEntry entry = (e.OriginalSource as FrameworkElement).DataContext as ExportEntry;

			_cache.Exporter.AbortExport( entry );
		}
		#endregion

		#region CancelAll Command
		/// <summary>
		/// Enabled only when at least one entry is InProgress or Pending; the loop stops at the
		/// first match.
		/// </summary>
		private void CancelAllCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			e.CanExecute = false;

			foreach (ExportEntry entry in Entries)
			{
				if ((ExportStatus.InProgress == entry.Status)
					|| (ExportStatus.Pending == entry.Status))
				{
					e.CanExecute = true;
					break;
				}
			}
		}

		private void CancelAllCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			_cache.Exporter.AbortAllExports();
		}
		#endregion

		#region CleanupCommand Command
		private void CleanupCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// Enabled whenever any entry exists, regardless of status; what gets removed is left
			// to Exporter.Cleanup.
			e.CanExecute = Entries.Count > 0;
		}

		private void CleanupCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			_cache.Exporter.Cleanup();
		}
		#endregion
	}
}
