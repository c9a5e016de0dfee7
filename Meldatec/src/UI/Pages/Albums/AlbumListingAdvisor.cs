/*
 * Provides drag-and-drop handling and a grouped, sorted view for the album list. The source
 * advisor turns a dragged section row into a SectionDragReference that carries only an album ID
 * and a section ID. The target advisor reads that reference, or image data that DragHelpers
 * recognizes, and sends the drop to one of three places: a reorder inside one album, a move
 * between albums through the cache, or DragHelpers for image intake. AlbumTreeRoot wraps the
 * root's albums in a ListCollectionView that hides profile albums, groups albums by end year or by
 * a special name, and sorts them with an AlbumComparer configured from the website info. The
 * target advisor calls the listing's TreeRoot to learn the album type and year of a group header
 * that receives a drop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Meldatec.UI.DragDrop;
using Meldatec.UI.Utilities;
using Meldatec.Credentials;
using Meldatec.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Drawing.Design;
using Meldatec.MediaService;
using Meldatec.BinaryDB;
using MeldatecUtilities;
using AlbumSortOrder = MeldatecUtilities.StringOrdinal;

namespace Meldatec.UI.Pages.Albums
{
    ////////////////////////////////////////////////////////////////////
    public class AlbumListingSourceAdvisor : IDragSourceAdvisor
    {
        /// <summary>
        /// The element this advisor serves. GetDataObject climbs from it to the AlbumListing to
        /// reach the recycle album.
        /// </summary>
        private UIElement _sourceUI;

        public UIElement SourceUI
        {
            get { return _sourceUI; }
            set { _sourceUI = value; }
        }

        /// <summary>
        /// Only Move is advertised, so a section drag never offers a copy.
        /// </summary>
        public DragDropEffects SupportedEffects
        {
            get
            {
                return DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Only an element inside a ListBoxItem whose data context is a LocalSection is draggable.
        /// Album rows and group headers return false.
        /// </summary>
        public bool IsDraggable(UIElement dragElement)
        {
            // Look for a list box item ancestor
            ListBoxItem item = WpfUtils.FindAncestor<ListBoxItem>(dragElement);
            if (item == null) return false;

            // Check the item type
            if (item.DataContext is LocalSection) return true;

            return false;
        }

        public DataObject GetDataObject(UIElement draggedElement)
        {
            // Check for element
            if (draggedElement == null) return null;

            // Look for a list box item ancestor
            ListBoxItem item = WpfUtils.FindAncestor<ListBoxItem>(draggedElement);
            if (item == null) return null;

            // Check the item type
            LocalSection section = item.DataContext as LocalSection;
            if (section == null) return null;

            // Extract only the internal IDs
            long albumId = section.AlbumID;
            long sectionId = section.UniqueID;

            // The result is used without a null check, so the source UI must sit inside an
            // AlbumListing.
            AlbumListing albumListing = WpfUtils.FindAncestor<AlbumListing>(_sourceUI);

            // The first section of the recycle album cannot be dragged. For recycle sections [A,
            // B], dragging A returns null and no drag starts, while dragging B proceeds.
            if (albumListing.LocalRoot.RecycleAlbum != null
                && section.AlbumID == albumListing.LocalRoot.RecycleAlbum.UniqueID
                && albumListing.LocalRoot.RecycleAlbum.Sections.IndexOf(section) == 0)
                return null;

            // Only the two IDs travel in the data object. The drop side looks the album and
            // section up again and does nothing if either is gone.
            SectionDragReference dragSectionRef = new SectionDragReference(albumId, sectionId);
            DataObject dataObj = new DataObject();
            dataObj.SetData(SectionDragReference.DataFormat.Name, dragSectionRef);

            return dataObj;
        }

        /// <summary>
        /// Nothing to do after the drag; all changes happen in the target advisor's
        /// OnDropCompleted.
        /// </summary>
        public void FinishDrag(UIElement draggedElement, DragDropEffects finalEffects)
        {
        }
    }

    ////////////////////////////////////////////////////////////////////
    public class AlbumListingTargetAdvisor : IDropTargetAdvisor
    {
        /// <summary>
        /// The list view this advisor serves. OnDropCompleted climbs from it to the AlbumListing,
        /// and ExpandItem casts it to AlbumListingListView.
        /// </summary>
        private UIElement _targetUI;

        public UIElement TargetUI
        {
            get { return _targetUI; }
            set { _targetUI = value; }
        }

        /// <summary>
        /// Accepts a section reference stored under its custom format name, or any data that
        /// DragHelpers treats as an image drag-in.
        /// </summary>
        public bool IsValidDataObject(IDataObject obj)
        {
            return obj.GetDataPresent(SectionDragReference.DataFormat.Name) || DragHelpers.IsValidImageDragIn(obj);
        }

        /// <summary>
        /// No custom drag visual is supplied.
        /// </summary>
        public UIElement GetVisualFeedback(IDataObject obj, DragDropEffects dropEffects)
        {
            return null;
        }

        /// <summary>
        /// Moves a section within its own album and then sends the new order to the cache. A null
        /// targetOrdinal means the end, and any ordinal at or past the count is turned into null
        /// first. With 4 sections, an ordinal of 7 becomes null and newOrdinal becomes 4.
        /// </summary>
        private void ReorderSection(
            MainWindow mainWindow,
            LocalAlbum album,
            LocalSection section,
            int? targetOrdinal)
        {
            // Check for target at the end
            if (targetOrdinal != null && targetOrdinal.Value >= album.Sections.Count)
            {
                // Switch to move to end
                targetOrdinal = null;
            }

            string sectionOrder;
            int curOrdinal;
            int newOrdinal;
            // The index lookup, the move and the order extraction share one lock, so the order
            // string reflects exactly the collection just rearranged. The cache call runs after
            // the lock is released.
            lock (album.Sections.SyncRoot)
            {
                // Check current ordinal
                curOrdinal = album.Sections.IndexOf(section);

                // If currently not there, we are done
                if (curOrdinal < 0) return;

                // Get new ordinal
                newOrdinal = targetOrdinal != null ? targetOrdinal.Value : album.Sections.Count;

                album.Sections.Move(curOrdinal, newOrdinal);
                // Builds the sections' UniqueID values, in their new collection order, into one
                // string through AlbumSortOrder. That string is all the cache receives.
                sectionOrder = AlbumSortOrder.FromArray(
                    AlbumSortOrder.ExtractOrder<LocalSection>(album.Sections, MemberType.Property, "UniqueID"));
            }

            mainWindow.Cache.ReorderSections(album, sectionOrder);
        }

        /// <summary>
        /// Moves a section from another album into targetAlbum through the cache. Same-album
        /// requests are handled by ReorderSection, so here they return without action. The source
        /// album is fetched from the data cache by ID, then the section by ID; if either is missing
        /// the call ends quietly.
        /// </summary>
        private void MoveSection(
            MainWindow mainWindow,
            long sourceAlbumId,
            long sourceSectionId,
            LocalAlbum targetAlbum, int? targetOrdinal)
        {
            // Check for target at the end
            if (targetOrdinal != null && targetOrdinal.Value >= targetAlbum.Sections.Count)
            {
                // Switch to move to end
                targetOrdinal = null;
            }

            // Check for same album
            if (sourceAlbumId == targetAlbum.UniqueID)
            {
                return;
            }

            // Get album
            LocalAlbum sourceAlbum = mainWindow.Cache.DataCache.GetObject<LocalAlbum>(sourceAlbumId, 0);
            if (sourceAlbum == null) return;

            // Get section
            LocalSection section = sourceAlbum[sourceSectionId];
            if (section == null) return;

            // Move it
            mainWindow.Cache.MoveSection(sourceAlbum, targetAlbum, section, targetOrdinal);

            // Select it
            mainWindow.AlbumsPage.SelectedAlbum = sourceAlbum;
            mainWindow.AlbumsPage.SelectedSection = sourceAlbum.Sections[0];
        }

        /// <summary>
        /// Routes a finished drop. A section reference becomes a reorder when the target belongs to
        /// the section's own album, and a move otherwise. Image data may first create a new album
        /// when dropped on a group header, and is then passed to DragHelpers.HandleImageDragIn. A
        /// null target control ignores the drop.
        /// </summary>
        public void OnDropCompleted(IDataObject obj, Point dropPoint, Control targetControl, DragDropEffects dropEffects)
        {
            if (targetControl == null) return;

            if (obj.GetDataPresent(SectionDragReference.DataFormat.Name))
            {
                // Get the album listing
                AlbumListing albumListing = WpfUtils.FindAncestor<AlbumListing>(_targetUI);

                // GetDataPresent above guarantees the format; the cast result is then used
                // directly.
                SectionDragReference dragSectionRef = obj.GetData(SectionDragReference.DataFormat.Name) as SectionDragReference;

                // Are we dropping onto the album directly
                if (targetControl.DataContext is LocalAlbum)
                {
                    // If album is same as section, reorder it
                    LocalAlbum album = targetControl.DataContext as LocalAlbum;
                    if (album == null) return;

                    // A section dropped on its own album's row goes to ordinal 0, the top. A
                    // section dropped on another album's row is appended through MoveSection with
                    // a null ordinal.
                    if (dragSectionRef.AlbumID == album.UniqueID)
                    {
                        LocalSection movingSection = album[dragSectionRef.UniqueID];
                        if (movingSection != null)
                        {
                            // Dropped onto the album itself, so move it to the top
                            ReorderSection(albumListing.MainWindow, album, movingSection, 0);
                        }
                    }
                    else
                    {
                        // Otherwise.. move the section
                        MoveSection(albumListing.MainWindow, dragSectionRef.AlbumID,
                            dragSectionRef.UniqueID, album, null);
                    }
                }
                else if (targetControl.DataContext is LocalSection)
                {
                    // Get the album of the section
                    LocalAlbum parentAlbum = WpfUtils.FindAncestor<ListBoxItem>(targetControl).DataContext as LocalAlbum;

                    // Don't allow dropping onto the trash album
                    if (parentAlbum == albumListing.LocalRoot.RecycleAlbum) return;

                    // Determine target ordinal
                    LocalSection targetSection = targetControl.DataContext as LocalSection;
                    // The ordinal is one past the target section, so the dragged section lands
                    // just after it. A target at index 2 gives ordinal 3.
                    int? targetOrdinal = parentAlbum.Sections.IndexOf(targetSection) + 1;
                    if (targetOrdinal < 0) targetOrdinal = null;

                    if (dragSectionRef.AlbumID == parentAlbum.UniqueID)
                    {
                        LocalSection sourceSection = parentAlbum[dragSectionRef.UniqueID];
                        if (sourceSection != null)
                        {
                            ReorderSection(albumListing.MainWindow, parentAlbum, sourceSection, targetOrdinal);
                        }
                    }
                    else
                    {
                        MoveSection(albumListing.MainWindow, dragSectionRef.AlbumID,
                            dragSectionRef.UniqueID, parentAlbum, targetOrdinal);
                    }

                }
            }
            else if (DragHelpers.IsValidImageDragIn(obj))
            {
                AlbumListing albumListing = WpfUtils.FindAncestor<AlbumListing>(_targetUI);

                LocalAlbum destAlbum = null;
                LocalSection destSection = null;

                // Are we dropping onto a group
                if (targetControl is GroupItem)
                {
                    GroupItem groupItem = targetControl as GroupItem;
                    CollectionViewGroup group = groupItem.DataContext as CollectionViewGroup;

                    AlbumType albumType = albumListing.TreeRoot.GetGroupAlbumType(group);

                    // Can't drag images onto trash/profile
                    if (albumType == AlbumType.Trash || albumType == AlbumType.Profile)
                        return;

                    // Else, create a new album of this type
                    Cache cache = albumListing.MainWindow.Cache;
                    LocalRoot root = cache.GetLocalRoot();
                    if (root == null) return;

                    // CreateDefault may return null; the drop is then abandoned before anything is
                    // added.
                    destAlbum = LocalAlbum.CreateDefault(root);
                    if (destAlbum == null) return;

                    // Set state
                    destAlbum.AlbumType = albumType;
                    // Timeless albums are dated now. Normal albums get the group's year, the
                    // current month, and the current day clamped to that month's length. If today
                    // is the 29th of February and the group year is not a leap year, DaysInMonth
                    // returns 28 and the day becomes 28. A group name that is not a number falls
                    // back to the current year in GetGroupYear.
                    if (albumType == AlbumType.Timeless)
                    {
                        destAlbum.StartDate = destAlbum.EndDate = DateTime.Now;
                    }
                    else
                    {
                        int year = albumListing.TreeRoot.GetGroupYear(group);
                        int day = Math.Min(DateTime.Now.Day, DateTime.DaysInMonth(year, DateTime.Now.Month));
                        destAlbum.StartDate = destAlbum.EndDate = new DateTime(
                            year, DateTime.Now.Month, day);
                    }

                    // Add it
                    if (cache.AddAlbum(destAlbum) != CacheResult.Success) return;

                    // Get the section from this album
                    destSection = destAlbum.Sections[0];

                    // Switch the album listing to show it
                    albumListing.MainWindow.AlbumsPage.SelectedAlbum = destAlbum;
                    albumListing.MainWindow.AlbumsPage.SelectedSection = destSection;

                }
                // Else, just forward it into the album
                else if (targetControl.DataContext is LocalAlbum)
                {
                    // A drop on an album row targets that album's first section.
                    destAlbum = targetControl.DataContext as LocalAlbum;
                    if (destAlbum == null) return;

                    destSection = destAlbum.Sections[0];

                }
                // Else, into the album itself
                else if (targetControl.DataContext is LocalSection)
                {
                    // A drop on a section row targets that section, with its album read from the
                    // enclosing ListBoxItem.
                    destAlbum = WpfUtils.FindAncestor<ListBoxItem>(targetControl).DataContext as LocalAlbum;
                    destSection = targetControl.DataContext as LocalSection;
                }
                else
                {
                    return;
                }

                // Handle the drop
                if (destSection == null) return;

                // Nothing sets destOrdinal in this method, so HandleImageDragIn always receives
                // null here.
                int? destOrdinal = null;

                // Group items are always dropped onto the end
                bool dropOntoGroup = targetControl is GroupItem;

                // Only an effect of exactly Move yields a move. A combined value such as
                // Move|Copy, or any other value, becomes Copy.
                ImageDragAction action = dropEffects == DragDropEffects.Move
                    ? ImageDragAction.Move : ImageDragAction.Copy;
                DragHelpers.HandleImageDragIn(albumListing.MainWindow, albumListing.MainWindow.Cache, destAlbum, destSection, destOrdinal, obj, action, dropOntoGroup);

            }
        }

        /// <summary>
        /// Decides how the drag layer treats the item under the pointer. For a section reference, a
        /// section row gives Attached; an album row gives Attached for the section's own album and
        /// Into for others. For images, album and section rows give Into. Group headers are not
        /// ListBoxItems and so always get Unsupported.
        /// </summary>
        public DropReorderMode GetReorderMode(DragEventArgs e)
        {
            // Returns Attach if this is an attach point and Into if it is the root
            ListBoxItem item = GetTargetControl(e) as ListBoxItem;
            if (item == null) return DropReorderMode.Unsupported;

            // Determine TargetAlbum
            if (e.Data.GetDataPresent(SectionDragReference.DataFormat.Name))
            {
                // Get sec ref
                SectionDragReference dragSectionRef = e.Data.GetData(SectionDragReference.DataFormat.Name) as SectionDragReference;

                // If dropping onto a section, within the same album, move it
                if (item.DataContext is LocalSection)
                {
                    LocalSection section = item.DataContext as LocalSection;
                    // Both branches return Attached, so same-album and cross-album drops onto a
                    // section row are treated alike here.
                    if (dragSectionRef.AlbumID == section.AlbumID)
                        return DropReorderMode.Attached;

                    return DropReorderMode.Attached;
                }
                // If dropping onto the album root
                else if (item.DataContext is LocalAlbum)
                {
                    LocalAlbum album = item.DataContext as LocalAlbum;
                    if (album.UniqueID == dragSectionRef.AlbumID)
                        return DropReorderMode.Attached;
                    else
                        return DropReorderMode.Into;
                }
                {
                    // This plain block acts as the fallback for any other data context.
                    return DropReorderMode.Unsupported;
                }
            }
            else if (DragHelpers.IsValidImageDragIn(e.Data))
            {
                if (item.DataContext is LocalAlbum || item.DataContext is LocalSection)
                    return DropReorderMode.Into;
                else
                    return DropReorderMode.Unsupported;
            }

            return DropReorderMode.Unsupported;
        }

        public Orientation ReorderOrientation
        {
            // Vertical matches the list's top-to-bottom rows.
            get { return Orientation.Vertical; }
        }

        public double ReorderMargin
        {
            // A zero margin adds no spacing when computing reorder positions.
            get { return 0; }
        }

        public bool SupportsDragIn
        {
            get { return true; }
        }

        /// <summary>
        /// A section reference may drop only onto the row of a different album. A section from
        /// album 5 dropped on album 5's row returns false. Images may drop onto any album or
        /// section row. Anything that is not a ListBoxItem, such as a group header, returns false.
        /// </summary>
        public bool CanDragIn(IDataObject obj, Point dropPoint, Control targetControl)
        {
            // Check the target is the right type of control
            ListBoxItem item = targetControl as ListBoxItem;
            if (item == null) return false;

            // Handle section moves
            if (obj.GetDataPresent(SectionDragReference.DataFormat.Name))
            {
                // Get sec ref
                SectionDragReference dragSectionRef = obj.GetData(SectionDragReference.DataFormat.Name) as SectionDragReference;

                // Determine target type and directly verify
                LocalAlbum targetAlbum = item.DataContext as LocalAlbum;
                if (targetAlbum == null) return false;

                // Can't drag album onto itself
                return dragSectionRef.AlbumID != targetAlbum.UniqueID;
            }

            return DragHelpers.IsValidImageDragIn(obj)
                && (item.DataContext is LocalAlbum || item.DataContext is LocalSection);
        }

        /// <summary>
        /// Hit-tests at the pointer and returns the enclosing ListBoxItem, or a GroupItem header
        /// when no item is found. e.Source is cast directly, so the event must come from an
        /// AlbumListingListView.
        /// </summary>
        public Control GetTargetControl(DragEventArgs e)
        {
            // Get real source
            AlbumListingListView listView = (AlbumListingListView)e.Source;
            if (listView == null) return null;

            // Do a hit test to see if we are over a listview item
            DependencyObject dropElement = listView.InputHitTest(e.GetPosition(listView)) as DependencyObject;
            if (dropElement == null) return null;

            ListBoxItem item = WpfUtils.FindAncestor<ListBoxItem>(dropElement);

            // Attempt to target a group header instead
            if (item == null)
            {
                GroupItem group = WpfUtils.FindAncestor<GroupItem>(dropElement);
                if (group != null) return group;
            }

            return item;
        }

        public Control GetAdjacentControl(DragEventArgs e, Control control, int delta)
        {
            // Unsupported for now, we don't do item reordering in the album list
            return null;
        }

        public bool SupportsExpanding
        {
            get { return true; }
        }

        delegate void ExpandDelegate(Control item);

        /// <summary>
        /// Runs ExpandItem synchronously on the application dispatcher at DataBind priority. When
        /// there is no current Application, nothing is expanded.
        /// </summary>
        public void ExpandControl(Control control)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind,
                    new ExpandDelegate(ExpandItem), control);
            }
        }

        /// <summary>
        /// A group header expands its CollectionViewGroup, and a list item expands the album bound
        /// to it. The list view comes from an as-cast of _targetUI and is used without a null
        /// check.
        /// </summary>
        private void ExpandItem(Control item)
        {
            // Get the listview
            AlbumListingListView listView = this._targetUI as AlbumListingListView;

            // Handle a collapsed group
            if (item is GroupItem)
            {
                CollectionViewGroup group = (CollectionViewGroup)item.DataContext;
                listView.AlbumListing.ExpandGroup(group, true, (GroupItem)item);
            }

            // Handle a collapsed album
            if (item is ListBoxItem)
            {
                LocalAlbum album = item.DataContext as LocalAlbum;
                listView.AlbumListing.ExpandAlbum(album, true, (ListBoxItem)item);
            }
        }
    }

    ////////////////////////////////////////////////////////////////////
    public class AlbumTreeRoot : DependencyObject
    {
        /// <summary>
        /// Used by Albums_CollectionChanged to restore the selection after a reset.
        /// </summary>
        public AlbumListing AlbumListing;

        /// <summary>
        /// A dependency property, so bindings can observe when the view is replaced.
        /// </summary>
        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register("View", typeof(ListCollectionView), typeof(AlbumTreeRoot), new UIPropertyMetadata(null));

        public ListCollectionView View
        {
            get { return (ListCollectionView)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }

        public GroupDescription GroupDescription
        {
            get { return _groupDescription; }
        }

        public LocalRoot Root;

        private AlbumListingComparer _comparer;
        private MyGroupDescription _groupDescription;
        /// <summary>
        /// This name is both emitted by MyGroupDescription and matched by GetGroupAlbumType, so the
        /// two stay consistent through this one constant. The "Profile" literal is repeated in both
        /// places and must match in the same way.
        /// </summary>
        private const string TrashGroupName = "Recycle Bin";
        /// <summary>
        /// Taken from the website info and copied into _groupDescription whenever it changes. It
        /// stays null when there is no website info.
        /// </summary>
        private string _timelessGroupName;

        /// <summary>
        /// Groups each album into a single level. Normal albums use their end date's year as text,
        /// and the other types use fixed or configured names. An unrecognized type lands in
        /// "ERROR". Items are cast to LocalAlbum, because the view only holds albums.
        /// </summary>
        private class MyGroupDescription : GroupDescription
        {
            public string TimelessGroupName;

            public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
            {
                LocalAlbum album = (LocalAlbum)item;

                switch (album.AlbumType)
                {
                    case AlbumType.Normal: return album.EndDate.Year.ToString();
                    case AlbumType.Trash: return TrashGroupName;
                    case AlbumType.Timeless: return TimelessGroupName;
                    case AlbumType.Profile: return "Profile";
                    default: return "ERROR";
                }
            }
        }

        /// <summary>
        /// Subscribes to website info changes and album collection changes, then builds the view
        /// over Root.Albums with a custom sort. Sort and group settings are applied only when
        /// website info exists; otherwise AlbumComparer keeps its constructor defaults. Grouping
        /// and filtering are attached last.
        /// </summary>
        public AlbumTreeRoot(AlbumListing albumListing, LocalRoot root)
        {
            this.AlbumListing = albumListing;
            this.Root = root;

            ServiceUserWebsiteInfo websiteInfo = Root.WebsiteInfo;
            if (websiteInfo != null)
            {
                websiteInfo.PropertyChanged += new PropertyChangedEventHandler(WebsiteInfo_PropertyChanged);
                _timelessGroupName = websiteInfo.TimelessHeader;
            }

            Root.Albums.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Albums_CollectionChanged);

            this.View = new ListCollectionView(Root.Albums);

            this._comparer = new AlbumListingComparer();
            this.View.CustomSort = _comparer;

            this._groupDescription = new MyGroupDescription();

            if (websiteInfo != null)
            {
                // With no recycle album, an ID of 0 is passed to the comparer.
                _comparer.AlbumComparer.RecycleBinAlbumID = (Root.RecycleAlbum != null ? Root.RecycleAlbum.UniqueID : 0);
                _comparer.AlbumComparer.TimelessFirst = websiteInfo.TimelessFirst;
                _comparer.AlbumComparer.ReverseWithinYear = websiteInfo.ReverseChronological;
                _groupDescription.TimelessGroupName = _timelessGroupName;
            }
            this.View.GroupBySelector = new GroupDescriptionSelectorCallback(GroupDescriptionSelector);
            this.View.Filter = new Predicate<object>(AlbumFilter);
        }

        /// <summary>
        /// Only Reset is handled: the listing re-selects the previously selected album and scrolls
        /// it into view. Adds, removes and moves are ignored here.
        /// </summary>
        void Albums_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Anytime the collection changes, the selected item may have been disposed
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    // Reloaded, so selected album was disposed.. re-apply a selection
                    this.AlbumListing.EnsureSelected(this.AlbumListing.SelectedAlbum);
                    this.AlbumListing.BringIntoView(this.AlbumListing.SelectedAlbum);
                    break;
            }
        }

        /// <summary>
        /// Hides profile albums from the list, even though the grouping and GetGroupAlbumType still
        /// recognize a "Profile" name.
        /// </summary>
        private bool AlbumFilter(object value)
        {
            LocalAlbum album = (LocalAlbum)value;
            return album.AlbumType != AlbumType.Profile;
        }

        /// <summary>
        /// Only the top level is grouped; returning null for deeper levels stops further nesting.
        /// </summary>
        private GroupDescription GroupDescriptionSelector(CollectionViewGroup group, int level)
        {
            if (level == 0) return _groupDescription;
            return null;
        }

        /// <summary>
        /// Returns the group whose name equals the year as text, or null when no group matches or
        /// no groups exist. The fallback argument does not affect the result.
        /// </summary>
        public CollectionViewGroup GetYearGroup(int year, bool fallback)
        {
            if (View.Groups.Count == 0) return null;

            // Iterate over year groups
            foreach (CollectionViewGroup group in View.Groups)
            {
                // If equal, return it
                if ((string)group.Name == year.ToString())
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a group name back to an album type. Trash is checked first, so a timeless header
        /// that equals the trash name resolves to Trash. Any other name, such as a year's text,
        /// resolves to Normal.
        /// </summary>
        public AlbumType GetGroupAlbumType(CollectionViewGroup group)
        {
            // If not year
            if ((string)group.Name == TrashGroupName)
            {
                return AlbumType.Trash;
            }
            else if ((string)group.Name == _timelessGroupName)
            {
                return AlbumType.Timeless;
            }
            else if ((string)group.Name == "Profile")
            {
                return AlbumType.Profile;
            }
            else
            {
                return AlbumType.Normal;
            }
        }

        /// <summary>
        /// A name like "Recycle Bin" does not parse, so the current year is returned.
        /// </summary>
        public int GetGroupYear(CollectionViewGroup group)
        {
            // If not year
            int year;
            if (int.TryParse((string)group.Name, out year))
            {
                return year;
            }
            else
            {
                // Return current year
                return DateTime.Now.Year;
            }
        }

        /// <summary>
        /// Keeps the comparer and the group description in step with three website settings. A
        /// change to any of them refreshes the view, so albums are re-sorted and regrouped under
        /// any new header name. Other property names cause no refresh.
        /// </summary>
        void WebsiteInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            bool generateChange = false;

            ServiceUserWebsiteInfo info = (ServiceUserWebsiteInfo)sender;
            switch (e.PropertyName)
            {
                case "TimelessHeader":
                    _timelessGroupName = info.TimelessHeader;
                    _groupDescription.TimelessGroupName = _timelessGroupName;
                    generateChange = true;
                    break;
                case "TimelessFirst":
                    _comparer.AlbumComparer.TimelessFirst = info.TimelessFirst;
                    generateChange = true;
                    break;
                case "ReverseChronological":
                    _comparer.AlbumComparer.ReverseWithinYear = info.ReverseChronological;
                    generateChange = true;
                    break;
            }

            if (generateChange)
            {
                // Things that could change the order of the albums list, and the headers, etc
                this.View.Refresh();
            }
        }

        /// <summary>
        /// CustomSort requires a non-generic IComparer, so this adapter casts both items to
        /// LocalAlbum and delegates to AlbumComparer, whose settings AlbumTreeRoot updates.
        /// </summary>
        class AlbumListingComparer : System.Collections.IComparer
        {
            public AlbumComparer AlbumComparer;

            public AlbumListingComparer()
            {
                AlbumComparer = new AlbumComparer(true);
            }

            #region IComparer Members

            public int Compare(object x, object y)
            {
                LocalAlbum xa = (LocalAlbum)x, ya = (LocalAlbum)y;
                return AlbumComparer.Compare(xa, ya);
            }

            #endregion
        }
    }
}
