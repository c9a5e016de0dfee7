/*
 * Code-behind for a modal page that edits one album, the LocalAlbum held in DataContext. When the
 * page is shown, OnTransitionTo calls Setup, which copies the album's name, dating mode, dates,
 * sharing groups, slideshow options, audio and download flags into the controls and looks up its
 * style. Save reverses this inside UpdateContext scopes, passes the recorded changes to the main
 * window's Cache, and re-sorts albums only when dating changed. Routed commands registered in the
 * static constructor and bound in the instance constructor handle cancel, save, style change and
 * group actions. The page reads all shared data through MainWindow.Cache.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using MeldatecUtilities;

using Meldatec.UI.Utilities;
using Meldatec.UI.Controls;

namespace Meldatec.UI.Pages.AlbumOptions
{
   public partial class AlbumEditPage : UserControl, IPage
   {
      /// <summary>
      /// Only the constructor that takes a MainWindow sets this; after the parameterless
      /// constructor it stays null.
      /// </summary>
      public MainWindow MainWindow;

      public bool IsStyleEdit;

      public AlbumEditPage() : base()
      {
         InitializeComponent();
      }

      #region Static Constructor

      /// <summary>
      /// Registers the three dependency properties and the seven routed commands once per type,
      /// before any instance binds them.
      /// </summary>
      static AlbumEditPage()
      {
         // The change callback relabels the buttons, but WPF does not call it for the default
         // false, so the XAML labels stay until IsNewAlbum is first changed.
         IsNewAlbumProperty =
            DependencyProperty.Register("IsNewAlbum",
                                        typeof(bool), 
                                        typeof(AlbumEditPage),
                                        new UIPropertyMetadata(false, OnIsNewAlbumChanged));
         CurrentStyleProperty =
            DependencyProperty.Register("CurrentStyle",
                                        typeof(ServiceStyle),
                                        typeof(AlbumEditPage),
                                        new UIPropertyMetadata(null));
         NoSharingSelectedProperty =
            DependencyProperty.Register("NoSharingSelected",
                                        typeof(bool), 
                                        typeof(AlbumEditPage),
                                        new UIPropertyMetadata(false));

         ExternalLinkCommand = new RoutedUICommand("Get an isolated link to this album",
                                                   "ExternalLinkCommand",
                                                   typeof(AlbumEditPage));

         ViewGroupCommand = new RoutedUICommand("View members",
                                                "ViewGroupCommand",
                                                typeof(AlbumEditPage));

         CreateGroupCommand = new RoutedUICommand("Create a new group",
                                                  "CreateGroupCommand",
                                                  typeof(AlbumEditPage));

         ManageConnectionsCommand = new RoutedUICommand("View and manage your connections",
                                                        "ManageConnectionsCommand",
                                                        typeof(AlbumEditPage));

         ChangeStyleCommand = new RoutedUICommand("Change this albums style",
                                                  "ChangeStyleCommand",
                                                  typeof(AlbumEditPage));

         CancelCommand = new RoutedUICommand( "Cancel and go to your albums",
                                              "CancelCommand",
                                              typeof(AlbumEditPage));

         SaveCommand = new RoutedUICommand( "Save and go to your albums",
                                            "SaveCommand",
                                            typeof(AlbumEditPage));
         // The browser-back key runs Save rather than Cancel, so leaving the page that way keeps
         // the edits.
         SaveCommand.InputGestures.Add(new KeyGesture(Key.BrowserBack));
      }

      #endregion

      public static readonly RoutedUICommand ExternalLinkCommand;
      public static readonly RoutedUICommand ViewGroupCommand;
      public static readonly RoutedUICommand CreateGroupCommand;
      public static readonly RoutedUICommand ManageConnectionsCommand;
      public static readonly RoutedUICommand ChangeStyleCommand;
      public static readonly RoutedUICommand CancelCommand;
      public static readonly RoutedUICommand SaveCommand;

      #region IPage Members

      /// <summary>
      /// Always true, so the host treats this page as a modal dialog.
      /// </summary>
      public bool IsModalDialog
      {
         get { return true; }
      }

      #endregion

      /// <summary>
      /// Wires the page to the main window: it shares the style cache, binds every command and
      /// freezes image resources before the Sharing control is first filled.
      /// </summary>
      public AlbumEditPage(MainWindow mainWindow) : base()
      {
         InitializeComponent();

         this.MainWindow = mainWindow;

         Loaded += AlbumEditPage_Loaded;
         Unloaded += AlbumEditPage_Unloaded;

         // The XAML resource needs the window's StyleCache before any binding that uses it
         // resolves.
         StyleCacheAccessor styleCacheAccessor =
            Resources["StyleCacheAccessor"] as StyleCacheAccessor;
         styleCacheAccessor.StyleCache = mainWindow.StyleCache;

         // The page takes focus without a focus rectangle, so a click on empty space moves focus
         // away from text fields.
         Focusable = true;
         FocusVisualStyle = null;
         MouseDown += new MouseButtonEventHandler(AlbumEditPage_MouseDown);

         CommandBindings.Add(new CommandBinding(ExternalLinkCommand,
                                                ExternalLinkCommand_Executed));
         CommandBindings.Add(new CommandBinding(ViewGroupCommand,
                                                ViewGroupCommand_Executed));
         CommandBindings.Add(new CommandBinding(CreateGroupCommand,
                                                CreateGroupCommand_Executed));
         CommandBindings.Add(new CommandBinding(ManageConnectionsCommand,
                                                ManageConnectionsCommand_Executed));
         CommandBindings.Add(new CommandBinding(ChangeStyleCommand,
                                                ChangeStyleCommand_Executed));
         CommandBindings.Add(new CommandBinding(CancelCommand,
                                                CancelCommand_Executed));
         CommandBindings.Add(new CommandBinding(SaveCommand,
                                                SaveCommand_Executed));

         // Freezing makes each bitmap read-only, so WPF can share it without tracking changes.
         foreach (object resource in Resources.Values)
         {
            if (resource is BitmapSource)
            {
               (resource as BitmapSource).Freeze();
            }
         }

         this.Sharing.Setup(this.MainWindow.Cache, this.MainWindow.Cache.GetLocalRoot(), false);
      }

      private void AlbumEditPage_Loaded(object sender, RoutedEventArgs e)
      {
         // Without a local root nothing is set up: the pickers keep their default bounds and get
         // no ValueChanged handlers.
         LocalRoot root = this.MainWindow.Cache.GetLocalRoot();
         if (root == null)
         {
            return;
         }

         this.AudioPicker.Cache = this.MainWindow.Cache;
         // Both pickers use the fixed lower bound of 1 January 1753. The upper bound is 31
         // December thirty years after the current year, so in year Y it is 31 December of Y+30.
         this.StartDatePicker.MinDate = new DateTime(1753,1,1);
         this.StartDatePicker.MaxDate = new DateTime(DateTime.Now.Year + 30, 12, 31);
         this.EndDatePicker.MinDate = new DateTime(1753,1,1);
         this.EndDatePicker.MaxDate = new DateTime(DateTime.Now.Year + 30, 12, 31);
         StartDatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Long;
         EndDatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Long;
         // ValueChanged handlers are attached only here, so the start/end coupling works only
         // after the page has loaded with a root.
         StartDatePicker.ValueChanged += new EventHandler(StartDatePicker_ValueChanged);
         EndDatePicker.ValueChanged += new EventHandler(EndDatePicker_ValueChanged);
      }

      private void AlbumEditPage_Unloaded(object sender, RoutedEventArgs e)
      {
      }

      private void AlbumEditPage_MouseDown(object sender, MouseButtonEventArgs e)
      {
         Focus();
      }

      #region IsNewAlbum Property

      /// <summary>
      /// IsNewAlbum.
      /// </summary>
      public bool IsNewAlbum
      {
         get { return (bool)GetValue(IsNewAlbumProperty); }
         set { SetValue(IsNewAlbumProperty, value); }
      }

      public static readonly DependencyProperty IsNewAlbumProperty;

      /// <summary>
      /// Sets the wording of both buttons to match create or save mode, using the sender only if it
      /// is an AlbumEditPage.
      /// </summary>
      private static void OnIsNewAlbumChanged(DependencyObject sender,
                                              DependencyPropertyChangedEventArgs args)
      {
         AlbumEditPage albumEditPage = sender as AlbumEditPage;
         if (albumEditPage == null)
         {
            return;
         }

         if (albumEditPage.IsNewAlbum)
         {
            albumEditPage.ReturnButton.Content = "Create and Go to Album";
            albumEditPage.SaveButton.Content = "Create";
         }
         else
         {
            albumEditPage.ReturnButton.Content = "Save and Return to Album";
            albumEditPage.SaveButton.Content = "Save";
         }
      }
      #endregion

      #region CurrentStyle property.

      public ServiceStyle CurrentStyle
      {
         get { return (ServiceStyle)GetValue(CurrentStyleProperty); }
         set { SetValue(CurrentStyleProperty, value); }
      }

      public static readonly DependencyProperty CurrentStyleProperty;

      #endregion

      #region NoSharingSelected property.

      public bool NoSharingSelected
      {
         get { return (bool)GetValue(NoSharingSelectedProperty); }
         set { SetValue(NoSharingSelectedProperty, value); }
      }

      public static readonly DependencyProperty NoSharingSelectedProperty;
      #endregion

      /// <summary>
      /// Each transition reloads every control from the current DataContext, which overwrites edits
      /// left from a previous visit.
      /// </summary>
      public void OnTransitionTo()
      {
         Setup();
         this.Focus();
      }

      /// <summary>
      /// Clearing the clip list and calling Setup again empties the audio picker while the page is
      /// away.
      /// </summary>
      public void OnTransitionFrom()
      {
         AudioPicker.AudioClips = null;
         AudioPicker.Setup();
      }

      /// <summary>
      /// The group comes from the DataContext of the element that raised the command. Elements
      /// without a ServiceGroup end the command quietly.
      /// </summary>
      private void ViewGroupCommand_Executed(object sender,
                                            ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         ServiceGroup serviceGroup = (e.OriginalSource as FrameworkElement).DataContext as ServiceGroup;
         if (serviceGroup == null)
         {
            return;
         }

         // PreOnlineCommand decides whether an online action may go on; when it returns false
         // nothing is launched.
         if (!CommonCommands.PreOnlineCommand(this.MainWindow.Cache,
                                              this.MainWindow,
                                              "view group members"))
         {
            return;
         }

         LocalRoot root = this.MainWindow.Cache.GetLocalRoot();
         // The built-in friend and family groups open a members page chosen by two flags; any
         // other group is opened by its ServiceID.
         if (serviceGroup == root.FriendGroup)
         {
            BrowserUtils.LaunchFriendOrFamilyMembers(this.MainWindow.Cache.SessionCookie,
                                                     true,
                                                     false);
         }
         else if (serviceGroup == root.FamilyGroup)
         {
            BrowserUtils.LaunchFriendOrFamilyMembers(this.MainWindow.Cache.SessionCookie,
                                                     false,
                                                     true);
         }
         else
         {
            BrowserUtils.LaunchGroupMembers(this.MainWindow.Cache.SessionCookie,
                                            serviceGroup.ServiceID);
         }
      }

      /// <summary>
      /// CurrentStyle is refreshed only when ChangeAlbumStyle reports true, so declining the change
      /// leaves the page as it was.
      /// </summary>
      private void ChangeStyleCommand_Executed(object sender,
                                               ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalRoot root = this.MainWindow.Cache.GetLocalRoot();
         if (root == null)
         {
            return;
         }

         LocalAlbum localAlbum = this.DataContext as LocalAlbum;
         if (CommonCommands.ChangeAlbumStyle(this.MainWindow,
                                             localAlbum))
         {
            InvalidateStyle(root, localAlbum);
         }
      }

      /// <summary>
      /// The page leaves first. A new album is then cleared from the albums page's selection and
      /// removed with DeleteMode.ToPurgatory, so cancelling creation discards the album; an
      /// existing album keeps its last saved state.
      /// </summary>
      private void CancelCommand_Executed(object sender,
                                          ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         LocalAlbum localAlbum = this.DataContext as LocalAlbum;

         MainWindow.TransitionTo(MainWindowView.AlbumsPage);
         if (IsNewAlbum)
         {
            MainWindow.AlbumsPage.SelectedAlbum = null;
            MainWindow.Cache.RemoveAlbum(localAlbum, DeleteMode.ToPurgatory);
         }
      }

      private void SaveCommand_Executed(object sender,
                                        ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         Save();
         
         MainWindow.TransitionTo(MainWindowView.AlbumsPage);
      }

      /// <summary>
      /// Keeps the end date from falling before the start date. EndDatePicker.Checked is read at
      /// the start and written back at the end, so the end picker's check state is the same after
      /// the adjustments as before.
      /// </summary>
      private void StartDatePicker_ValueChanged(object sender,
                                                EventArgs e)
      {
         bool isChecked = EndDatePicker.Checked;

         // The new start becomes the earliest end date the user can choose.
         EndDatePicker.MinDate = StartDatePicker.Value;
         // An unchecked end picker follows the start exactly, so checking it later begins at the
         // start day.
         if (!isChecked)
         {
            EndDatePicker.Value = StartDatePicker.Value;
         }
         else if (EndDatePicker.Value < StartDatePicker.Value)
         {
            EndDatePicker.Value = StartDatePicker.Value;
         }

         EndDatePicker.Checked = isChecked;
      }

      private void EndDatePicker_ValueChanged(object sender,
                                              EventArgs e)
      {
      }

      /// <summary>
      /// Loads the album's current values into every control; the DataContext must be a LocalAlbum
      /// and the cache must have a root.
      /// </summary>
      private void Setup()
      {
         // Each visit starts at the top of the form.
         this.PrimaryScrollViewer.ScrollToVerticalOffset(0);

         Cache cache = this.MainWindow.Cache;
         LocalRoot root = cache.GetLocalRoot();
         LocalAlbum localAlbum = this.DataContext as LocalAlbum;
         // Clips in the root are sorted before AudioPicker receives root.AudioClips below.
         root.SortClips();

         AlbumName.Text = localAlbum.Name;
         this.OrganizationDontDateRadioButton.Content =
            String.Format("Don't date the album (it will appear under '{0}')",
                           root.WebsiteInfo.TimelessHeader);

         // Untimed selects the don't-date button, and Normal selects auto-date or a fixed date by
         // AutoDate. Other album types leave all three buttons as they were.
         switch (localAlbum.AlbumType)
         {
            case AlbumType.Untimed:
               this.OrganizationDontDateRadioButton.IsChecked = true;
               break;

            case AlbumType.Normal:
               if(localAlbum.AutoDate)
               {
                  this.OrganizationAutoDateRadioButton.IsChecked = true;
               }
               else
               {
                  this.OrganizationUseDateRadioButton.IsChecked = true;
               }
               break;
         }

         // DateTimePicker throws if Value is set outside MinDate..MaxDate, so album dates outside
         // the picker range are clamped to the nearest bound instead of assigned directly. A date
         // saved from the pickers is local midnight in UTC and is shown in local time; a calendar
         // day kept at 00:00 UTC (automatic dates) is shown as it is.
         if(localAlbum.StartDate < StartDatePicker.MinDate)
         {
            StartDatePicker.Value = StartDatePicker.MinDate;
         }
         else if(localAlbum.StartDate > StartDatePicker.MaxDate)
         {
            StartDatePicker.Value = StartDatePicker.MaxDate;
         }
         else
         {
            StartDatePicker.Value = (localAlbum.StartDate.TimeOfDay == TimeSpan.Zero) ? localAlbum.StartDate : localAlbum.StartDate.ToLocalTime();
         }

         if(localAlbum.EndDate < EndDatePicker.MinDate)
         {
            EndDatePicker.Value = EndDatePicker.MinDate;
         }
         else if(localAlbum.EndDate > EndDatePicker.MaxDate)
         {
            EndDatePicker.Value = EndDatePicker.MaxDate;
         }
         else
         {
            EndDatePicker.Value = (localAlbum.EndDate.TimeOfDay == TimeSpan.Zero) ? localAlbum.EndDate : localAlbum.EndDate.ToLocalTime();
         }

         // A single-day album shows only a start date. Save writes end = start when the end picker
         // is unchecked, so such an album reopens unchecked.
         EndDatePicker.Checked = (localAlbum.StartDate != localAlbum.EndDate);

         // Sharing is rebuilt from the root before the album's own selection and notification list
         // are applied to it.
         Sharing.Setup(cache, root, false);
         Sharing.SetSelectedGroups(localAlbum.InFamilyGroup,
                                        localAlbum.InFriendsGroup,
                                        localAlbum.InPublicGroup,
                                        localAlbum.Groups);
         Sharing.SetupShmotificationList(localAlbum.ShmotificationList);

         SlideshowEffectsCheckBox.IsChecked = localAlbum.SlideshowEffects;
         SlideshowIncludeVideosCheckBox.IsChecked = localAlbum.SlideshowIncludeVideo;
         SlideshowLoopCheckBox.IsChecked = localAlbum.SlideshowLoop;
         SlideshowTimePerImageSlider.Value = (double)localAlbum.SlideshowTimePerImage;

         AudioPicker.AudioClips = root.AudioClips;
         AudioPicker.Setup();
       
         // The three check boxes show the opposite of the album's Hide/Disable flags, so checked
         // means allowed.
         AllowDownloadFullSizeCheckBox.IsChecked = !localAlbum.HideDownloadFullSize;
         AllowOrderPrintsCheckBox.IsChecked = !localAlbum.HideOrderPrints;
         AllowGpsCheckBox.IsChecked = !localAlbum.DisableGPS;

         InvalidateStyle(root, localAlbum);
      }

      /// <summary>
      /// Chooses the album's StyleID, or the site-wide StyleID when the album has none, and sets
      /// CurrentStyle to the first root style with that ServiceID. If no style matches,
      /// CurrentStyle keeps its previous value.
      /// </summary>
      private void InvalidateStyle(LocalRoot root,
                                   LocalAlbum localAlbum)
      {
         long styleID = (localAlbum.StyleID != null ?
                              localAlbum.StyleID.Value :
                              root.WebsiteInfo.StyleID);

         foreach (ServiceStyle style in root.Styles)
         {
            if (style.ServiceID == styleID)
            {
               this.CurrentStyle = style;
               break;
            }
         }
      }

      /// <summary>
      /// Returns without saving when the DataContext or cache is null. Otherwise it writes the
      /// controls back to the album, then its groups, then each section's audio, and leaves for the
      /// albums page.
      /// </summary>
      public void Save()
      {
         LocalAlbum localAlbum = (LocalAlbum)this.DataContext;
         if (localAlbum == null)
         {
            return;
         }

         Cache cache = this.MainWindow.Cache;
         if (cache == null)
         {
            return;
         }

         LocalRoot root = cache.GetLocalRoot();

         bool sortNecessary = false;
         ObjectChange[] changes = null;
         // The UpdateContext gathers every property change made to the album until the block ends.
         // The array built from it is what UpdateAlbum receives.
         using (UpdateContext context = new UpdateContext(localAlbum))
         {
            if(this.OrganizationDontDateRadioButton.IsChecked == true)
            {
               localAlbum.AlbumType = AlbumType.Untimed;
            }
            else
            {
               localAlbum.AlbumType = AlbumType.Normal;
               // Auto-date and manual dates apply only to Normal albums; an Untimed album keeps
               // its stored dates unchanged.
               localAlbum.AutoDate = this.OrganizationAutoDateRadioButton.IsChecked.Value;
               if(!localAlbum.AutoDate)
               {
                  // Local midnight of the chosen day is stored in UTC. At UTC+2 this is 22:00 of
                  // the day before, which Setup sees as a non-midnight time and turns back to
                  // local. At UTC+0 it is exactly 00:00 and is shown as it is.
                  DateTime startDate = StartDatePicker.Value.Date.ToUniversalTime();
                  DateTime endDate = (EndDatePicker.Checked ? EndDatePicker.Value.Date.ToUniversalTime() : startDate);

                  localAlbum.StartDate = startDate;
                  localAlbum.EndDate = endDate;
               }
               else
               {
                  DateTime startDate;
                  DateTime endDate;
                  // When GetDateRange returns false, the album keeps its previous start and end
                  // dates.
                  if(localAlbum.GetDateRange(out startDate, out endDate))
                  {
                     localAlbum.StartDate = startDate;
                     localAlbum.EndDate = endDate;
                  }
               }
            }

            // Counted before the slideshow, audio and sharing fields are set, so only album type
            // and date changes lead to sorting the albums.
            sortNecessary = (context.Changes.Count > 0);

            localAlbum.SlideshowEffects = SlideshowEffectsCheckBox.IsChecked.Value;
            localAlbum.SlideshowIncludeVideo = SlideshowIncludeVideosCheckBox.IsChecked.Value;
            localAlbum.SlideshowLoop = SlideshowLoopCheckBox.IsChecked.Value;
            localAlbum.SlideshowTimePerImage = SlideshowTimePerImageSlider.Value;
            AudioPicker.ApplyAlbumChanges(localAlbum);
            localAlbum.HideDownloadFullSize = !AllowDownloadFullSizeCheckBox.IsChecked.Value;
            localAlbum.HideOrderPrints = !AllowOrderPrintsCheckBox.IsChecked.Value;
            localAlbum.DisableGPS = !AllowGpsCheckBox.IsChecked.Value;

            // A null list from Sharing clears the album's list; any other list is stored as its
            // StringOrdinal string form.
            long[] shmotificationList = this.Sharing.GetShmotificationList();
            if(shmotificationList == null)
            {
               localAlbum.ShmotificationList = null;
            }
            else
            {
               localAlbum.ShmotificationList = StringOrdinal.FromArray(shmotificationList);
            }

            changes = context.Changes.ToArray();
         }

         cache.UpdateAlbum(localAlbum, changes);

         // Group membership goes through its own cache call rather than the recorded change list.
         long[] selectedGroups = this.Sharing.GetSelectedGroups();
         cache.UpdateAlbumGroups(localAlbum, selectedGroups);

         // Each section gets its own UpdateContext, so UpdateSection receives only the changes
         // AudioPicker made to that section.
         foreach (LocalSection localSection in localAlbum.Sections)
         {
            using (UpdateContext context = new UpdateContext(localSection))
            {
               this.AudioPicker.ApplySectionChanges(localSection);

               changes = context.Changes.ToArray();
            }

            cache.UpdateSection(localSection, changes);
         }

         // Re-sorting is needed only when dating changed, because that can move the album in the
         // list.
         if (sortNecessary)
         {
            root.SortAlbums();
         }
         
         this.MainWindow.TransitionTo(MainWindowView.AlbumsPage);
      }

      private void ExternalLinkCommand_Executed(object sender,
                                                ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         CommonCommands.ExternalLink(this.MainWindow,
                                     this.DataContext as LocalAlbum);
      }

      /// <summary>
      /// After a group may have been created, rebuilds Sharing so it lists the current groups. The
      /// user's selection and notification list are read first and applied again afterwards, so
      /// they are not lost.
      /// </summary>
      private void CreateGroupCommand_Executed(object sender,
                                               ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         long[] shmotificationList;
         LocalRoot root;

         CommonCommands.CreateGroup(this.MainWindow,
                                    this.MainWindow);

         // CreateGroup has already run by now. Without a root the Sharing panel is left as it was.
         root = this.MainWindow.Cache.GetLocalRoot();
         if (root == null)
         {
            return;
         }

         long[] ids = this.Sharing.GetSelectedGroups();

         List<long> filteredIds = new List<long>(ids.Length);

         bool family = false, friend = false, pub = false;

         // SetSelectedGroups takes the built-in groups as flags and only the other IDs as an
         // array. For a selection of the public group plus group 42, pub becomes true and
         // filteredIds holds only 42.
         foreach (long id in ids)
         {
            if (id == root.PublicGroup.ServiceID)
            {
               pub = true;
            }
            else if (id == root.FamilyGroup.ServiceID)
            {
               family = true;
            }
            else if (id == root.FriendGroup.ServiceID)
            {
               friend = true;
            }
            else
            {
               filteredIds.Add(id);
            }
         }

         // Read before Sharing.Setup rebuilds the control, then turned into the string form
         // SetupShmotificationList takes. A null list stays null.
         shmotificationList = Sharing.GetShmotificationList();

         string serializedShmotificationList = null;
         if (shmotificationList != null)
         {
            serializedShmotificationList = StringOrdinal.FromArray(shmotificationList);
         }

         this.Sharing.Setup(this.MainWindow.Cache, root, false);
         this.Sharing.SetSelectedGroups(family, friend, pub, filteredIds.ToArray());
         this.Sharing.SetupShmotificationList(serializedShmotificationList);
      }

      private void ManageConnectionsCommand_Executed(object sender,
                                                     ExecutedRoutedEventArgs e)
      {
         e.Handled = true;

         // Launches the connections page with the session cookie only after PreOnlineCommand
         // agrees.
         if (!CommonCommands.PreOnlineCommand(this.MainWindow.Cache,
                                              this.MainWindow,
                                              "manage connections"))
         {
            return;
         }

         BrowserUtils.Launch(BrowserUtils.ConnectionsUri, this.MainWindow.Cache.SessionCookie);
      }
   }
}
