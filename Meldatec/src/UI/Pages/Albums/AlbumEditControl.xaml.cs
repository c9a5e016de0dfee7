/*
 * Lets the user edit an album's description in place, toggled by the IsEditing dependency
 * property. Turning editing on copies the bound LocalAlbum's description into the text box and
 * focuses it. Save, the Save button or losing focus to outside the control writes a changed
 * description through the owning page's cache, and Cancel just leaves edit mode.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;

using Meldatec.ObjectModel;
using Meldatec.Backend;

#endregion

///*-----------------------------------------------------------------------------------------*/
///* Name:    AlbumEditControl.xaml.cs
///*
///* Notes:   Control for editing an Album's description
///*
///*------------------------------------------------------------------------------------------*/

namespace Meldatec.UI.Pages.Albums
{
    public partial class AlbumEditControl : UserControl
    {
        /// <summary>
        /// Defaults to false, and every change of value runs OnIsEditingChanged.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty
                            = DependencyProperty.Register("IsEditing",
                                                          typeof(bool),
                                                          typeof(AlbumEditControl),
                                                          new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None, new PropertyChangedCallback(OnIsEditingChanged)));

        private delegate void DummyDelegate();

        /// <summary>
        /// Must be set before a changed description is saved, because the update goes through its
        /// MainWindow's Cache.
        /// </summary>
        public AlbumsPage AlbumsPage;

        public AlbumEditControl()
        {
            InitializeComponent();
        }

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        /// <summary>
        /// Raises IsEditingChanged on both transitions, but only entering edit mode touches the
        /// text box.
        /// </summary>
        private static void OnIsEditingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AlbumEditControl control = sender as AlbumEditControl;
            if (control == null)
            {
                return;
            }

            EventHandler handler = control.IsEditingChanged;
            if (handler != null)
            {
                handler(control, EventArgs.Empty);
            }

            if (control.IsEditing)
            {
                // The direct cast throws if DataContext is set to something other than a
                // LocalAlbum.
                LocalAlbum album = (LocalAlbum)control.DataContext;
                if (album == null)
                {
                    return;
                }

                control.DescriptionTextBox.Text = album.Description;

                // we need to focus the textbox after this has rendered
                control.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        new DummyDelegate(
                            delegate()
                            {
                                // Queued at ApplicationIdle so it runs after pending layout and
                                // rendering, once the text box can take focus.
                                control.DescriptionTextBox.Focus();
                            }
                    ));
            }
        }

        public event EventHandler IsEditingChanged;

        #region public

        // handle "enter" in place editing
        public void Save()
        {
            // SaveButton_Click never reads its event arguments, so null is passed.
            this.SaveButton_Click(this, null);
        }

        #endregion

        #region event handlers

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.IsEditing)
            {
                return;
            }

            LocalAlbum album = (LocalAlbum)this.DataContext;
            if (album == null)
            {
                return;
            }

            string newDescription = DescriptionTextBox.Text;
            // An empty box is stored as null, so a null description with an empty box counts as
            // unchanged and no update is sent.
            if (String.IsNullOrEmpty(newDescription))
            {
                newDescription = null;
            }

            bool changed = album.Description != newDescription;

            if (changed)
            {
                // update the album
                using (UpdateContext context = new UpdateContext(album))
                {
                    // Assigned while the context is still open, and its Changes are read before it
                    // is disposed.
                    album.Description = newDescription;

                    this.AlbumsPage.MainWindow.Cache.UpdateAlbum(album, context.Changes.ToArray());
                }
            }

            // Leaving edit mode happens whether or not anything changed.
            this.IsEditing = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.IsEditing = false;
        }

        private void DescriptionTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus moving to another element inside this control, such as its buttons, does not
            // trigger a save.
            if (this.IsKeyboardFocusWithin)
            {
                return;
            }

            // saves & closes the edit
            this.Save();
        }

        #endregion
    }
}
