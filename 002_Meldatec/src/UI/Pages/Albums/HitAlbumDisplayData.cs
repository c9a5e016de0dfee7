using System;

using Meldatec.MediaService;

namespace Meldatec.UI.Pages.Albums
{
    /// <summary>
    /// The album of a search hit as the search results show it.
    /// </summary>
    public class HitAlbumDisplayData
    {
        public AlbumType AlbumType;
        public DateTime StartDate;
        public DateTime EndDate;
    }
}
