using System;
using System.Windows;

namespace Meldatec.Diagnostics {
	/// <summary>
	/// Tells the user that the local database file could not be opened; the program exits
	/// after it is closed.
	/// </summary>
	public partial class DatabaseFailureDialog: Window {
		public DatabaseFailureDialog( string databaseFile ) {
			InitializeComponent( );

			fileTextBox.Text = databaseFile;
		}

		private void closeButton_Click( object sender, RoutedEventArgs e ) {
			Close( );
		}
	}
}
