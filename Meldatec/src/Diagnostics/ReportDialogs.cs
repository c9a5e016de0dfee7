using System.Windows;
using System.Windows.Controls;

namespace Meldatec.Diagnostics
{
    /// <summary>
    /// Shown by Reporter for an error report that is not silent: the program met an error it
    /// cannot handle, and a report goes to the service while the dialog is up.
    /// </summary>
    public class FatalErrorDialog : Window
    {
        public FatalErrorDialog(ReportEvent e)
        {
            ReportDialogs.Build(this, "Meldatec has run into a problem it cannot handle. A report about it is being sent, so it can be fixed.");
        }
    }

    /// <summary>
    /// Shown by Reporter when the user's local database cannot be opened.
    /// </summary>
    public class DatabaseFailureDialog : Window
    {
        public DatabaseFailureDialog(string databaseFile)
        {
            ReportDialogs.Build(this, "Meldatec could not open its local database:\n" + databaseFile + "\n\nThe program cannot go on without it and will close.");
        }
    }

    internal static class ReportDialogs
    {
        // A message and an OK button that closes the window.
        public static void Build(Window window, string message)
        {
            Button ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 80, HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += delegate { window.Close(); };

            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            panel.Children.Add(ok);

            window.Title = "Meldatec";
            window.Width = 420;
            window.SizeToContent = SizeToContent.Height;
            window.ResizeMode = ResizeMode.NoResize;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Content = panel;
        }
    }
}
