/*
 * Orders local audio clips for sorting with a case-insensitive comparison driven by three public
 * settings. When PutStockFirst is on, clips that are not user tracks always come before user
 * tracks. Otherwise, or between two clips of the same kind, the chosen Column is compared first,
 * and the other two columns break ties. Invert reverses the column comparisons but never the
 * stock-first grouping, because that grouping returns before the inversion is applied.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using System.Collections.Generic;

    public class AudioClipComparer : IComparer<LocalAudioClip>
    {
        public bool PutStockFirst = true;
        public bool Invert = false;
        public AudioClipSortColumn Column = AudioClipSortColumn.Artist;

        public int Compare(LocalAudioClip x, LocalAudioClip y)
        {
            // normalize
            var titleDiff = String.Compare(x.Title, y.Title, true);
            // A null Album or Artist compares as an empty string, so a clip with no album sorts
            // with clips whose album is "" and before any named album.
            var albumDiff = String.Compare(
                x.Album == null ? String.Empty : x.Album,
                y.Album == null ? String.Empty : y.Album, true);
            var artistDiff = String.Compare(x.Artist == null ? String.Empty : x.Artist,
                y.Artist == null ? String.Empty : y.Artist, true);

            // This check comes before Invert, so stock clips stay first in both directions; two
            // clips of the same kind fall through to the column comparison.
            if (PutStockFirst)
            {
                if (!x.IsUserTrack && y.IsUserTrack)
                    return -1;
                if (x.IsUserTrack && !y.IsUserTrack)
                    return 1;
            }

            // All three differences are negated, so the tie-break columns are reversed along with
            // the main column.
            if (Invert)
            {
                titleDiff = -titleDiff;
                albumDiff = -albumDiff;
                artistDiff = -artistDiff;
            }

            switch (Column)
            {
                // Example: sorting by Title with titles "a" and "A" gives titleDiff 0, so the
                // album comparison, and then the artist comparison, decide the order.
                case AudioClipSortColumn.Title:
                    if (titleDiff != 0)
                        return titleDiff;
                    if (albumDiff != 0)
                        return albumDiff;
                    return artistDiff;
                case AudioClipSortColumn.Album:
                    if (albumDiff != 0)
                        return albumDiff;
                    if (artistDiff != 0)
                        return artistDiff;
                    return titleDiff;
                case AudioClipSortColumn.Artist:
                    if (artistDiff != 0)
                        return artistDiff;
                    if (albumDiff != 0)
                        return albumDiff;
                    return titleDiff;
                // A Column value outside the three handled cases makes every pair compare equal,
                // so the clips keep no defined order.
                default:
                    return 0;
            }
        }
    }
}
