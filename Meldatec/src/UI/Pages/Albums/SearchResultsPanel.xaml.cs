/*
 * Runs a search over albums, sections and items through the cache's search engine and lists each
 * hit with the album it belongs to. The search command cancels any running search, saves the
 * file-path option, builds a query from the mode box and check boxes, and starts a context whose
 * Hit and StatusChanged events arrive on another thread. Both handlers queue their work on this
 * control's dispatcher and drop anything from a context other than the current one. Setup must run
 * before the first search, because it fetches the cache that searching and CreateHit use. Opening
 * a hit or going back cancels the search and hides the panel through the albums page.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Pages.Albums
{
    /// <summary>
    /// One search hit as the results list shows it: what matched, and the album it is in.
    /// </summary>
    public class HitAlbumDisplayData
    {
        /// <summary>
        /// Either the album, section or album name, or an image caption, or the image's file name
        /// when the caption is empty.
        /// </summary>
        public string Text { get; set; }
        public string AlbumName { get; set; }
        public AlbumType AlbumType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        /// <summary>The album opened for the hit; null when it is not in the album list.</summary>
        public LocalAlbum Album { get; set; }
    }

    /// <summary>
    /// Searches albums, sections and items through the cache's search engine and lists the hits.
    /// Opening a hit, or going back, closes the search and shows that album or the one shown
    /// before the search.
    /// </summary>
    public partial class SearchResultsPanel : UserControl
    {
        public static readonly RoutedUICommand SearchCommand = new RoutedUICommand("Search", "SearchCommand", typeof(SearchResultsPanel));
        public static readonly RoutedUICommand BackCommand = new RoutedUICommand("Go back to the album", "BackCommand", typeof(SearchResultsPanel));

        /// <summary>
        /// The album that was shown before the search, selected again when the search closes.
        /// </summary>
        public LocalAlbum PreviousAlbum;

        /// <summary>
        /// Set by Setup, so a search run before Setup has no cache to search.
        /// </summary>
        private Cache _cache;
        /// <summary>
        /// The running search, or null when none is running; only events whose sender is this
        /// context are shown.
        /// </summary>
        private SearchContext _context;
        private ObservableCollection<HitAlbumDisplayData> _hits = new ObservableCollection<HitAlbumDisplayData>();

        public SearchResultsPanel()
        {
            InitializeComponent();

            HitsListView.ItemsSource = _hits;

            // Both commands are handled here, so their buttons and key gestures work only inside
            // this panel.
            CommandBindings.Add(new CommandBinding(SearchCommand, SearchCommand_Executed));
            CommandBindings.Add(new CommandBinding(BackCommand, BackCommand_Executed));
        }

        /// <summary>
        /// Readies the panel each time the search is opened.
        /// </summary>
        public void Setup()
        {
            _cache = MainWindow.FindMainWindow().Cache;

            FilePathsCheckBox.IsChecked = UserSettings.Instance.Local.SearchFilePaths;
            // Queued at Input priority, which is below Render and Loaded, so the focus is set
            // after pending layout of the newly shown panel.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate { SearchTextBox.Focus(); }));
        }

        private void SearchCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // A new search always starts from an empty list; the old context is unhooked and
            // cancelled first, so it cannot add hits to this one.
            CancelSearch();
            _hits.Clear();

            bool includePaths = FilePathsCheckBox.IsChecked == true;
            // The file-path choice is saved on each search, and Setup restores it the next time
            // the panel opens.
            UserSettings.Instance.Local.SearchFilePaths = includePaths;
            UserSettings.Instance.Save();

            // Index 1 searches only albums, index 2 only images; index 0 or any other index
            // searches everything.
            SearchMode mode = SearchMode.All;
            if (ModeComboBox.SelectedIndex == 1)
            {
                mode = SearchMode.Albums;
            }
            else if (ModeComboBox.SelectedIndex == 2)
            {
                mode = SearchMode.Images;
            }

            SearchQuery query = new SearchQuery(mode, SearchTextBox.Text, CaptionsCheckBox.IsChecked == true, FilenamesCheckBox.IsChecked == true, includePaths);
            _context = _cache.SearchEngine.BeginSearch(query);
            // A null context means no search started: the list stays empty and only the status
            // text explains why.
            if (_context == null)
            {
                StatusText.Text = "Tick captions or file names to search images and videos.";
                return;
            }

            _context.Hit += new SearchHitEventHandler(Context_Hit);
            _context.StatusChanged += new SearchStatusEventHandler(Context_StatusChanged);
            _context.Start();
        }

        private void CancelSearch()
        {
            if (_context != null)
            {
                // A new delegate over the same instance and method compares equal, so it removes
                // the handler added in SearchCommand_Executed.
                _context.Hit -= new SearchHitEventHandler(Context_Hit);
                _context.StatusChanged -= new SearchStatusEventHandler(Context_StatusChanged);
                _context.Cancel();
                _context = null;
            }
        }

        /// <summary>
        /// Raised on the search thread; the hits are listed on this control's thread.
        /// </summary>
        private void Context_Hit(object sender, SearchResult[] results)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                LocalRoot root = _cache.GetLocalRoot();
                // A hit queued before a cancel can still run after it; comparing the sender with
                // the current context drops such stale results.
                if (sender != _context || root == null)
                {
                    return;
                }

                foreach (SearchResult result in results)
                {
                    // Results whose album can't be resolved come back null and are left out of the
                    // list.
                    HitAlbumDisplayData hit = CreateHit(root, result);
                    if (hit != null)
                    {
                        _hits.Add(hit);
                    }
                }
            }));
        }

        private void Context_StatusChanged(object sender, SearchStatus status)
        {
            // Queued at the same priority as the hit handler, so hits raised before completion are
            // already listed when the count below is read.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (sender != _context)
                {
                    return;
                }

                switch (status)
                {
                    case SearchStatus.LocalAndRemote:
                        StatusText.Text = "Searching...";
                        break;
                    case SearchStatus.RemoteOnly:
                        StatusText.Text = "Searching the albums that are not on this computer...";
                        break;
                    case SearchStatus.Completed:
                        // For example, 12 hits listed gives "12 found.", and the remote note is
                        // appended when the context reports an incomplete search.
                        StatusText.Text = String.Format("{0} found.", _hits.Count);
                        if (_context.IsIncomplete)
                        {
                            StatusText.Text += " Albums that are not on this computer were not searched.";
                        }
                        break;
                    case SearchStatus.Failed:
                        StatusText.Text = "The search failed.";
                        break;
                    default:
                        StatusText.Text = String.Empty;
                        break;
                }
            }));
        }

        private HitAlbumDisplayData CreateHit(LocalRoot root, SearchResult result)
        {
            HitAlbumDisplayData hit = new HitAlbumDisplayData();
            LocalAlbum album = null;

            // A remote hit is listed even without a matching local album; its Album then stays
            // null and a double-click on it does nothing.
            if (!result.IsLocal)
            {
                // A hit the service found in an album that is not stored on this computer.
                hit.Text = String.IsNullOrEmpty(result.RemoteImage.caption) ? Path.GetFileName(result.RemoteImage.original_filename) : result.RemoteImage.caption;
                hit.AlbumName = result.RemoteAlbum.name;
                hit.AlbumType = result.RemoteAlbum.album_type;
                hit.StartDate = result.RemoteAlbum.start_date;
                hit.EndDate = result.RemoteAlbum.end_date;
                foreach (LocalAlbum localAlbum in root.Albums)
                {
                    // The local album is found by comparing its ServiceID with the remote album
                    // id, taking the first match.
                    if (localAlbum.ServiceID == result.RemoteAlbum.album_id)
                    {
                        hit.Album = localAlbum;
                        break;
                    }
                }
                return hit;
            }

            switch (result.Type)
            {
                case SearchResultType.Album:
                    album = root.GetAlbum(result.UniqueID.Value);
                    if (album != null)
                    {
                        hit.Text = album.Name;
                    }
                    break;

                case SearchResultType.Section:
                    LocalSection section = _cache.DataCache.GetObject<LocalSection>(result.UniqueID.Value, 0);
                    if (section != null)
                    {
                        album = root.GetAlbum(section.AlbumID);
                        hit.Text = section.Name;
                    }
                    break;

                case SearchResultType.Image:
                    LocalImage image = _cache.DataCache.GetObject<LocalImage>(result.UniqueID.Value, 0);
                    if (image != null)
                    {
                        album = root.GetAlbum(image.AlbumID);
                        hit.Text = String.IsNullOrEmpty(image.Caption) ? Path.GetFileName(image.OriginalFilename) : image.Caption;
                    }
                    break;
            }

            // Local hits whose object or album is gone from the cache or the root are dropped
            // instead of being listed without an album.
            if (album == null)
            {
                return null;
            }

            hit.Album = album;
            hit.AlbumName = album.Name;
            hit.AlbumType = album.AlbumType;
            hit.StartDate = album.StartDate;
            hit.EndDate = album.EndDate;
            return hit;
        }

        private void HitsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The selected item is used rather than the item under the pointer; the double-click
            // has already selected it.
            HitAlbumDisplayData hit = HitsListView.SelectedItem as HitAlbumDisplayData;
            if (hit == null || hit.Album == null)
            {
                return;
            }

            // Closing the search selects PreviousAlbum.
            PreviousAlbum = hit.Album;
            CloseSearch();
        }

        private void BackCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            CloseSearch();
        }

        private void CloseSearch()
        {
            CancelSearch();
            // Hiding the search through the albums page is what closes the panel; nothing else
            // here changes what is shown.
            MainWindow.FindMainWindow().AlbumsPage.IsSearchVisible = false;
        }
    }
}
