using System;
using System.Text;
using System.Windows;
using Meldatec.MediaService;

namespace Meldatec.Diagnostics {
	/// <summary>
	/// Tells the user that an error is being reported, with the report's message, errors and
	/// exceptions under Details. Reporter shows it while it sends the report.
	/// </summary>
	public partial class FatalErrorDialog: Window {
		public FatalErrorDialog( ReportEvent e ) {
			InitializeComponent( );

			StringBuilder details = new StringBuilder( );
			if ( e.Events != null && e.Events.Length > 0 && e.Events[0].log_msg != null ) {
				details.AppendLine( e.Events[0].log_msg );
			}
			if ( e.Errors != null ) {
				foreach ( ErrorItem error in e.Errors ) {
					details.AppendLine( );
					details.AppendLine( error.src_function + ": " + error.description );
				}
			}
			if ( e.Exceptions != null ) {
				foreach ( ExceptionItem exception in e.Exceptions ) {
					details.AppendLine( );
					details.AppendLine( exception.function_name + ": " + exception.exception_class );
					details.AppendLine( exception.stack_trace );
				}
			}
			detailsTextBox.Text = details.ToString( );
		}

		private void closeButton_Click( object sender, RoutedEventArgs e ) {
			Close( );
		}
	}
}
