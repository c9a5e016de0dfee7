/*
 * Edits the network part of UserSettings.Instance in a window. Setup copies the stored values into
 * the controls, or blanks them when no settings exist. Save_Click checks the custom port and both
 * proxy fields and stops at the first bad one with an error dialog and that field selected. Only
 * when all pass does it write the values into the settings object, creating it if absent, then
 * saves and closes. ResetDefaults_Click replaces the settings with a fresh object, saves at once
 * and refreshes the controls while the window stays open; Cancel_Click closes without writing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Meldatec
{
    public partial class NetworkTools : Window
    {
        public NetworkTools()
        {
            InitializeComponent();
            Setup();
        }

        private void Setup()
        {
            NetworkSettings settings = UserSettings.Instance.NetworkSettings;
            if (settings == null)
            {
                ForceHttpsCheckBox.IsChecked = false;
                UseSmallPacketsCheckBox.IsChecked = false;
                CustomPortTextBox.Text = string.Empty;
                HttpProxyTextBox.Text = string.Empty;
                HttpsProxyTextBox.Text = string.Empty;
            }
            else
            {
                ForceHttpsCheckBox.IsChecked = settings.ForceHttps;
                UseSmallPacketsCheckBox.IsChecked = settings.UseSmallData;
                // A null port shows as an empty box, which Save_Click reads back as null.
                CustomPortTextBox.Text = (settings.CustomPort.HasValue ? settings.CustomPort.Value.ToString() : string.Empty);
                HttpProxyTextBox.Text = settings.HttpProxy;
                HttpsProxyTextBox.Text = settings.HttpsProxy;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Marks the routed click handled so it does not bubble further to parent elements.
            e.Handled = true;

            string customPortText = CustomPortTextBox.Text.Trim();
            int? customPort = null;
            if (!string.IsNullOrEmpty(customPortText))
            {
                int port;
                // The range is inclusive and the text is trimmed first: " 8080 " is accepted,
                // while 79, 60001 or non-numeric text opens the dialog and returns without saving
                // anything.
                if (int.TryParse(customPortText, out port) && port >= 80 && port <= 60000)
                {
                    customPort = port;
                }
                else
                {
                    UI.TaskDialog.Show(this, "Invalid Custom Port", "The custom port must be a value from 80 to 60000. Please contact support for detailed instructions.", "Meldatec", UI.TaskDialogButtons.OK, UI.TaskDialogIcon.Error);
                    CustomPortTextBox.Focus();
                    CustomPortTextBox.SelectAll();
                    return;
                }
            }
            
            string httpProxyText = HttpProxyTextBox.Text.Trim();
            string httpsProxyText = HttpsProxyTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(httpProxyText) && !System.Text.RegularExpressions.Regex.IsMatch(httpProxyText, @"^[A-Za-z0-9\-\.]+:\d+$"))
            {
                UI.TaskDialog.Show(this, "Invalid HTTP Proxy", "The proxy address must be in the format of <host name>:<port>. Example: example.microsoft.com:8080", "Meldatec", UI.TaskDialogButtons.OK, UI.TaskDialogIcon.Error);
                HttpProxyTextBox.Focus();
                HttpProxyTextBox.SelectAll();
                return;
            }
            if (!string.IsNullOrEmpty(httpsProxyText) && !System.Text.RegularExpressions.Regex.IsMatch(httpsProxyText, @"^[A-Za-z0-9\-\.]+:\d+$"))
            {
                UI.TaskDialog.Show(this, "Invalid HTTPS Proxy", "The proxy address must be in the format of <host name>:<port>. Example: example.microsoft.com:8080", "Meldatec", UI.TaskDialogButtons.OK, UI.TaskDialogIcon.Error);
                HttpsProxyTextBox.Focus();
                HttpsProxyTextBox.SelectAll();
                return;
            }

            NetworkSettings settings = UserSettings.Instance.NetworkSettings;
            if (settings == null)
            {
                settings = new NetworkSettings();
                UserSettings.Instance.NetworkSettings = settings;
            }
            // IsChecked is a nullable bool; an indeterminate box counts as false.
            settings.ForceHttps = ForceHttpsCheckBox.IsChecked ?? false;
            settings.UseSmallData = UseSmallPacketsCheckBox.IsChecked ?? false;
            settings.CustomPort = customPort;
            // Empty proxy text is stored as null rather than as an empty string.
            settings.HttpProxy = (string.IsNullOrEmpty(httpProxyText) ? null : httpProxyText);
            settings.HttpsProxy = (string.IsNullOrEmpty(httpsProxyText) ? null : httpsProxyText);

            UserSettings.Instance.Save();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The reset is saved immediately, so pressing Cancel afterwards does not undo it.
            UserSettings.Instance.NetworkSettings = new NetworkSettings();
            UserSettings.Instance.Save();
            Setup();
        }
    }
}
