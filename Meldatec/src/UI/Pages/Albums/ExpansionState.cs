using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Meldatec.UI.Pages.Albums
{
    /// <summary>
    /// Which year groups and albums of the album listing are expanded. State holds one dictionary
    /// per kind ("group", keyed by group name; "album", keyed by album); as a converter it turns a
    /// bound group or album into its expanded flag, with the kind as the parameter. Anything not
    /// recorded is collapsed.
    /// </summary>
    public class ExpansionState : IValueConverter
    {
        private readonly Dictionary<string, Dictionary<object, bool>> _state = new Dictionary<string, Dictionary<object, bool>>();

        public Dictionary<string, Dictionary<object, bool>> State
        {
            get { return _state; }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            CollectionViewGroup group = value as CollectionViewGroup;
            object key = (group != null) ? group.Name : value;
            string kind = parameter as string;

            Dictionary<object, bool> states;
            bool isExpanded;
            return key != null && kind != null
                && _state.TryGetValue(kind, out states)
                && states.TryGetValue(key, out isExpanded)
                && isExpanded;
        }

        /// <summary>
        /// The expanders write their state through the listing's handlers, never back into the
        /// binding source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
