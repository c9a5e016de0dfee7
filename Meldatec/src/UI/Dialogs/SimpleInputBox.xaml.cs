/*
 * Asks the user for one line of text in a modal window and returns it. The static Show creates the
 * window, sets its owner, title, message and starting text, then blocks until the window closes.
 * The edited text comes back only when the Continue handler has set DialogResult to true; Cancel
 * or any other way of closing returns the caller's default unchanged. Message and Value are stored
 * as dependency properties, so they can take part in WPF data binding.
 */
using System.Windows;

namespace Meldatec.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for SimpleInputBox.xaml
    /// </summary>
    public partial class SimpleInputBox : Window
    {

        #region Dependency Properties

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(SimpleInputBox),
            new UIPropertyMetadata(null));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(SimpleInputBox),
            new UIPropertyMetadata(null));

        #endregion

        #region Constructors

        public SimpleInputBox()
        {
            InitializeComponent();
        }
        #endregion

        #region Public Properties

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        #endregion

        #region Public Methods

        public static string Show(Window owner, string title, string message, string defaultValue)
        {
            SimpleInputBox dialog = new SimpleInputBox();
            dialog.Owner = owner;
            dialog.Title = title;
            dialog.Message = message;
            dialog.Value = defaultValue;

            // ShowDialog blocks the caller until the window closes and returns the dialog's
            // result.
            bool? result = dialog.ShowDialog();

            // Both null and false count as cancelled: with a default of "abc" and the typed text
            // "xyz", cancelling returns "abc".
            if (result == null || !result.Value)
                return defaultValue;
            else
                return dialog.Value;
        }
        #endregion

        #region Event Handlers

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting true is the only path by which Show returns the edited Value.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting false makes Show discard any edits and return the default.
            DialogResult = false;
            Close();
        }

        #endregion
    }
}
