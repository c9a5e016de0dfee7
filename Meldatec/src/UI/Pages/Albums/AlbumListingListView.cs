using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI.Pages.Albums
{
    /// <summary>
    /// The album list of AlbumListing, with an AlbumListingItem for each album.
    /// </summary>
    public class AlbumListingListView : ListBox
    {
        public AlbumListing AlbumListing;

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is AlbumListingItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AlbumListingItem();
        }
    }
}
