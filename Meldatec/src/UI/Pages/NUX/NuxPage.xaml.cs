/*
 * A modal first-run page that shows the cached local root's site title and description alongside a
 * default album name. On Save it writes the edited website info through an update context, adds a
 * new album, and returns to the albums page. Cancel returns to the albums page without writing
 * anything. Both actions arrive as routed commands bound in the constructor. DataContext holds the
 * local root only between transitioning to and from the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Meldatec.UI.Pages.Albums;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using Meldatec.Backend;

namespace Meldatec.UI.Pages.NUX
{
    public partial class NuxPage : UserControl, IPage
    {
        public readonly MainWindow MainWindow;
        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Cancel and go to your albums", "CancelCommand", typeof(NuxPage) );
        public static readonly RoutedUICommand SaveCommand = new RoutedUICommand( "Save and go to your albums", "SaveCommand", typeof(NuxPage) );

        /// <summary>
        /// Always true, whatever state the page is in.
        /// </summary>
        public bool IsModalDialog { get { return true; } }


        /// <summary>
        /// Only builds the XAML tree: MainWindow stays null and no handlers or command bindings are
        /// attached.
        /// </summary>
        public NuxPage()
        {
            InitializeComponent();
        }

        public NuxPage( MainWindow mainWindow )
        {
            InitializeComponent();

            MainWindow = mainWindow;

            Loaded += NuxPage_Loaded;
            Unloaded += NuxPage_Unloaded;

            // Lets the page itself take keyboard focus, so routed commands can reach its bindings,
            // without drawing a focus rectangle.
            Focusable = true;
            FocusVisualStyle = null;
            MouseDown += NuxPage_MouseDown;

            CommandBindings.Add( new CommandBinding( CancelCommand, CancelCommand_Executed ));
            CommandBindings.Add( new CommandBinding( SaveCommand, SaveCommand_Executed ));

            // Freezing makes each bitmap resource immutable, so WPF can share it across threads
            // and skip change notification.
            foreach ( var resource in Resources.Values )
                if ( resource is System.Windows.Media.Imaging.BitmapSource )
                    (( System.Windows.Media.Imaging.BitmapSource)resource).Freeze();
        }

        void NuxPage_Loaded( object sender, RoutedEventArgs e )
        {
            var root = MainWindow.Cache.GetLocalRoot();
            // Without a local root, the fields keep their XAML defaults.
            if ( root == null ) return;
            SiteName.Text = root.WebsiteInfo.Title;
            SiteDescription.Text = root.WebsiteInfo.Description;
            AlbumName.Text = "My First Album";
        }

        void NuxPage_Unloaded( object sender, RoutedEventArgs e )
        {
        }

        void NuxPage_MouseDown( object sender, MouseButtonEventArgs e )
        {
            Focus();
        }

        public void OnTransitionTo()
        {
            var root = MainWindow.Cache.GetLocalRoot();
            DataContext = root;
            Focus();
        }

        public void OnTransitionFrom() { DataContext = null; }

        void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
        {
            e.Handled = true;
            MainWindow.TransitionTo( MainWindowView.AlbumsPage );
        }

        void SaveCommand_Executed( object sender, ExecutedRoutedEventArgs e )
        {
            e.Handled = true;

            var root = MainWindow.Cache.GetLocalRoot();
            if ( root == null )
            {
                MainWindow.TransitionTo( MainWindowView.AlbumsPage );
                return;
            }

            var website = root.WebsiteInfo;
            {
                ObjectChange[] changes;
                // Property edits made inside this block are recorded by the context, and the list
                // is copied out before the context is disposed.
                using ( UpdateContext context = new UpdateContext( website ) )
                {
                    var title = SiteName.Text.Trim();
                    // A blank title keeps the existing one, but the description is always
                    // overwritten, even with an empty string.
                    if ( title.Length > 0 )
                        website.Title = title;
                    website.Description = SiteDescription.Text.Trim();
                    changes = context.Changes.ToArray();
                }

                var result = MainWindow.Cache.UpdateWebsiteInfo( website, changes );
            }

            {
                // Same rule as the title: a blank name keeps the default album's name.
                var album = LocalAlbum.CreateDefault( root );
                var name = AlbumName.Text.Trim();
                if ( name.Length > 0 )
                    album.Name = name;
                album.Description = AlbumDescription.Text.Trim();
                var result = MainWindow.Cache.AddAlbum( album );
                // The album is preselected only if it was added, but the page switches either way.
                if ( result == CacheResult.Success )
                    MainWindow.AlbumsPage.SelectedAlbum = album;

            }
            MainWindow.TransitionTo( MainWindowView.AlbumsPage );
        }

        void SupportWebsite_Clicked( object sender, MouseButtonEventArgs e )
        {
            e.Handled = true;
            BrowserUtils.Launch( BrowserUtils.SupportUri );
        }
    }
}
