namespace Meldatec.ObjectModel
{
    using System;
    using System.Collections.Generic;
    using Meldatec.MediaService;

    /// <summary>
    /// Orders albums as the album list shows them: timeless albums first when TimelessFirst, then
    /// dated albums by the year of their end date, newest year first, and within a year by end
    /// date (newest first when ReverseWithinYear); then the timeless albums when not first, the
    /// other album types, and the recycle bin last. Ties go by name, then by UniqueID.
    /// </summary>
    public class AlbumComparer : IComparer<LocalAlbum>
    {
        public bool ReverseWithinYear;
        public long RecycleBinAlbumID;
        public bool TimelessFirst;

        public AlbumComparer(bool reverseWithinYear)
        {
            ReverseWithinYear = reverseWithinYear;
        }

        public int Compare(LocalAlbum x, LocalAlbum y)
        {
            int diff = Rank(x).CompareTo(Rank(y));
            if (diff != 0)
                return diff;

            if (x.AlbumType == AlbumType.Dated && x.UniqueID != RecycleBinAlbumID)
            {
                diff = y.EndDate.Year.CompareTo(x.EndDate.Year);
                if (diff != 0)
                    return diff;

                diff = ReverseWithinYear ? y.EndDate.CompareTo(x.EndDate) : x.EndDate.CompareTo(y.EndDate);
                if (diff != 0)
                    return diff;
            }

            diff = String.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase);
            if (diff != 0)
                return diff;

            return x.UniqueID.CompareTo(y.UniqueID);
        }

        private int Rank(LocalAlbum album)
        {
            if (album.UniqueID == RecycleBinAlbumID)
                return 4;

            switch (album.AlbumType)
            {
                case AlbumType.Timeless: return TimelessFirst ? 0 : 2;
                case AlbumType.Dated: return 1;
                case AlbumType.RecycleBin: return 4;
                default: return 3;
            }
        }
    }
}
