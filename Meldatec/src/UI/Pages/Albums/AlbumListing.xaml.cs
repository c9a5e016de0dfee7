/*
 * Shows a grouped list of albums and their sections for the albums page and keeps that list's
 * selection and expansion in step with the rest of the window. Whenever the data context changes,
 * it builds an AlbumTreeRoot from the LocalRoot, feeds the tree's view to listView, and hooks the
 * root and its UserGlobal so the space gauge properties are recomputed on change. Selection flows
 * both ways: list selection sets SelectedAlbum and SelectedSection, whose change callbacks pass
 * the choice to MainWindow.AlbumsPage, while EnsureSelected expands an album's group and selects
 * it in the list. Group and album expansion flags live in the shared ExpansionState resource and
 * reach the controls by refreshing their bindings. Context-menu commands find their target album
 * or section through the menu's placement target and hand the work to CommonCommands,
 * ClipboardHelpers, the thumbnail panel or the edit page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Linq.Expressions;
using Meldatec.Credentials;
using Meldatec.UI.Utilities;
using Meldatec.UI.Converters;
using System.ComponentModel;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using MeldatecUtilities;

namespace Meldatec.UI.Pages.Albums
{
    public partial class AlbumListing : UserControl
    {
        /// <summary>
        /// Assigned from outside; the command handlers and the loaded-state selection code
        /// dereference it, so it must be set before any of them run.
        /// </summary>
        public MainWindow MainWindow;

        /// <summary>
        /// Routed commands owned by this control. The album commands are bound on AlbumContextMenu
        /// and the section commands on SectionContextMenu in AlbumListing_Loaded, while
        /// UpgradeCommand is bound on the control itself.
        /// </summary>
        public static readonly RoutedUICommand AddSectionCommand = new RoutedUICommand("Add a new section to the selected album", "AddSectionCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand RenameAlbumCommand = new RoutedUICommand("Rename the selected album", "RenameAlbumCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand DeleteAlbumCommand = new RoutedUICommand("Delete the selected album", "DeleteAlbumCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand PasteToAlbumCommand = new RoutedUICommand("Paste clipboard contents", "PasteToAlbumCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand EditAlbumCommand = new RoutedUICommand("Edit the selected album", "EditAlbumCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand ExportAlbumCommand = new RoutedUICommand("Export the selected album", "ExportAlbumCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand ExternalAlbumLinkCommand = new RoutedUICommand("Get an external album link", "ExternalAlbumLinkCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand RenameSectionCommand = new RoutedUICommand("Rename the selected section", "RenameSectionCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand DeleteSectionCommand = new RoutedUICommand("Delete the selected section", "DeleteSectionCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand PasteToSectionCommand = new RoutedUICommand("Paste clipboard contents", "PasteToSectionCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand EditSectionCommand = new RoutedUICommand("Edit the selected section", "EditSectionCommand", typeof(AlbumListing));
        public static readonly RoutedUICommand ExportSectionCommand = new RoutedUICommand("Export the selected section", "ExportSectionCommand", typeof(AlbumListing));
        /// <summary>
        /// Bound on the control rather than a menu, so it is handled when raised from any element
        /// inside this control.
        /// </summary>
        public static readonly RoutedUICommand UpgradeCommand = new RoutedUICommand("Add more storage to share more photos and videos", "UpgradeCommand", typeof(AlbumListing));

        #region TreeRoot Dependency Property

        /// <summary>
        /// Built from the current LocalRoot in AlbumListing_DataContextChanged and null when there
        /// is no LocalRoot; its View is listView's items source and is what the selection and
        /// grouping code reads.
        /// </summary>
        public static readonly DependencyProperty TreeRootProperty
            = DependencyProperty.Register("TreeRoot", typeof(AlbumTreeRoot), typeof(AlbumListing), new UIPropertyMetadata(null));

        #endregion

        #region SelectedAlbum Dependency Property

        /// <summary>
        /// Each change runs OnSelectedAlbumChanged, which calls EnsureSelected, so setting this
        /// property also expands the album's group and selects it in the list.
        /// </summary>
        public static readonly DependencyProperty SelectedAlbumProperty =
            DependencyProperty.Register("SelectedAlbum", typeof(LocalAlbum), typeof(AlbumListing),
                                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSelectedAlbumChanged));

        #endregion

        #region SelectedSection Dependency Property

        /// <summary>
        /// Each change runs OnSelectedSectionChanged, which forwards the section to the albums page
        /// as its active section once the control is loaded.
        /// </summary>
        public static readonly DependencyProperty SelectedSectionProperty =
            DependencyProperty.Register("SelectedSection", typeof(LocalSection), typeof(AlbumListing),
                                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSelectedSectionChanged));

        #endregion

        #region ActiveSection Dependency Property

        /// <summary>
        /// Plain storage with no change callback, so setting it here does not reach the albums
        /// page.
        /// </summary>
        public static readonly DependencyProperty ActiveSectionProperty =
            DependencyProperty.Register("ActiveSection", typeof(LocalSection), typeof(AlbumListing), new UIPropertyMetadata(null));

        #endregion

        #region SpaceGauge

        /// <summary>
        /// True unless the user's type is paid; set by SetupSpaceGauge only when the root has a
        /// UserGlobal, otherwise left at its previous value.
        /// </summary>
        public static readonly DependencyProperty IsSpaceConstrainedProperty =
            DependencyProperty.Register("IsSpaceConstrained", typeof(bool), typeof(AlbumListing), new UIPropertyMetadata(false));

        /// <summary>
        /// Holds CommonSettings.User.Capacity, converted to double when SetupSpaceGauge runs.
        /// </summary>
        public static readonly DependencyProperty TotalCapacityProperty =
            DependencyProperty.Register("TotalCapacity", typeof(double), typeof(AlbumListing), new UIPropertyMetadata(0.0));

        /// <summary>
        /// Copy of the tracked root's TotalSpaceUsed, refreshed whenever one of its space
        /// properties changes.
        /// </summary>
        public static readonly DependencyProperty EstimatedSpaceUsedProperty =
            DependencyProperty.Register("EstimatedSpaceUsed", typeof(double), typeof(AlbumListing), new UIPropertyMetadata(0.0));

        /// <summary>
        /// Longer text with used, total and remaining space; SpaceGaugeInfo below holds only used
        /// and total.
        /// </summary>
        public static readonly DependencyProperty SpaceGaugeToolTipProperty =
            DependencyProperty.Register("SpaceGaugeToolTip", typeof(string), typeof(AlbumListing), new UIPropertyMetadata(null));

        public static readonly DependencyProperty SpaceGaugeInfoProperty =
            DependencyProperty.Register("SpaceGaugeInfo", typeof(string), typeof(AlbumListing), new UIPropertyMetadata(null));

        #endregion

        /// <summary>
        /// Section list box that last raised SectionListBox_SelectionChanged; kept so its selection
        /// can be cleared when another section list box gets one.
        /// </summary>
        private ListBox _lastListBox;
        /// <summary>
        /// Shared resource whose State maps GroupState to flags keyed by group name and AlbumState
        /// to flags keyed by album object.
        /// </summary>
        private ExpansionState _expansionState;
        /// <summary>
        /// Keys into _expansionState.State; each inner dictionary is created on first write by
        /// whichever method stores a flag first.
        /// </summary>
        private const string GroupState = "group";
        private const string AlbumState = "album";
        /// <summary>
        /// LocalRoot whose PropertyChanged is currently hooked for the gauge; kept so the handler
        /// can be detached before another root is hooked.
        /// </summary>
        private LocalRoot _oldSpaceRoot;

        public AlbumListing()
        {
            InitializeComponent();
            // The resource lookup must come after InitializeComponent, because the resources are
            // created from the XAML.
            _expansionState = (ExpansionState)Resources["ExpansionState"];
            // Gives listView a reference back to this control.
            listView.AlbumListing = this;
            this.Loaded += AlbumListing_Loaded;
            this.Unloaded += AlbumListing_Unloaded;

            // Tree building is driven by data context changes, while AlbumListing_Loaded finishes
            // the setup that needs visual ancestors and resources.
            this.DataContextChanged += AlbumListing_DataContextChanged;
        }

        /// <summary>
        /// Clearing DataContext runs AlbumListing_DataContextChanged with a null new value, which
        /// detaches the UserGlobal and space handlers and sets TreeRoot to null.
        /// </summary>
        void AlbumListing_Unloaded(object sender, RoutedEventArgs e)
        {
            // Prevent reference to event from unloaded control
            this.DataContext = null;
        }

        /// <summary>
        /// Finishes setup that depends on the visual tree: converters get the ancestor AlbumsPage
        /// and the recycle album's ID, both context menus get their command bindings, and bitmap
        /// resources are frozen.
        /// </summary>
        void AlbumListing_Loaded(object sender, RoutedEventArgs e)
        {
            // Set AlbumsPage on converters
            AlbumsPage albumsPage = WpfUtils.FindAncestor<AlbumsPage>(this);
            // These converters are shared resources of this control, so every binding that uses
            // them sees the page set here.
            IsSectionSelectedConverter selectedConverter = (IsSectionSelectedConverter)Resources["IsSectionSelectedConverter"];
            selectedConverter.AlbumsPage = albumsPage;
            IsSectionActiveConverter activeConverter = (IsSectionActiveConverter)Resources["IsSectionActiveConverter"];
            activeConverter.AlbumsPage = albumsPage;

            // Set RecycleAlbumID on converters
            AlbumIsPrimaryTrashConverter primaryRecycleConverter = (AlbumIsPrimaryTrashConverter)Resources["AlbumIsPrimaryTrashConverter"];
            AlbumIsHiddenConverter hiddenConverter = (AlbumIsHiddenConverter)Resources["AlbumIsHiddenConverter"];
            AlbumNameConverter nameConverter = (AlbumNameConverter)Resources["AlbumNameConverter"];
            LocalRoot localRoot = this.LocalRoot;
            // Without a root or a recycle album the converters keep whatever RecycleAlbumID they
            // already had.
            if ((localRoot != null) && (localRoot.RecycleAlbum != null))
            {
                // The same recycle album ID goes to all three converters so primary-trash, hidden
                // and name checks agree on which album is the recycle bin.
                primaryRecycleConverter.RecycleAlbumID = localRoot.RecycleAlbum.UniqueID;
                hiddenConverter.RecycleAlbumID = localRoot.RecycleAlbum.UniqueID;
                nameConverter.RecycleAlbumID = localRoot.RecycleAlbum.UniqueID;
            }

            // Hook up commands for AlbumContextMenu
            ContextMenu albumContextMenu = Resources["AlbumContextMenu"] as ContextMenu;
            // NotDeletedAlbum_CanExecute disables these commands on a recycle album; delete and
            // paste have their own checks.
            albumContextMenu.CommandBindings.Add(new CommandBinding(AddSectionCommand,         AddSectionCommand_Executed,         NotDeletedAlbum_CanExecute));
            albumContextMenu.CommandBindings.Add(new CommandBinding(RenameAlbumCommand,        RenameAlbumCommand_Executed,        NotDeletedAlbum_CanExecute));
            albumContextMenu.CommandBindings.Add(new CommandBinding(DeleteAlbumCommand,        DeleteAlbumCommand_Executed,        DeleteAlbumCommand_CanExecute));
            albumContextMenu.CommandBindings.Add(new CommandBinding(PasteToAlbumCommand,       PasteToAlbumCommand_Executed,       PasteToAlbumCommand_CanExecute));
            albumContextMenu.CommandBindings.Add(new CommandBinding(EditAlbumCommand,          EditAlbumCommand_Executed,          NotDeletedAlbum_CanExecute));
            // With no CanExecute handler, WPF treats a command that reaches this binding as
            // executable, so export stays available on every album, recycle albums included.
            albumContextMenu.CommandBindings.Add(new CommandBinding(ExportAlbumCommand,        ExportAlbumCommand_Executed));
            albumContextMenu.CommandBindings.Add(new CommandBinding(ExternalAlbumLinkCommand,  ExternalAlbumLinkCommand_Executed,  NotDeletedAlbum_CanExecute));

            // Hook up commands for SectionContextMenu
            ContextMenu sectionContextMenu = Resources["SectionContextMenu"] as ContextMenu;
            // Section commands mirror the album ones, with the recycle test made on the section's
            // parent album.
            sectionContextMenu.CommandBindings.Add(new CommandBinding(RenameSectionCommand,     RenameSectionCommand_Executed,      NotDeletedSection_CanExecute));
            sectionContextMenu.CommandBindings.Add(new CommandBinding(DeleteSectionCommand,     DeleteSectionCommand_Executed,      DeleteSectionCommand_CanExecute));
            sectionContextMenu.CommandBindings.Add(new CommandBinding(PasteToSectionCommand,    PasteToSectionCommand_Executed,     PasteToSectionCommand_CanExecute));
            sectionContextMenu.CommandBindings.Add(new CommandBinding(EditSectionCommand,       EditSectionCommand_Executed,        NotDeletedSection_CanExecute));
            sectionContextMenu.CommandBindings.Add(new CommandBinding(ExportSectionCommand,     ExportSectionCommand_Executed));

            // Other
            this.CommandBindings.Add(new CommandBinding(UpgradeCommand, UpgradeCommand_Executed));

            // Freezing makes each bitmap read-only, which lets WPF skip change tracking and share
            // it across threads.
            foreach (object resource in Resources.Values)
            {
                if (resource is System.Windows.Media.Imaging.BitmapSource)
                {
                    ((System.Windows.Media.Imaging.BitmapSource)resource).Freeze();
                }
            }
        }

        /// <summary>
        /// Runs on every data context change, including the null set by AlbumListing_Unloaded; the
        /// old value is cast to LocalRoot, so the data context is expected to be a LocalRoot or
        /// null.
        /// </summary>
        void AlbumListing_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Remove possible PropertyChanged listener from old UserGlobal object
            if ((e.OldValue != null) && (((LocalRoot)e.OldValue).UserGlobal != null))
            {
                ((LocalRoot)e.OldValue).UserGlobal.PropertyChanged -= UserGlobal_PropertyChanged;
            }

            // Update the tree based on the new data context
            var local = this.LocalRoot;
            // The LocalRoot property uses an as cast, so any data context that is not a LocalRoot
            // is treated like null here.
            if (local == null)
            {
                this.TreeRoot = null;
            }
            else
            {
                // A fresh tree is built for each root, and its View becomes the list's items
                // source, so grouping and indexes used elsewhere come from this view.
                this.TreeRoot = new AlbumTreeRoot(this, local);
                listView.ItemsSource = TreeRoot.View;
            }

            // Update SpaceGauge            
            SetupSpaceGauge(local);

            // Listen for updates to UserGlobal object
            if ((local != null) && (local.UserGlobal != null))
            {
                // Any property change on UserGlobal reruns SetupSpaceGauge, which re-reads its
                // Type; the handler is removed again at the top of this method on the next context
                // change.
                local.UserGlobal.PropertyChanged += UserGlobal_PropertyChanged;
            }
        }

        /// <summary>
        /// Ignores which property changed and reruns the whole gauge setup, which detaches and
        /// re-hooks the root's handler, so it is never attached twice.
        /// </summary>
        void UserGlobal_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LocalRoot local = this.LocalRoot;
            if (local != null)
            {
                SetupSpaceGauge(local);
            }
        }

        /// <summary>
        /// Null whenever the data context is not a LocalRoot.
        /// </summary>
        public LocalRoot LocalRoot
        {
            get { return this.DataContext as LocalRoot; }
        }

        public AlbumTreeRoot TreeRoot
        {
            get { return (AlbumTreeRoot)GetValue(TreeRootProperty); }
            set { SetValue(TreeRootProperty, value); }
        }

        #region SelectedAlbum Property

        public LocalAlbum SelectedAlbum
        {
            get { return (LocalAlbum)GetValue(SelectedAlbumProperty); }
            set { SetValue(SelectedAlbumProperty, value); }
        }

        /// <summary>
        /// Dependency property callbacks run only when the value actually changes, so setting the
        /// same album again does not call EnsureSelected.
        /// </summary>
        private static void OnSelectedAlbumChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumListing owner = sender as AlbumListing;
            if (owner != null)
            {
                LocalAlbum newAlbum = args.NewValue as LocalAlbum;
                // A null album goes through as well and clears the list selection.
                owner.EnsureSelected(newAlbum);
            }
        }
        
        #endregion

        // Changes the selected album, expanding the listing as necessary
        public void EnsureSelected(LocalAlbum album)
        {
            // Get the TreeRoot; it must exist already
            var treeRoot = TreeRoot;
            // Before any tree exists there is nothing to select, so the call is ignored.
            if (treeRoot == null)
            {
                return;
            }

            // If the specified album is null, simply deselect everything
            if (album == null)
            {
                listView.SelectedItem = null;
                return;
            }

            // Get the CollectionViewGroup to expand (creating if one doesn't yet exist)
            var groupDescModel = treeRoot.GroupDescription.GroupNameFromItem(album, 0, null) as string;
            ExpandGroup(groupDescModel, true);

            // Set the selected item in the ListView            
            listView.SelectedItem = album;

            // Select the data model (if not already selected)
            if (this.IsLoaded)
            {
                MainWindow.AlbumsPage.SelectedAlbum = album;
            }
        }

        /// <summary>
        /// Acts only if the album's container has been generated; when ContainerFromItem gives no
        /// AlbumListingItem, nothing happens.
        /// </summary>
        public void BringIntoView(LocalAlbum album)
        {
            AlbumListingItem av = listView.ItemContainerGenerator.ContainerFromItem(album) as AlbumListingItem;
            if (av != null)
            {
                av.BringIntoView();
            }
        }

        /// <summary>
        /// Stores the expansion flag for the group whose name equals name, then refreshes the
        /// expander's IsExpanded binding. The flag is kept even when the container or expander
        /// cannot be found; a name that matches no group stores nothing.
        /// </summary>
        public void ExpandGroup(string name, bool isExpanded)
        {
            var treeRoot = TreeRoot;
            if (treeRoot == null)
            {
                return;
            }

            var groups = treeRoot.View.Groups;
            foreach (CollectionViewGroup group in groups)
            {
                // Group names are cast to string, so the grouping must produce string names.
                string groupName = (string)group.Name;
                if (groupName == name)
                {
                    if (!_expansionState.State.ContainsKey(GroupState))
                    {
                        _expansionState.State[GroupState] = new Dictionary<object, bool>();
                    }
                    _expansionState.State[GroupState][group.Name] = isExpanded;

                    GroupItem item = this.listView.ItemContainerGenerator.ContainerFromItem(group) as GroupItem;
                    if (item == null)
                    {
                        break;
                    }

                    // The expander is looked up by the name Expander inside the GroupItem's
                    // template.
                    Expander expander = item.Template.FindName("Expander", item) as Expander;
                    if (expander == null)
                    {
                        break;
                    }

                    // Force binding to update to reflect expander state
                    BindingExpression be = BindingOperations.GetBindingExpression(expander, Expander.IsExpandedProperty);
                    be.UpdateTarget();

                    break;
                }
            }
        }

        /// <summary>
        /// Variant for callers that already hold the group and its GroupItem; it skips the name
        /// search, and item must be the group's container.
        /// </summary>
        public void ExpandGroup(CollectionViewGroup group, bool isExpanded, GroupItem item)
        {
            if (group == null)
            {
                return;
            }

            if (!_expansionState.State.ContainsKey(GroupState))
            {
                _expansionState.State[GroupState] = new Dictionary<object, bool>();
            }
            _expansionState.State[GroupState][group.Name] = isExpanded;

            Expander expander = item.Template.FindName("Expander", item) as Expander;

            // Force binding to update to reflect expander state
            BindingExpression be = BindingOperations.GetBindingExpression(expander, Expander.IsExpandedProperty);
            be.UpdateTarget();
        }

        /// <summary>
        /// Albums with one section or none are not expandable: the call returns without storing a
        /// flag. Flags are keyed by the album object itself, not by its ID.
        /// </summary>
        public void ExpandAlbum(LocalAlbum album, bool isExpanded, ListBoxItem item)
        {
            if (album == null)
            {
                return;
            }

            if (album.Sections.Count <= 1)
            {
                return;
            }

            if (!_expansionState.State.ContainsKey(AlbumState))
            {
                _expansionState.State[AlbumState] = new Dictionary<object, bool>();
            }
            _expansionState.State[AlbumState][album] = isExpanded;
            
            // Force binding to update to reflect expander state
            BindingExpression be = BindingOperations.GetBindingExpression(item, AlbumListingItem.IsExpandedProperty);
            be.UpdateTarget();
        }

        /// <summary>
        /// Picks a new selection next to album: the previous item, then the next one, whichever is
        /// in the same group; failing that, the item just before it in the view, else nothing.
        /// Example: view [A1, A2, B1] with B1 alone in its group; for B1, index 2, A2 at 1 is in
        /// another group and 3 is out of range, so the fallback selects A2.
        /// </summary>
        public void SelectNextAlbum(LocalAlbum album)
        {
            AlbumTreeRoot tree = this.TreeRoot;
            if (tree == null)
            {
                return;
            }

            // Group membership is compared by top-level group name, the same name EnsureSelected
            // uses.
            string group = (string)tree.GroupDescription.GroupNameFromItem(album, 0, null);
            int index = tree.View.IndexOf(album);

            // The previous item is tried before the next one, so a middle album hands selection to
            // the one above it.
            int[] indexesToTry = { index - 1, index + 1 };
            foreach (int cursor in indexesToTry)
            {
                if ((cursor >= 0) && (cursor < tree.View.Count))
                {
                    LocalAlbum candidate = tree.View.GetItemAt(cursor) as LocalAlbum;
                    string groupCandidate = (string)tree.GroupDescription.GroupNameFromItem(candidate, 0, null);
                    if (groupCandidate == group)
                    {
                        MainWindow.AlbumsPage.SelectedAlbum = candidate;
                        return;
                    }
                }
            }

            // No sibling, select parent
            if (index >= 1)
            {
                MainWindow.AlbumsPage.SelectedAlbum = tree.View.GetItemAt(index - 1) as LocalAlbum;
            }
            else // No parent, select nothing
            {
                // Reached at index 0, and also when the album is not in the view, since IndexOf
                // then gives -1.
                MainWindow.AlbumsPage.SelectedAlbum = null;
            }
        }

        #region SelectedSection Property

        public LocalSection SelectedSection
        {
            get { return (LocalSection)GetValue(SelectedSectionProperty); }
            set { SetValue(SelectedSectionProperty, value); }
        }

        private static void OnSelectedSectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumListing owner = sender as AlbumListing;
            // Before load the change stays only on this control and is not passed to the page.
            if ((owner != null) && (owner.IsLoaded))
            {
                owner.MainWindow.AlbumsPage.ActiveSection = args.NewValue as LocalSection;
            }
        }

        #endregion

        #region ActiveSection Property

        public LocalSection ActiveSection
        {
            get { return (LocalSection)GetValue(ActiveSectionProperty); }
            set { SetValue(ActiveSectionProperty, value); }
        }

        #endregion

        #region SpaceGauge

        public bool IsSpaceConstrained
        {
            get { return (bool)GetValue(IsSpaceConstrainedProperty); }
            set { SetValue(IsSpaceConstrainedProperty, value); }
        }

        public double TotalCapacity
        {
            get { return (double)GetValue(TotalCapacityProperty); }
            set { SetValue(TotalCapacityProperty, value); }
        }

        public double EstimatedSpaceUsed
        {
            get { return (double)GetValue(EstimatedSpaceUsedProperty); }
            set { SetValue(EstimatedSpaceUsedProperty, value); }
        }

        public string SpaceGaugeToolTip
        {
            get { return (string)GetValue(SpaceGaugeToolTipProperty); }
            set { SetValue(SpaceGaugeToolTipProperty, value); }
        }

        public string SpaceGaugeInfo
        {
            get { return (string)GetValue(SpaceGaugeInfoProperty); }
            set { SetValue(SpaceGaugeInfoProperty, value); }
        }

        /// <summary>
        /// Detaches the handler from the previously tracked root, then for a non-null root hooks
        /// its PropertyChanged, reads capacity and user type, and runs the handler once so the
        /// gauge shows current values at once. With a null root the handler is only detached and
        /// all gauge properties keep their last values.
        /// </summary>
        private void SetupSpaceGauge(LocalRoot root)
        {
            if (_oldSpaceRoot != null)
            {
                _oldSpaceRoot.PropertyChanged -= _oldSpaceRoot_PropertyChanged;
                _oldSpaceRoot = null;
            }

            if (root != null)
            {
                _oldSpaceRoot = root;
                _oldSpaceRoot.PropertyChanged += _oldSpaceRoot_PropertyChanged;

                // Capacity is read from the global user settings, not from the root.
                TotalCapacity = CommonSettings.User.Capacity;

                if (root.UserGlobal != null)
                {
                    IsSpaceConstrained = root.UserGlobal.Type != Meldatec.MediaService.RegisteredUserType.paid;
                }

                // Passing ServiceSpaceUsed as the property name makes the handler take its update
                // branch.
                _oldSpaceRoot_PropertyChanged(_oldSpaceRoot, new PropertyChangedEventArgs("ServiceSpaceUsed"));
            }
        }

        /// <summary>
        /// Only PendingSpaceDelta, CompletedSpaceDelta and ServiceSpaceUsed trigger a
        /// recomputation; other property changes are ignored.
        /// </summary>
        void _oldSpaceRoot_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "PendingSpaceDelta") || (e.PropertyName == "CompletedSpaceDelta") || (e.PropertyName == "ServiceSpaceUsed"))
            {
                EstimatedSpaceUsed = _oldSpaceRoot.TotalSpaceUsed;

                string spaceUsed = StringUtils.GetSizeString(_oldSpaceRoot.TotalSpaceUsed);
                long capacity = CommonSettings.User.Capacity;
                string totalCapacity = StringUtils.GetSizeString(capacity);
                // Remaining space is capacity minus TotalSpaceUsed; for example, a capacity of
                // 1000 and 400 used give 600, and all three sizes are formatted by
                // StringUtils.GetSizeString.
                string spaceRemaining = StringUtils.GetSizeString(capacity - _oldSpaceRoot.TotalSpaceUsed);

                // The tooltip carries the remaining space, while the inline info shows only used
                // and total.
                SpaceGaugeToolTip = string.Format("{0} of {1} used; {2} remaining", spaceUsed, totalCapacity, spaceRemaining);
                SpaceGaugeInfo = string.Format("{0} of {1} used", spaceUsed, totalCapacity);
            }
        }

        #endregion

        #region Event Handlers

        #region Misc

        /// <summary>
        /// Handled is set first, so routing stops even when the online check below cancels the
        /// command.
        /// </summary>
        void UpgradeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Make sure we can proceed with this command while in offline mode
            if (!CommonCommands.PreOnlineCommand(MainWindow.Cache, MainWindow, "add more storage"))
            {
                return;
            }

            // Launch the browser to the "Upgrade to Premium" page
            BrowserUtils.Launch(BrowserUtils.UpgradeToPremiumUri, MainWindow.Cache.SessionCookie);
        }

        #endregion

        #region Commands: AlbumItem

        /// <summary>
        /// The album is the data context of the element the context menu opened on. Returns null if
        /// sender is not a ContextMenu, its placement target is not a FrameworkElement, or that
        /// data context is not a LocalAlbum; the bindings live on the menu, so sender is the menu.
        /// </summary>
        private LocalAlbum GetTargetAlbum(object sender)
        {
            ContextMenu contextMenu = sender as ContextMenu;
            if (contextMenu == null)
            {
                return null;
            }

            FrameworkElement menuTarget = contextMenu.PlacementTarget as FrameworkElement;
            if (menuTarget == null)
            {
                return null;
            }

            LocalAlbum targetAlbum = menuTarget.DataContext as LocalAlbum;
            return targetAlbum;
        }

        /// <summary>
        /// CanExecute starts false, so each early return leaves the command disabled; only a
        /// non-recycle album enables it.
        /// </summary>
        private void NotDeletedAlbum_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // If this is a recycle album, this command cannot run
            if (targetAlbum.AlbumType == Meldatec.MediaService.AlbumType.recycle)
            {
                return;
            }

            e.CanExecute = true;
        }
        
        /// <summary>
        /// Like the other Executed handlers, it marks the event handled first, so early returns
        /// still stop routing.
        /// </summary>
        private void AddSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // Display a dialog to collect the new section name, and create it in the currently-selected album
            CommonCommands.AddSection(MainWindow, targetAlbum);
        }

        /// <summary>
        /// Selects the album first so the thumbnail panel is showing it when editing begins; null
        /// as the section means the album itself is renamed rather than a section.
        /// </summary>
        private void RenameAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // The thumbnail panel's name box renames the album
            EnsureSelected(targetAlbum);
            MainWindow.AlbumsPage.thumbnailPanel.BeginEditFromListing(null, false);
        }
        
        /// <summary>
        /// A recycle album other than the root's primary one may be deleted, as may any non-recycle
        /// album; the primary recycle album, compared by reference, cannot.
        /// </summary>
        private void DeleteAlbumCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            if (targetAlbum.AlbumType == Meldatec.MediaService.AlbumType.recycle)
            {
                // Without a local root the primary recycle album cannot be identified, so the
                // command stays disabled.
                LocalRoot localRoot = MainWindow.Cache.GetLocalRoot();
                if (localRoot == null)
                {
                    return;
                }

                // If this is the primary recycle album, this command cannot run
                if (localRoot.RecycleAlbum == targetAlbum)
                {
                    return;
                }
            }

            e.CanExecute = true;
        }

        private void DeleteAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // Remove the album per the user's request
            CommonCommands.RemoveAlbum(MainWindow, targetAlbum);
        }

        /// <summary>
        /// Enabled only when the album is not a recycle album and the clipboard holds valid
        /// content; the clipboard check can only turn the result off.
        /// </summary>
        private void PasteToAlbumCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;
            // Set explicitly so the no-target return leaves the command disabled.
            e.CanExecute = false;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // If this is a recycle album, this command cannot run
            e.CanExecute = targetAlbum.AlbumType != Meldatec.MediaService.AlbumType.recycle;

            // Can only paste images if clipboard contains the expected formats
            if (!ClipboardHelpers.IsClipboardValid)
            {
                e.CanExecute = false;
            }
        }

        private void PasteToAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }
            // Pasting into an album targets its first section.
            LocalSection section = targetAlbum.Sections[0];
            if (section == null)
            {
                return;
            }

            // Make sure we can proceed with this command while in offline mode
            if (!CommonCommands.PreWriteCommand(MainWindow.Cache, MainWindow, targetAlbum, "paste items"))
            {
                return;
            }

            // Begin the process of pasting
            ClipboardHelpers.PasteImages(MainWindow, MainWindow.Cache, targetAlbum, section);
        }

        private void EditAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // The edit page is set up before the transition: IsNewAlbum false and the album as its
            // data context, so it opens on the existing album.
            MainWindow.AlbumEditPage.IsNewAlbum = false;
            MainWindow.AlbumEditPage.DataContext = targetAlbum;
            MainWindow.TransitionTo(MainWindowView.AlbumEditPage);
        }

        private void ExportAlbumCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // Export is started for the whole album; the section variant below passes one section
            // too.
            CommonCommands.Export(MainWindow, targetAlbum);
        }

        private void ExternalAlbumLinkCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target album, return if none
            LocalAlbum targetAlbum = GetTargetAlbum(sender);
            if (targetAlbum == null)
            {
                return;
            }

            // The external link is requested for the album the menu was opened on, which may
            // differ from the selected one.
            CommonCommands.ExternalLink(MainWindow, targetAlbum);
        }

        #endregion

        #region Commands: Section

        /// <summary>
        /// Same lookup as GetTargetAlbum but for a LocalSection data context; a menu opened on an
        /// album gives null.
        /// </summary>
        private LocalSection GetTargetSection(object sender)
        {
            ContextMenu contextMenu = sender as ContextMenu;
            if (contextMenu == null)
            {
                return null;
            }

            FrameworkElement menuTarget = contextMenu.PlacementTarget as FrameworkElement;
            if(menuTarget == null)
            {
                return null;
            }

            LocalSection targetSection = menuTarget.DataContext as LocalSection;
            return targetSection;
        }

        private void NotDeletedSection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // If this is in a recycle album, this command cannot run
            LocalAlbum album = MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 0);
            if ((album != null) && (album.AlbumType == Meldatec.MediaService.AlbumType.recycle))
            {
                return;
            }

            e.CanExecute = true;
        }
        
        /// <summary>
        /// Selects the section's parent album, then starts editing this section in the thumbnail
        /// panel; EditSectionCommand_Executed makes the same call with true instead of false.
        /// </summary>
        private void RenameSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // The section's name box in the thumbnail panel renames it
            EnsureSelected(MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 0));
            MainWindow.AlbumsPage.thumbnailPanel.BeginEditFromListing(targetSection, false);
        }

        /// <summary>
        /// Disabled for the first section of the primary recycle album and for the only section of
        /// any album found in the cache; enabled otherwise. Example: a recycle album with sections
        /// [S0, S1] allows deleting S1 but not S0.
        /// </summary>
        private void DeleteSectionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // If this is already in recycle, check the section index
            LocalRoot localRoot = MainWindow.Cache.GetLocalRoot();
            if (localRoot == null)
            {
                return;
            }
            // A null RecycleAlbum skips this check, as the value comparison in the album commands does.
            if ((localRoot.RecycleAlbum != null) && (localRoot.RecycleAlbum.UniqueID == targetSection.AlbumID))
            {
                int sectionIndex = localRoot.RecycleAlbum.Sections.IndexOf(targetSection);
                // Recycle bin will have only 1 section at index 0.  Any subsequent section will be at index > 0, which *can* be removed
                if (sectionIndex == 0)
                {
                    return;
                }
            }

            // If this album has only 1 section, we cannot delete it
            LocalAlbum album = MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 0);
            if ((album != null) && (album.Sections.Count == 1))
            {
                return;
            }

            e.CanExecute = true;
        }

        /// <summary>
        /// RemoveSection needs both the parent album and the section, so a section whose album is
        /// not in the cache is ignored.
        /// </summary>
        private void DeleteSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // Get the album containing the target section, return if none
            LocalAlbum album = MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 0);
            if (album == null)
            {
                return;
            }

            // Remove the section per the user's request
            CommonCommands.RemoveSection(MainWindow, album, targetSection);
        }

        /// <summary>
        /// Same rule as for albums, judged on the section's parent album: not a recycle album and a
        /// valid clipboard.
        /// </summary>
        private void PasteToSectionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // The parent album
            LocalAlbum album = MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 1);
            if (album == null)
            {
                return;
            }

            // If this is a recycle album, this command cannot run
            e.CanExecute = album.AlbumType != Meldatec.MediaService.AlbumType.recycle;

            // Can only paste images if clipboard contains the expected formats
            if (!ClipboardHelpers.IsClipboardValid)
            {
                e.CanExecute = false;
            }
        }

        private void PasteToSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // Get the album containing the target section, return if none
            LocalAlbum album = MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 1);
            if (album == null)
            {
                return;
            }

            // Make sure we can proceed with this command while in offline mode
            if (!CommonCommands.PreWriteCommand(MainWindow.Cache, MainWindow, album, "paste items"))
            {
                return;
            }

            // Begin the process of pasting
            ClipboardHelpers.PasteImages(MainWindow, MainWindow.Cache, album, targetSection);
        }

        /// <summary>
        /// Differs from renaming only in the true flag passed to BeginEditFromListing.
        /// </summary>
        private void EditSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // The section's edit control in the thumbnail panel, as its "edit section" opens it
            EnsureSelected(MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 0));
            MainWindow.AlbumsPage.thumbnailPanel.BeginEditFromListing(targetSection, true);
        }

        private void ExportSectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mark as handled
            e.Handled = true;

            // Get the target section, return if none
            LocalSection targetSection = GetTargetSection(sender);
            if (targetSection == null)
            {
                return;
            }

            // Get the album containing the target section, return if none
            LocalAlbum album = MainWindow.Cache.DataCache.GetObject<LocalAlbum>(targetSection.AlbumID, 0);
            if (album == null)
            {
                return;
            }

            // Export receives the parent album together with the chosen section.
            CommonCommands.Export(MainWindow, album, targetSection);
        }

        #endregion

        #region AlbumListingItem

        /// <summary>
        /// Mouse handler that flips the album's stored expansion flag from the item's current
        /// IsExpanded, then refreshes the item's binding; Handled is set first so the click goes no
        /// further.
        /// </summary>
        void AlbumItem_Toggle(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            // Find the AlbumListingItem in the visual tree
            DependencyObject reference = (DependencyObject)sender;
            AlbumListingItem item = WpfUtils.FindAncestor<AlbumListingItem>(reference);
            if (item == null)
            {
                return;
            }

            // Get the album, return if none
            LocalAlbum album = (LocalAlbum)item.DataContext;
            if (album == null)
            {
                return;
            }

            // Update visual state
            if (!_expansionState.State.ContainsKey(AlbumState))
            {
                _expansionState.State[AlbumState] = new Dictionary<object, bool>();
            }
            _expansionState.State[AlbumState][album] = !item.IsExpanded;

            // Force binding to update to reflect expander state
            BindingExpression be = BindingOperations.GetBindingExpression(item, AlbumListingItem.IsExpandedProperty);
            be.UpdateTarget();
        }

        #endregion

        #region AlbumAndSectionListBox

        /// <summary>
        /// Ignores changes before load. Only the first added item is examined; the list holds
        /// albums and sections, and anything that is not a LocalAlbum is cast to LocalSection.
        /// </summary>
        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            if (e.AddedItems.Count > 0)
            {
                // An album was selected: select its first section
                if (e.AddedItems[0] is LocalAlbum)
                {
                    LocalAlbum selectedAlbum = (LocalAlbum)e.AddedItems[0];
                    SelectedAlbum = selectedAlbum;
                    // An album with no sections stays selected, but SelectedSection keeps its
                    // previous value.
                    if (SelectedAlbum.Sections.Count == 0)
                    {
                        return;
                    }
                    SelectedSection = SelectedAlbum.Sections[0];
                    // Setting SelectedAlbum already ran EnsureSelected through its callback if the
                    // album changed; this call covers an album that was already selected.
                    EnsureSelected(selectedAlbum);
                    return;
                }

                // A section was selected: select its album if it isn't already
                LocalSection section = (LocalSection)e.AddedItems[0];
                bool albumChanged = false;
                if (SelectedAlbum != null)
                {
                    // Compares IDs: the section's AlbumID against the selected album's UniqueID.
                    albumChanged = !(SelectedAlbum.UniqueID == section.AlbumID);
                }
                else
                {
                    albumChanged = true;
                }

                // When the section belongs to the selected album, nothing is set here.
                if (albumChanged)
                {
                    AlbumTreeRoot treeRoot = TreeRoot;
                    if (treeRoot != null)
                    {
                        // Linear search of the root's albums by ID; if none matches, nothing
                        // changes. The album is set before the section, so the page receives the
                        // album change first.
                        foreach (LocalAlbum candidate in treeRoot.Root.Albums)
                        {
                            if (candidate.UniqueID == section.AlbumID)
                            {
                                SelectedAlbum = candidate;
                                EnsureSelected(candidate);
                                SelectedSection = section;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by several section list boxes; only one selection across them is kept.
        /// </summary>
        void SectionListBox_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            ListBox sectionListBox = (ListBox)sender;

            // Deselect the 'other' section listbox so there is only one selected section in listView
            if ((_lastListBox != null) && (_lastListBox != sectionListBox) && (_lastListBox.SelectedItem != null))
            {
                // The old item's container is deselected as well as the list box's SelectedItem.
                ListBoxItem lastSelectedListBoxItem = _lastListBox.ItemContainerGenerator.ContainerFromItem(_lastListBox.SelectedItem) as ListBoxItem;
                if (lastSelectedListBoxItem != null)
                {
                    lastSelectedListBoxItem.IsSelected = false;
                }
                _lastListBox.SelectedItem = null;
            }

            // Remembered even when nothing was added, so the next selection in another list box
            // clears this one.
            _lastListBox = sectionListBox;

            // A section is already selected
            if (e.AddedItems.Count > 0)
            {
                // Removals alone leave SelectedSection unchanged.
                LocalSection section = (LocalSection)e.AddedItems[0];
                SelectedSection = section;
            }
        }

        #endregion

        #region GroupExpander

        /// <summary>
        /// Records the group as expanded when its expander opens and refreshes the binding; Handled
        /// stops the Expanded event from routing further.
        /// </summary>
        private void GroupExpander_Expanded(object sender, RoutedEventArgs e)
        {
            Expander expander = (Expander)sender;
            // The expander's data context is the group, whose Name is the same key ExpandGroup
            // uses.
            CollectionViewGroup group = (CollectionViewGroup)expander.DataContext;

            // Update visual state
            if (!_expansionState.State.ContainsKey(GroupState))
            {
                _expansionState.State[GroupState] = new Dictionary<object, bool>();
            }
            _expansionState.State[GroupState][group.Name] = true;

            // Force binding to update to reflect expander state
            BindingExpression be = BindingOperations.GetBindingExpression(expander, Expander.IsExpandedProperty);
            be.UpdateTarget();

            e.Handled = true;
        }

        /// <summary>
        /// Mirror of GroupExpander_Expanded, storing false for the group.
        /// </summary>
        private void GroupExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            Expander expander = (Expander)sender;
            CollectionViewGroup group = (CollectionViewGroup)expander.DataContext;

            // Update visual state
            if (!_expansionState.State.ContainsKey(GroupState))
            {
                _expansionState.State[GroupState] = new Dictionary<object, bool>();
            }
            _expansionState.State[GroupState][group.Name] = false;

            // Force binding to update to reflect expander state
            BindingExpression be = BindingOperations.GetBindingExpression(expander, Expander.IsExpandedProperty);
            be.UpdateTarget();

            e.Handled = true;
        }

        #endregion

        #endregion
    }
}
