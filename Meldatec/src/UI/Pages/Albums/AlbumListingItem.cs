using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI.Pages.Albums
{
    /// <summary>
    /// The row of one album in the album listing; IsExpanded shows the album's sections.
    /// </summary>
    public class AlbumListingItem : ListBoxItem
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(AlbumListingItem), new UIPropertyMetadata(false));

        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }
    }
}
