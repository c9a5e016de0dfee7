/*
 * Lets the user choose who sees an album and who is notified about it. Sharing can be limited to
 * Me, with optional family and friends boxes, or opened to Everyone, and extra service groups can
 * be ticked in a list. Setup must run first: it stores the cache and root that every later call
 * reads, and it builds one GroupEntry per eligible group, kept both in the bound Groups list and
 * in a dictionary keyed by service ID. SetSelectedGroups loads a saved choice into the controls,
 * and GetSelectedGroups reads it back as an ID array. The two notification fields hold custom
 * recipient lists, where null means every member. SetupShmotificationList or the picker dialog
 * fills them, and GetShmotificationList reads them. After each change, InvalidatePrivateMessage
 * recomputes the summary text and NoSharingSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using Meldatec.UI.Dialogs;
using Meldatec.UI.Utilities;
using MeldatecUtilities;

namespace Meldatec.UI.Controls
{
    /// <summary>
    /// Interaction logic for SharingControl.xaml
    /// </summary>
    public partial class SharingControl : UserControl
    {
        /// <summary>
        /// Routed commands raised from the XAML; the constructor binds each one to its handler, and
        /// only AdjustNotifications has a CanExecute check.
        /// </summary>
        public static readonly RoutedUICommand AdjustNotificationsCommand = new RoutedUICommand("Adjust notification settings", "AdjustNotificationsCommand", typeof(SharingControl));
        public static readonly RoutedUICommand EditGroupCommand = new RoutedUICommand("Edit group information", "EditGroupCommand", typeof(SharingControl));
        public static readonly RoutedUICommand ViewGroupCommand = new RoutedUICommand("View members", "ViewGroupCommand", typeof(SharingControl));

        private Cache _cache;
        private LocalRoot _root;

        /// <summary>
        /// The metadata default is a single list that every instance would share, so the
        /// constructor gives each control its own list.
        /// </summary>
        public static readonly DependencyProperty GroupsProperty = DependencyProperty.Register("Groups",typeof(List<GroupEntry>),typeof(SharingControl),new UIPropertyMetadata(new List<GroupEntry>()));
        public static readonly DependencyProperty NoSharingSelectedProperty = DependencyProperty.Register("NoSharingSelected",typeof(bool),typeof(SharingControl),new UIPropertyMetadata(false));
        public static readonly DependencyProperty ShowAdjustNotificationsProperty = DependencyProperty.Register("ShowAdjustNotifications",typeof(bool),typeof(SharingControl),new UIPropertyMetadata(false));

        //only save these if the user selects them in the dialog, and don't save them if they're all selected, that way if new ones are added they'll notified
        private List<long> _friendUserIds = null;
        private List<long> _familyUserIds = null;

        /// <summary>
        /// Maps a group's ServiceID to the same GroupEntry objects held in Groups, so
        /// SetSelectedGroups can find entries by ID; Add throws if two groups share an ID.
        /// </summary>
        private Dictionary<long,GroupEntry> _groups = new Dictionary<long,GroupEntry>();

        /************************************************************************/

        public SharingControl()
        {
            InitializeComponent();
            // Replaces the shared default list; Setup then fills this list in place instead of
            // assigning a new one.
            Groups = new List<GroupEntry>();

            CommandBindings.Add(new CommandBinding(AdjustNotificationsCommand,AdjustNotificationsCommand_Executed,AdjustNotificationsCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(EditGroupCommand,EditGroupCommand_Executed));
            CommandBindings.Add(new CommandBinding(ViewGroupCommand,ViewGroupCommand_Executed));
            Loaded += new RoutedEventHandler(SharingControl_Loaded);
        }

        /************************************************************************/

        private void SharingControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /************************************************************************/

        public List<GroupEntry> Groups
        {
            get { return (List<GroupEntry>)GetValue(GroupsProperty); }
            set { SetValue(GroupsProperty,value); }
        }

        /// <summary>
        /// False until InvalidatePrivateMessage finds no box, radio button or group entry ticked.
        /// </summary>
        public bool NoSharingSelected
        {
            get { return (bool)GetValue(NoSharingSelectedProperty); }
            set { SetValue(NoSharingSelectedProperty,value); }
        }

        /// <summary>
        /// Set only by Setup, which decides whether the notification picker is offered.
        /// </summary>
        public bool ShowAdjustNotifications
        {
            get { return (bool)GetValue(ShowAdjustNotificationsProperty); }
            set { SetValue(ShowAdjustNotificationsProperty,value); }
        }

        /************************************************************************/

        public void Setup(Cache cache, LocalRoot root, bool isNewAlbum)
        {
            // Both collections are cleared before being filled so repeated Setup calls don't stack
            // entries. Groups here is this control's own list, set in the constructor, which is
            // then filled in place.
            _groups.Clear();
            Groups.Clear();

            // Later calls dereference _root and _cache without checks, so each public method other
            // than Setup needs Setup to have run first.
            _cache = cache;
            _root = root;

            // Resets both recipient lists to null, meaning all family and friend members are
            // notified.
            _friendUserIds = null;
            _familyUserIds = null;

            if (isNewAlbum)
            {
                ShowAdjustNotifications = !root.AccountInfo.NewsFeedHideNewAlbumPublished; //dont show them for newly published albums if they don't need it
            }
            else
            {
                ShowAdjustNotifications = true;
            }

            // The selector comes from the XAML resources and is handed the template that it
            // returns for every item.
            GroupDataTemplateSelector selector = (GroupDataTemplateSelector)Resources["GroupDataTemplateSelector"];
            selector.GroupTemplate = (DataTemplate)Resources["GroupTemplate"];

            List<ServiceGroup> allGroups = root.UserGroups;
            // Orders groups by name, ignoring case, so the list shows "alpha" before "Beta".
            allGroups.Sort(delegate(ServiceGroup x, ServiceGroup y) { return string.Compare(x.Name,y.Name,true); });

            foreach(ServiceGroup serviceGroup in allGroups)
            {
                // A group is listed only if the current user owns it, administers it, or its
                // members may add content; others are skipped and get no dictionary entry.
                bool showGroup = (serviceGroup.OwnerID == cache.UserID || 
                                  serviceGroup.IsAdmin || 
                                  serviceGroup.CanMembersAddContent);

                if (showGroup)
                {
                    GroupEntry groupEntry = new GroupEntry();
                    groupEntry.Name = serviceGroup.Name;
                    groupEntry.Description = serviceGroup.Description;
                    groupEntry.Group = serviceGroup;

                    _groups.Add(serviceGroup.ServiceID,groupEntry);
                    Groups.Add(groupEntry);
                }
            }

            // Groups is a plain List that raises no change notifications, so the ListBox must be
            // told to re-read it.
            ListBox.Items.Refresh();
        }

        /// <summary>
        /// Public sharing forces both boxes on and selects Everyone; otherwise Me is selected and
        /// each box takes its flag. Group entries are only ever ticked here, never cleared, and IDs
        /// with no listed entry are skipped.
        /// </summary>
        public void SetSelectedGroups(bool familyGroup, bool friendsGroup, bool publicGroup, long[] userGroupIds)
        {
            if (publicGroup)
            {
                ShareMeRadioButton.IsChecked = false;
                ShareMyFamilyCheckBox.IsChecked = true;
                ShareMyFriendsCheckBox.IsChecked = true;
                ShareEveryoneRadioButton.IsChecked = true;
            }
            else
            {
                ShareMeRadioButton.IsChecked = true;
                ShareEveryoneRadioButton.IsChecked = false;
                ShareMyFamilyCheckBox.IsChecked = familyGroup;
                ShareMyFriendsCheckBox.IsChecked = friendsGroup;
            }

            if (userGroupIds != null)
            {
                GroupEntry group;
                foreach (long userGroupId in userGroupIds)
                {
                    if (_groups.TryGetValue(userGroupId, out group))
                    {
                        group.IsChecked = true;
                    }
                }
            }

            // Updates the summary and requeries commands, then refreshes the list so the ticked
            // entries show.
            InvalidatePrivateMessage();
            ListBox.Items.Refresh();
        }

        /// <summary>
        /// Everyone contributes the public, friend and family IDs; otherwise each ticked box adds
        /// its own group. Ticked list entries are appended after that, e.g. Everyone plus entry 42
        /// gives [public, friend, family, 42].
        /// </summary>
        public long[] GetSelectedGroups()
        {
            List<long> groupIds = new List<long>();

            if (ShareEveryoneRadioButton.IsChecked == true)
            {
                groupIds.Add(_root.PublicGroup.ServiceID);
                groupIds.Add(_root.FriendGroup.ServiceID);
                groupIds.Add(_root.FamilyGroup.ServiceID);
            }
            else
            {
                if (ShareMyFriendsCheckBox.IsChecked == true)
                {
                    groupIds.Add(_root.FriendGroup.ServiceID);
                }
                if (ShareMyFamilyCheckBox.IsChecked == true)
                {
                    groupIds.Add(_root.FamilyGroup.ServiceID);
                }
            }

            foreach (GroupEntry entry in Groups)
            {
                if (entry.IsChecked)
                {
                    groupIds.Add(entry.ServiceID);
                }
            }
   
            return groupIds.ToArray();
        }

        /// <summary>
        /// Null means no custom recipients were chosen for either group. Example: _friendUserIds
        /// [5, 7] with friends ticked and _familyUserIds null with family unticked returns [5, 7].
        /// An empty custom list with its box ticked contributes nothing, unlike null.
        /// </summary>
        public long[] GetShmotificationList()
        {
            if (_friendUserIds == null && _familyUserIds == null)
            {
                return null;
            }

            List<long> shmotificationList = new List<long>();

            if (_friendUserIds != null)
            {
                // A custom friend list is dropped entirely when the friends box is unchecked; with
                // no custom list, the loop below adds every friend member only if the box is checked.
                if (ShareMyFriendsCheckBox.IsChecked.Value)
                {
                    // The cast only selects the IEnumerable<long> overload of AddRange; the IDs
                    // are copied as they stand.
                    shmotificationList.AddRange((IEnumerable<long>)_friendUserIds);
                }
            }
            else if (ShareMyFriendsCheckBox.IsChecked.Value)
            {
                // With no custom list, a ticked box adds every current member of the friend group.
                foreach (ServiceGroupMember member in _root.FriendGroup.Members)
                {
                    shmotificationList.Add(member.UserID);
                }
            }

            if (_familyUserIds != null)
            {
                // Same rule as for friends: the custom list counts only while its box is ticked.
                if (ShareMyFamilyCheckBox.IsChecked.Value)
                {
                    shmotificationList.AddRange((IEnumerable<long>)_familyUserIds);
                }
            }
            else if (ShareMyFamilyCheckBox.IsChecked.Value)
            {
                foreach (ServiceGroupMember member in _root.FamilyGroup.Members)
                {
                    shmotificationList.Add(member.UserID);
                }
            }

            return shmotificationList.ToArray();
        }

        /// <summary>
        /// pass null to reset and select everything
        /// </summary>
        /// <param name="shmotificationList"></param>
        public void SetupShmotificationList(string shmotificationList)
        {
            if (shmotificationList == null)
            {
                _familyUserIds = null;
                _friendUserIds = null;
                return;
            }

            // An empty string means nobody is chosen: both lists become empty but non-null, so
            // GetShmotificationList returns an empty array rather than null.
            if (shmotificationList.Length == 0)
            {
                _familyUserIds = new List<long>();
                _friendUserIds = new List<long>();
                return;
            }

			ServiceGroup family = _root.FamilyGroup;
			ServiceGroup friend = _root.FriendGroup;

			// Membership sets are built once so each parsed ID can be checked against both groups.
			FastLookupList<long> familyFastUserId = new FastLookupList<long>();
			FastLookupList<long> friendFastUserId = new FastLookupList<long>();
			foreach (ServiceGroupMember member in family.Members)
			{
				familyFastUserId.Add(member.UserID);
			}
			foreach (ServiceGroupMember member in friend.Members)
			{
				friendFastUserId.Add(member.UserID);
			}

            _familyUserIds = new List<long>();
            _friendUserIds = new List<long>();

            // The string is turned into IDs by StringOrdinal.ToArray. An ID in both groups goes to
            // family only, and an ID in neither is dropped. Example: family {1, 2}, friends {2,
            // 3}, input 2, 3, 9 gives family [2] and friends [3].
            long[] userIds = StringOrdinal.ToArray(shmotificationList);
            foreach (long userId in userIds)
            {
                if (familyFastUserId.Contains(userId))
                {
                    _familyUserIds.Add(userId);
                }
                else if (friendFastUserId.Contains(userId))
                {
                    _friendUserIds.Add(userId);
                }
            }
        }

        /*********************************************/

        private void AdjustNotificationsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only when a ticked box has at least one member to pick from;
            // unticked or empty groups give the picker nothing to show.
            e.Handled = true;
            e.CanExecute = true;

            bool family = (bool)ShareMyFamilyCheckBox.IsChecked && _root.FamilyGroup.Members.Count > 0;
            bool friends = (bool)ShareMyFriendsCheckBox.IsChecked && _root.FriendGroup.Members.Count > 0;

            // Same as friends || family.
            e.CanExecute = friends ? true : family; //if any is true then its true

            return;
        }

        private void AdjustNotificationsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            ConnectionPickerDialog dialog = new ConnectionPickerDialog(_cache);
            dialog.Owner = WpfUtils.FindAncestor<Window>(this);

            ServiceGroup family = _root.FamilyGroup;
            ServiceGroup friend = _root.FriendGroup;

            // The dialog receives the current lists, including null for "all members".
            dialog.SetSelected(_familyUserIds,_friendUserIds);

            if (dialog.ShowDialog() == true)
            {
                List<long> newFamilyUserIds = dialog.SelectedFamilyUserIDs;
                List<long> newFriendUserIds = dialog.SelectedFriendUserIDs;

                // A null result leaves the stored list unchanged. A selection whose count equals
                // the member count is stored as null, so it reads as "all members" instead of a
                // fixed list. Example: 4 of 4 family members gives null, and 3 of 4 keeps the
                // three IDs.
                if (newFamilyUserIds != null)
                {
                    if (newFamilyUserIds.Count == family.Members.Count)
                    {
                        _familyUserIds = null;
                    }
                    else
                    {
                        _familyUserIds = newFamilyUserIds;
                    }
                }

                if (newFriendUserIds != null)
                {
                    if (newFriendUserIds.Count == friend.Members.Count)
                    {
                        _friendUserIds = null;
                    }
                    else
                    {
                        _friendUserIds = newFriendUserIds;
                    }
                }
            }
        }

        private void EditGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The command comes from inside a group item template, whose DataContext is the
            // GroupEntry; anything else is ignored.
            GroupEntry group = ((FrameworkElement)e.OriginalSource).DataContext as GroupEntry;
            if(group == null) return;

            // Stops here when PreOnlineCommand returns false, so the browser is opened only after
            // it succeeds; the string describes the action.
            if (!CommonCommands.PreOnlineCommand(_cache, WpfUtils.FindAncestor<Window>(this), "edit a group"))
            {
                return;
            }

            BrowserUtils.LaunchEditGroup(_cache.SessionCookie, group.ServiceID);
        }

        private void ViewGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            GroupEntry group = ((FrameworkElement)e.OriginalSource).DataContext as GroupEntry;
            if(group == null) return;

            if (!CommonCommands.PreOnlineCommand(_cache, WpfUtils.FindAncestor<Window>(this), "view group members"))
            {
                return;
            }

            // Reference comparison with the root's own friend and family groups, which open their
            // own member pages through the two flags instead of the generic group page.
            if (group.Group == _root.FriendGroup) //special group
            {
                BrowserUtils.LaunchFriendOrFamilyMembers(_cache.SessionCookie, true, false);
            }
            else if (group.Group == _root.FamilyGroup) //special group
            {
                BrowserUtils.LaunchFriendOrFamilyMembers(_cache.SessionCookie, false, true);
            }
            else
            {
                BrowserUtils.LaunchGroupMembers(_cache.SessionCookie, group.ServiceID);
            }
        }

        /*********************************************/

        private void GroupTemplate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking anywhere on an item flips its tick; the IsChecked change then reaches
            // GroupTemplate_ValueChanged through the template.
            GroupEntry groupEntry = ((FrameworkElement)e.OriginalSource).DataContext as GroupEntry;
            groupEntry.IsChecked = !groupEntry.IsChecked;
        }

        private void GroupTemplate_ValueChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            //this can be very inefficient, but there are rarely more than a few groups
            InvalidatePrivateMessage();
        }

        /// <summary>
        /// Builds the summary from the boxes and ticked entries. Example: family ticked, friends
        /// not, two entries ticked gives "family, 2 groups". Everyone forces both boxes on, so it
        /// reads "family, friends" plus any groups.
        /// </summary>
        private void InvalidatePrivateMessage()
        {
            bool somethingIsSelected = (bool)ShareEveryoneRadioButton.IsChecked || (bool)ShareMyFamilyCheckBox.IsChecked || (bool)ShareMyFriendsCheckBox.IsChecked;
            int groupCount = 0;

            foreach (GroupEntry entry in Groups)
            {
                if (entry.IsChecked)
                {
                    somethingIsSelected = true;
                    groupCount++;
                }
            }

            // A ticked group entry alone is enough to clear this flag.
            NoSharingSelected = !somethingIsSelected;

            string text = string.Empty;

            if (ShareMyFamilyCheckBox.IsChecked == true)
            {
                text += "family";
            }

            if (ShareMyFriendsCheckBox.IsChecked == true)
            {
                if (text.Length > 0) text += ", ";
                text += "friends";
            }

            if (groupCount > 0)
            {
                if (text.Length > 0) text += ", ";
                text += groupCount + " groups";
            }

            if (text.Length == 0)
            {
                GroupsNotifiedTextBlock.Text = "no notifications will be sent";
            }
            else
            {
                GroupsNotifiedTextBlock.Text = text;
            }

            // AdjustNotifications' CanExecute reads the box states, so WPF is asked to re-evaluate
            // commands after each change.
            CommandManager.InvalidateRequerySuggested();
        }

        private void ShareRadioChanged(object sender, RoutedEventArgs e)
        {
            // With Everyone selected the boxes are forced on and locked, so public sharing always
            // includes family and friends.
            bool everyone = (bool)ShareEveryoneRadioButton.IsChecked;
            // Switching back to Me re-enables the boxes but leaves them ticked.
            if (everyone)
            {
                ShareMyFamilyCheckBox.IsChecked = true;
                ShareMyFriendsCheckBox.IsChecked = true;
            }
            ShareMyFamilyCheckBox.IsEnabled = !everyone;
            ShareMyFriendsCheckBox.IsEnabled = !everyone;
            InvalidatePrivateMessage();
        }

        private void ShareCheckChanged(object sender, RoutedEventArgs e)
        {
            InvalidatePrivateMessage();
        }

        /*********************************************/
    }

    /// <summary>
    /// Row model for the group list. Dependency properties let the template's bindings see
    /// IsChecked changes. ServiceID reads through Group, so Group must be set before the entry is
    /// used, as Setup does.
    /// </summary>
    public class GroupEntry : DependencyObject
    {
        public static readonly DependencyProperty GroupProperty = DependencyProperty.Register("Group",typeof(ServiceGroup),typeof(GroupEntry),new UIPropertyMetadata(null));
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name",typeof(string),typeof(GroupEntry),new UIPropertyMetadata(null));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description",typeof(string),typeof(GroupEntry),new UIPropertyMetadata(null));
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked",typeof(bool),typeof(GroupEntry),new UIPropertyMetadata(false));

        public ServiceGroup Group
        {
            get { return (ServiceGroup)GetValue(GroupProperty); }
            set { SetValue(GroupProperty, value); }
        }

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty,value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty,value); }
        }

        public long ServiceID
        {
            get { return Group.ServiceID; }
        }
    }

    /// <summary>
    /// Returns the same template for every item regardless of item or container; GroupTemplate
    /// stays null until Setup assigns it.
    /// </summary>
    public class GroupDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate GroupTemplate;

        public override System.Windows.DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return GroupTemplate;
        }
    }
}
