using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;

using Meldatec.Backend;
using Meldatec.ObjectModel;
using Meldatec.UI.Utilities;

namespace Meldatec.UI.Dialogs {
    /// <summary>
    /// This dialog showcases all the available website or album styles and presents the user with the
    /// ability of choosing one for use.
    /// </summary>
    /// <prop name="IsAlbum">Whether album or website style is selected. Default is false.</prop>
    public partial class StylePickerDialog : Window {
        /// <summary>Reference to the globally unique object cache.</summary>
        Cache Cache;
        /// <summary>The local album that this dialog works on.</summary>
        LocalAlbum Album;

        /// <summary>Command emitted by choosing to use the website style.</summary>
        public static readonly RoutedUICommand ChangeSiteStyleCommand = new RoutedUICommand("Change your website style", "ChangeSiteStyleCommand", typeof(NewAlbumDialog));
        /// <summary>Command emitted by clicking on the save button.</summary>
        public static readonly RoutedUICommand SaveCommand = new RoutedUICommand("Save your changes", "SaveCommand", typeof(NewAlbumDialog));
        /// <summary>Command emitted by clicking on the cancel button.</summary>
        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand("Cancel changes", "CancelCommand", typeof(NewAlbumDialog));
        /// <summary>Dependency property backing the exposed IsAlbum property.</summary>
        public static readonly DependencyProperty IsAlbumProperty = DependencyProperty.Register("IsAlbum",
            typeof(bool), typeof(StylePickerDialog), new UIPropertyMetadata(false, new PropertyChangedCallback(OnIsAlbumChanged)));

        /// <summary>Default constructor.</summary>
        public StylePickerDialog() {
            // This overload binds no commands and leaves the style cache, the styles and the Cache
            // field unset.
            InitializeComponent();
        }

        /// <summary>
        /// Constructs the dialog.
        /// </summary>
        /// <param name="mainWindow">The main application window for loading resources.</param>
        /// <param name="root">The local root object where the selection is saved.</param>
        /// <param name="album">Local album to edit if one exists.</param>
        public StylePickerDialog(MainWindow mainWindow, LocalRoot root, LocalAlbum album) {
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(ChangeSiteStyleCommand, ChangeSiteStyleCommand_Executed));
            CommandBindings.Add(new CommandBinding(SaveCommand, SaveCommand_Executed));
            CommandBindings.Add(new CommandBinding(CancelCommand, CancelCommand_Executed));
            this.Loaded += new RoutedEventHandler(StylePickerDialog_Loaded);
            this.Unloaded += new RoutedEventHandler(StylePickerDialog_Unloaded);

            // The converter is a window resource, so it exists only after InitializeComponent and
            // is configured here, before the preview binding is refreshed on Loaded.
            StyleCacheAccessor accessor = Resources["StyleCacheAccessor"] as StyleCacheAccessor;
            accessor.StyleCache = mainWindow.StyleCache;
            accessor.ThumbnailType = StyleThumbnailType.ThumbSmall;
            if (album != null) {
                accessor.ThumbnailType = StyleThumbnailType.Preview;
            }

            StylePicker.ThumbnailType = accessor.ThumbnailType;
            StylePicker.StyleCache = mainWindow.StyleCache;
            StylePicker.Styles = root.Styles;

            // Setting true fires OnIsAlbumChanged, which repeats the thumbnail choice above. False
            // equals the default and fires nothing, so the lines above cover the website case.
            IsAlbum = album != null;
            // Cache must be assigned before a radio button is checked below, because checking the
            // inherit option runs StyleInheritRadioButton_Checked, which reads it.
            Cache = mainWindow.Cache;
            Album = album;

            // Establish the default style choice to start from.
            long preselectedId;
            if (IsAlbum) {
                // A null StyleID means the album inherits the website style, so the website's
                // style is the one shown.
                if (album.StyleID == null) {
                    StyleInheritRadioButton.IsChecked = true;
                    preselectedId = root.WebsiteInfo.StyleID;
                } else {
                    StyleSelectedRadioButton.IsChecked = true;
                    preselectedId = album.StyleID.Value;
                }
            } else {
                preselectedId = root.WebsiteInfo.StyleID;
                StyleSelectedRadioButton.IsChecked = true;
            }

            // If no style matches the ID, the picker gets a null preselection.
            ServiceStyle preselected = null;
            foreach (ServiceStyle s in root.Styles) {
                if (s.ServiceID == preselectedId) {
                    preselected = s;
                    break;
                }
            }
            StylePicker.PreselectedStyle = preselected;

            // Get the saved positions.
            UserSettings.Instance.Positions["StylePickerDialog"].Apply(this);
        }

        #region Properties

        /// <summary>Whether an album preview should be shown.</summary>
        public bool IsAlbum {
            get { return (bool)GetValue(IsAlbumProperty); }
            set { SetValue(IsAlbumProperty, value); }
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Callback executed when the IsAlbum property has changed.
        /// </summary>
        /// <param name="sender">The style picker dialog.</param>
        /// <param name="args">Unused arguments.</param>
        private static void OnIsAlbumChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerDialog control = sender as StylePickerDialog;
            if (control != null) {
                StyleCacheAccessor accessor = control.Resources["StyleCacheAccessor"] as StyleCacheAccessor;
                accessor.ThumbnailType = control.IsAlbum ? StyleThumbnailType.Preview : StyleThumbnailType.ThumbSmall;
                control.StylePicker.ThumbnailType = accessor.ThumbnailType;
            }
        }

        /// <summary>
        /// Updates the image source resource.
        /// </summary>
        void StylePickerDialog_Loaded(object sender, RoutedEventArgs e) {
            // Update the image source.
            BindingExpression b = BindingOperations.GetBindingExpression(PreviewImage, Image.SourceProperty);
            // The converter's cache and thumbnail type were set after the binding was created, so
            // the binding is forced to convert again.
            b.UpdateTarget();
        }

        /// <summary>
        /// Unloads the dialog and its subcomponents.
        /// </summary>
        private void StylePickerDialog_Unloaded(object sender, RoutedEventArgs e) {
            // Save the current dialog location
            UserSettings.Instance.Positions["StylePickerDialog"] = new PositionData(this);
            UserSettings.Instance.Save();

            // Set as weak and clear the style list so as to free up memory space.
            StylePicker.StyleCache.Weaken();
            // Cleared after Weaken so the picker no longer references the style list.
            StylePicker.Styles = null;
        }

        /// <summary>
        /// Handles the mouse down on styles grid to automatically
        /// activate the selected style radio button when they are disabled.
        /// </summary>
        private void StylePickerOuter_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // The picker is disabled while the inherit option is checked, so a click on it reaches
            // only this border. Checking the other option enables the picker.
            if (!StylePicker.IsEnabled) {
                StyleSelectedRadioButton.IsChecked = true;
            }
        }

        /// <summary>
        /// Saves album changes to backend and closes the dialog.
        /// </summary>
        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            e.Handled = true;
            // Save runs before DialogResult is set, because setting DialogResult ends a modal
            // dialog.
            Save();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes the dialog and does not save any changes.
        /// </summary>
        private void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            e.Handled = true;
            DialogResult = false;
            Close();
        }

        // This next is a little tricky because IsChecked is only accessed via XAML, so
        // these callbacks are registered with the radio buttons in XAML.
        /// <summary>
        /// Sets style back to website default.
        /// </summary>
        private void StyleInheritRadioButton_Checked(object sender, RoutedEventArgs e) {
            e.Handled = true;
            LocalRoot root = Cache.GetLocalRoot();
            if (root == null) return;

            // Find the website's style
            long websiteId = root.WebsiteInfo.StyleID;
            ServiceStyle preselected = null;
            foreach (ServiceStyle s in root.Styles) {
                if (s.ServiceID == websiteId) {
                    preselected = s;
                    break;
                }
            }

            StylePicker.PreselectedStyle = preselected;
            // Selected now equals preselected, so a website-mode Save with no further pick writes
            // no style change.
            StylePicker.SelectedStyle = preselected;
        }

        /// <summary>
        /// Switches the dialog to editing the website style.
        /// </summary>
        private void ChangeSiteStyleCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            e.Handled = true;
            // This routes Save to the website branch and switches thumbnails to ThumbSmall. Album
            // stays set, so Save still invalidates it afterwards.
            IsAlbum = false;
            // This enables the picker, whose IsEnabled is bound to this button.
            StyleSelectedRadioButton.IsChecked = true;

            LocalRoot root = Cache.GetLocalRoot();
            if (root == null) return;

            long websiteId = root.WebsiteInfo.StyleID;
            ServiceStyle preselected = null;
            foreach (ServiceStyle s in root.Styles) {
                if (s.ServiceID == websiteId) {
                    preselected = s;
                    break;
                }
            }

            StylePicker.PreselectedStyle = preselected;
            StylePicker.SelectedStyle = preselected;
        }

        /// <summary>
        /// Saves any changed made to the selected album while we're in the dialog.
        /// </summary>
        private void Save() {
            if (IsAlbum) {
                LocalAlbum save = Album;
                ObjectChange[] changes;
                using (UpdateContext context = new UpdateContext(save)) {
                    // If the radio button is checked, clear the style attribute, which will use the parent website
                    // setting. Otherwise, set to the current style.
                    if (StyleInheritRadioButton.IsChecked == true) {
                        save.StyleID = null;
                    } else {
                        if (StylePicker.SelectedStyle != null) {
                            save.StyleID = StylePicker.SelectedStyle.ServiceID;
                        } else {
                            // With no selection the album falls back to inheriting, the same as
                            // the inherit option.
                            save.StyleID = null;
                        }
                    }
                    // The changes are read before the context is disposed at the end of the using
                    // block.
                    changes = context.Changes.ToArray();
                }

                Cache.UpdateAlbum(save, changes);
            } else {
                LocalRoot save = Cache.GetLocalRoot();
                // Without a root nothing is saved and no album is invalidated.
                if (save == null) return;

                ObjectChange[] changes;
                using (UpdateContext context = new UpdateContext(save.WebsiteInfo)) {
                    // Otherwise, set the website to the current style.
                    if ((StylePicker.PreselectedStyle != StylePicker.SelectedStyle) && StylePicker.SelectedStyle != null) {
                        save.WebsiteInfo.StyleID = StylePicker.SelectedStyle.ServiceID;
                    }
                    changes = context.Changes.ToArray();
                }

                Cache.UpdateWebsiteInfo(save.WebsiteInfo, changes);
            }

            // Invalidate if Album, and refresh the website thumb if no one has changed the album location
            // through the UI in the meanwhile.
            if (Album != null) {
                Album.Invalidate();
            } else {
                MainWindow window = MainWindow.FindMainWindow();
                if (window != null) {
                    LocalAlbum album = window.AlbumsPage.SelectedAlbum;
                    if (album != null) {
                        album.Invalidate();
                    }
                }
            }
        }
        #endregion
    }
}
