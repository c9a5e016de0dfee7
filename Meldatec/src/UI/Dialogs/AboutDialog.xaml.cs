/*
 * Code-behind for the about dialog. It copies Cache.ClientVersion into a dependency property that
 * the markup can bind to, and closes the dialog when its close handler runs.
 */
using System.Windows;

namespace Meldatec.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog
    {
        /// <summary>
        /// Registered with a null default; the real value arrives only when the constructor runs.
        /// </summary>
        public static readonly DependencyProperty VersionStringProperty = 
            DependencyProperty.Register("VersionString", typeof(string), typeof(AboutDialog), new UIPropertyMetadata(null));

        public AboutDialog()
        {
            InitializeComponent();
            // Read once at construction, so later changes to Cache.ClientVersion do not reach an
            // open dialog.
            VersionString = Cache.ClientVersion;
        }

        public string VersionString
        {
            get { return (string) GetValue(VersionStringProperty); }
            set { SetValue(VersionStringProperty, value); }
        }

        /// <summary>
        /// Closes without setting DialogResult.
        /// </summary>
        private void Close_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
