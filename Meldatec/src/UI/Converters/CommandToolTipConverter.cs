/*
 * Produces tooltip text for a RoutedUICommand: its Text followed by its input gestures in
 * parentheses, as in "Copy (Ctrl+C, Ctrl+Insert)". Convert walks the command's InputGestures and
 * asks GetGestureString for the label of each one.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Input;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(RoutedUICommand), typeof(string), ParameterType = typeof(string))]
    public class CommandToolTipConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            RoutedUICommand routedUICommand = value as RoutedUICommand;

            if (routedUICommand == null)
            {
                return null;
            }

            string ans = routedUICommand.Text;

            // A command with no gestures shows only its Text, with no empty parentheses.
            if (routedUICommand.InputGestures.Count > 0)
            {
                ans += " (";

                for (int i = 0; i < routedUICommand.InputGestures.Count; i++)
                {
                    // A separator goes before every gesture after the first, so no trailing comma
                    // is left.
                    if (i > 0)
                    {
                        ans += ", ";
                    }

                    ans += GetGestureString(routedUICommand.InputGestures[i]);

                }
                ans += ")";
            }
            return ans;
        }


        /// <summary>
        /// Handles key gestures, ExtendedMouseGesture and plain mouse gestures, and returns "(unk)"
        /// for any other kind.
        /// </summary>
        private string GetGestureString(InputGesture inputGesture)
        {
            if (inputGesture is KeyGesture)
            {
                //Convert returns an invariant string, so don;t schmuck with this.
                string ans = new KeyGestureConverter().ConvertToInvariantString(inputGesture);

                //Vista calls it enter, not return.
                ans = ans.Replace("Return", "Enter");

                return ans;
            }
            else if (inputGesture is Meldatec.UI.Utilities.ExtendedMouseGesture)
            {
                // This type test comes before the MouseGesture case, so a gesture that matches
                // both gets the extended label.
                Meldatec.UI.Utilities.ExtendedMouseGesture gesture = inputGesture as Meldatec.UI.Utilities.ExtendedMouseGesture;

                string ans = "";

                if (gesture.Modifiers != ModifierKeys.None)
                {
                    ans += new ModifierKeysConverter().ConvertToInvariantString(gesture.Modifiers) + '+';
                }

                // Only the fourth and fifth mouse buttons get names. Any other button leaves just
                // the modifier prefix, such as "Ctrl+", or an empty string when there are no
                // modifiers.
                switch (gesture.Button)
                {
                    case MouseButton.XButton1:
                        ans += "Mouse 4";
                        break;
                    case MouseButton.XButton2:
                        ans += "Mouse 5";
                        break;
                }

                return ans;

            }
            else if (inputGesture is MouseGesture)
            {
                return new MouseGestureConverter().ConvertToInvariantString(inputGesture);
            }

            return "(unk)";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
