using System;
using System.ComponentModel;
using System.Windows;
using Meldatec.Backend;
using Meldatec.Imaging;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI.Dialogs;
using Meldatec.UI.Pages.AlbumOptions;
using Meldatec.UI.Pages.Albums;
using Meldatec.UI.Pages.Captioner;
using Meldatec.UI.Pages.Editor;
using Meldatec.UI.Pages.NUX;
using Meldatec.UI.Utilities;

namespace Meldatec.UI
{
    /// <summary>
    /// The program's window for a signed-in user: it hosts one page at a time. It opens on the
    /// first-run page after a first sign-in, else on the albums page. When it has closed, App
    /// reads ModelAction: Exit, ShowLogin (switch user or sign out) or DownloadUpdate.
    /// </summary>
    public partial class MainWindow : Window, IModelWindow
    {
        private readonly Cache _cache;
        private readonly StyleCache _styleCache;
        private readonly AlbumsPage _albumsPage;
        private readonly AlbumEditPage _albumEditPage;
        private readonly EditorPage _editorPage;
        private readonly CaptionerPage _captionerPage;
        private readonly NuxPage _nuxPage;

        private IPage _currentPage;
        private ExportProgressDialog _exportsDialog;
        private ModelAction _modelAction = ModelAction.Exit;
        private bool _logout;
        /// <summary>
        /// Set once the close has been agreed (AttemptClose, UpdateRequired), so Closing asks
        /// nothing more.
        /// </summary>
        private bool _canClose;

        /// <summary>
        /// The cache must be loaded (PostLoginLoad succeeded): the pages read its local root and
        /// hook its events as they are made. The style cache comes first, as the pages use it.
        /// </summary>
        public MainWindow(Cache cache)
        {
            InitializeComponent();

            _cache = cache;
            _styleCache = new StyleCache(cache);
            _albumsPage = new AlbumsPage(this);
            _albumEditPage = new AlbumEditPage(this);
            _editorPage = new EditorPage(this);
            _captionerPage = new CaptionerPage(this);
            _nuxPage = new NuxPage(this);
            // The pages stay in the window from the start, so their Loaded and Unloaded run once.
            foreach (UIElement page in new UIElement[] { _albumsPage, _albumEditPage, _editorPage, _captionerPage, _nuxPage })
            {
                page.Visibility = Visibility.Collapsed;
                PageHost.Children.Add(page);
            }

            Loaded += MainWindow_Loaded;
            ContentRendered += MainWindow_ContentRendered;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
        }

        #region Properties

        public Cache Cache { get { return _cache; } }
        public ImageCache ImageCache { get { return _cache.ImageCache; } }
        public StyleCache StyleCache { get { return _styleCache; } }
        public AlbumsPage AlbumsPage { get { return _albumsPage; } }
        public AlbumEditPage AlbumEditPage { get { return _albumEditPage; } }
        public EditorPage EditorPage { get { return _editorPage; } }
        public CaptionerPage CaptionerPage { get { return _captionerPage; } }
        public NuxPage NuxPage { get { return _nuxPage; } }

        #endregion

        /// <summary>
        /// The window App has open for the signed-in user, or null.
        /// </summary>
        public static MainWindow FindMainWindow()
        {
            App app = Application.Current as App;
            return app != null ? app.RealMainWindow : null;
        }

        public void TransitionTo(MainWindowView view)
        {
            if (view == MainWindowView.PresentationOptionsPage)
            {
                // The album's presentation (style, slideshow, music) is set on its options page,
                // opened as the album's edit command opens it.
                LocalAlbum album = _albumsPage.SelectedAlbum;
                if (album == null || album.AlbumType == AlbumType.RecycleBin)
                    return;
                _albumEditPage.IsStyleEdit = true;
                _albumEditPage.IsNewAlbum = false;
                _albumEditPage.DataContext = album;
                view = MainWindowView.AlbumEditPage;
            }

            IPage page = GetPage(view);
            if (_currentPage != null)
            {
                _currentPage.OnTransitionFrom();
                ((UIElement)_currentPage).Visibility = Visibility.Collapsed;
            }
            _currentPage = page;
            ((UIElement)page).Visibility = Visibility.Visible;
            page.OnTransitionTo();
        }

        private IPage GetPage(MainWindowView view)
        {
            switch (view)
            {
                case MainWindowView.AlbumEditPage: return _albumEditPage;
                case MainWindowView.EditorPage: return _editorPage;
                case MainWindowView.CaptionerPage: return _captionerPage;
                case MainWindowView.NuxPage: return _nuxPage;
                default: return _albumsPage;
            }
        }

        /// <summary>
        /// One modeless exports window: shown, or brought to the front when it is open.
        /// </summary>
        public void ShowExportsDialog()
        {
            if (_exportsDialog != null)
            {
                _exportsDialog.Activate();
                return;
            }

            _exportsDialog = new ExportProgressDialog(_cache);
            _exportsDialog.Owner = this;
            _exportsDialog.Closed += delegate { _exportsDialog = null; };
            _exportsDialog.Show();
        }

        /// <summary>
        /// Closes the window so that App shows the sign-in again: logout ends the session (the
        /// saved cookie is cleared), force skips the question about changes not yet uploaded.
        /// Returns false when the user chose to stay.
        /// </summary>
        public bool AttemptClose(bool logout, bool force)
        {
            if (!force && !ConfirmClose())
                return false;

            _modelAction = ModelAction.ShowLogin;
            _logout = logout;
            _canClose = true;
            Close();
            return true;
        }

        private bool ConfirmClose()
        {
            if (!_cache.WorkQueue.HasPendingWrites && _cache.FullSizeQueue.Count == 0)
                return true;

            TaskDialogResult result = TaskDialog.Show(this, "Changes are still being uploaded",
                "Meldatec has not finished sending your changes and originals to the web. They will be sent the next time you sign in.",
                "Meldatec", TaskDialogButtons.OK | TaskDialogButtons.Cancel, TaskDialogIcon.Warning);
            return result != null && result.StandardButton == TaskDialogButtons.OK;
        }

        #region IModelWindow Members

        public ModelAction ModelAction
        {
            get { return _modelAction; }
        }

        public void UpdateRequired()
        {
            _modelAction = ModelAction.DownloadUpdate;
            _canClose = true;
            Close();
        }

        #endregion

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UserSettings.Instance.Positions["MainWindow"].Apply(this);
            TransitionTo(UserSettings.Instance.IsFirstLogin ? MainWindowView.NuxPage : MainWindowView.AlbumsPage);
        }

        /// <summary>
        /// Imports queued before the window was up (the command line, a device) are handed to it
        /// now.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            ContentRendered -= MainWindow_ContentRendered;
            Acquisition.FlushPendingImports();
        }

        /// <summary>
        /// A page that is a modal dialog keeps the window open until it is left through its own
        /// commands. The page and window layout are saved.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!_canClose && _currentPage != null && _currentPage.IsModalDialog)
            {
                e.Cancel = true;
                return;
            }

            if (_currentPage != null)
                _currentPage.OnTransitionFrom();
            UserSettings.Instance.Positions["MainWindow"] = new PositionData(this);
            UserSettings.Instance.Save();
        }

        /// <summary>
        /// Ends the session on a sign-out, else tells the service this client is going inactive.
        /// The exports window, which this window owns, has closed with it. App disposes the cache
        /// afterwards.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if (_logout)
                _cache.BeginLogout(false);
            else
                _cache.BeginSetInactive();
            _cache.Shutdown();
        }
    }
}
