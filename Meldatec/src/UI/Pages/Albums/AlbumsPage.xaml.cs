/*
 * Hosts the main albums screen: it picks and shows an album, switches between the thumbnail panel
 * and search results, and routes menu, keyboard and drag-and-drop actions to the cache, the work
 * queues and dialogs. Static routed commands and dependency properties are created once in the
 * static constructor, and each page instance binds those commands to its own handlers in the
 * constructor. SelectedAlbum is the main shared state: its change callback starts data and
 * thumbnail fetches, saves the last album ID to user settings and syncs the album listing.
 * IsSearchVisible and SelectedAlbum call into each other through searchResultsPanel.PreviousAlbum,
 * so the order of assignments in those callbacks matters.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

using Meldatec.ObjectModel;
using Meldatec.UI.Dialogs;
using Meldatec.UI.Dialogs.MusicLibrary;
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.Collections;

using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using Meldatec.Diagnostics;
using Meldatec.Utilities;

namespace Meldatec.UI.Pages.Albums
{
    public partial class AlbumsPage : UserControl, IPage
    {

        #region Private Helper Classes

        /// <summary>
        /// Menu payload for one removable drive: the import drop-down stores an instance in a menu
        /// item's DataContext and the click handler reads it back to start an import.
        /// </summary>
        private class ImportDevice
        {
            /// <summary>
            /// Import kind passed to CommonCommands.Import; removable drives are always set to
            /// ImportType.Folder.
            /// </summary>
            public ImportType Type;
            /// <summary>
            /// Display label, taken from the volume label, or "Removable Drive" when the label is
            /// empty.
            /// </summary>
            public string Name;
            /// <summary>
            /// Root directory of the drive, used as the import source path.
            /// </summary>
            public string Path;
        }

        #endregion

        #region Internal Members

        /// <summary>
        /// Owning window, set once in the constructor; nearly every handler reaches the cache,
        /// image cache and dialogs through it.
        /// </summary>
        public readonly MainWindow MainWindow;

        #endregion

        #region Static Constructor

        /// <summary>
        /// Runs once per type before any instance exists, so every static readonly property and
        /// command field is assigned before the constructor's CommandBindings or any XAML binding
        /// uses it.
        /// </summary>
        static AlbumsPage()
        {
            // Each registration supplies a default value and a static change callback; the
            // callbacks cast the sender back to AlbumsPage and ignore any other sender.
            SelectedAlbumProperty = DependencyProperty.Register("SelectedAlbum",
                                           typeof(LocalAlbum), typeof(AlbumsPage), new UIPropertyMetadata(null, OnSelectedAlbumChanged));
            SelectedSectionProperty = DependencyProperty.Register("SelectedSection",
                                           typeof(LocalSection), typeof(AlbumsPage), new UIPropertyMetadata(null, OnSelectedSectionChanged));
            ActiveSectionProperty = DependencyProperty.Register("ActiveSection",
                                           typeof(LocalSection), typeof(AlbumsPage), new UIPropertyMetadata(null, OnActiveSectionChanged));
            IsSearchVisibleProperty = DependencyProperty.Register("IsSearchVisible",
                                           typeof(bool), typeof(AlbumsPage), new UIPropertyMetadata(false, OnIsSearchVisibleChanged));
            // Defaults to Unknown, which OnConnectionStateChanged treats as offline, so the Work
            // Offline menu item starts checked once a value change fires.
            ConnectionStateProperty = DependencyProperty.Register("ConnectionState",
                                           typeof(ConnectionState), typeof(AlbumsPage), new UIPropertyMetadata(ConnectionState.Unknown, OnConnectionStateChanged));

            // Commands are created here but only work inside this page once the constructor adds a
            // CommandBinding for them; the text is the command's display description.
            ShareCommand = new RoutedUICommand("Share your albums with friends and family", "ShareCommand", typeof(AlbumsPage));
            ManageConnectionsCommand = new RoutedUICommand("View and manage your connections", "ManageConnectionsCommand", typeof(AlbumsPage));
            ViewInvitationsCommand = new RoutedUICommand("View sent and received invitations", "ViewInvitationsCommand", typeof(AlbumsPage));
            CreateGroupCommand = new RoutedUICommand("Create a new group", "CreateGroupCommand", typeof(AlbumsPage));
            ManageCommentsCommand = new RoutedUICommand("View and moderate comments", "ManageCommentsCommand", typeof(AlbumsPage));
            VisitorReportsCommand = new RoutedUICommand("View visitor reports", "VisitorReportsCommand", typeof(AlbumsPage));
            PresentationCommand = new RoutedUICommand("Change presentation options", "PresentationCommand", typeof(AlbumsPage));
            MusicLibraryCommand = new RoutedUICommand("Manage slideshow music", "MusicLibraryCommand", typeof(AlbumsPage));
            MessagesCommand = new RoutedUICommand("View messages and invitations", "MessagesCommand", typeof(AlbumsPage));
            ViewOnWebCommand = new RoutedUICommand("View album on web", "ViewOnWebCommand", typeof(AlbumsPage));
            AccountSettingsCommand = new RoutedUICommand("Change account settings", "AccountSettingsCommand", typeof(AlbumsPage));
            ProgramOptionsCommand = new RoutedUICommand("Change program options", "ProgramOptionsCommand", typeof(AlbumsPage));
            ExportsCommand = new RoutedUICommand("View pending and completed exports", "ExportsCommand", typeof(AlbumsPage));
            WorkOfflineCommand = new RoutedUICommand("Work offline", "WorkOfflineCommand", typeof(AlbumsPage));
            SwitchUserCommand = new RoutedUICommand("Switch to a different account", "SwitchUserCommand", typeof(AlbumsPage));
            // Alt+L switches user; a gesture only fires while keyboard focus is inside an element
            // whose bindings handle the command, which is why the page takes focus on mouse down.
            SwitchUserCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Alt));
            SignOutCommand = new RoutedUICommand("Sign out of the current account", "SignOutCommand", typeof(AlbumsPage));
            SupportWebsiteCommand = new RoutedUICommand("View the support website", "SupportWebsiteCommand", typeof(AlbumsPage));
            SupportWebsiteCommand.InputGestures.Add(new KeyGesture(Key.F1));
            DiagnosticsCommand = new RoutedUICommand("Diagnostic tools", "DiagnosticsCommand", typeof(AlbumsPage));
            RecheckFullsizeCommand = new RoutedUICommand("Recheck fullsize uploads", "RecheckFullsizeCommand", typeof(AlbumsPage));
            AboutCommand = new RoutedUICommand("About Meldatec", "AboutCommand", typeof(AlbumsPage));
            BugCommand = new RoutedUICommand("File a bug report", "BugCommand", typeof(AlbumsPage));
            ValidateNowCommand = new RoutedUICommand("Validate", "ValidateNowCommand", typeof(AlbumsPage));
            // F5 triggers an immediate validate through ValidateNowCommand_Executed.
            ValidateNowCommand.InputGestures.Add(new KeyGesture(Key.F5));
            ForceFullSizeCommand = new RoutedUICommand("Force fullsize upload start", "ForceFullSizeCommand", typeof(AlbumsPage));
            ClearAllOperationsCommand = new RoutedUICommand("Clear all operations", "ClearAllOperationsCommand", typeof(AlbumsPage));
            GarbageCollectCommand = new RoutedUICommand("Run a full GC", "GarbageCollectCommand", typeof(AlbumsPage));
            // F12 runs the forced collection in GarbageCollectCommand_Executed.
            GarbageCollectCommand.InputGestures.Add(new KeyGesture(Key.F12));

            AddAlbumCommand = new RoutedUICommand("Create a new album", "AddAlbumCommand", typeof(AlbumsPage));
            // Ctrl+N creates an album; its CanExecute handler always returns true.
            AddAlbumCommand.InputGestures.Add(new KeyGesture(Key.N, ModifierKeys.Control));
            RemoveAlbumCommand = new RoutedUICommand("Delete the currently selected album", "RemoveAlbumCommand", typeof(AlbumsPage));
            // Ctrl+D deletes the selected album; enabled only while SelectedAlbum is non-null.
            RemoveAlbumCommand.InputGestures.Add(new KeyGesture(Key.D, ModifierKeys.Control));

            AddSectionCommand = new RoutedUICommand("Create a new section in the selected album", "AddSectionCommand", typeof(AlbumsPage));
            // Ctrl+S adds a section; disabled when no album is selected or the album is the
            // recycle bin.
            AddSectionCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
            RemoveSectionCommand = new RoutedUICommand("Delete the currently selected section", "RemoveSectionCommand", typeof(AlbumsPage));

            MassImportCommand = new RoutedUICommand("Import images and videos", "MassImportCommand", typeof(AlbumsPage));
            AddImagesCommand = new RoutedUICommand("Add images and videos", "AddImagesCommand", typeof(AlbumsPage));
            AddImagesCommand.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Control));
            SearchCommand = new RoutedUICommand("Search albums and images", "SearchCommand", typeof(AlbumsPage));
            // F3 toggles IsSearchVisible rather than only opening search.
            SearchCommand.InputGestures.Add(new KeyGesture(Key.F3));
        }

        #endregion

        #region Constructor

        /// <summary>
        /// InitializeComponent must run first because the named child panels it creates
        /// (thumbnailPanel, albumListing, menus) are used right after.
        /// </summary>
        public AlbumsPage(MainWindow mainWindow)
        {
            InitializeComponent();
      
            MainWindow = mainWindow;
            // The thumbnail panel and album listing get their window references here; the
            // thumbnail panel also gets this page so it can reach the page's selection state.
            thumbnailPanel.MainWindow = MainWindow;
            thumbnailPanel.AlbumsPage = this;
            albumListing.MainWindow = MainWindow;
            
            // Start bound to local root
            DataContext = MainWindow.Cache.GetLocalRoot();

            // Focus so that keyboard handlers will operate properly
            Focusable = true;
            // Makes the page a focus target without drawing a focus rectangle around the whole
            // page.
            FocusVisualStyle = null;

            // Make sure to focus on mouseover so our keyboard handlers work
            MouseDown += new MouseButtonEventHandler(AlbumsPage_MouseDown);

            // Hook up commands

            CommandBindings.Add(new CommandBinding(ShareCommand, ShareCommand_Executed));
            // Bindings given only an Executed handler are treated as always enabled once the
            // command reaches them; those with a CanExecute handler enable or disable their menu
            // items and gestures from the current selection.
            CommandBindings.Add(new CommandBinding(ManageConnectionsCommand, ManageConnectionsCommand_Executed));
            CommandBindings.Add(new CommandBinding(ViewInvitationsCommand, ViewInvitationsCommand_Executed));
            CommandBindings.Add(new CommandBinding(CreateGroupCommand, CreateGroupCommand_Executed));
            CommandBindings.Add(new CommandBinding(ManageCommentsCommand, ManageCommentsCommand_Executed));
            CommandBindings.Add(new CommandBinding(VisitorReportsCommand, VisitorReportsCommand_Executed));
            CommandBindings.Add(new CommandBinding(PresentationCommand, PresentationCommand_Executed));
            CommandBindings.Add(new CommandBinding(MusicLibraryCommand, MusicLibraryCommand_Executed));
            CommandBindings.Add(new CommandBinding(MessagesCommand, MessagesCommand_Executed));
            // ViewOnWeb is the only command in this first group with a CanExecute check, disabling
            // it when no album or the recycle bin is selected.
            CommandBindings.Add(new CommandBinding(ViewOnWebCommand, ViewOnWebCommand_Executed, ViewOnWebCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(AccountSettingsCommand, AccountSettingsCommand_Executed));
            CommandBindings.Add(new CommandBinding(ProgramOptionsCommand, ProgramOptionsCommand_Executed));
            CommandBindings.Add(new CommandBinding(ExportsCommand, ExportsCommand_Executed));
            CommandBindings.Add(new CommandBinding(WorkOfflineCommand, WorkOfflineCommand_Executed));
            CommandBindings.Add(new CommandBinding(SwitchUserCommand, SwitchUserCommand_Executed));
            CommandBindings.Add(new CommandBinding(SignOutCommand, SignOutCommand_Executed));
            CommandBindings.Add(new CommandBinding(BugCommand, BugCommand_Executed));
            CommandBindings.Add(new CommandBinding(ValidateNowCommand, ValidateNowCommand_Executed));
            CommandBindings.Add(new CommandBinding(ForceFullSizeCommand, ForceFullSizeCommand_Executed));
            CommandBindings.Add(new CommandBinding(ClearAllOperationsCommand, ClearAllOperationsCommand_Executed));
            CommandBindings.Add(new CommandBinding(GarbageCollectCommand, GarbageCollectCommand_Executed));
            CommandBindings.Add(new CommandBinding(SupportWebsiteCommand, SupportWebsiteCommand_Executed));
            CommandBindings.Add(new CommandBinding(DiagnosticsCommand, DiagnosticsCommand_Executed));
            CommandBindings.Add(new CommandBinding(RecheckFullsizeCommand, RecheckFullsizeCommand_Executed));
            CommandBindings.Add(new CommandBinding(AboutCommand, AboutCommand_Executed));

            // Album, section, import and image commands all depend on selection or layout, so each
            // has its own CanExecute handler.
            CommandBindings.Add(new CommandBinding(AddAlbumCommand, AddAlbumCommand_Executed, AddAlbumCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(RemoveAlbumCommand, RemoveAlbumCommand_Executed, RemoveAlbumCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(AddSectionCommand, AddSectionCommand_Executed, AddSectionCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(RemoveSectionCommand, RemoveSectionCommand_Executed, RemoveSectionCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(MassImportCommand, MassImportCommand_Executed, MassImportCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(AddImagesCommand, AddImagesCommand_Executed, AddImagesCommand_CanExecute));
            // Search has no CanExecute handler, so F3 works even with no album selected.
            CommandBindings.Add(new CommandBinding(SearchCommand, SearchCommand_Executed));

            // The debug menu shows only in safe mode, while the bug report menu is always shown.
            if (Program.InSafeMode)
            {
                DebugMenu.Visibility = System.Windows.Visibility.Visible;
            }
            BugMenu.Visibility = System.Windows.Visibility.Visible;

            // Initial album selection waits for Loaded, so the album listing and thumbnail panel
            // exist when SelectedAlbum's callback touches them.
            Loaded += new RoutedEventHandler(AlbumsPage_Loaded);
            
            // Force freeze of thumbnail resources

            foreach (object obj in Resources.Values)
            {
                // Freezing makes each bitmap resource read-only, which lets WPF share it and use
                // it across threads; non-bitmap resources are skipped.
                BitmapSource bitmap = obj as BitmapSource;
                if (bitmap != null)
                {
                    // Only resources present when the constructor runs are frozen; anything added
                    // later is not.
                    bitmap.Freeze();
                }
            }
        }

        /// <summary>
        /// Restores the album chosen last session, or falls back to the first ordinary album;
        /// setting SelectedAlbum triggers OnSelectedAlbumChanged, which does the fetching and saves
        /// the ID again.
        /// </summary>
        private void AlbumsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Asks WPF to re-run every CanExecute check now that the page is live, so menu and
            // gesture enablement reflect the initial state.
            CommandManager.InvalidateRequerySuggested();

            // Force selection of last album selected (if any)

            bool triedLast = false;

            // An ID of 0 or less means no album was remembered, and the fallback runs.
            var lastID = UserSettings.Instance.Local.LastAlbumID;
            if (lastID > 0)
            {
                var localRoot = MainWindow.Cache.GetLocalRoot();
                var album = localRoot.GetAlbum(lastID);
                // A stored ID that no longer matches an album is reset to 0 and saved, so the
                // lookup is not repeated next start.
                if (album == null)
                {
                    UserSettings.Instance.Local.LastAlbumID = 0;
                    UserSettings.Instance.Save();
                }
                else
                {
                    // Marks the stored album as used, so the first-album fallback below is
                    // skipped.
                    triedLast = true;
                    SelectedAlbum = album;
                    // The callback also calls EnsureSelected for a non-null album; this call
                    // repeats it directly.
                    albumListing.EnsureSelected(album);
                }
            }

            // Force to first album if we didn't select last chosen

            if (!triedLast)
            {
                // Picks the first album in listing order that is neither the system overflow nor
                // the system recycle album; if every album is one of those, or the list is empty,
                // SelectedAlbum stays as it was.
                var localRoot = MainWindow.Cache.GetLocalRoot();
                foreach (var album in localRoot.Albums)
                {
                    if (album.AlbumType != AlbumType.SystemOverflow && album.AlbumType != AlbumType.SystemRecycle)
                    {
                        SelectedAlbum = album;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Taking keyboard focus on any click inside the page keeps the command gestures (F3, F5,
        /// Ctrl+N and the rest) routed to this page's bindings.
        /// </summary>
        private void AlbumsPage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
        }

        #endregion

        #region SelectedAlbum

        /// <summary>
        /// Backing property for the shown album; assigning null clears the listing selection, and
        /// assigning the overflow album is turned back into null by the callback.
        /// </summary>
        public static readonly DependencyProperty SelectedAlbumProperty;

        public LocalAlbum SelectedAlbum
        {
            get { return (LocalAlbum)GetValue(SelectedAlbumProperty); }
            set { SetValue(SelectedAlbumProperty, value); }
        }

        /// <summary>
        /// Change handler behind SelectedAlbum; WPF calls it only when the value actually changes,
        /// so setting the same album again does nothing here.
        /// </summary>
        private static void OnSelectedAlbumChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumsPage page = sender as AlbumsPage;
            if (page == null)
            {
                return;
            }

            // Lets the thumbnail panel prepare before the album it shows changes; this runs for
            // null too.
            page.thumbnailPanel.PreTransitionFrom();

            // The as-cast gives null both for a cleared selection and for any non-LocalAlbum
            // value, and both go to the else branch.
            LocalAlbum album = args.NewValue as LocalAlbum;
            if (album != null)
            {
                // Choosing a real album closes search. PreviousAlbum is pointed at the chosen album
                // first, so OnIsSearchVisibleChanged restores the same value and changes nothing.
                if (page.IsSearchVisible == true)
                {
                    // Must be set before IsSearchVisible is cleared: clearing it makes
                    // OnIsSearchVisibleChanged assign PreviousAlbum back to SelectedAlbum.
                    page.searchResultsPanel.PreviousAlbum = album;
                    page.IsSearchVisible = false;
                }

                // Disallow selection of overflow album

                if (album.AlbumType == AlbumType.SystemOverflow)
                {
                    // Resetting to null re-enters this callback with a null value, which clears
                    // the listing selection; returning stops the rest of this call from fetching
                    // or saving the overflow album.
                    page.SelectedAlbum = null;
                    return;
                }

                // On album change, fetch reference info
                if (!album.IsPresent)
                {
                    // An album whose data is not present locally is requested from the cache, and
                    // its images are queued for warming at the same time.
                    page.MainWindow.Cache.RetrieveAlbum(album.UniqueID);

                    // Warm icons (higher priority than video downloads)

                    page.MainWindow.ImageCache.EnqueueAlbum(album, ImageRenditionType.SizeTL);

                    // Then warm thumbnails

                    if (page.thumbnailPanel.ThumbnailSize >= 150)
                    {
                        // Large renditions are queued only at larger sizes: with ThumbnailSize 150
                        // or more both SizeTL and Size500 are queued; at 120 only SizeTL is.
                        page.MainWindow.ImageCache.EnqueueAlbum(album, ImageRenditionType.Size500);
                    }
                }
                else
                {
                    // Present albums are loaded from the data cache to depth 3 before the rest of
                    // this branch runs.
                    album.DataCache.FillToDepth(album, 3);

                    // If the local album is full (i.e. contains all web images) then
                    // check for new images not yet uploaded.

                    page.MainWindow.Cache.FullSizeQueue.EnqueueReuploadCheck(album);

                    // Check to see if album no longer full, warm icons

                    if (page.MainWindow.ImageCache != null)
                    {
                        // Weaken runs before the new album is queued; this branch checks
                        // ImageCache for null, while the not-present branch above does not.
                        page.MainWindow.ImageCache.Weaken();

                        // Warm icon thumbnails (higher priority than video downloads)

                        page.MainWindow.ImageCache.EnqueueAlbum(album, ImageRenditionType.SizeTL);

                        // Then warm thumbnails

                        if (page.thumbnailPanel.ThumbnailSize >= 150)
                        {
                            page.MainWindow.ImageCache.EnqueueAlbum(album, ImageRenditionType.Size500);
                        }
                    }
                }

                // Visibly change selection in album listing

                UserSettings.Instance.Local.LastAlbumID = album.UniqueID;
                // Persisting the ID here is what lets AlbumsPage_Loaded reopen this album next
                // session; it runs for every non-overflow album chosen.
                UserSettings.Instance.Save();

                // Keeps the album listing's visible selection in step when SelectedAlbum is set
                // from code rather than by clicking the listing.
                page.albumListing.EnsureSelected(album);
            }
            else
            {
                // Explicitly set selection in album list to null
                page.albumListing.EnsureSelected(null);
            }
        }
        #endregion

        #region SelectedSection

        /// <summary>
        /// Section currently selected inside SelectedAlbum; add-images and remove-section fall back
        /// to the album's first section when this is null.
        /// </summary>
        public static readonly DependencyProperty SelectedSectionProperty;

        /// <summary>
        /// Stored as a dependency property, so XAML can bind to it and the change callback runs on
        /// each real change.
        /// </summary>
        public LocalSection SelectedSection
        {
            get { return (LocalSection)GetValue(SelectedSectionProperty); }
            set { SetValue(SelectedSectionProperty, value); }
        }

        /// <summary>
        /// Calls Invalidate on both the section losing and the section gaining selection, so each
        /// is told of the change; either may be null when selection starts or ends.
        /// </summary>
        private static void OnSelectedSectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumsPage page = sender as AlbumsPage;
            if (page == null)
            {
                return;
            }

            if (args.OldValue != null)
            {
                ((LocalSection)args.OldValue).Invalidate();
            }

            if (args.NewValue != null)
            {
                ((LocalSection)args.NewValue).Invalidate();
            }
        }

        #endregion

        #region ActiveSection

        /// <summary>
        /// Second section marker alongside SelectedSection, handled the same way: old and new
        /// values are both invalidated on change.
        /// </summary>
        public static readonly DependencyProperty ActiveSectionProperty;

        public LocalSection ActiveSection
        {
            get { return (LocalSection)GetValue(ActiveSectionProperty); }
            set { SetValue(ActiveSectionProperty, value); }
        }

        /// <summary>
        /// Same pattern as OnSelectedSectionChanged; a null old or new value is skipped.
        /// </summary>
        private static void OnActiveSectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumsPage page = sender as AlbumsPage;
            if (page == null)
            {
                return;
            }

            if (args.OldValue != null)
            {
                ((LocalSection)args.OldValue).Invalidate();
            }

            if (args.NewValue != null)
            {
                ((LocalSection)args.NewValue).Invalidate();
            }
        }

        #endregion

        #region IsSearchVisible

        /// <summary>
        /// Controls which of searchResultsPanel and thumbnailPanel is visible; SearchCommand
        /// toggles it.
        /// </summary>
        public static readonly DependencyProperty IsSearchVisibleProperty;

        public bool IsSearchVisible
        {
            get { return (bool)GetValue(IsSearchVisibleProperty); }
            set { SetValue(IsSearchVisibleProperty, value); }
        }

        /// <summary>
        /// Switches panels and moves the album selection aside while search is open, restoring it
        /// when search closes.
        /// </summary>
        private static void OnIsSearchVisibleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumsPage page = sender as AlbumsPage;
            if (page == null)
            {
                return;
            }

            // The cast holds because the property was registered with type bool and default false.
            bool value = (bool)args.NewValue;
            if (value == true)
            {
                // Setup runs before the panel is made visible, so the panel is ready when shown.
                page.searchResultsPanel.Setup();
                page.searchResultsPanel.Visibility = Visibility.Visible;
                // Hidden keeps the thumbnail panel's layout space, unlike Collapsed.
                page.thumbnailPanel.Visibility = Visibility.Hidden;

                // Saved before SelectedAlbum is cleared; clearing it runs OnSelectedAlbumChanged
                // with null, which only clears the listing selection because the album branch is
                // skipped.
                page.searchResultsPanel.PreviousAlbum = page.SelectedAlbum;
                page.SelectedAlbum = null;
            }
            else
            {
                page.searchResultsPanel.Visibility = Visibility.Hidden;
                page.thumbnailPanel.Visibility = Visibility.Visible;

                // Restores the album from before search; OnSelectedAlbumChanged sees a non-null
                // album while IsSearchVisible is already false, so it does not recurse back into
                // this callback.
                page.SelectedAlbum = page.searchResultsPanel.PreviousAlbum;
                // Cleared after the restore, so a later search opening starts from whatever album
                // is selected then.
                page.searchResultsPanel.PreviousAlbum = null;
            }
        }

        #endregion

        #region ConnectionState

        /// <summary>
        /// Set from outside this page; its only effect here is the check mark on the Work Offline
        /// menu item.
        /// </summary>
        public static readonly DependencyProperty ConnectionStateProperty;

        public ConnectionState ConnectionState
        {
            get { return (ConnectionState)GetValue(ConnectionStateProperty); }
            set { SetValue(ConnectionStateProperty, value); }
        }

        /// <summary>
        /// Offline and Unknown both show as checked, which matches WorkOfflineCommand_Executed: in
        /// both states the command retries connectivity instead of forcing offline.
        /// </summary>
        private static void OnConnectionStateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumsPage page = sender as AlbumsPage;
            if (page == null)
            {
                return;
            }

            ConnectionState connectionState = (ConnectionState)args.NewValue;
            page.WorkOfflineMenuItem.IsChecked = connectionState == ConnectionState.Offline || connectionState == ConnectionState.Unknown;
        }

        #endregion

        #region Commands

        #region Share Command

        /// <summary>
        /// Opens the invite dialog, then refreshes connection data.
        /// </summary>
        public static readonly RoutedUICommand ShareCommand;

        /// <summary>
        /// Shared CanExecute rule that enables a command only while an album is selected; none of
        /// the CommandBindings in the constructor use it.
        /// </summary>
        private void AlbumSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = SelectedAlbum != null;
        }

        private void ShareCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // PreOnlineCommand runs first in every online-only command here; a false result ends
            // the handler without showing anything else, and the text passed in names the action
            // being attempted.
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "invite friends and family"))
            {
                return;
            }

            // Display invite dialog
            InviteDialog inviteDialog = new InviteDialog(MainWindow.Cache);
            // The invite dialog is a Windows Forms dialog, so the WPF window's HWND is wrapped as
            // a NativeWindow to act as its modal owner.
            WindowInteropHelper helper = new WindowInteropHelper(MainWindow);
            inviteDialog.ShowDialog(WinForms.NativeWindow.FromHandle(helper.Handle));

            // Enqueue a validate to update connections
            using (DataConnection connection = DataConnection.FromThreadContext(MainWindow.Cache.DataCache))
            {
                // Runs only after the modal dialog closes, queueing a validate at Immediate
                // priority so new connections show up; the data connection is disposed when the
                // using block ends.
                MainWindow.Cache.WorkQueue.EnqueueValidate(connection, OperationPriority.Immediate, true);
            }
        }

        #endregion

        #region ManageConnectionsCommand

        /// <summary>
        /// Opens the connections page in the browser with the session cookie, after the online
        /// check.
        /// </summary>
        public static readonly RoutedUICommand ManageConnectionsCommand;

        private void ManageConnectionsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "manage connections"))
            {
                return;
            }
            // The same Launch-with-cookie pattern is used by the invitations, comments, reports
            // and settings commands, each with its own BrowserUtils URI.
            BrowserUtils.Launch(BrowserUtils.ConnectionsUri, MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region ViewInvitationsCommand

        public static readonly RoutedUICommand ViewInvitationsCommand;

        private void ViewInvitationsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "view invitations"))
            {
                return;
            }
            BrowserUtils.Launch(BrowserUtils.ViewInvitesUri, MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region CreateGroupCommand

        /// <summary>
        /// Hands group creation to CommonCommands with no online check here; MainWindow is passed
        /// twice.
        /// </summary>
        public static readonly RoutedUICommand CreateGroupCommand;

        private void CreateGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Any online check needed for creating a group is left to CommonCommands.CreateGroup.
            CommonCommands.CreateGroup(MainWindow, MainWindow);
        }

        #endregion

        #region ManageCommentsCommand

        public static readonly RoutedUICommand ManageCommentsCommand;

        private void ManageCommentsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "manage comments"))
            {
                return;
            }
            BrowserUtils.Launch(BrowserUtils.CommentsUri, MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region VisitorReportsCommand

        public static readonly RoutedUICommand VisitorReportsCommand;

        private void VisitorReportsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "view visitor reports"))
            {
                return;
            }
            BrowserUtils.Launch(BrowserUtils.ReportsUri, MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region PresentationCommand

        public static readonly RoutedUICommand PresentationCommand;

        private void PresentationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Navigates the main window to the presentation options page instead of opening a
            // dialog.
            MainWindow.TransitionTo(MainWindowView.PresentationOptionsPage);
        }

        #endregion

        #region MusicLibraryCommand

        public static readonly RoutedUICommand MusicLibraryCommand;

        private void MusicLibraryCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The music library is also a Windows Forms dialog, so it gets the same HWND owner
            // wrapping as the invite dialog.
            WindowInteropHelper ownerHelper = new WindowInteropHelper(MainWindow);
            MusicLibrary musicLibrary = new MusicLibrary(MainWindow.Cache);
            musicLibrary.ShowDialog(WinForms.NativeWindow.FromHandle(ownerHelper.Handle));
        }

        #endregion

        #region MessagesCommand

        public static readonly RoutedUICommand MessagesCommand;

        private void MessagesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "view messages"))
            {
                return;
            }
            // Opens the dashboard with the session cookie instead of a fixed URI.
            BrowserUtils.LaunchDashboard(MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region ViewOnWebCommand

        public static readonly RoutedUICommand ViewOnWebCommand;

        /// <summary>
        /// Disabled with no selection and for the system recycle album, which has no web page to
        /// view.
        /// </summary>
        private void ViewOnWebCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            LocalAlbum album = SelectedAlbum;
            e.CanExecute = album != null;
            if (album != null)
            {
                if (album.AlbumType == AlbumType.SystemRecycle)
                {
                    e.CanExecute = false;
                }
            }
        }

        private void ViewOnWebCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "view albums online"))
            {
                return;
            }

            // Read without a null check on SelectedAlbum, so this relies on CanExecute having
            // disabled the command when nothing is selected.
            long? serviceID = SelectedAlbum.ServiceID;
            // A null ServiceID means the album has no service-side ID yet, so there is nothing to
            // open; the user is told to wait.
            if (serviceID == null)
            {
                string message = "This album is not yet available on the web. Please wait until your website is up to date.";
                TaskDialog.Show(MainWindow, "Unable to view online", message, "Meldatec", TaskDialogButtons.OK);
                return;
            }
            // The album URL is built from the session, user ID, vanity URL and the album's service
            // ID.
            BrowserUtils.LaunchAlbum(MainWindow.Cache.SessionCookie, MainWindow.Cache.UserID, MainWindow.Cache.VanityUrl, serviceID.Value);
        }

        #endregion

        #region AccountSettingsCommand

        public static readonly RoutedUICommand AccountSettingsCommand;

        private void AccountSettingsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "manage account settings"))
            {
                return;
            }
            BrowserUtils.Launch(BrowserUtils.SettingsUri, MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region ProgramOptionsCommand

        public static readonly RoutedUICommand ProgramOptionsCommand;

        private void ProgramOptionsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // A WPF dialog, so Owner is set directly instead of using the HWND wrapping the
            // Windows Forms dialogs need.
            OptionsDialog dialog = new OptionsDialog(MainWindow.Cache);
            dialog.Owner = MainWindow;
            dialog.ShowDialog();
        }

        #endregion

        #region ExportsCommand

        public static readonly RoutedUICommand ExportsCommand;

        private void ExportsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            MainWindow.ShowExportsDialog();
        }

        #endregion

        #region WorkOffline

        public static readonly RoutedUICommand WorkOfflineCommand;

        /// <summary>
        /// Toggles between working offline and retrying the connection, based on the current
        /// ConnectionState and not the menu's check mark.
        /// </summary>
        public void WorkOfflineCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Offline and Unknown both make the first branch run, since either makes wasOnline
            // false or matches the Unknown test; every other state forces offline.
            bool wasOnline = ConnectionState != ConnectionState.Offline;
            if (!wasOnline || ConnectionState == ConnectionState.Unknown)
            {
                // We were by default working offline and indicated not to - retry connectivity
                Connectivity.AllowRetries = true;
                // Retries are re-enabled before the test starts, so a failed test can keep
                // retrying.
                Connectivity.BeginTestNow();
            }
            else
            {
                // We were working online and indicated that we wished to work offline - force offline
                Connectivity.AllowRetries = false;
                // Retries are turned off first so connectivity checks do not immediately bring the
                // app back online.
                Connectivity.ForceOffline();
            }

            // Makes WPF re-run CanExecute checks so command states reflect the requested change.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region Misc

        public static readonly RoutedUICommand SwitchUserCommand;
        public static readonly RoutedUICommand SignOutCommand;
        public static readonly RoutedUICommand BugCommand;
        public static readonly RoutedUICommand SupportWebsiteCommand;
        public static readonly RoutedUICommand DiagnosticsCommand;
        public static readonly RoutedUICommand RecheckFullsizeCommand;
        public static readonly RoutedUICommand ValidateNowCommand;
        public static readonly RoutedUICommand ForceFullSizeCommand;
        public static readonly RoutedUICommand ClearAllOperationsCommand;
        public static readonly RoutedUICommand GarbageCollectCommand;

        /// <summary>
        /// Both arguments false: the inline note says uploads are still prompted for and
        /// credentials kept.
        /// </summary>
        public void SwitchUserCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            MainWindow.AttemptClose(false, false); // prompt for uploads, but don't clear credentials
        }

        public void SignOutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The first argument true makes AttemptClose also sign out.
            MainWindow.AttemptClose(true, false); // force logout
        }

        /// <summary>
        /// Opens the bug report form filled in with the account email and, when a public profile
        /// exists, a display name.
        /// </summary>
        public void BugCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            string displayName = null;
            string emailAddress = MainWindow.Cache.Credentials.EmailAddress;

            var localRoot = MainWindow.Cache.GetLocalRoot();
            // With no local root the handler returns before opening anything.
            if (localRoot == null)
            {
                return;
            }

            if (localRoot.PublicProfile != null)
            {
                // Null name parts become empty strings and the result is trimmed, so a first name
                // with a null last name gives just the first name, and both null gives an empty
                // string.
                displayName = (localRoot.PublicProfile.FirstName ?? String.Empty) + " " + (localRoot.PublicProfile.LastName ?? String.Empty);
                displayName = displayName.Trim();
            }
            // displayName stays null when there is no public profile.
            BrowserUtils.LaunchBugForm(displayName, emailAddress);
        }

        private void ValidateNowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            using (DataConnection connection = DataConnection.FromThreadContext(MainWindow.Cache.DataCache))
            {
                // Uses the default priority overload, unlike ShareCommand_Executed, which asks for
                // Immediate.
                MainWindow.Cache.WorkQueue.EnqueueValidate(connection);
            }
        }

        private void ForceFullSizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Starts the full-size upload queue now instead of waiting for its own schedule.
            MainWindow.Cache.FullSizeQueue.RunNow();
        }

        private void ClearAllOperationsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Aborts every operation in the work queue.
            MainWindow.Cache.WorkQueue.AbortAll();
        }

        private void GarbageCollectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Do a stock and trade with the garbage collector
            System.GC.Collect(3);
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect(3);
        }

        private void SupportWebsiteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Opens the support site without a session cookie and without an online check.
            BrowserUtils.Launch(BrowserUtils.SupportUri);
        }

        private void DiagnosticsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // The log has to be compressed first; both the upload and the desktop copy use
            // Log.CompressedFileName.
            try
            {
                Log.Compress();
            }
            catch
            {
                // Any exception from compression is caught and shown as one generic failure
                // message, and nothing is uploaded or copied.
                TaskDialog.Show(MainWindow, "Unable to Gather Data", "Unable to gather the diagnostics information required. Please restart Meldatec and try again.", "Meldatec");
                return;
            }

            // If serviceable:
            if (MainWindow.Cache.SessionCookie != null)
            {
                // Queue and upload the last compressed log file
                MainWindow.Cache.DiagnosticsUpload.QueueUpload(Log.CompressedFileName, false);
            }
            else // Not serviceable
            {
                // Copy last compressed to desktop
                try
                {
                    // With no session cookie the archive cannot be uploaded, so it is copied to
                    // the desktop, overwriting any earlier copy of the same name.
                    File.Copy(Log.CompressedFileName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MeldatecDiagnostics.gz"), true);
                }
                catch
                {
                    // A failed copy shows the same generic message and skips the "file ready"
                    // notice.
                    TaskDialog.Show(MainWindow, "Unable to Gather Data", "Unable to gather the diagnostics information required. Please restart Meldatec and try again.", "Meldatec");
                    return;
                }

                // and display message
                TaskDialog.Show(MainWindow, "Diagnostics File Ready", "A file has been placed on your desktop called 'MeldatecDiagnostics'. Please attach this file to an e-mail addressed to support@photoshare.example with a description of your issue.", "Meldatec");
            }
        }

        /// <summary>
        /// Queues a full-size re-upload check for every album whose data is present locally, then
        /// tells the user the check has started.
        /// </summary>
        private void RecheckFullsizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            var localRoot = MainWindow.Cache.GetLocalRoot();
            if (localRoot == null)
            {
                // With no local root nothing is queued and no message is shown.
                return;
            }

            foreach (var album in localRoot.Albums)
            {
                if (album.IsPresent)
                {
                    // The two-argument overload with true is used here, while
                    // OnSelectedAlbumChanged calls the one-argument form.
                    MainWindow.Cache.FullSizeQueue.EnqueueReuploadCheck(album, true);
                }
            }

            // The message appears after queueing and does not wait for the checks to finish.
            TaskDialog.Show(MainWindow, "Check Running...",
                "Your albums are being checked for missing fullsize images. Any missing images " +
                       "detected that are found on your disk will be queued for upload.",
                       "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Information);
            
        }
        #endregion

        #region AboutCommand

        public static readonly RoutedUICommand AboutCommand;

        private void AboutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Modal and owned by the main window, so it stays on top of it and blocks it until
            // closed.
            AboutDialog aboutDialog = new AboutDialog();
            aboutDialog.Owner = MainWindow;
            aboutDialog.ShowDialog();
        }

        #endregion

        #region AddAlbumCommand

        /// <summary>
        /// Dropping images on the add-album button creates a new album and imports the dropped
        /// files into it; drops that are not images are left unhandled.
        /// </summary>
        private void AddAlbumButton_Drop(object sender, DragEventArgs e)
        {
            if (DragHelpers.IsValidImageDragIn(e.Data))
            {
                e.Handled = true;
                // The drag data is validated before any album is created, so an invalid drop
                // creates nothing.
                var localRoot = MainWindow.Cache.GetLocalRoot();
                if (localRoot == null)
                {
                    return;
                }

                // Returns quietly if a default album cannot be built or the cache does not report
                // Success for the add.
                LocalAlbum album = LocalAlbum.CreateDefault(localRoot);
                if (album == null)
                {
                    return;
                }

                if (MainWindow.Cache.AddAlbum(album) != CacheResult.Success)
                {
                    return;
                }

                // Selecting the album first runs OnSelectedAlbumChanged, so the listing and
                // thumbnail panel show the new album before the files arrive.
                SelectedAlbum = album;
                // Indexes Sections[0], so this needs CreateDefault to give the album at least one
                // section.
                SelectedSection = album.Sections[0];
                // Files go into that first section as a copy; the null and true arguments are
                // passed through to DragHelpers unchanged.
                DragHelpers.HandleImageDragIn(MainWindow, MainWindow.Cache, album, album.Sections[0], null, e.Data, ImageDragAction.Copy, true);
            }
        }

        /// <summary>
        /// Always marks the event handled, and shows the copy cursor only for data DragHelpers
        /// accepts as an image drag.
        /// </summary>
        private void AddAlbumButton_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (DragHelpers.IsValidImageDragIn(e.Data))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        public static readonly RoutedUICommand AddAlbumCommand;

        /// <summary>
        /// Creating an album is always allowed, whatever is selected.
        /// </summary>
        private void AddAlbumCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void AddAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // CommonCommands does the album creation; unlike the drop handler, this page does not
            // select the result here.
            CommonCommands.AddAlbum(MainWindow);
        }

        #endregion

        #region RemoveAlbumCommand

        public static readonly RoutedUICommand RemoveAlbumCommand;

        /// <summary>
        /// Any selected album can be removed, the recycle bin included.
        /// </summary>
        private void RemoveAlbumCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            LocalAlbum album = SelectedAlbum;
            e.CanExecute = album != null;
        }

        private void RemoveAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Re-reads and null-checks the selection, since it can change between the CanExecute
            // check and execution.
            LocalAlbum album = SelectedAlbum;
            if (album == null)
            {
                return;
            }

            // Confirmation, if any, and the actual removal are handled by
            // CommonCommands.RemoveAlbum.
            CommonCommands.RemoveAlbum(MainWindow, album);
        }

        #endregion

        #region AddSectionCommand

        public static readonly RoutedUICommand AddSectionCommand;

        private void AddSectionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Assume we don't care about original source and operate on in focus album

            e.Handled = true;
            // Uses the selected album, not the element the command came from.
            LocalAlbum album = SelectedAlbum;
            if (album == null)
            {
                e.CanExecute = false;
                return;
            }

            // Disallow adding sections to system objects

            if (album.AlbumType == AlbumType.SystemRecycle)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        private void AddSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            LocalAlbum album = SelectedAlbum;
            if (album == null)
            {
                return;
            }

            // Section creation and naming happen in CommonCommands.AddSection.
            CommonCommands.AddSection(MainWindow, album);
        }

        #endregion

        #region RemoveSectionCommand

        public static readonly RoutedUICommand RemoveSectionCommand;

        /// <summary>
        /// Enables section removal from the section behind the element the command came from, with
        /// different rules for the recycle bin.
        /// </summary>
        private void RemoveSectionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            LocalAlbum album = SelectedAlbum;
            if (album == null)
            {
                e.CanExecute = false;
                return;
            }

            // The target comes from the DataContext of the element that raised the command; it is
            // null when that element is not bound to a section.
            LocalSection sectionTarget = ((FrameworkElement)e.OriginalSource).DataContext as LocalSection;

            // Disallow removal if target is recycle bin or still active
            if (album.AlbumType == AlbumType.SystemRecycle)
            {
                // Inside the SystemRecycle branch, only the root's own recycle album gets the
                // special rule; any other SystemRecycle album allows removal.
                var localRoot = MainWindow.Cache.GetLocalRoot();
                LocalAlbum recycleBin = localRoot.RecycleAlbum;

                // Special case - don't allow removal of first section in recycle bin
                if (album == recycleBin)
                {
                    // IndexOf returns -1 for a null or unknown target and 0 for the first section,
                    // so only a known section at index 1 or later can be removed: in a bin with
                    // sections A, B, C, only B and C qualify.
                    e.CanExecute = album.Sections.IndexOf(sectionTarget) > 0;
                    return;
                }
                else
                {
                    // A SystemRecycle album that is not the root's recycle album allows removal,
                    // even of a null target.
                    e.CanExecute = true;
                    return;
                }
            }

            // Disallow removal if only section or target is null
            e.CanExecute = album.Sections.Count > 1 && sectionTarget != null;
        }

        /// <summary>
        /// Picks the section to remove: the command's own target wins, then SelectedSection, then
        /// the album's first section.
        /// </summary>
        private void RemoveSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            LocalAlbum album = SelectedAlbum;
            if (album == null)
            {
                return;
            }

            LocalSection section = SelectedSection;

            // If no section selected, assume first
            if (section == null)
            {
                // Assumes the album has at least one section, which the CanExecute count check
                // supports for ordinary albums.
                section = album.Sections[0];
            }

            // If target -is- selection then force assignment
            LocalSection sectionTarget = ((Button)e.OriginalSource).DataContext as LocalSection;
            if (sectionTarget != null)
            {
                section = sectionTarget;
            }

            // Removal, including any confirmation, is done by CommonCommands.RemoveSection.
            CommonCommands.RemoveSection(MainWindow, album, section);
        }

        #endregion

        #region Import

        /// <summary>
        /// Rebuilds the import drop-down each time it opens, so drives plugged in or removed since
        /// last time show up correctly.
        /// </summary>
        private void ImportDropDown_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu dropDown = sender as ContextMenu;

            // Always remove existing removable drives (keep helper entries)

            if (dropDown.Items.Count > 2)
            {
                // n is fixed before the loop because Count shrinks with each removal; with 5
                // items, 3 are removed from the top and the 2 trailing helper entries stay.
                for (int i = 0, n = dropDown.Items.Count - 2; i < n; i++)
                {
                    dropDown.Items.RemoveAt(0);
                }
            }

            // Create new list of removable drives (with helper entries)

            List<MenuItem> items = new List<MenuItem>();
            // Drives are collected in a separate list first, so a failure partway through leaves
            // the menu unchanged.
            List<MenuItem> temp = new List<MenuItem>();

            try
            {
                // Enumerate removable drives

                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    // Only removable drives that report ready are listed; IsReady filters out, for
                    // example, card readers with no card inserted.
                    if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    {
                        string rootPath = drive.RootDirectory.FullName;

                        if (rootPath != null)
                        {
                            string driveName = drive.VolumeLabel;
                            if (String.IsNullOrEmpty(driveName))
                            {
                                // An empty or null volume label gets a generic name, so the header
                                // reads like "Removable Drive (E:\)".
                                driveName = "Removable Drive";
                            }

                            // Add menu entry

                            MenuItem item = new MenuItem();

                            ImportDevice device = new ImportDevice();
                            device.Type = ImportType.Folder;
                            device.Name = driveName;
                            device.Path = rootPath;

                            item.Header = String.Format("{0} ({1})", driveName, rootPath);
                            // Every drive item shares one click handler, which tells drives apart
                            // by the ImportDevice stored in DataContext.
                            item.Click += new RoutedEventHandler(ImportDevice_Click);
                            item.DataContext = device;

                            temp.Add(item);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any error while listing drives is reported, and the partial list is cleared so
                // the menu shows no drives at all.
                Reporter.Report(ReportEvent.FromException(MainWindow.Cache.Credentials, "Import Removable Detection", exception, true), true);

                // Clear out any partial additions
                temp.Clear();
            }

            // Only add to dropdown if we have removable drives

            if (temp.Count > 0)
            {
                // The separator is inserted at index 0 first and the drives are inserted above it
                // in reverse, so the drives keep their enumeration order and the separator ends up
                // between them and the helper entries.
                dropDown.Items.Insert(0, new Separator());
                for (int i = temp.Count - 1; i >= 0; i--)
                {
                    dropDown.Items.Insert(0, temp[i]);
                }
            }

            // Only add to dropdown if we have camera drives

            if (items.Count > 0)
            {
                // Same reverse insertion for the items list, which would place those entries above
                // the drives with their own separator.
                dropDown.Items.Insert(0, new Separator());
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    dropDown.Items.Insert(0, items[i]);
                }
            }
        }

        private void ImportDropDown_Closed(object sender, RoutedEventArgs e)
        {
        }

        private void ImportDevice_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            // Reads back the ImportDevice attached when the menu was built and starts a folder
            // import from that drive's root.
            ImportDevice device = menuItem.DataContext as ImportDevice;

            CommonCommands.Import(MainWindow, device.Type, device.Path);
        }

        #endregion

        #region MassImportCommand

        public static readonly RoutedUICommand MassImportCommand;

        private void MassImportCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            // Disabled while the album listing reports it is space constrained; otherwise always
            // enabled.
            if (albumListing.IsSpaceConstrained)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        private void MassImportCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Owned by the main window and given the cache before ShowDialog, so the dialog has
            // both when it opens.
            ScavengeDialog dialog = new ScavengeDialog();
            dialog.Owner = MainWindow;
            dialog.Cache = MainWindow.Cache;
            dialog.ShowDialog();
        }

        #endregion

        #region SearchCommand

        public static readonly RoutedUICommand SearchCommand;

        private void SearchCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Toggling shows or hides search; OnIsSearchVisibleChanged does the panel swap and
            // saves or restores the album.
            IsSearchVisible = !IsSearchVisible;
        }

        #endregion

        #region AddImagesCommand

        public static readonly RoutedUICommand AddImagesCommand;

        private void AddImagesCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            LocalAlbum album = SelectedAlbum;
            // Disabled with no selection and for the system recycle album, matching
            // AddSectionCommand's rule.
            e.CanExecute = album != null && (album.AlbumType != AlbumType.SystemRecycle);
        }

        private void AddImagesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            LocalAlbum album = SelectedAlbum;
            if (album == null)
            {
                return;
            }

            LocalSection section = SelectedSection;
            if (section == null)
            {
                // Without a selected section, images go to the album's first section.
                section = album.Sections[0];
            }

            ShowAddImagesDialog(album, section);
        }

        /// <summary>
        /// Public so other code can open the same picker for a given album and section; imports the
        /// chosen files and remembers their folder for next time.
        /// </summary>
        public void ShowAddImagesDialog(LocalAlbum album, LocalSection section)
        {
            OpenFileDialog add = new OpenFileDialog();

            string initialPath = UserSettings.Instance.Local.LastImportPath;
            // Falls back to My Pictures when the saved path is missing or fails Paths.IsPathValid.
            if (!Paths.IsPathValid(initialPath))
            {
                initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }

            add.InitialDirectory = initialPath;

            add.CheckFileExists = true;
            add.CheckPathExists = true;
            add.DereferenceLinks = true;
            // The first filter entry lists the permitted media extensions and the second allows
            // any file; the file check still happens during import.
            add.Filter = String.Format("Images and Videos|{0}|All Files (*.*)|*.*", StringUtils.MakeFileDialogFilter(ApplicationSettings.PermittedExtensions));
            add.Multiselect = true;
            add.Title = "Meldatec - Add Images/Videos";

            // Ask user for images to upload
            try
            {
                // ShowDialog returns a nullable bool, and only an explicit true (OK) continues;
                // cancel and close return false.
                if (add.ShowDialog(MainWindow) == true)
                {
                    // Cancel if selection is empty
                    if (add.FileNames == null || add.FileNames.Length == 0)
                    {
                        return;
                    }

                    // Save path to user settings for subsequent sessions
                    UserSettings.Instance.Local.LastImportPath = Path.GetDirectoryName(add.FileNames[0]);
                    UserSettings.Instance.Save();

                    // Force realized view and import (dupe handling)
                    ImportHelpers.TryImport(MainWindow, MainWindow.Cache, album, section, null, add.FileNames, false);
                }
            }
            catch (System.IO.PathTooLongException)
            {
                TaskDialog.Show(this, "Path Too Long", "The selected path was too long - please move to files up a few directories or make the directory names shorter.", 
                    "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error);
            }
            catch (InvalidOperationException)
            {
                TaskDialog.Show(this, "Too Many Files Selected", "Too many files were selected or the paths were too long. Please try dragging the files in instead, or selecting fewer files.", 
                    "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error);
            }
        }

        #endregion

        #endregion

        #region IPage Members

        /// <summary>
        /// This page is a normal page, not a modal dialog page.
        /// </summary>
        public bool IsModalDialog { get { return false; } }

        /// <summary>
        /// Restores the layout saved by OnTransitionFrom; the setting keys used here must match the
        /// ones written there.
        /// </summary>
        public void OnTransitionTo()
        {
            // Restore grid column widths
            UserSettings.Instance.Positions["AlbumsPage.AlbumListingWidth"].Apply(MainGrid.ColumnDefinitions[0]);
            // Only columns 0 and 2 are stored and restored.
            UserSettings.Instance.Positions["AlbumsPage.ThumbnailPanelWidth"].Apply(MainGrid.ColumnDefinitions[2]);

            // Restore thumbnail size
            double? thumbSize = UserSettings.Instance.Positions["AlbumsPage.ThumbnailSize"].Value;
            // A missing stored value leaves the thumbnail panel's current size unchanged.
            if (thumbSize != null)
            {
                thumbnailPanel.ThumbnailSize = thumbSize.Value;
            }

            // Takes focus on arrival so the page's keyboard gestures work at once.
            Focus();
        }

        /// <summary>
        /// Saves column widths and thumbnail size when leaving the page, overwriting the previous
        /// values under the same keys.
        /// </summary>
        public void OnTransitionFrom()
        {
            // Save grid column widths
            UserSettings.Instance.Positions["AlbumsPage.AlbumListingWidth"] 
                = new PositionData(MainGrid.ColumnDefinitions[0]);
            UserSettings.Instance.Positions["AlbumsPage.ThumbnailPanelWidth"] 
                = new PositionData(MainGrid.ColumnDefinitions[2]);

            // Save thumbnail size
            UserSettings.Instance.Positions["AlbumsPage.ThumbnailSize"] 
                = new PositionData(thumbnailPanel.ThumbnailSize);

            // Saved once after all three position entries are set, so the whole layout is stored
            // together.
            UserSettings.Instance.Save();
        }

        #endregion
    }
}
