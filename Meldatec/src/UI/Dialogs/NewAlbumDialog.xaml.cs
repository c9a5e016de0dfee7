/*
 * A WPF window that builds a new local album from a default made from the cache's local root. The
 * user edits its name, description, dating mode, date range and sharing groups, and the window
 * then adds the album to the cache. The cache constructor fills the controls from the default
 * album and sets up the sharing control. The Loaded handler then sets limits on the WinForms date
 * pickers and focuses the name. Steps that need the cache re-read the local root and stop early if
 * it is null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Meldatec.ObjectModel;
using Meldatec.Utilities;

namespace Meldatec.UI.Dialogs
{
    public partial class NewAlbumDialog : Window
    {
        public static readonly RoutedUICommand CreateGroupCommand = new RoutedUICommand("Create a new group", "CreateGroupCommand", typeof(NewAlbumDialog));

        public static readonly RoutedUICommand ManageConnectionsCommand = new RoutedUICommand("View and manage your connections", "ManageConnectionsCommand", typeof(NewAlbumDialog));

        public static readonly RoutedUICommand CreateCommand = new RoutedUICommand("Create your new album", "CreateCommand", typeof(NewAlbumDialog));

        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand("Cancel album creation", "CancelCommand", typeof(NewAlbumDialog));

        /// <summary>
        /// Set only by the cache constructor when a local root exists; CreateCommand_Executed
        /// writes the edited values onto this same instance before adding it to the cache.
        /// </summary>
        public LocalAlbum Album;

        public Cache Cache;

        /// <summary>
        /// Only wires the four command bindings; Cache, Album and the Loaded handler stay unset
        /// unless the cache constructor runs.
        /// </summary>
        public NewAlbumDialog()
        {
            this.InitializeComponent();

            this.CommandBindings.Add(new CommandBinding(CreateGroupCommand, CreateGroupCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(ManageConnectionsCommand, ManageConnectionsCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(CreateCommand, CreateCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(CancelCommand, CancelCommand_Executed));
        }

        /// <summary>
        /// Chains to the parameterless constructor so the command bindings exist. If there is no
        /// local root it returns before setting DataContext, filling controls or subscribing to
        /// Loaded.
        /// </summary>
        public NewAlbumDialog(Cache cache) : this()
        {
            this.Cache = cache;

            LocalRoot root = cache.GetLocalRoot();
            if (root == null)
            {
                return;
            }

            LocalAlbum album = LocalAlbum.CreateDefault(root);
            this.DataContext = album;
            this.Album = album;

            AlbumNameTextBox.Text = album.Name;
            DescriptionTextBox.Text = album.Description;

            OrganizationDontDateRadioButton.Content = String.Format("Don't date the album (it will appear under '{0}')", root.WebsiteInfo.TimelessHeader);
            // An AlbumType other than timeless or calendar leaves all three organization radio
            // buttons unchecked.
            switch (album.AlbumType)
            {
                case Meldatec.MediaService.AlbumType.timeless:
                    OrganizationDontDateRadioButton.IsChecked = true;
                    break;
                case Meldatec.MediaService.AlbumType.calendar:
                    if (album.AutoDate)
                    {
                        OrganizationAutoDateRadioButton.IsChecked = true;
                    }
                    else
                    {
                        OrganizationUseDateRadioButton.IsChecked = true;
                    }
                    break;
            }
            this.StartDatePicker.Value = album.StartDate;
            this.EndDatePicker.Value = album.EndDate;
            // The end date box is ticked only when the default range has distinct start and end
            // values; equal values mean a single-day album.
            this.EndDatePicker.Checked = album.StartDate != album.EndDate;

            Sharing.Setup(this.Cache, root, true);

            this.Loaded += new RoutedEventHandler(NewAlbumDialog_Loaded);
        }

        private void NewAlbumDialog_Loaded(object sender, RoutedEventArgs e)
        {
            LocalRoot root = this.Cache.GetLocalRoot();
            if (root == null)
            {
                return;
            }

            this.StartDatePicker.MinDate = new DateTime(1900, 1, 1);
            this.StartDatePicker.MaxDate = DateTimePicker.MaximumDateTime;
            // Checked is saved and restored around the limit changes so the state set in the
            // constructor survives them.
            bool endChecked = this.EndDatePicker.Checked;
            this.EndDatePicker.MinDate = this.StartDatePicker.Value;
            this.EndDatePicker.MaxDate = DateTimePicker.MaximumDateTime;
            this.EndDatePicker.Checked = endChecked;

            this.StartDatePicker.Format = DateTimePickerFormat.Long;
            this.EndDatePicker.Format = DateTimePickerFormat.Long;

            // Subscribing only after the limits are set means the MinDate change above does not
            // run StartDatePicker_ValueChanged.
            this.StartDatePicker.ValueChanged += StartDatePicker_ValueChanged;
            this.EndDatePicker.ValueChanged += EndDatePicker_ValueChanged;

            // By default, select the album name and put focus on it
            this.AlbumNameTextBox.Focus();
            this.AlbumNameTextBox.SelectAll();

            // Arguments are family, friends, public, then extra group IDs, so new albums start
            // shared with family and friends only.
            this.Sharing.SetSelectedGroups(true, true, false, new long[0]);
        }

        /// <summary>
        /// Keeps the end date no earlier than the start. MinDate is raised first, then the value is
        /// adjusted. With start moved to Mar 10: an unticked end follows it to Mar 10, a ticked end
        /// of Mar 5 is raised to Mar 10, and a ticked end of Mar 20 is kept.
        /// </summary>
        private void StartDatePicker_ValueChanged(object sender, EventArgs e)
        {
            bool endChecked = this.EndDatePicker.Checked;
            this.EndDatePicker.MinDate = this.StartDatePicker.Value;
            if (!endChecked)
            {
                this.EndDatePicker.Value = this.StartDatePicker.Value;
            }
            else if (this.EndDatePicker.Value < this.StartDatePicker.Value)
            {
                this.EndDatePicker.Value = this.StartDatePicker.Value;
            }
            this.EndDatePicker.Checked = endChecked;
        }

        private void EndDatePicker_ValueChanged(object sender, EventArgs e)
        {
        }

        private void CreateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            LocalRoot root = this.Cache.GetLocalRoot();
            if (root == null)
            {
                return;
            }

            LocalAlbum album = this.Album;

            // A name that is empty after trimming is replaced with a fixed fallback title.
            string name = this.AlbumNameTextBox.Text.Trim();
            if (String.IsNullOrEmpty(name))
            {
                name = "Untitled Album";
            }

            string description = this.DescriptionTextBox.Text.Trim();
            // A blank description is stored as null rather than an empty string.
            if (String.IsNullOrEmpty(description))
            {
                description = null;
            }

            album.Name = name;
            album.Description = description;

            if (this.OrganizationDontDateRadioButton.IsChecked == true)
            {
                album.AlbumType = Meldatec.MediaService.AlbumType.timeless;
            }
            else
            {
                album.AlbumType = Meldatec.MediaService.AlbumType.calendar;
                // Auto-dating takes the range from the album itself; if GetDateRange returns
                // false, the album keeps its default dates.
                album.AutoDate = OrganizationAutoDateRadioButton.IsChecked.Value;
                if (!album.AutoDate)
                {
                    // NOTE: The date picker does not show a time component, but its Value has one, so only the date part is used.
                    DateTime startDate = this.StartDatePicker.Value.Date.ToUniversalTime();
                    // With the end box unticked the album spans one day, so end equals start.
                    DateTime endDate = EndDatePicker.Checked ? this.EndDatePicker.Value.Date.ToUniversalTime() : startDate;
                    album.StartDate = startDate;
                    album.EndDate = endDate;
                }
                else
                {
                    DateTime startDate, endDate;
                    if (album.GetDateRange(out startDate, out endDate))
                    {
                        album.StartDate = startDate;
                        album.EndDate = endDate;
                    }
                }
            }

            long[] selectedGroups = Sharing.GetSelectedGroups();
            List<long> additionalGroups = new List<long>(selectedGroups.Length);
            // Flags are cleared first so only the groups selected now end up set on the album.
            album.InFamilyGroup = false;
            album.InFriendsGroup = false;
            album.InPublicGroup = false;

            // Each ID is matched against the family, friends and public group IDs in that order.
            // Any other ID, for example a newly created group, goes to additionalGroups and then
            // to album.Groups.
            foreach (long selectedGroup in selectedGroups)
            {
                if (selectedGroup == root.FamilyGroup.ServiceID)
                {
                    album.InFamilyGroup = true;
                }
                else if (selectedGroup == root.FriendGroup.ServiceID)
                {
                    album.InFriendsGroup = true;
                }
                else if (selectedGroup == root.PublicGroup.ServiceID)
                {
                    album.InPublicGroup = true;
                }
                else
                {
                    additionalGroups.Add(selectedGroup);
                }
            }

            album.Groups = additionalGroups.ToArray();

            // A null list is kept as null; otherwise the IDs are stored as the single string
            // returned by StringOrdinal.FromArray.
            long[] shmotificationIDs = Sharing.GetShmotificationList();
            if (shmotificationIDs == null)
            {
                album.ShmotificationList = null;
            }
            else
            {
                album.ShmotificationList = MeldatecUtilities.StringOrdinal.FromArray(shmotificationIDs);
            }

            // Any result other than Success closes the dialog with DialogResult false, so the
            // caller sees it as not created.
            CacheResult result = this.Cache.AddAlbum(album);
            if (result != CacheResult.Success)
            {
                this.DialogResult = false;
                this.Close();
                return;
            }
            else
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Closes without touching the cache; the Album instance keeps whatever values it had.
        /// </summary>
        private void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            this.DialogResult = false;
            this.Close();
        }

        private void CreateGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Once the create-group flow returns, the sharing control is rebuilt so any new group
            // can appear in it.
            CommonCommands.CreateGroup(MainWindow.FindMainWindow(), this);
          
            LocalRoot root = this.Cache.GetLocalRoot();
            if (root == null)
            {
                return;
            }

            // The current group and notification choices are read before Setup so they can be
            // applied again after it rebuilds the control. The same ID sorting as
            // CreateCommand_Executed is used here, with the public group checked first.
            long[] selectedGroups = this.Sharing.GetSelectedGroups();
            List<long> additionalGroups = new List<long>(selectedGroups.Length);
            bool familyChecked = false;
            bool friendsChecked = false;
            bool publicChecked = false;

            foreach (long selectedGroup in selectedGroups)
            {
                if (selectedGroup == root.PublicGroup.ServiceID)
                {
                    publicChecked = true;
                }
                else if (selectedGroup == root.FamilyGroup.ServiceID)
                {
                    familyChecked = true;
                }
                else if (selectedGroup == root.FriendGroup.ServiceID)
                {
                    friendsChecked = true;
                }
                else
                {
                    additionalGroups.Add(selectedGroup);
                }
            }

            long[] shmotificationIDs = this.Sharing.GetShmotificationList();
            string shmotificationKey = null;
            if (shmotificationIDs != null)
            {
                shmotificationKey = MeldatecUtilities.StringOrdinal.FromArray(shmotificationIDs);
            }

            this.Sharing.Setup(this.Cache, root, true);
            this.Sharing.SetSelectedGroups(familyChecked, friendsChecked, publicChecked, additionalGroups.ToArray());
            this.Sharing.SetupShmotificationList(shmotificationKey);
        }

        private void ManageConnectionsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // If PreOnlineCommand returns false, nothing is launched.
            if (!CommonCommands.PreOnlineCommand(this.Cache, this, "manage connections"))
            {
                return;
            }
            // Opens the connections page in a browser and passes the cache's session cookie along
            // with it.
            BrowserUtils.Launch(BrowserUtils.ConnectionsUri, this.Cache.SessionCookie);
        }
    }
}
