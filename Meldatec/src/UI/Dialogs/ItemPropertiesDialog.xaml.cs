/*
 * Runs a WPF dialog that shows one image or video of a local album at a time. The user can step
 * through the images across the album's sections, edit the caption and the video aspect ratio,
 * view EXIF text, set a profile picture, and request external links or embed code from the media
 * service. Routed commands, bound in the cache-taking constructor, read the Album, ActiveSection
 * and ActiveImage dependency properties. Two dirty flags track edits, and Save writes those edits
 * through the Cache. Navigation saves before moving, closing saves unless the dialog was
 * cancelled, and changing the active image resets the flags. EXIF and link requests complete
 * asynchronously, and their results are handed back to the dialog's dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;

using Meldatec.Backend;
using Meldatec.Diagnostics;
using Meldatec.Imaging;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI.Utilities;
using Meldatec.Utilities;

using MeldatecUtilities;

namespace Meldatec.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for ItemPropertiesDialog.xaml
    /// </summary>
    public partial class ItemPropertiesDialog : Window
    {
        #region Commands
        /// <summary>
        /// Routed commands exposed for the XAML to bind to buttons and menus; their handlers are
        /// attached per instance in the constructor that takes a Cache.
        /// </summary>
        public static readonly RoutedUICommand SetProfileCommand = new RoutedUICommand("Set the current image as your profile image", "SetProfileCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand ExternalLinkWebCommand = new RoutedUICommand("Create an external link to this item", "ExternalLinkWebCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand ExternalLinkFullCommand = new RoutedUICommand("Create an external link to this item", "ExternalLinkFullCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand ExternalLinkVideoCommand = new RoutedUICommand("Embed this item in a website", "ExternalLinkVideoCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand PreviousCommand = new RoutedUICommand("Move to the previous item", "PreviousCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand NextCommand = new RoutedUICommand("Move to the next item", "NextCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand SaveCommand = new RoutedUICommand("Save any changes and close the dialog", "SaveCommand", typeof(ItemPropertiesDialog));
        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand("Cancel any changes and close the dialog", "CancelCommand", typeof(ItemPropertiesDialog));

        /// <summary>
        /// Adds the navigation gestures once for the type. Previous gets Left, Ctrl+Left, Page Up
        /// (Key.Prior) and the first extended mouse button. Next gets the mirror set: Right,
        /// Ctrl+Right, Page Down (Key.Next) and the second extended mouse button.
        /// </summary>
        static ItemPropertiesDialog()
        {
            PreviousCommand.InputGestures.Add(new KeyGesture(Key.Left));
            PreviousCommand.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Control));
            PreviousCommand.InputGestures.Add(new KeyGesture(Key.Prior));
            PreviousCommand.InputGestures.Add(new ExtendedMouseGesture(MouseButton.XButton1));

            NextCommand.InputGestures.Add(new KeyGesture(Key.Right));
            NextCommand.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Control));
            NextCommand.InputGestures.Add(new KeyGesture(Key.Next));
            NextCommand.InputGestures.Add(new ExtendedMouseGesture(MouseButton.XButton2));
        }

        /// <summary>
        /// Used only for the web link command, which is always enabled; checks about upload state
        /// happen when it executes.
        /// </summary>
        private void ExternalLinkCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Shared by the full-size link and video embed commands. The command stays enabled when
        /// there is no active image, because the executed path then returns quietly. It is disabled
        /// only when the active image's original has not been uploaded.
        /// </summary>
        private void ExternalLinkFullCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;

            LocalImage image = this.ActiveImage;
            if (image == null)
                return;

            if (image.OriginalNotUploaded)
                e.CanExecute = false;
        }

        private void ExternalLinkWebCommand_Executed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // PreOnlineCommand decides whether an online action may proceed; if it returns false,
            // nothing further happens.
            if (!CommonCommands.PreOnlineCommand(this.Cache, this, "get an external link"))
                return;

            // False requests the normal web rendition rather than the full-size one.
            ExternalLinkCore(false);
        }

        private void ExternalLinkFullCommand_Executed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (!CommonCommands.PreOnlineCommand(this.Cache, this, "get an external link"))
                return;

            ExternalLinkCore(true);
        }

        private void ExternalLinkVideoCommand_Executed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (!CommonCommands.PreOnlineCommand(this.Cache, this, "embed a video"))
                return;

            // Videos go through the same core path with full set to true, but the video branch
            // ignores that flag and uses the FlixHigh rendition.
            ExternalLinkCore(true);
        }

        /// <summary>
        /// Checks that the album, the active section and the active image have each been uploaded,
        /// picks a rendition type, then starts an asynchronous link request. The result comes back
        /// through service_GetExternalLinkCompleted and FinishGetExternalLink. A missing album,
        /// section, image or service ends the call silently. A missing service ID shows an error
        /// that names which level is not yet uploaded.
        /// </summary>
        private void ExternalLinkCore(bool full)
        {
            LocalAlbum album = this.Album;
            if (album == null)
                return;

            if (!album.ServiceID.HasValue)
            {
                TaskDialog.Show(this, "Website Not Up to Date", "You cannot get a link to this album until it has been uploaded to the service. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                return;
            }

            LocalSection section = this.ActiveSection;
            if (section == null)
                return;
            if (!section.ServiceID.HasValue)
            {
                TaskDialog.Show(this, "Website Not Up to Date", "You cannot get a link to this section until it has been uploaded to the service. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                return;
            }

            LocalImage image = this.ActiveImage;
            if (image == null)
                return;
            if (!image.ServiceID.HasValue)
            {
                TaskDialog.Show(this, "Website Not Up to Date", "You cannot get a link to this image/video until it has been uploaded to the service. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                return;
            }

            MediaService.MediaService service = this.Cache.GetService(false);
            if (service == null)
                return;
            try
            {
                // Image path: a full-size request uses AlbumFull only when a full rendition
                // exists; otherwise it falls back to the normal rendition's type. With neither
                // rendition, the method returns without any message.
                ImageRenditionType renditionType;
                if (!image.IsVideo)
                {
                    if (full && image.FullRendition != null)
                        renditionType = ImageRenditionType.AlbumFull;
                    else if (image.NormalRendition != null)
                        renditionType = image.NormalRendition.RenditionType;
                    else
                        return;
                }
                else
                {
                    // Video path: needs a FlixHigh rendition, known non-zero original dimensions
                    // and a zero ErrorFlag. Each failing check shows its own message.
                    renditionType = ImageRenditionType.FlixHigh;
                    if (!image.HasRendition(ImageRenditionType.FlixHigh))
                    {
                        TaskDialog.Show(this, "Unable to Get External Link", "This video has not been converted to Flash yet. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                        return;
                    }
                    if (image.OriginalWidth == 0 || image.OriginalHeight == 0)
                    {
                        TaskDialog.Show(this, "Unable to Get External Link", "The width and height of this image could not be determined. Please try again later once the thumbnail appears.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                        return;
                    }
                    if (image.ErrorFlag != 0)
                    {
                        TaskDialog.Show(this, "Unable to Get External Link", "The video file has an error (duration too long, file format not valid, etc).", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                        return;
                    }
                }

                // The handler is attached before the async call so the completion event cannot be
                // missed; the completion handler detaches it again. The state array carries album,
                // section and image in that order, and the completion handler unpacks it by
                // position. Videos send a null rendition type.
                service.GetExternalLinkCompleted += new GetExternalLinkCompletedEventHandler(service_GetExternalLinkCompleted);
                service.GetExternalLinkAsync(this.Cache.SessionCookie, this.Cache.UserID, album.ServiceID.Value, image.ServiceID.Value, image.IsVideo ? null : new ImageRenditionType?(renditionType), new object[] { album, section, image});
            }
            catch( Exception x )
            {
                // Any exception while starting the request is reported with the user's credentials
                // and shown as a generic failure; the dialog stays open.
                Reporter.Report(ReportEvent.FromException(this.Cache.Credentials, "GetExternalLink", x, true), true);
                TaskDialog.Show(this, "Unable to Get External Link", "Meldatec could not retrieve the external link. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
            }
        }

        /// <summary>
        /// Detaches itself first, so each request runs the handler once and handlers do not pile up
        /// across repeated requests on the same service. Both the failure message and the success
        /// path are posted to the dialog's dispatcher at ApplicationIdle priority instead of
        /// touching the window directly.
        /// </summary>
        void service_GetExternalLinkCompleted(object sender, GetExternalLinkCompletedEventArgs e)
        {
            MediaService.MediaService service = (MediaService.MediaService)sender;
            service.GetExternalLinkCompleted -= new GetExternalLinkCompletedEventHandler(service_GetExternalLinkCompleted);
            object[] state = (object[])e.UserState;
            if (e.Error != null || e.Cancelled)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (DummyDelegate)delegate()
                {
                    TaskDialog.Show(this, "Unable to Get External Link", "Meldatec could not retrieve the external link. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                });
                return;
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (FinishGetExternalLinkDelegate)FinishGetExternalLink, state[0] as LocalAlbum, state[1] as LocalSection, state[2] as LocalImage, e.image_url, e.Result);
        }

        private delegate void FinishGetExternalLinkDelegate(LocalAlbum album, LocalSection section, LocalImage image, String uri, MediaService.ReturnCode returnCode);
        /// <summary>
        /// Runs on the dispatcher. A non-success return code shows a generic error. Otherwise,
        /// images get a dialog offering the plain link, and videos get a dialog offering two kinds
        /// of embed code. In both dialogs, button data 0 and 1 are the actions and 2 is Close.
        /// </summary>
        private void FinishGetExternalLink(LocalAlbum album, LocalSection section, LocalImage image, String uri, MediaService.ReturnCode returnCode)
        {
            if (returnCode != MediaService.ReturnCode.NoError)
            {
                TaskDialog.Show(this, "Unable to Get External Link", "Meldatec could not retrieve the external link. Please try again later.", "Meldatec External Link", TaskDialogButtons.OK, TaskDialogIcon.Error);
                return;
            }

            if (!image.IsVideo)
            {
                TaskDialogResult result = TaskDialog.Show(this, "External Link", "Please copy and paste the following URL:\n" + uri, "Meldatec External Link", TaskDialogButtons.None, TaskDialogIcon.None, true, new TaskDialogButtonData[] { new TaskDialogButtonData( 0, "Copy to Clipboard", true ), new TaskDialogButtonData( 1, "Open in Browser" ), new TaskDialogButtonData( 2, "Close", false, true ) } );
                // ButtonData is null when the dialog was dismissed without a button; Close (2)
                // also falls through and does nothing.
                if (result.ButtonData != null)
                {
                    if (result.ButtonData.Value == 0)
                    {
                        // The clipboard is cleared before the text is set; both calls go through
                        // the Try helpers.
                        ClipboardHelpers.TryClear();
                        ClipboardHelpers.TrySetText(uri);
                    }
                    else if (result.ButtonData.Value == 1)
                    {
                        BrowserUtils.Launch(uri);
                    }
                }
            }
            else
            {
                TaskDialogResult result = TaskDialog.Show(this, "External Link", "Please choose what format you'd like:", "Meldatec External Link", TaskDialogButtons.None, TaskDialogIcon.None, true, new TaskDialogButtonData[] { new TaskDialogButtonData( 0, "Copy JavaScript", "Useful for blogs, myspace, etc.", true ), new TaskDialogButtonData( 1, "Copy Object/Embed HTML", "For normal web hosts" ), new TaskDialogButtonData( 2, "Close", false, true ) } );
                if (result.ButtonData != null)
                {
                    // Player size comes from the FlixHigh rendition when it exists. Otherwise it
                    // comes from the original dimensions, flagged as estimated so it can be scaled
                    // down below. With neither source, width and height stay 0 and only the
                    // controller height and minimum width are applied.
                    int width = 0;
                    int height = 0;
                    bool estimated = false;
                    LocalImageRendition rendition = image.FindRendition(ImageRenditionType.FlixHigh);
                    if (rendition != null)
                    {
                        width = rendition.Width;
                        height = rendition.Height;
                    }
                    else if (image.OriginalWidth != 0 && image.OriginalHeight != 0)
                    {
                        width = image.OriginalWidth;
                        height = image.OriginalHeight;
                        estimated = true;
                    }

                    // A video rotated by 90 or 270 degrees plays with its sides swapped. The swap
                    // happens before any scaling, so the aspect ratio used below matches the
                    // rotated frame.
                    if (image.VideoOrientation == 90 || image.VideoOrientation == 270)
                    {
                        int temp = width;
                        width = height;
                        height = temp;
                    }

                    // Estimated sizes are shrunk to the pixel area the target bitrate can carry,
                    // keeping the aspect ratio. For example, with a bitrate of 400 and 0.002 per
                    // pixel, targetArea is 200000. A 1280x720 original (area 921600) has aspect
                    // 1.778, so height becomes (int)sqrt(112500) = 335 and width becomes
                    // 200000/335 = 597 (integer division).
                    if (estimated)
                    {
                        double kbpsPerPixel = CommonSettings.Client.ExternalVideo.FlvMinimumKbpsPerPixel;
                        int targetBitrate = CommonSettings.Client.ExternalVideo.FlvTargetBitrate;
                        int targetArea = (int)(targetBitrate / kbpsPerPixel);
                        int currentArea = height * width;
                        if (currentArea > targetArea)
                        {
                            double aspect = (double)width / (double)height;
                            height = (int)Math.Sqrt(targetArea / aspect);
                            width = (int)(targetArea / height);
                        }
                    }

                    // The controller height is added after scaling, so it is never shrunk. The
                    // minimum width is applied last and can make the player wider than the scaled
                    // video.
                    height += CommonSettings.Client.ExternalVideo.ControllerHeight;
                    width = Math.Max(width, CommonSettings.Client.ExternalVideo.MinimumWidth);

                    // The returned link is embedded as the last field of the player address, after
                    // the version, user ID, album ID and image ID from the settings and cache.
                    string flvUri = uri;
                    string playerUri = String.Format("http://albums.example/video/{0};{1};{2};{3};{4}", CommonSettings.Client.ExternalVideo.Version, this.Cache.UserID, album.ServiceID.Value, image.ServiceID.Value, flvUri);
                    bool transparent = CommonSettings.Client.ExternalVideo.Transparent;

                    // Object/embed markup that repeats the same width, height and player address
                    // in both elements. The transparent setting adds a wmode parameter to the
                    // object and a wmode attribute to the embed.
                    string staticHtml = String.Format("<object width=\"{0}\" height=\"{1}\"><param name=\"movie\" value=\"{2}\"></param>{3}<embed type=\"application/x-shockwave-flash\" src=\"{2}\" width=\"{0}\" height=\"{1}\"{4}></embed></object>",
                        width, height,
                        playerUri,
                        transparent ? "<param name=\"wmode\" value=\"transparent\"></param>" : "",
                        transparent ? " wmode=\"transparent\"" : "");

                    // Script address carrying the same identifiers and the final width and height
                    // as query values, plus a transparency flag only when the setting is on.
                    string scriptUri = String.Format("http://albums.example/video.js?v={0}&u={1}&a_id={2}&id={3}&hash={4}&width={5}&height={6}{7}",
                        CommonSettings.Client.ExternalVideo.Version,
                        this.Cache.UserID,
                        album.ServiceID.Value,
                        image.ServiceID.Value,
                        flvUri,
                        width,
                        height,
                        transparent ? "&wmodetransparent=1" : "");

                    string script = String.Format("<script type=\"text/javascript\" language=\"javascript\" src=\"{0}\"></script><noscript>{1}</noscript>",
                        scriptUri, scriptUri);

                    // Button 0 copies the script form and button 1 copies the static markup; both
                    // strings are built before the choice is checked.
                    if (result.ButtonData.Value == 0)
                    {
                        ClipboardHelpers.TryClear();
                        ClipboardHelpers.TrySetText(script);
                    }
                    else if (result.ButtonData.Value == 1)
                    {
                        ClipboardHelpers.TryClear();
                        ClipboardHelpers.TrySetText(staticHtml);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the active image as the profile picture using the active section's album ID. A
        /// confirmation is shown only on CacheResult.Success; other results show nothing here.
        /// </summary>
        private void SetProfileCommand_Executed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            long albumId = this.ActiveSection.AlbumID;
            LocalSection section = this.ActiveSection;
            LocalImage image = this.ActiveImage;
            CacheResult retval = this.Cache.SetProfileImage(albumId, section, image);
            if (retval == CacheResult.Success)
                TaskDialog.Show(this, "Profile Picture Set", "Your profile picture has been set.", "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Information);
        }

        /// <summary>
        /// Enabled when the active image is not first in its section, or when any earlier section
        /// has at least one image. Empty sections are skipped. With any of album, section or image
        /// null, CanExecute stays at its default false.
        /// </summary>
        private void PreviousCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            LocalAlbum album = this.Album;
            LocalSection section = this.ActiveSection;
            LocalImage image = this.ActiveImage;
            if ((album == null) || (section == null) || (image == null))
                return;

            int index = section.Images.IndexOf(image);
            if (index > 0)
            {
                e.CanExecute = true;
                return;
            }

            int sectionIndex = album.Sections.IndexOf(section);
            for (int i = sectionIndex - 1; i >= 0; i--)
            {
                if (album.Sections[i].Images.Count > 0)
                {
                    e.CanExecute = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Saves pending edits before moving, because changing ActiveImage resets the dirty flags
        /// and would drop them. Within a section it moves back one image. At a section's start it
        /// jumps to the last image of the nearest earlier non-empty section. For example, with
        /// sections A (2 images), B (empty) and C, Previous on C's first image lands on A's second
        /// image.
        /// </summary>
        private void PreviousCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            this.Save();

            LocalAlbum album = this.Album;
            LocalSection section = this.ActiveSection;
            LocalImage image = this.ActiveImage;
            if ((album == null) || (section == null) || (image == null))
                return;

            int index = section.Images.IndexOf(image);
            if (index > 0)
            {
                this.ActiveImage = section.Images[index - 1];
                return;
            }

            int sectionIndex = album.Sections.IndexOf(section);
            for (int i = sectionIndex - 1; i >= 0; i--)
            {
                LocalSection checkSection = album.Sections[i];
                if (checkSection.Images.Count > 0)
                {
                    // ActiveSection is set before ActiveImage so the image-changed callback runs
                    // with the new section already active.
                    this.ActiveSection = checkSection;
                    this.ActiveImage = checkSection.Images[checkSection.Images.Count - 1];
                    return;
                }
            }
        }

        /// <summary>
        /// Mirror of the Previous check: enabled when the image is not last in its section, or when
        /// any later section has images.
        /// </summary>
        private void NextCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            LocalAlbum album = this.Album;
            LocalSection section = this.ActiveSection;
            LocalImage image = this.ActiveImage;
            if ((album == null) || (section == null) || (image == null))
                return;

            int index = section.Images.IndexOf(image);
            if (index < (section.Images.Count) - 1)
            {
                e.CanExecute = true;
                return;
            }

            int sectionIndex = album.Sections.IndexOf(section);
            for (int i = sectionIndex + 1; i < album.Sections.Count; i++)
            {
                if (album.Sections[i].Images.Count > 0)
                {
                    e.CanExecute = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Saves first, then advances one image, or jumps to the first image of the next non-empty
        /// section. Ends silently at the album's last image.
        /// </summary>
        private void NextCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            this.Save();

            LocalAlbum album = this.Album;
            LocalSection section = this.ActiveSection;
            LocalImage image = this.ActiveImage;
            if ((album == null) || (section == null) || (image == null))
                return;

            int index = section.Images.IndexOf(image);
            if (index < (section.Images.Count) - 1)
            {
                this.ActiveImage = section.Images[index + 1];
                return;
            }

            int sectionIndex = album.Sections.IndexOf(section);
            for (int i = sectionIndex + 1; i < album.Sections.Count; i++)
            {
                LocalSection checkSection = album.Sections[i];
                if (checkSection.Images.Count > 0)
                {
                    this.ActiveSection = checkSection;
                    this.ActiveImage = checkSection.Images[0];
                    return;
                }
            }
        }

        /// <summary>
        /// Save is available only for albums that are not deleted and only while the caption or
        /// aspect ratio is dirty.
        /// </summary>
        private void SaveCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            e.CanExecute = !this.IsDeletedAlbum && (_captionChanged || _aspectChanged);
        }

        private void SaveCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            this.Save();
        }

        private void CancelCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// DialogResult false makes OnClosing skip its save, so pending edits are discarded.
        /// </summary>
        private void CancelCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.DialogResult = false;
            this.Close();
        }
        #endregion

        /// <summary>
        /// Assigned only by the constructor that takes a Cache; the parameterless constructor
        /// leaves it null, and most handlers dereference it.
        /// </summary>
        public readonly Cache Cache;
        private bool _isPremium;
        #region Properties
        /// <summary>
        /// Setting Album derives IsDeletedAlbum, binds AlbumType and selects the first section. It
        /// does not choose an active image.
        /// </summary>
        public static readonly DependencyProperty AlbumProperty = DependencyProperty.Register("Album", typeof(LocalAlbum), typeof(ItemPropertiesDialog), new UIPropertyMetadata(null, new PropertyChangedCallback(OnAlbumChanged)));
        public LocalAlbum Album
        {
            get { return (LocalAlbum)this.GetValue(AlbumProperty); }
            set { this.SetValue(AlbumProperty, value); }
        }
        static void OnAlbumChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ItemPropertiesDialog dialog = sender as ItemPropertiesDialog;
            if (dialog != null)
            {
                if (dialog.Album != null)
                {
                    // IsDeletedAlbum is computed immediately here, and OnAlbumTypeChanged
                    // recomputes it later.
                    dialog.IsDeletedAlbum = dialog.Album.AlbumType == AlbumType.Deleted;
                    Binding b = new Binding("AlbumType");
                    b.Source = dialog.AlbumType;
                    b.Mode = BindingMode.OneWay;
                    BindingOperations.SetBinding(dialog, ItemPropertiesDialog.AlbumTypeProperty, b);

                    // Expects the album to have at least one section; the first one becomes
                    // active.
                    dialog.ActiveSection = dialog.Album.Sections[0];
                }
                else
                {
                    dialog.AlbumType = AlbumType.Standard;
                }
            }
        }

        #region ActiveSection
        /// <summary>
        /// Has no change callback, so setting it alone does not change ActiveImage or any other
        /// state.
        /// </summary>
        public static readonly DependencyProperty ActiveSectionProperty = DependencyProperty.Register("ActiveSection", typeof(LocalSection), typeof(ItemPropertiesDialog), new UIPropertyMetadata(null));
        public LocalSection ActiveSection
        {
            get { return (LocalSection)this.GetValue(ActiveSectionProperty); }
            set { this.SetValue(ActiveSectionProperty, value); }
        }
        #endregion

        #region ActiveImage
        /// <summary>
        /// The change callback refreshes SingleImage, the aspect ratio selector and the EXIF text,
        /// and clears both dirty flags.
        /// </summary>
        public static readonly DependencyProperty ActiveImageProperty = DependencyProperty.Register("ActiveImage", typeof(LocalImage), typeof(ItemPropertiesDialog), new UIPropertyMetadata(null, new PropertyChangedCallback(OnActiveImageChanged)));
        public LocalImage ActiveImage
        {
            get { return (LocalImage)this.GetValue(ActiveImageProperty); }
            set { this.SetValue(ActiveImageProperty, value); }
        }
        static void OnActiveImageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ItemPropertiesDialog dialog = sender as ItemPropertiesDialog;
            if (dialog != null)
            {
                // SingleImage is created on first use and then holds at most one item: the new
                // active image, or nothing when it is null.
                if (dialog.SingleImage == null)
                    dialog.SingleImage = new ObservableCollection<LocalImage>();
                dialog.SingleImage.Clear();
                if (args.NewValue != null)
                    dialog.SingleImage.Add(args.NewValue as LocalImage);

                // Clears the previous image's EXIF text so it is not shown against the new image.
                dialog.ExifText = DependencyProperty.UnsetValue;
                LocalImage image = args.NewValue as LocalImage;
                if (image != null)
                {
                    if (image.IsVideo)
                    {
                        // Maps the stored ratio, formatted with two decimals, to the selector
                        // index. For example, 16/9 formats as "1.78" and selects index 3, the same
                        // position it has in _aspectRatios. An unmatched value leaves the
                        // selection unchanged.
                        switch (image.VideoAspectRatio.ToString("N2"))
                        {
                            case "0.00": dialog.AspectRatio.SelectedIndex = 0; break;
                            case "1.33": dialog.AspectRatio.SelectedIndex = 1; break;
                            case "1.50": dialog.AspectRatio.SelectedIndex = 2; break;
                            case "1.78": dialog.AspectRatio.SelectedIndex = 3; break;
                        }
                    }

                    // When the EXIF tab (index 1) is open, EXIF is loaded now, since the tab's
                    // selection handler will not fire.
                    if (dialog.TabControl.SelectedIndex == 1)
                        dialog.DisplayExif();
                }

                // The flags are reset after the selector is updated, because changing its
                // selection raises AspectRatio_SelectionChanged, which sets _aspectChanged.
                dialog._aspectChanged = false;
                dialog._captionChanged = false;
            }
        }
        #endregion

        #region SingleImage
        public static readonly DependencyProperty SingleImageProperty = DependencyProperty.Register("SingleImage", typeof(ObservableCollection<LocalImage>), typeof(ItemPropertiesDialog), new UIPropertyMetadata(null));
        public ObservableCollection<LocalImage> SingleImage
        {
            get { return (ObservableCollection<LocalImage>)this.GetValue(SingleImageProperty); }
            set { this.SetValue(SingleImageProperty, value); }
        }
        #endregion

        #region AlbumType
        public static readonly DependencyProperty AlbumTypeProperty = DependencyProperty.Register("AlbumType", typeof(AlbumType), typeof(ItemPropertiesDialog), new UIPropertyMetadata(AlbumType.Standard, new PropertyChangedCallback(OnAlbumTypeChanged)));
        public AlbumType AlbumType
        {
            get { return (AlbumType)this.GetValue(AlbumTypeProperty); }
            set { this.SetValue(AlbumTypeProperty, value); }
        }
        /// <summary>
        /// Recomputes IsDeletedAlbum from the album itself whenever the bound AlbumType changes;
        /// does nothing when Album is null.
        /// </summary>
        static void OnAlbumTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ItemPropertiesDialog dialog = sender as ItemPropertiesDialog;
            if ((dialog != null) && (dialog.Album != null))
                dialog.IsDeletedAlbum = dialog.Album.AlbumType == AlbumType.Deleted;
        }
        #endregion

        #region IsDeletedAlbum
        public static readonly DependencyProperty IsDeletedAlbumProperty = DependencyProperty.Register("IsDeletedAlbum", typeof(bool), typeof(ItemPropertiesDialog), new UIPropertyMetadata(false));
        public bool IsDeletedAlbum
        {
            get { return (bool)this.GetValue(IsDeletedAlbumProperty); }
            set { this.SetValue(IsDeletedAlbumProperty, value); }
        }
        #endregion
        #endregion

        /// <summary>
        /// Only loads the XAML; command bindings, the EXIF subscription and Cache are set up by the
        /// other constructor.
        /// </summary>
        public ItemPropertiesDialog()
        {
            this.InitializeComponent();
        }

        public ItemPropertiesDialog( Cache cache )
            : this()
        {
            this.Cache = cache;

            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.ExternalLinkWebCommand, this.ExternalLinkWebCommand_Executed, this.ExternalLinkCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.ExternalLinkFullCommand, this.ExternalLinkFullCommand_Executed, this.ExternalLinkFullCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.ExternalLinkVideoCommand, this.ExternalLinkVideoCommand_Executed, this.ExternalLinkFullCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.SetProfileCommand, this.SetProfileCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.PreviousCommand, this.PreviousCommand_Executed, this.PreviousCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.NextCommand, this.NextCommand_Executed, this.NextCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.SaveCommand, this.SaveCommand_Executed, this.SaveCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ItemPropertiesDialog.CancelCommand, this.CancelCommand_Executed, this.CancelCommand_CanExecute));

            // Freezes every bitmap in the window resources so they become read-only and stop
            // raising change notifications.
            foreach (Object o in this.Resources.Values)
            {
                BitmapSource bitmap = o as BitmapSource;
                if (bitmap != null)
                    bitmap.Freeze();
            }

            // Subscribes to cache EXIF results; OnClosing removes this subscription.
            this.Cache.ExifRetrieved += new EventHandler<ItemRetrievedEventArgs<LocalImageExif>>(Cache_ExifRetrieved);

            // _isPremium is true only when a local root exists and its user type is premium;
            // otherwise it stays false.
            LocalRoot root = this.Cache.GetLocalRoot();
            if (root != null)
                _isPremium = root.UserGlobal.Type == RegisteredUserType.premium;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A null DialogResult (the window closed without Save or Cancel) or true both save;
            // only false from Cancel skips saving.
            if (this.DialogResult ?? true)
                this.Save();

            this.Cache.ExifRetrieved -= new EventHandler<ItemRetrievedEventArgs<LocalImageExif>>(Cache_ExifRetrieved);

            base.OnClosing(e);
        }

        /// <summary>
        /// Write-only pass-through to the ItemCacheAccessor resource; that resource must exist in
        /// the window's resources.
        /// </summary>
        public ImageCache ImageCache
        {
            set
            {
                ItemCacheAccessor accessor = this.Resources["ItemCacheAccessor"] as ItemCacheAccessor;
                accessor.ImageCache = value;
            }
        }

        public static readonly DependencyProperty ExifTextProperty =
            DependencyProperty.Register("ExifText", typeof(Object), typeof(ItemPropertiesDialog), new UIPropertyMetadata(null));

        public Object ExifText
        {
            get { return (Object)this.GetValue(ExifTextProperty); }
            set { this.SetValue(ExifTextProperty, value); }
        }

        /// <summary>
        /// Loads EXIF whenever the second tab (index 1) becomes selected.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            if (tabControl == null)
                return;

            if (tabControl.SelectedIndex == 1)
            {
                DisplayExif();
            }
        }

        /// <summary>
        /// Looks up the active image's EXIF in the local data cache first. If it is absent, it
        /// shows a loading placeholder and asks the Cache to retrieve it; the result arrives later
        /// in Cache_ExifRetrieved. Album, ActiveSection and ActiveImage must all be set.
        /// </summary>
        private void DisplayExif()
        {
            long albumId = this.Album.UniqueID;
            long sectionId = this.ActiveSection.UniqueID;
            long imageId = this.ActiveImage.UniqueID;
            LocalImageExif exif;
            using (DataConnection connection = DataConnection.FromThreadContext(this.Cache.DataCache))
            {
                exif = this.Cache.DataCache.GetObject<LocalImageExif>(connection, imageId, 0);
            }
            if (exif != null)
                this.ExifText = exif.ExifText;
            else
            {
                this.ExifText = "Loading...";
                this.Cache.RetrieveExif(albumId, sectionId, imageId);
            }
        }

        private delegate void DummyDelegate();
        /// <summary>
        /// Runs the update synchronously on the dispatcher. The result is applied only when it
        /// belongs to the image still active, so a late answer for an image the user has moved past
        /// is dropped.
        /// </summary>
        private void Cache_ExifRetrieved(object sender, ItemRetrievedEventArgs<LocalImageExif> e)
        {
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.DataBind, (DummyDelegate) delegate()
            {
                if (e.Value.ImageID == this.ActiveImage.UniqueID)
                    this.ExifText = e.Value.ExifText;
            });
        }

        bool _aspectChanged;
        private void AspectRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _aspectChanged = true;
            CommandManager.InvalidateRequerySuggested();
        }

        bool _captionChanged;
        /// <summary>
        /// The flag compares against the stored caption instead of just recording that a change
        /// happened. Typing "Beach" into "Beachx" and deleting the x clears the flag again.
        /// </summary>
        private void Caption_TextChanged(object sender, TextChangedEventArgs e)
        {
            _captionChanged = this.Caption.Text != this.ActiveImage.Caption;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Indexed by the aspect ratio selector's position: 0 is 0.0, 1 is 4:3, 2 is 3:2 and 3 is
        /// 16:9, matching the strings in OnActiveImageChanged.
        /// </summary>
        static double[] _aspectRatios = new double[] { 0.0, 4.0 / 3.0, 3.0 / 2.0, 16.0 / 9.0 };
        /// <summary>
        /// Writes the caption and/or aspect ratio of the active image to the Cache when either flag
        /// is set. Called by Save, Previous, Next and OnClosing.
        /// </summary>
        private void Save()
        {
            if (!_captionChanged && !_aspectChanged)
                return;

            //special case in case the dialog is opened for a deleted image which was standalone in
            //a standard album (in which case the image would exist but not in a server-side album).
            if (this.IsDeletedAlbum)
                return;

            String caption = this.Caption.Text;
            LocalImage image = this.ActiveImage;
            ObjectChange[] changes;
            // Property changes made inside the UpdateContext are collected as ObjectChange
            // records. They are copied to an array before the context is disposed, and the Cache
            // is updated only when at least one change was recorded.
            using (var context = new UpdateContext(image))
            {
                if (_captionChanged)
                    image.Caption = caption;
                if (_aspectChanged)
                    image.VideoAspectRatio = _aspectRatios[this.AspectRatio.SelectedIndex];

                changes = context.Changes.ToArray();
            }
            if (changes.Length > 0)
                this.Cache.UpdateImage(image, changes);

            // Clears both flags and asks WPF to requery, so the Save command disables right away.
            _captionChanged = false;
            _aspectChanged = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
