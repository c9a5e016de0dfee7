/*
 * Builds and runs a modal message window. The private constructor fills the text blocks, the
 * details expander and the icon, and splits the buttons into a command-link list and a
 * plain-button list. The dialog fills its single result object from Button_Click when a button is
 * pressed. Every public Show overload passes its arguments down to the full Show, which creates
 * the dialog, picks its owner and placement, blocks in ShowDialog and returns that result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Meldatec.UI
{
    /// <summary>
    /// A message window with a main instruction, optional text and details, a system icon, and
    /// buttons: custom TaskDialogButtonData shown as command links or as plain buttons, followed
    /// by the standard buttons. Show returns which button was chosen; closing the window without
    /// a choice leaves ButtonData null and StandardButton None.
    /// </summary>
    public partial class TaskDialog : Window
    {
        /// <summary>
        /// Filled only by Button_Click and returned by Show after the window closes, so a dialog
        /// closed without a click gives the object's initial values.
        /// </summary>
        private readonly TaskDialogResult _result = new TaskDialogResult();

        private TaskDialog(string caption, string text, string title, string detailsHeader, string details,
            TaskDialogButtons buttons, TaskDialogIcon icon, bool useCommandLinks, TaskDialogButtonData[] buttonData)
        {
            // The named elements used below are created here; they are null before this call.
            InitializeComponent();

            Title = title;
            CaptionTextBlock.Text = caption;
            ContentTextBlock.Text = text;
            // A null or empty text collapses the block, so no empty gap is left under the caption.
            ContentTextBlock.Visibility = String.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

            // Only a null details hides the expander; an empty string still shows it with an empty
            // text box.
            if (details != null)
            {
                DetailsExpander.Header = detailsHeader;
                DetailsTextBox.Text = details;
                DetailsExpander.Visibility = Visibility.Visible;
            }

            // None, and any value the switch does not list, gives no icon, and the image is
            // collapsed.
            Icon systemIcon = GetSystemIcon(icon);
            if (systemIcon != null)
                IconImage.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            else
                IconImage.Visibility = Visibility.Collapsed;

            // A null array is treated as empty so that Array.Exists and AddRange below do not
            // throw.
            buttonData = buttonData ?? new TaskDialogButtonData[0];
            // When any custom button is the default, the OK button is not made the default. For
            // example, Show with only OK and no custom buttons makes OK the default.
            bool hasDefault = Array.Exists(buttonData, b => b.IsDefault);
            List<TaskDialogButtonData> plainButtons = new List<TaskDialogButtonData>();
            // With command links the custom buttons go to the CommandLinks list and the plain row
            // holds only the standard buttons; otherwise the custom buttons come first in the
            // plain row.
            if (useCommandLinks)
                CommandLinks.ItemsSource = buttonData;
            else
                plainButtons.AddRange(buttonData);
            // The flags are tested bitwise, so OK | Cancel adds both, OK first. None adds neither,
            // so with no custom buttons the window can only be closed.
            if ((buttons & TaskDialogButtons.OK) != 0)
                plainButtons.Add(new TaskDialogButtonData(TaskDialogButtons.OK, "OK", "OK", !hasDefault));
            if ((buttons & TaskDialogButtons.Cancel) != 0)
                plainButtons.Add(new TaskDialogButtonData(TaskDialogButtons.Cancel, "Cancel", "Cancel"));
            Buttons.ItemsSource = plainButtons;
        }

        private static Icon GetSystemIcon(TaskDialogIcon icon)
        {
            switch (icon)
            {
                case TaskDialogIcon.Information: return SystemIcons.Information;
                case TaskDialogIcon.Question: return SystemIcons.Question;
                case TaskDialogIcon.Warning: return SystemIcons.Warning;
                case TaskDialogIcon.Error: return SystemIcons.Error;
                default: return null;
            }
        }

        /// <summary>
        /// A standard button reports itself in StandardButton, a custom one in ButtonData. A
        /// cancel button is closed by the window's own cancel handling.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clicked Button is taken from the event's source, and its DataContext is the
            // button data it shows; any other source, or a button without such data, is ignored.
            Button button = e.OriginalSource as Button;
            TaskDialogButtonData data = (button != null) ? button.DataContext as TaskDialogButtonData : null;
            if (data == null)
                return;

            _result.Button = data;
            if (data.IsButtonValue)
                _result.StandardButton = data.Button;
            else
                _result.ButtonData = data;

            // Setting DialogResult closes the window. For a cancel button the choice is still
            // recorded before the window closes.
            if (!button.IsCancel)
                DialogResult = true;
        }

        #region Show

        public static TaskDialogResult Show(DependencyObject owner, string caption, string text, string title)
        {
            return Show(owner, caption, text, title, TaskDialogButtons.OK);
        }

        public static TaskDialogResult Show(DependencyObject owner, string caption, string text, string title, TaskDialogButtons buttons)
        {
            return Show(owner, caption, text, title, buttons, TaskDialogIcon.None);
        }

        public static TaskDialogResult Show(DependencyObject owner, string caption, string text, string title, TaskDialogButtons buttons, TaskDialogIcon icon)
        {
            // A null details header and details keep the expander hidden.
            return Show(owner, caption, text, title, null, null, buttons, icon, false);
        }

        public static TaskDialogResult Show(DependencyObject owner, string caption, string text, string title, TaskDialogButtons buttons, TaskDialogIcon icon,
            bool useCommandLinks, params TaskDialogButtonData[] buttonData)
        {
            return Show(owner, caption, text, title, null, null, buttons, icon, useCommandLinks, buttonData);
        }

        public static TaskDialogResult Show(DependencyObject owner, string caption, string text, string title, string detailsHeader, string details,
            TaskDialogButtons buttons, TaskDialogIcon icon)
        {
            return Show(owner, caption, text, title, detailsHeader, details, buttons, icon, false);
        }

        public static TaskDialogResult Show(DependencyObject owner, string caption, string text, string title, string detailsHeader, string details,
            TaskDialogButtons buttons, TaskDialogIcon icon, bool useCommandLinks, params TaskDialogButtonData[] buttonData)
        {
            TaskDialog dialog = new TaskDialog(caption, text, title, detailsHeader, details, buttons, icon, useCommandLinks, buttonData);

            // The owner may be any element inside a window, such as a page.
            Window ownerWindow = (owner != null) ? Window.GetWindow(owner) : null;
            // Only a visible owner window is used; with no owner, none found, or a hidden one, the
            // dialog is centred on the screen.
            if (ownerWindow != null && ownerWindow.IsVisible)
            {
                dialog.Owner = ownerWindow;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the window closes, so _result holds the final choice when it is
            // returned.
            dialog.ShowDialog();
            return dialog._result;
        }

        public static TaskDialogResult Show(string caption, string text, string title, TaskDialogButtons buttons)
        {
            // The cast sends the call to the owner overload with no owner, so the dialog is
            // centred on the screen.
            return Show((DependencyObject)null, caption, text, title, buttons);
        }

        public static TaskDialogResult Show(string caption, string text, string title, TaskDialogButtons buttons, TaskDialogIcon icon)
        {
            return Show((DependencyObject)null, caption, text, title, buttons, icon);
        }

        public static TaskDialogResult Show(string caption, string text, string title, TaskDialogButtons buttons, TaskDialogIcon icon,
            bool useCommandLinks, params TaskDialogButtonData[] buttonData)
        {
            return Show((DependencyObject)null, caption, text, title, buttons, icon, useCommandLinks, buttonData);
        }

        #endregion
    }
}
