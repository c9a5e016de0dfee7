/*
 * Shows the user IDs from Paths.GetUserIDs and returns the chosen ID and action to the caller
 * through the public UserID and Action fields. Those fields are set only on the paths that set
 * DialogResult to true, so read them only after the dialog reports success.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Meldatec.Diagnostics {
	public partial class DebugUserPicker: Window {
		/// <summary>
		/// Stays null after cancel or a declined delete.
		/// </summary>
		public long? UserID;
		public DebugUserAction Action;

		public DebugUserPicker( ) {
			InitializeComponent( );

			// populate the listbox with user ids
			PopulateUsers( );
		}

		void PopulateUsers( ) {
			long[] ids = Paths.GetUserIDs( );
			foreach ( long id in ids ) {
				userListBox.Items.Add( id );
			}

			// changing the contents of the listbox selects the first value, but doesn't generate a change
			// event. To make sure that our buttons get enabled, just generate one ourselves.
			userListBox_SelectionChanged( userListBox, null );
		}

		private void selectButton_Click( object sender, RoutedEventArgs e ) {
			if ( userListBox.SelectedItem == null )
				return;

			// The cast holds because PopulateUsers adds only long values to the list.
			long userID = (long)userListBox.SelectedItem;
			UserID = userID;
			Action = DebugUserAction.Select;
			DialogResult = true;
			Close( );
		}

		private void deleteButton_Click( object sender, RoutedEventArgs e ) {
			if ( userListBox.SelectedItem == null )
				return;

			MessageBoxResult res = MessageBox.Show( this, "Are you sure you want to delete this user? Any pending changes or fullsize uploads will be lost!", "Meldatec Diagnostics", MessageBoxButton.YesNo, MessageBoxImage.Question );
			// Answering No keeps the dialog open and leaves UserID and Action untouched.
			if ( res == MessageBoxResult.No )
				return;

			long userID = (long)userListBox.SelectedItem;
			UserID = userID;
			Action = DebugUserAction.Delete;
			DialogResult = true;
			Close( );
		}

		private void cancelButton_Click( object sender, RoutedEventArgs e ) {
			DialogResult = false;
			Close( );
		}

		/// <summary>
		/// PopulateUsers calls this directly with a null event argument, so it must not read e.
		/// </summary>
		private void userListBox_SelectionChanged( object sender, System.Windows.Controls.SelectionChangedEventArgs e ) {
			bool selected = userListBox.SelectedItem != null;
			selectButton.IsEnabled = selected;
			deleteButton.IsEnabled = selected;
		}
	}
}
