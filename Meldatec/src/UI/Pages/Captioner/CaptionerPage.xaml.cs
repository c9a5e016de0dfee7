/*
 * Lets the user type a caption for each image of the album selected on the albums page.
 * OnTransitionTo restores the saved thumbnail size and binds DataContext one-way to
 * AlbumsPage.SelectedAlbum, and each new data context queues an idle-priority focus of the first
 * caption box. When a caption box loses focus, its trimmed text is written to the image inside an
 * update context. Any recorded changes go to the main window's cache and a saved label appears,
 * which the next edit hides. OnTransitionFrom stores the size, resets scrolling and clears the
 * binding and data context.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.Windows.Threading;

using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI.Utilities;
using Meldatec.Collections;
using Meldatec.UI.Pages.Captioner;
using Meldatec.UI.Pages.Editor;

namespace Meldatec.UI.Pages.Captioner
{
    public partial class CaptionerPage : UserControl, IPage
    {
        /// <summary>
        /// Owning window; this page uses its ImageCache, Cache, AlbumsPage and TransitionTo.
        /// </summary>
        public readonly MainWindow               MainWindow;
        /// <summary>
        /// Set only in CaptionerPageLoaded, so OnThumbnailSizeChanged can reach it only after the
        /// page has loaded.
        /// </summary>
        private ItemCacheAccessor                _itemCacheAccessor;

        public static readonly RoutedUICommand BackToAlbumsCommand;

        /// <summary>
        /// Registers both dependency properties and the back command once per type; ThumbnailSize
        /// starts at 120, below the 150 threshold used in OnThumbnailSizeChanged, and any change to
        /// it re-runs measure and arrange.
        /// </summary>
        static CaptionerPage()
        {
            ActiveSectionProperty = DependencyProperty.Register("ActiveSection", typeof(LocalSection), typeof(CaptionerPage), new UIPropertyMetadata(null));

            ThumbnailSizeProperty = DependencyProperty.Register("ThumbnailSize", typeof(double), typeof(CaptionerPage),
                                                                new FrameworkPropertyMetadata(120.0,
                                                                                              FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
                                                                                              OnThumbnailSizeChanged));

            // Escape and Backspace are the key gestures that return to the albums view.
            BackToAlbumsCommand = new RoutedUICommand("Go Back to the Albums View", "BackToAlbumsCommand", typeof(CaptionerPage));
            BackToAlbumsCommand.InputGestures.Add(new KeyGesture(Key.Escape));
            BackToAlbumsCommand.InputGestures.Add(new KeyGesture(Key.Back));
        }

        public bool IsModalDialog { get { return true; } }

        public CaptionerPage(MainWindow mainWindow)
        {
            InitializeComponent();

            MainWindow = mainWindow;

            Loaded += CaptionerPageLoaded;
            Unloaded += CaptionerPageUnloaded;

            // The page itself can hold keyboard focus without drawing a focus rectangle, and
            // directional navigation is switched off inside it.
            Focusable = true;
            
            FocusVisualStyle = null;
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.None);

            // Clicking empty page space pulls focus onto the page, so a focused caption box loses
            // focus and commits its text.
            MouseDown += CaptionerPageMouseDown;

            CommandBindings.Add(new CommandBinding(CaptionerPage.BackToAlbumsCommand, BackToAlbumsCommand_Executed));

            // Freezing the bitmap resources makes them read-only, which lets WPF skip change
            // notification for them.
            foreach (object obj in this.Resources.Values)
            {
                if (obj is BitmapSource)
                {
                    ((BitmapSource) obj).Freeze();
                }
            }

            DataContextChanged += CaptionerPage_DataContextChanged;
        }

        private void CaptionerPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null value comes from OnTransitionFrom clearing the context; only a real album
            // needs a first box to focus.
            if (e.NewValue != null)
            {
                EnqueueSelectFirstBox();
            }
        }


        delegate void DummyDelegate();
        private void EnqueueSelectFirstBox()
        {
            // ApplicationIdle defers SelectFirstBox until pending layout work has run, so the item
            // containers it looks up have had a chance to be generated.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (DummyDelegate) SelectFirstBox);
        }

        private void SelectFirstBox()
        {
            if (ActiveAlbum == null)
            {
                return;
            }

            if (ActiveAlbum.Sections.Count <= 0)
            {
                return;
            }

            // Walks two generated levels: the first section's presenter, the PART_ItemsControl in
            // its template, then the first image presenter and its PART_TextBox; if a container is
            // not generated yet, nothing is focused.
            var container = SectionsContainer.ItemContainerGenerator.ContainerFromIndex(0) as ContentPresenter;
            if (container != null)
            {
                var itemsControl = container.ContentTemplate.FindName("PART_ItemsControl", container) as ItemsControl;

                if (itemsControl.Items.Count > 0)
                {
                    var firstContainer = itemsControl.ItemContainerGenerator.ContainerFromIndex(0) as ContentPresenter;
                    if (firstContainer != null)
                    {
                        var textBox = firstContainer.ContentTemplate.FindName("PART_TextBox", firstContainer) as TextBox;
                        textBox.Focus();
                        textBox.BringIntoView();
                        Keyboard.Focus(textBox);
                    }
                }
            }
        }

        void CaptionerPageMouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
        }

        void CaptionerPageLoaded(object sender, RoutedEventArgs e)
        {
            // Links the resource keyed ItemCacheAccessor to the window's image cache and keeps it
            // for later thumbnail size changes.
            var itemCacheAccessor = (ItemCacheAccessor) Resources["ItemCacheAccessor"];

            itemCacheAccessor.ImageCache = MainWindow.ImageCache;

            _itemCacheAccessor = itemCacheAccessor;
        }

        void CaptionerPageUnloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Null when the data context is not a LocalAlbum, including after OnTransitionFrom clears
        /// it.
        /// </summary>
        public LocalAlbum ActiveAlbum
        {
            get
            {
                return DataContext as LocalAlbum;
            }
        }

        public static readonly DependencyProperty ActiveSectionProperty;

        public LocalSection ActiveSection
        {
            get
            {
                return (LocalSection) GetValue(ActiveSectionProperty);
            }
            set
            {
                SetValue(ActiveSectionProperty, value);
            }
        }

        public static readonly DependencyProperty ThumbnailSizeProperty;

        public double ThumbnailSize
        {
            get
            {
                return (double) GetValue(ThumbnailSizeProperty);
            }
            set
            {
                SetValue(ThumbnailSizeProperty, value);
            }
        }

        static private void OnThumbnailSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var me = sender as CaptionerPage;

            if (me != null)
            {
                // The scroll viewer is remeasured and the accessor gets the new size on every
                // change; the heavier refresh below runs only when the size crosses 150.
                me.PrimaryScrollViewer.InvalidateMeasure();

                double oldValue = (double) args.OldValue;
                double newValue = (double) args.NewValue;
                me._itemCacheAccessor.DisplaySize = newValue;

                // True only when the size crosses 150 in either direction: 120 to 160 or 160 to
                // 140 qualifies, 160 to 200 does not. Growing across it also queues filmstrip-view
                // renditions for the whole album.
                if ((oldValue < 150.0 && newValue >= 150.0) ||
                    (oldValue >= 150.0 && newValue < 150.0))
                {
                    var album = me.ActiveAlbum;

                    if (album != null)
                    {
                        if (newValue >= 150.0)
                        {
                            me.MainWindow.ImageCache.EnqueueAlbum(album, ImageRenditionType.ImageFilmstripView);
                        }

                        foreach (LocalSection section in album.Sections)
                        {
                            // ContainerFromItem returns null for sections and images that have no
                            // generated container, so only currently realized images are
                            // invalidated.
                            ContentPresenter sectionContainer = me.SectionsContainer.ItemContainerGenerator.ContainerFromItem(section) as ContentPresenter;
                            if (sectionContainer != null)
                            {
                                ItemsControl sectionItems = sectionContainer.ContentTemplate.FindName("PART_ItemsControl", sectionContainer) as ItemsControl;

                                foreach (LocalImage image in section.Images)
                                {
                                    DependencyObject imageContainer = sectionItems.ItemContainerGenerator.ContainerFromItem(image);
                                    if (imageContainer != null)
                                    {
                                        image.Invalidate();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void BackToAlbumsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            MainWindow.TransitionTo(MainWindowView.AlbumsPage);
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (sender as TextBox);
            string text = textBox.Text;

            LocalImage image = (textBox.DataContext as LocalImage);

            if (image == null)
            {
                return;
            }

            // Nothing to save when both the stored caption and the box are empty.
            if (String.IsNullOrEmpty(image.Caption) &&
                String.IsNullOrEmpty(text))
            {
                return;
            }

            Meldatec.Backend.ObjectChange[] changes;
            // The caption is assigned inside the update context and its Changes are copied before
            // the context is disposed; if none were recorded, the cache is not updated and the
            // saved label stays hidden.
            using (Meldatec.Backend.UpdateContext update = new Meldatec.Backend.UpdateContext(image))
            {
                image.Caption = text.Trim();

                changes = update.Changes.ToArray();
            }

            if (changes.Length == 0)
            {
                return;
            }

            // Hands the recorded changes to the window's cache, then shows this item's saved
            // label.
            MainWindow.Cache.UpdateImage(image, changes);

            ToggleSaveIcon(textBox, true);
        }

        private void ToggleSaveIcon(TextBox textBox, bool visible)
        {
            // The nearest ContentPresenter above the text box is the item presenter whose template
            // holds PART_SavedLabel.
            ContentPresenter cp = WpfUtils.FindAncestor<ContentPresenter>(textBox);
            if (cp != null)
            {
            var stackPanel = cp.ContentTemplate.FindName("PART_SavedLabel", cp) as StackPanel;
            stackPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (sender as TextBox);

            // Any edit hides the saved label until the next commit in TextBox_LostFocus.
            ToggleSaveIcon(textBox, false);
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox textBox = (sender as TextBox);
            ContentPresenter presenter = WpfUtils.FindAncestor<ContentPresenter>(textBox);
            if (presenter != null)
            {
                // Brings the whole item presenter into view, not only the text box.
                presenter.BringIntoView();
            }
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = (TextBox) e.Source;

            // Enter moves focus to the next element, which raises LostFocus and so commits the
            // caption.
            if (e.Key == Key.Return ||
                e.Key == Key.Return)
            {
                e.Handled = true;
                textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape reloads the box from its binding source, dropping typed text that has not
                // been committed; this needs Text to be data-bound.
                BindingExpression binding = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
                binding.UpdateTarget();
            }
        }

        public void OnTransitionTo()
        {
            // A missing saved value leaves ThumbnailSize unchanged.
            var size = UserSettings.Instance.Positions["CaptionerPage.ThumbnailSize"].Value;
            if (size != null)
            {
                ThumbnailSize = (double) size;
            }

            // One-way binding makes the page follow whichever album is selected on the albums
            // page; a new value raises DataContextChanged, which also queues SelectFirstBox.
            Binding binding = new Binding("SelectedAlbum");
            binding.Source = MainWindow.AlbumsPage;
            binding.Mode = BindingMode.OneWay;

            SetBinding(DataContextProperty, binding);

            Focus();
            EnqueueSelectFirstBox();
        }

        public void OnTransitionFrom()
        {
            // Persists the current thumbnail size under the same key OnTransitionTo reads.
            UserSettings.Instance.Positions["CaptionerPage.ThumbnailSize"] = new PositionData(ThumbnailSize);
            UserSettings.Instance.Save();

            // Focus moves to the page before the data context is cleared, so a focused caption box
            // commits while its DataContext is still its image.
            Focus();
            Keyboard.Focus(this);
            PrimaryScrollViewer.ScrollToVerticalOffset(0.0);

            // Clearing the binding stops the page tracking the albums page selection; the
            // DataContextChanged raised by the null does nothing.
            BindingOperations.ClearBinding(this, DataContextProperty);
            DataContext = null;
            ActiveSection = null;
        }


    }
}
