namespace Meldatec.UI.Pages.Editor
{
    using Microsoft.Win32;
    using Meldatec.Backend;
    using Meldatec.Collections;
    using Meldatec.Imaging;
    using Meldatec.MediaService;
    using Meldatec.ObjectModel;
    using Meldatec.UI.Controls;
    using Meldatec.UI.Dialogs;
    using Meldatec.UI.Utilities;
    using Meldatec.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    public partial class EditorPage : UserControl, IPage
    {
        /// The number of items after the current one to prefetch
        private const int PrefetchLookahead = 5;
        /// The number of items before the current one to prefetch
        private const int PrefetchLookback = 3;
        /// The maximum angle range for the straighten tool
        private const double MaximumStraightenAngle = 8.5;
        /// The maximum range for the straighten tool
        private const double StraightenTicks = 100;
        /// The step used for brightness adjustments
        private const int BrightnessAdjustStep = 5;

        /// The parent window
        public readonly MainWindow MainWindow;

        #region Commands

        /// <summary>
        /// Go back to the albums view
        /// </summary>
        public static readonly RoutedUICommand BackToAlbumsCommand;

        /// <summary>
        /// Move to the next item in the album
        /// </summary>
        public static readonly RoutedUICommand NextCommand;

        /// <summary>
        /// Move to the previous item in the album
        /// </summary>
        public static readonly RoutedUICommand PreviousCommand;

        /// <summary>
        /// Move to the first item in the album
        /// </summary>
        public static readonly RoutedUICommand FirstCommand;

        /// <summary>
        /// Move to the last item in the album
        /// </summary>
        public static readonly RoutedUICommand LastCommand;

        /// <summary>
        /// Export the web size of the current item
        /// </summary>
        public static readonly RoutedUICommand ExportWebCommand;

        /// <summary>
        /// Export the original size of the current item
        /// </summary>
        public static readonly RoutedUICommand ExportFullCommand;

        /// <summary>
        /// Open a browser to view the current item on the web
        /// </summary>
        public static readonly RoutedUICommand ViewOnWebCommand;

        /// <summary>
        /// Show the properties dialog for the current item
        /// </summary>
        public static readonly RoutedUICommand ViewPropertiesCommand;

        /// <summary>
        /// Delete the current item
        /// </summary>
        public static readonly RoutedUICommand DeleteCommand;

        /// <summary>
        /// Don't show the current item on the web
        /// </summary>
        public static readonly RoutedUICommand HideCommand;

        /// <summary>
        /// Remove all changes to the current item
        /// </summary>
        public static readonly RoutedUICommand RevertCommand;

        /// <summary>
        /// Remove all changes to the image
        /// </summary>
        public static readonly RoutedUICommand UndoAllCommand;

        /// <summary>
        /// Remove the most recent change to the image
        /// </summary>
        public static readonly RoutedUICommand UndoLastCommand;

        /// <summary>
        /// Save changes
        /// </summary>
        public static readonly RoutedUICommand SaveCommand;

        /// <summary>
        /// Crop the image
        /// </summary>
        public static readonly RoutedUICommand CropCommand;

        /// <summary>
        /// Apply the current crop transform
        /// </summary>
        public static readonly RoutedUICommand ApplyCropCommand;

        /// <summary>
        /// Cancel the current crop transform
        /// </summary>
        public static readonly RoutedUICommand CancelCropCommand;

        /// <summary>
        /// Rotate the current crop frame
        /// </summary>
        public static readonly RoutedUICommand RotateCropFrameCommand;

        /// <summary>
        /// Remove redeye from the current image
        /// </summary>
        public static readonly RoutedUICommand RedeyeCommand;

        /// <summary>
        /// Apply the current redeye removal
        /// </summary>
        public static readonly RoutedUICommand ApplyRedeyeCommand;

        /// <summary>
        /// Finish using the redeye tool
        /// </summary>
        public static readonly RoutedUICommand CancelRedeyeCommand;

        /// <summary>
        /// Straighten the current image
        /// </summary>
        public static readonly RoutedUICommand StraightenCommand;

        /// <summary>
        /// Apply the current straighten transform
        /// </summary>
        public static readonly RoutedUICommand ApplyStraightenCommand;

        /// <summary>
        /// Cancel the current straighten transform
        /// </summary>
        public static readonly RoutedUICommand CancelStraightenCommand;

        /// <summary>
        /// Apply unsharp mask to the image
        /// </summary>
        public static readonly RoutedUICommand UnsharpMaskCommand;

        /// <summary>
        /// Apply the current unsharp mask
        /// </summary>
        public static readonly RoutedUICommand ApplyUnsharpMaskCommand;

        /// <summary>
        /// Cancel the current unsharp mask
        /// </summary>
        public static readonly RoutedUICommand CancelUnsharpMaskCommand;

        /// <summary>
        /// Rotate the image counter-clockwise
        /// </summary>
        public static readonly RoutedUICommand RotateLeftCommand;

        /// <summary>
        /// Rotate the image clockwise
        /// </summary>
        public static readonly RoutedUICommand RotateRightCommand;

        /// <summary>
        /// Apply auto-levels effect
        /// </summary>
        public static readonly RoutedUICommand AutoLevelsCommand;

        /// <summary>
        /// Apply grayscale effect
        /// </summary>
        public static readonly RoutedUICommand GrayscaleCommand;

        /// <summary>
        /// Apply antique effect
        /// </summary>
        public static readonly RoutedUICommand AntiqueCommand;

        /// <summary>
        /// Apply sepia effect
        /// </summary>
        public static readonly RoutedUICommand SepiaCommand;

        /// <summary>
        /// Apply sharpen effect
        /// </summary>
        public static readonly RoutedUICommand SharpenCommand;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Initializes static members of the <see cref="EditorPage"/> class.
        /// </summary>
        static EditorPage()
        {
            // when the graph changes, we have to create a new multi image
            EditorPage.EffectPreviewSinkProperty = DependencyProperty.Register(
                "EffectPreviewSink",
                typeof(EffectPreviewSink),
                typeof(EditorPage),
                new UIPropertyMetadata(null));
            EditorPage.CurrentGraphProperty = DependencyProperty.Register(
                "CurrentGraph",
                typeof(TransformGraph),
                typeof(EditorPage),
                new UIPropertyMetadata(null, new PropertyChangedCallback(EditorPage.OnCurrentGraphChanged)));
            EditorPage.CurrentMultiImageProperty = DependencyProperty.Register(
                "CurrentMultiImage",
                typeof(RenderedMultiImage),
                typeof(EditorPage),
                new UIPropertyMetadata(null, new PropertyChangedCallback(EditorPage.OnCurrentMultiImageChanged)));
            EditorPage.ActiveSectionProperty = DependencyProperty.Register(
                "ActiveSection",
                typeof(LocalSection),
                typeof(EditorPage),
                new UIPropertyMetadata(null, new PropertyChangedCallback(EditorPage.OnActiveSectionChanged)));
            EditorPage.ActiveImageProperty = DependencyProperty.Register(
                "ActiveImage",
                typeof(LocalImage),
                typeof(EditorPage),
                new UIPropertyMetadata(null, new PropertyChangedCallback(EditorPage.OnActiveImageChanged)));
            EditorPage.AlbumTypeProperty = DependencyProperty.Register(
                "AlbumType",
                typeof(AlbumType),
                typeof(EditorPage),
                new UIPropertyMetadata(AlbumType.Normal, new PropertyChangedCallback(EditorPage.OnAlbumTypeChanged)));
            EditorPage.IsDeletedAlbumProperty = DependencyProperty.Register(
                "IsDeletedAlbum",
                typeof(bool),
                typeof(EditorPage),
                new UIPropertyMetadata(false));
            EditorPage.IsToolNonexclusiveProperty = DependencyProperty.Register(
                "IsToolNonexclusive",
                typeof(bool),
                typeof(EditorPage),
                new UIPropertyMetadata(true));
            EditorPage.IsCroppingProperty = DependencyProperty.Register(
                "IsCropping",
                typeof(bool),
                typeof(EditorPage),
                new UIPropertyMetadata(false));
            EditorPage.IsRemovingRedeyeProperty = DependencyProperty.Register(
                "IsRemovingRedeye",
                typeof(bool),
                typeof(EditorPage),
                new UIPropertyMetadata(false));
            EditorPage.IsStraighteningProperty = DependencyProperty.Register(
                "IsStraightening",
                typeof(bool),
                typeof(EditorPage),
                new UIPropertyMetadata(false));
            EditorPage.IsUnsharpMaskingProperty = DependencyProperty.Register(
                "IsUnsharpMasking",
                typeof(bool),
                typeof(EditorPage),
                new UIPropertyMetadata(false));

            EditorPage.BackToAlbumsCommand = new RoutedUICommand("Go Back to the Albums View", "BackToAlbumsCommand", typeof(EditorPage));
            // Escape and Backspace both leave the editor.
            EditorPage.BackToAlbumsCommand.InputGestures.Add(new KeyGesture(Key.Escape));
            EditorPage.BackToAlbumsCommand.InputGestures.Add(new KeyGesture(Key.Back));

            EditorPage.NextCommand = new RoutedUICommand("Next Item", "NextCommand", typeof(EditorPage));
            EditorPage.NextCommand.InputGestures.Add(new KeyGesture(Key.Right));
            EditorPage.NextCommand.InputGestures.Add(new KeyGesture(Key.Down));
            EditorPage.NextCommand.InputGestures.Add(new KeyGesture(Key.Next));
            EditorPage.NextCommand.InputGestures.Add(new KeyGesture(Key.BrowserForward));
            // Mouse back and forward buttons also step between items, through
            // ExtendedMouseGesture.
            EditorPage.NextCommand.InputGestures.Add(new ExtendedMouseGesture(MouseButton.XButton2));

            EditorPage.PreviousCommand = new RoutedUICommand("Previous Item", "PreviousCommand", typeof(EditorPage));
            EditorPage.PreviousCommand.InputGestures.Add(new KeyGesture(Key.Left));
            EditorPage.PreviousCommand.InputGestures.Add(new KeyGesture(Key.Up));
            EditorPage.PreviousCommand.InputGestures.Add(new KeyGesture(Key.Prior));
            EditorPage.PreviousCommand.InputGestures.Add(new KeyGesture(Key.BrowserBack));
            EditorPage.PreviousCommand.InputGestures.Add(new ExtendedMouseGesture(MouseButton.XButton1));

            EditorPage.FirstCommand = new RoutedUICommand("First Item", "FirstCommand", typeof(EditorPage));
            EditorPage.FirstCommand.InputGestures.Add(new KeyGesture(Key.Home));
            // Ctrl+Left and Ctrl+Right are aliases for Home and End.
            EditorPage.FirstCommand.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Control));
            EditorPage.LastCommand = new RoutedUICommand("Last Item", "LastCommand", typeof(EditorPage));
            EditorPage.LastCommand.InputGestures.Add(new KeyGesture(Key.End));
            EditorPage.LastCommand.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Control));

            EditorPage.ExportWebCommand = new RoutedUICommand("Export the web size of the current item", "ExportWebCommand", typeof(EditorPage));
            EditorPage.ExportFullCommand = new RoutedUICommand("Export the original size of the current item", "ExportFullCommand", typeof(EditorPage));

            EditorPage.ViewOnWebCommand = new RoutedUICommand("View the current item as it appears on the web", "ViewOnWebCommand", typeof(EditorPage));
            EditorPage.ViewOnWebCommand.InputGestures.Add(new KeyGesture(Key.F4));
            EditorPage.ViewPropertiesCommand = new RoutedUICommand("View the properties for the current item", "ViewPropertiesCommand", typeof(EditorPage));
            EditorPage.ViewPropertiesCommand.InputGestures.Add(new KeyGesture(Key.Return, ModifierKeys.Control));

            EditorPage.DeleteCommand = new RoutedUICommand("Delete the current item", "DeleteCommand", typeof(EditorPage));
            EditorPage.DeleteCommand.InputGestures.Add(new KeyGesture(Key.Delete));
            EditorPage.HideCommand = new RoutedUICommand("Don't show the current item on the web", "HideCommand", typeof(EditorPage));
            EditorPage.HideCommand.InputGestures.Add(new KeyGesture(Key.H, ModifierKeys.Control));
            EditorPage.RevertCommand = new RoutedUICommand("Revert the current image to it's original version", "RevertCommand", typeof(EditorPage));
            // Ctrl+Alt+Z reverts, Alt+Z undoes all, and Ctrl+Z undoes the last change.
            EditorPage.RevertCommand.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Alt | ModifierKeys.Control));
            EditorPage.UndoAllCommand = new RoutedUICommand("Undo all effects and transformations", "UndoAllCommand", typeof(EditorPage));
            EditorPage.UndoAllCommand.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Alt));
            EditorPage.UndoLastCommand = new RoutedUICommand("Undo the last effect or transformation", "UndoLastCommand", typeof(EditorPage));
            EditorPage.UndoLastCommand.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Control));
            EditorPage.SaveCommand = new RoutedUICommand("Save your current changes", "SaveCommand", typeof(EditorPage));
            EditorPage.SaveCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));

            EditorPage.CropCommand = new RoutedUICommand("Crop the dimensions of the current image", "CropCommand", typeof(EditorPage));
            EditorPage.ApplyCropCommand = new RoutedUICommand("Apply the current crop command", "ApplyCropCommand", typeof(EditorPage));
            EditorPage.CancelCropCommand = new RoutedUICommand("Cancel the current crop command", "CancelCropCommand", typeof(EditorPage));
            EditorPage.RotateCropFrameCommand = new RoutedUICommand("Rotate the crop frame", "RotateCropFrameCommand", typeof(EditorPage));

            EditorPage.RedeyeCommand = new RoutedUICommand("Remove redeye from the current image", "RedeyeCommand", typeof(EditorPage));
            EditorPage.ApplyRedeyeCommand = new RoutedUICommand("Apply the current redeye command", "ApplyRedeyeCommand", typeof(EditorPage));
            EditorPage.CancelRedeyeCommand = new RoutedUICommand("Finish using redeye", "CancelRedeyeCommand", typeof(EditorPage));

            EditorPage.StraightenCommand = new RoutedUICommand("Straighten the current image", "StraightenCommand", typeof(EditorPage));
            EditorPage.ApplyStraightenCommand = new RoutedUICommand("Apply the current straighten command", "ApplyStraightenCommand", typeof(EditorPage));
            EditorPage.CancelStraightenCommand = new RoutedUICommand("Cancel the current straighten command", "CancelStraightenCommand", typeof(EditorPage));

            EditorPage.UnsharpMaskCommand = new RoutedUICommand("Apply unsharp mask to the image", "UnsharpMaskCommand", typeof(EditorPage));
            EditorPage.ApplyUnsharpMaskCommand = new RoutedUICommand("Apply the current unsharp mask command", "ApplyUnsharpMaskCommand", typeof(EditorPage));
            EditorPage.CancelUnsharpMaskCommand = new RoutedUICommand("Cancel the current unsharp mask command", "CancelUnsharpMaskCommand", typeof(EditorPage));

            EditorPage.RotateLeftCommand = new RoutedUICommand("Rotate counter-clockwise", "RotateLeftCommand", typeof(EditorPage));
            EditorPage.RotateLeftCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));
            EditorPage.RotateRightCommand = new RoutedUICommand("Rotate clockwise", "RotateRightCommand", typeof(EditorPage));
            EditorPage.RotateRightCommand.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Control));
            EditorPage.AutoLevelsCommand = new RoutedUICommand("Apply auto levels to the current image", "AutoLevelsCommand", typeof(EditorPage));
            EditorPage.GrayscaleCommand = new RoutedUICommand("Apply grayscale to the current image", "GrayscaleCommand", typeof(EditorPage));
            EditorPage.AntiqueCommand = new RoutedUICommand("Apply antique the current image", "AntiqueCommand", typeof(EditorPage));
            EditorPage.SepiaCommand = new RoutedUICommand("Apply sepia tone to the current image", "SepiaCommand", typeof(EditorPage));
            EditorPage.SharpenCommand = new RoutedUICommand("Sharpen the current image", "SharpenCommand", typeof(EditorPage));
        }

        /// <summary>
        /// Gets a value indicating whether this is a modal dialog box
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this is a modal dialog box; otherwise, <c>false</c>.
        /// </value>
        public bool IsModalDialog
        {
            get { return true; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EditorPage"/> class.
        /// </summary>
        /// <param name="mainWindow">The parent window</param>
        public EditorPage(MainWindow mainWindow)
        {
            InitializeComponent();

            this.MainWindow = mainWindow;

            Loaded += EditorPage_Loaded;
            Unloaded += EditorPage_Unloaded;

            this.EffectPreviewSink = new EffectPreviewSink();

            // MultiImage events are static. They are detached in EditorPage_Unloaded so the static
            // events stop holding this page.
            MultiImage.LevelLoaded += MultiImage_LevelLoaded;
            MultiImage.LevelNotFound += MultiImage_LevelNotFound;

            this.MainWindow.Cache.RenditionRetrieved += Cache_RenditionRetrieved;

            // The page must be able to take focus for its key gestures to reach the command
            // bindings. EditorPage_MouseDown gives focus back after clicks.
            this.Focusable = true;
            this.FocusVisualStyle = null;

            // Without this, arrow keys would move focus between controls instead of reaching the
            // Next and Previous key gestures.
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.None);

            MouseDown += EditorPage_MouseDown;

            this.ImageViewer.RedeyeRequest += ImageViewer_RedeyeRequest;

            //// set up the commands
            this.CommandBindings.Add(new CommandBinding(EditorPage.BackToAlbumsCommand, this.BackToAlbumsCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.NextCommand, this.NextCommand_Executed, this.NextCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.PreviousCommand, this.PreviousCommand_Executed, this.PreviousCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.FirstCommand, this.FirstCommand_Executed, this.FirstCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.LastCommand, this.LastCommand_Executed, this.LastCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ExportWebCommand, this.ExportWebCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ExportFullCommand, this.ExportFullCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ViewOnWebCommand, this.ViewOnWebCommand_Executed, this.PubliclyVisible_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ViewPropertiesCommand, this.ViewPropertiesCommand_Executed));

            this.CommandBindings.Add(new CommandBinding(EditorPage.DeleteCommand, this.DeleteCommand_Executed, this.DeleteCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.HideCommand, this.HideCommand_Executed, this.HideCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.RevertCommand, this.RevertCommand_Executed, this.RevertCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.UndoAllCommand, this.UndoAllCommand_Executed, this.UndoAllCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.UndoLastCommand, this.UndoLastCommand_Executed, this.UndoLastCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.SaveCommand, this.SaveCommand_Executed, this.SaveCommand_CanExecute));

            this.CommandBindings.Add(new CommandBinding(EditorPage.CropCommand, this.CropCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ApplyCropCommand, this.ApplyCropCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.CancelCropCommand, this.CancelCropCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.RotateCropFrameCommand, this.RotateCropFrameCommand_Executed));

            this.CommandBindings.Add(new CommandBinding(EditorPage.RedeyeCommand, this.RedeyeCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ApplyRedeyeCommand, this.ApplyRedeyeCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.CancelRedeyeCommand, this.CancelRedeyeCommand_Executed));

            this.CommandBindings.Add(new CommandBinding(EditorPage.StraightenCommand, this.StraightenCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ApplyStraightenCommand, this.ApplyStraightenCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.CancelStraightenCommand, this.CancelStraightenCommand_Executed));

            this.CommandBindings.Add(new CommandBinding(EditorPage.UnsharpMaskCommand, this.UnsharpMaskCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.ApplyUnsharpMaskCommand, this.ApplyUnsharpMaskCommand_Executed));
            this.CommandBindings.Add(new CommandBinding(EditorPage.CancelUnsharpMaskCommand, this.CancelUnsharpMaskCommand_Executed));

            this.CommandBindings.Add(new CommandBinding(EditorPage.RotateLeftCommand, this.RotateLeftCommand_Executed, this.Effect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.RotateRightCommand, this.RotateRightCommand_Executed, this.Effect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.AutoLevelsCommand, this.AutoLevelsCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.GrayscaleCommand, this.GrayscaleCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.AntiqueCommand, this.AntiqueCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.SepiaCommand, this.SepiaCommand_Executed, this.ImageOnlyEffect_CanExecute));
            this.CommandBindings.Add(new CommandBinding(EditorPage.SharpenCommand, this.SharpenCommand_Executed, this.ImageOnlyEffect_CanExecute));

            // freeze the bitmap resources
            foreach (object value in this.Resources.Values)
            {
                // Frozen bitmaps cannot change and can be used from threads other than the one
                // that created them.
                if (value is BitmapSource)
                {
                    ((BitmapSource)value).Freeze();
                }
            }

            this.ImageViewer.ZoomSlider = ZoomSlider;
        }

        #endregion

        #region Multi image events

        /// <summary>
        /// Handles the LevelLoaded event of the Image control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Meldatec.Imaging.MultiImageEventArgs"/> instance containing the event data.</param>
        private void MultiImage_LevelLoaded(object sender, MultiImageEventArgs e)
        {
        }

        /// <summary>
        /// Handles the LevelNotFound event of the Image control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Meldatec.Imaging.MultiImageEventArgs"/> instance containing the event data.</param>
        private void MultiImage_LevelNotFound(object sender, MultiImageEventArgs e)
        {
            // A missing level is queued for download, and the multi image listens for that
            // rendition so it can refresh when it arrives.
            this.MainWindow.ImageCache.EnqueueRendition(e.Image, e.Rendition.RenditionType);
            e.MultiImage.ListenForDownload(this.MainWindow.ImageCache, e.Rendition.RenditionType);
        }

        /// <summary>
        /// Handles the RenditionRetrieved event of the Cache control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RenditionRetrievedEventArgs"/> instance containing the event data.</param>
        private void Cache_RenditionRetrieved(object sender, RenditionRetrievedEventArgs e)
        {
            // if it's the current image - invalidate the graph
            // to force a redraw when the image comes off the queue

            if (e.Value.UniqueID == this._activeImageId &&
                this._activeImageId != null)
            {
                // Invoke blocks the raising thread until the graph is invalidated on the UI
                // thread.
                this.Dispatcher.Invoke(DispatcherPriority.Input, (DummyDelegate)delegate
                {
                    this.CurrentGraph.InvalidateAll();
                    CommandManager.InvalidateRequerySuggested();
                });
            }
        }

        #endregion

        #region UI event handlers

        /// <summary>
        /// Handles the MouseDown event of the EditorPage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void EditorPage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Focus();
        }

        /// <summary>
        /// Handles the Loaded event of the EditorPage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void EditorPage_Loaded(object sender, RoutedEventArgs e)
        {
            ItemCacheAccessor icache = (ItemCacheAccessor)this.Resources["ItemCacheAccessor"];
            icache.ImageCache = this.MainWindow.ImageCache;
        }

        /// <summary>
        /// Handles the Unloaded event of the EditorPage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void EditorPage_Unloaded(object sender, RoutedEventArgs e)
        {
            MultiImage.LevelLoaded -= MultiImage_LevelLoaded;
            MultiImage.LevelNotFound -= MultiImage_LevelNotFound;
            MainWindow.Cache.RenditionRetrieved -= Cache_RenditionRetrieved;
        }

        /// <summary>
        /// Handles the ValueChanged event of the ZoomSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ZoomSlider_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (this.ImageViewer != null)
            {
                this.ImageViewer.ZoomSlider_ValueChanged(sender, e);
            }
        }

        #endregion

        #region EffectPreviewSink DependencyProperty

        /// <summary>
        /// The backing dependency property for EffectPreviewSink
        /// </summary>
        public static readonly DependencyProperty EffectPreviewSinkProperty;

        /// <summary>
        /// Gets or sets the effect preview sink.
        /// </summary>
        /// <value>The effect preview sink.</value>
        public EffectPreviewSink EffectPreviewSink
        {
            get
            {
                return (EffectPreviewSink)GetValue(EffectPreviewSinkProperty);
            }

            set
            {
                SetValue(EffectPreviewSinkProperty, value);
            }
        }

        #endregion

        #region CurrentGraph DependencyProperty

        /// <summary>
        /// Backing dependency property for the CurrentGraph property
        /// </summary>
        public static readonly DependencyProperty CurrentGraphProperty;

        /// <summary>
        /// Gets or sets the current graph.
        /// </summary>
        /// <value>The current graph.</value>
        public TransformGraph CurrentGraph
        {
            get { return (TransformGraph)GetValue(CurrentGraphProperty); }
            set { SetValue(CurrentGraphProperty, value); }
        }

        /// <summary>
        /// Handles the OnCurrentGraphChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The args.</param>
        private static void OnCurrentGraphChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            EditorPage tmp = sender as EditorPage
                ;
            if (tmp != null)
            {
                // The callback can run on a thread other than the page's. Work is then marshalled
                // with a blocking Invoke at DataBind priority.
                if (tmp.Dispatcher.Thread == Thread.CurrentThread)
                {
                    EditorPage.OnCurrentGraphChangedInternal(tmp, args);
                }
                else
                {
                    tmp.Dispatcher.Invoke(DispatcherPriority.DataBind, new OnCurrentGraphChangedInternalDelegate(EditorPage.OnCurrentGraphChangedInternal), tmp, args);
                }
            }
        }

        /// <summary>
        /// Handles the OnCurrentGraphChangedInternal event.
        /// </summary>
        /// <param name="tmp">The temporary.</param>
        /// <param name="args">The args.</param>
        private static void OnCurrentGraphChangedInternal(EditorPage tmp, DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue != null)
            {
                TransformGraph oldGraph = (TransformGraph)args.OldValue;

                // The rendered multi image wraps the old graph, so it is disposed and cleared
                // before the graph itself.
                if (tmp.CurrentMultiImage != null)
                {
                    tmp.CurrentMultiImage.Dispose();
                }

                tmp.CurrentMultiImage = null;
                // Unsubscribing before Dispose means a disposed graph can no longer drive
                // graph_Changed.
                oldGraph.Changed -= tmp.graph_Changed;
                oldGraph.Dispose();
                oldGraph = null;
            }

            if (args.NewValue != null)
            {
                TransformGraph newGraph = (TransformGraph)args.NewValue;
                tmp.CurrentMultiImage = new RenderedMultiImage(newGraph);
                newGraph.Changed += tmp.graph_Changed;
            }

            // The preview sink always follows the current graph, including null when there is no
            // image.
            tmp.EffectPreviewSink.Graph = args.NewValue as TransformGraph;
        }

        /// <summary>
        /// Handles the Changed event of the graph control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void graph_Changed(object sender, EventArgs e)
        {
            // Graph changes may arrive from another thread. Invalidation of the multi image is
            // always done on the UI thread.
            if (this.Dispatcher.Thread == Thread.CurrentThread)
            {
                if (this.CurrentMultiImage != null)
                {
                    this.CurrentMultiImage.Invalidate();
                }
            }
            else
            {
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (DummyDelegate)delegate
                {
                    if (this.CurrentMultiImage != null)
                    {
                        this.CurrentMultiImage.Invalidate();
                    }
                });
            }
        }
        #endregion

        #region CurrentMultiImage DependencyProperty

        /// <summary>
        /// Backing dependency property for the CurrentMultiImage property
        /// </summary>
        public static readonly DependencyProperty CurrentMultiImageProperty;

        /// <summary>
        /// Gets or sets the current multi image.
        /// </summary>
        /// <value>The current multi image.</value>
        public RenderedMultiImage CurrentMultiImage
        {
            get
            {
                return (RenderedMultiImage)GetValue(CurrentMultiImageProperty);
            }

            set
            {
                SetValue(CurrentMultiImageProperty, value);
            }
        }

        /// <summary>
        /// Handles the OnCurrentMultiImageChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The args.</param>
        private static void OnCurrentMultiImageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            EditorPage tmp = sender as EditorPage;
        }

        #endregion

        #region MovementCommand related

        /// <summary>
        /// Gets the active album.
        /// </summary>
        /// <value>The active album.</value>
        public LocalAlbum ActiveAlbum
        {
            get
            {
                return this.DataContext as LocalAlbum;
            }
        }

        /// <summary>
        /// Gets or sets the active section.
        /// </summary>
        /// <value>The active section.</value>
        public LocalSection ActiveSection
        {
            get
            {
                return (LocalSection)GetValue(ActiveSectionProperty);
            }

            set
            {
                SetValue(ActiveSectionProperty, value);
            }
        }

        /// <summary>
        /// Handles the OnActiveSectionChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The args.</param>
        private static void OnActiveSectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            EditorPage tmp = sender as EditorPage;
        }

        /// <summary>
        /// The backing dependency property for ActiveSection
        /// </summary>
        public static readonly DependencyProperty ActiveSectionProperty;

        /// <summary>
        /// This is a plain copy of ActiveImage.UniqueID. Cache_RenditionRetrieved can compare
        /// against it without reading the dependency property from the event's thread.
        /// </summary>
        private long? _activeImageId;

        /// <summary>
        /// The backing dependency property for ActiveImage
        /// </summary>
        public static readonly DependencyProperty ActiveImageProperty;

        /// <summary>
        /// Gets or sets the active image.
        /// </summary>
        /// <value>The active image.</value>
        public LocalImage ActiveImage
        {
            get
            {
                return (LocalImage)GetValue(ActiveImageProperty);
            }

            set
            {
                try
                {
                    SetValue(ActiveImageProperty, value);
                }
                catch
                {
                    try
                    {
                        SetValue(ActiveImageProperty, value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Handles the OnActiveImageChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The args.</param>
        private static void OnActiveImageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            EditorPage tmp = sender as EditorPage;
            if (tmp != null)
            {
                // The open incremental action is committed and any exclusive tool closed while
                // CurrentGraph still belongs to the old image, so they are saved with it below.
                tmp.CommitIncrementalTransform();
                tmp.CancelExclusiveTool();

                // save the old image
                if (args.OldValue != null)
                {
                    // The old image is saved before line 838 replaces the graph. Replacing the
                    // graph disposes it and its unsaved actions.
                    tmp.Save(args.OldValue as LocalImage, false);
                }

                tmp.ImageViewer.ResetZoom();

                LocalImage newImage = args.NewValue as LocalImage;

                // With no image, the caption, graph and cached ID are cleared, and prefetching is
                // skipped.
                if (newImage == null)
                {
                    tmp.CaptionTextBox.Text = String.Empty;
                    tmp.CurrentGraph = null;
                    tmp._activeImageId = null;
                    return;
                }

                tmp._activeImageId = newImage.UniqueID;
                tmp.CaptionTextBox.Text = newImage.Caption;

                // Assigning CurrentGraph runs OnCurrentGraphChanged, which disposes the previous
                // graph and multi image and builds a new RenderedMultiImage.
                tmp.CurrentGraph = Transformer.ConstructGraph(new MultiImage(newImage), new TransformAction[0]);

                tmp.EffectExpander.IsEnabled = !newImage.IsVideo;
                tmp.EffectExpander.IsExpanded = !newImage.IsVideo;

                // This is deferred to Input priority so the filmstrip containers for a newly
                // chosen section can be generated before scrolling.
                tmp.Dispatcher.BeginInvoke(DispatcherPriority.Input, (DummyDelegate)delegate
                {
                    tmp.ScrollFilmstripTo(newImage);
                });

                LocalSection parentSection = tmp.ActiveSection;
                // ActiveSection must already be set, and must not be null, when ActiveImage
                // changes. MoveTo and the navigation handlers therefore set the section first.
                int currentIndex = parentSection.Images.IndexOf(newImage);

                if (currentIndex >= 0)
                {
                    // create the "pre-fetch" list
                    // +/- 5, 3
                    List<LocalImage> pfList = new List<LocalImage>();

                    // add the +1-5 (only those that are current in the section
                    for (int i = currentIndex + 1; i < Math.Min(currentIndex + 1 + PrefetchLookahead, parentSection.Images.Count); i++)
                    {
                        LocalImage prefetchImage = parentSection.Images[i];
                        pfList.Add(prefetchImage);
                    }

                    for (int i = currentIndex - 1; i > Math.Max(currentIndex - 1 - PrefetchLookback, 0); i--)
                    {
                        LocalImage prefetchImage = parentSection.Images[i];
                        pfList.Add(prefetchImage);
                    }

                    // Prefetched items use the same level the viewer is showing now.
                    MultiImageLevel level = tmp.ImageViewer.GetCurrentLevel();

                    foreach (LocalImage image in pfList)
                    {
                        LocalImageRendition rendition = MultiImage.GetRendition(image, level);

                        // in the case of videos, we don't want to fetch the original
                        if (!image.IsVideo ||
                            rendition == null ||
                            rendition.RenditionType != ImageRenditionType.Original)
                        {
                            tmp.MainWindow.ImageCache.EnqueueRendition(parentSection.AlbumID, parentSection.UniqueID, rendition);
                        }
                    }
                }

                // Many CanExecute results depend on the active image, so WPF is asked to query
                // them again.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

        #region AlbumType DependencyProperty

        /// <summary>
        /// The backing dependency property for AlbumType
        /// </summary>
        public static readonly DependencyProperty AlbumTypeProperty;

        /// <summary>
        /// Gets or sets the type of the album.
        /// </summary>
        /// <value>The type of the album.</value>
        public AlbumType AlbumType
        {
            get
            {
                return (AlbumType)GetValue(AlbumTypeProperty);
            }

            set
            {
                SetValue(AlbumTypeProperty, value);
            }
        }

        /// <summary>
        /// Handles the OnAlbumTypeChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The args.</param>
        private static void OnAlbumTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            EditorPage tmp = sender as EditorPage;
            if (tmp != null)
            {
                if (tmp.ActiveAlbum != null)
                {
                    // The flag is read from the album itself, not from the changed value.
                    tmp.IsDeletedAlbum = (tmp.ActiveAlbum.AlbumType == AlbumType.Deleted);
                }
            }
        }

        #endregion

        #region IsDeletedAlbum DependencyProperty

        /// <summary>
        /// The backing dependency property for IsDeletedAlbum
        /// </summary>
        public static readonly DependencyProperty IsDeletedAlbumProperty;

        /// <summary>
        /// Gets a value indicating whether this instance is deleted album.
        /// </summary>
        /// <value><c>true</c> if this instance is deleted album; otherwise, <c>false</c>.</value>
        public bool IsDeletedAlbum
        {
            get
            {
                return (bool)GetValue(IsDeletedAlbumProperty);
            }

            set
            {
                SetValue(IsDeletedAlbumProperty, value);
            }
        }

        #endregion

        #region public APIs

        /// <summary>
        /// Moves to the specified album.
        /// </summary>
        /// <param name="album">The album.</param>
        public void MoveTo(LocalAlbum album)
        {
            // move to the first image
            foreach (LocalSection section in album.Sections)
            {
                // The first section with any items is opened. If every section is empty, nothing
                // changes.
                if (section.Images.Count > 0)
                {
                    this.MoveTo(section, section.Images[0]);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to the specified section.
        /// </summary>
        /// <param name="section">The section.</param>
        public void MoveTo(LocalSection section)
        {
            // An empty section is ignored, and the current item stays.
            if (section.Images.Count == 0)
            {
                return;
            }

            this.MoveTo(section, section.Images[0]);
        }

        /// <summary>
        /// Moves the specified image's containing section.
        /// </summary>
        /// <param name="image">The image.</param>
        public void MoveTo(LocalImage image)
        {
            foreach (LocalSection section in this.ActiveAlbum.Sections)
            {
                // The section is found by matching the image's SectionID. If no section matches,
                // nothing changes.
                if (section.UniqueID == image.SectionID)
                {
                    this.MoveTo(section, image);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to the specified section and image.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <param name="image">The image.</param>
        public void MoveTo(LocalSection section, LocalImage image)
        {
            // Section before image: OnActiveImageChanged reads ActiveSection to find the image's
            // index for prefetching.
            this.ActiveSection = section;
            this.ActiveImage = image;
        }

        #endregion

        #region Command Handlers and Predicates

        /// <summary>
        /// Handles the Executed event of the BackToAlbumsCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void BackToAlbumsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.MainWindow.TransitionTo(MainWindowView.AlbumsPage);
        }

        /// <summary>
        /// Checks that the current album is not deleted.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void NotDeleted_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = (this.ActiveAlbum != null && this.ActiveAlbum.AlbumType != AlbumType.Deleted);
        }

        /// <summary>
        /// Checks that the current album and image are publicly viewable
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void PubliclyVisible_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = (this.ActiveAlbum != null &&
                this.ActiveAlbum.AlbumType != AlbumType.Deleted &&
                !this.ActiveAlbum.IsHidden &&
                this.ActiveImage != null);
        }

        /// <summary>
        /// Moves to the next item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void NextCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;

            LocalAlbum album = this.ActiveAlbum;

            if (album == null)
            {
                return;
            }

            LocalSection section = this.ActiveSection;

            if (section == null)
            {
                return;
            }

            LocalImage edit = this.ActiveImage;

            if (edit == null)
            {
                return;
            }

            int curImage = section.Images.IndexOf(edit);

            // first, try moving right in this section
            if (curImage < section.Images.Count - 1)
            {
                e.CanExecute = true;
                return;
            }

            // next, try moving further right in the album
            int curSection = album.Sections.IndexOf(section);

            // Empty sections are skipped when looking for a next item.
            for (int i = curSection + 1; i < album.Sections.Count; i++)
            {
                if (album.Sections[i].Images.Count > 0)
                {
                    e.CanExecute = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to the next item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void NextCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LocalAlbum album = this.ActiveAlbum;
            LocalSection section = this.ActiveSection;
            LocalImage edit = this.ActiveImage;
            int curImage = section.Images.IndexOf(edit);

            // first, try moving right in this section
            if (curImage < section.Images.Count - 1)
            {
                this.ActiveImage = section.Images[curImage + 1];
            }
            else
            {
                int curSection = album.Sections.IndexOf(section);

                for (int i = curSection + 1; i < album.Sections.Count; i++)
                {
                    if (album.Sections[i].Images.Count > 0)
                    {
                        LocalSection newSection = album.Sections[i];
                        // The section is switched before the image for the same reason as in
                        // MoveTo.
                        this.ActiveSection = newSection;
                        this.ActiveImage = newSection.Images[0];
                        break;
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Moves to the previous item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void PreviousCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;

            LocalAlbum album = this.ActiveAlbum;

            if (album == null)
            {
                return;
            }

            LocalSection section = this.ActiveSection;

            if (section == null)
            {
                return;
            }

            LocalImage edit = this.ActiveImage;

            if (edit == null)
            {
                return;
            }

            int curImage = section.Images.IndexOf(edit);

            // first, try moving left in this section
            if (curImage > 0)
            {
                e.CanExecute = true;
                return;
            }

            // next, try moving further left in the album
            int curSection = album.Sections.IndexOf(section);

            for (int i = curSection - 1; i >= 0; i--)
            {
                if (album.Sections[i].Images.Count > 0)
                {
                    e.CanExecute = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to the previous item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void PreviousCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LocalAlbum album = this.ActiveAlbum;
            LocalSection section = this.ActiveSection;
            LocalImage edit = this.ActiveImage;
            int curImage = section.Images.IndexOf(edit);

            // first, try moving left in this section
            if (curImage > 0)
            {
                this.ActiveImage = section.Images[curImage - 1];
            }
            else
            {
                int curSection = album.Sections.IndexOf(section);

                for (int i = curSection - 1; i >= 0; i--)
                {
                    if (album.Sections[i].Images.Count > 0)
                    {
                        LocalSection newSection = album.Sections[i];
                        this.ActiveSection = newSection;
                        // Stepping back into an earlier section lands on that section's last item.
                        this.ActiveImage = newSection.Images[newSection.Images.Count - 1];
                        break;
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Moves to the First item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void FirstCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;

            LocalAlbum album = this.ActiveAlbum;
            LocalSection section = this.ActiveSection;
            LocalImage edit = this.ActiveImage;

            if (album == null || section == null || edit == null)
            {
                return;
            }

            int curImage = section.Images.IndexOf(edit);

            // first, try moving left in this section
            if (curImage > 0)
            {
                e.CanExecute = true;
                return;
            }

            // next, try moving further left in the album
            int curSection = album.Sections.IndexOf(section);

            for (int i = curSection - 1; i >= 0; i--)
            {
                if (album.Sections[i].Images.Count > 0)
                {
                    e.CanExecute = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to the First item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void FirstCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LocalAlbum album = this.ActiveAlbum;
            if (album == null)
            {
                return;
            }

            LocalSection section = this.ActiveSection;
            if (section == null)
            {
                return;
            }

            LocalImage edit = this.ActiveImage;
            if (edit == null)
            {
                return;
            }

            int curImage = section.Images.IndexOf(edit);

            // first, try moving left in this section
            if (curImage > 0)
            {
                // Home goes to the start of the current section first. Only from a section's first
                // item does it jump to the first item of the previous non-empty section.
                this.ActiveImage = section.Images[0];
            }
            else
            {
                int curSection = album.Sections.IndexOf(section);

                for (int i = curSection - 1; i >= 0; i--)
                {
                    if (album.Sections[i].Images.Count > 0)
                    {
                        LocalSection newSection = album.Sections[i];
                        this.ActiveSection = newSection;
                        this.ActiveImage = newSection.Images[0];
                        break;
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Moves to the Last item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void LastCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;

            LocalAlbum album = this.ActiveAlbum;
            if (album == null)
            {
                return;
            }

            LocalSection section = this.ActiveSection;
            if (section == null)
            {
                return;
            }

            LocalImage edit = this.ActiveImage;
            if (edit == null)
            {
                return;
            }

            int curImage = section.Images.IndexOf(edit);

            // first, try moving right in this section
            if (curImage < section.Images.Count - 1)
            {
                e.CanExecute = true;
                return;
            }

            // next, try moving further right in the album
            int curSection = album.Sections.IndexOf(section);

            for (int i = curSection + 1; i < album.Sections.Count; i++)
            {
                if (album.Sections[i].Images.Count > 0)
                {
                    e.CanExecute = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to the Last item in the album
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void LastCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LocalAlbum album = this.ActiveAlbum;
            LocalSection section = this.ActiveSection;
            LocalImage edit = this.ActiveImage;
            int curImage = section.Images.IndexOf(edit);

            // first, try moving right in this section
            if (curImage < section.Images.Count - 1)
            {
                // End goes to the end of the current section first. Only from a section's last
                // item does it jump to the last item of the next non-empty section.
                this.ActiveImage = section.Images[section.Images.Count - 1];
            }
            else
            {
                int curSection = album.Sections.IndexOf(section);

                for (int i = curSection + 1; i < album.Sections.Count; i++)
                {
                    if (album.Sections[i].Images.Count > 0)
                    {
                        LocalSection newSection = album.Sections[i];
                        this.ActiveSection = newSection;
                        this.ActiveImage = newSection.Images[newSection.Images.Count - 1];
                        break;
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Handles the Executed event of the ExportWebCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ExportWebCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();
            // An open incremental action is committed before export, so the exported file includes
            // it.
            CommonCommands.Export(this.MainWindow, this.ActiveAlbum, this.ActiveSection, ExportImageMode.Web, ExportVideoMode.Video, this.ActiveImage);
        }

        /// <summary>
        /// Handles the Executed event of the ExportFullCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ExportFullCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();
            CommonCommands.Export(this.MainWindow, this.ActiveAlbum, this.ActiveSection, ExportImageMode.Full, ExportVideoMode.Video, this.ActiveImage);
        }

        /// <summary>
        /// Handles the Executed event of the ViewOnWebCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ViewOnWebCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            long? albumID = this.ActiveAlbum.ServiceID;
            long? sectionID = this.ActiveSection.ServiceID;
            long? imageID = this.ActiveImage.ServiceID;

            string error = null;

            // An item with no ServiceID has not reached the web yet. The first missing ID, checked
            // from album to image, decides the message.
            if (albumID == null)
            {
                error = "The album this image/video is in is not yet available on the web. Please wait until your website is up to date.";
            }
            else if (sectionID == null)
            {
                error = "The section this image/video is in is not yet available on the web. Please wait until your website is up to date.";
            }
            else if (imageID == null)
            {
                error = "This image/video is in is not yet available on the web. Please wait until your website is up to date.";
            }

            if (error != null)
            {
                TaskDialog.Show(this.MainWindow, "Unable to view online", error, "Meldatec", TaskDialogButtons.OK);
            }
            else
            {
                BrowserUtils.LaunchImage(
                    this.MainWindow.Cache.SessionCookie,
                    this.MainWindow.Cache.UserID,
                    this.MainWindow.Cache.VanityUrl,
                    albumID.Value,
                    sectionID.Value,
                    imageID.Value);
            }
        }

        /// <summary>
        /// Handles the Executed event of the ViewPropertiesCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ViewPropertiesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            // The properties dialog is modal and owned by the main window.
            new ItemPropertiesDialog(this.MainWindow.Cache)
            {
                Owner = this.MainWindow,
                ImageCache = this.MainWindow.ImageCache,
                Album = this.ActiveAlbum,
                ActiveSection = this.ActiveSection,
                ActiveImage = this.ActiveImage
            }.ShowDialog();
        }

        /// <summary>
        /// Handles the CanExecute event of the DeleteCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Delete, Hide and the effect commands are disabled while an exclusive tool is open.
            e.CanExecute = (this.ActiveImage != null && this.IsToolNonexclusive);
        }

        /// <summary>
        /// Handles the Executed event of the DeleteCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // An open incremental action is committed before the item is removed.
            this.CommitIncrementalTransform();

            LocalSection section = this.ActiveSection;
            LocalImage edit = this.ActiveImage;

            // The callback runs before the item is removed. It moves to the next item, or else the
            // previous one, or else to no item, so the active image is never one that has been
            // removed.
            CommonCommands.PreRemoveCallback callback = delegate
            {
                // Passing this page as the target routes the command through its own bindings, so
                // the CanExecute rules above apply.
                if (NextCommand.CanExecute(null, this))
                {
                    NextCommand.Execute(null, this);
                }
                else if (PreviousCommand.CanExecute(null, this))
                {
                    PreviousCommand.Execute(null, this);
                }
                else
                {
                    this.ActiveImage = null;
                }
            };

            CommonCommands.RemoveImagesWithCallback(this.MainWindow, callback, this.ActiveAlbum, section, new LocalImage[] { edit });
        }

        /// <summary>
        /// Handles the CanExecute event of the HideCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void HideCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            // In the deleted album, Hide is always disabled.
            if (this.IsDeletedAlbum)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = (this.ActiveImage != null && this.IsToolNonexclusive);
            }
        }

        /// <summary>
        /// Handles the Executed event of the HideCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void HideCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            this.CommitIncrementalTransform();

            LocalImage input = this.ActiveImage;
            bool newValue = !input.Hide;

            // first, change the value locally
            using (new UpdateContext(input))
            {
                input.Hide = newValue;
            }

            // now do the update
            LocalImage serverBound = Factory.Create<LocalImage>();
            serverBound.Hide = newValue;

            ObjectChange[] changes = new ObjectChange[]
            {
                new ObjectChange("Hide", newValue)
            };

            this.MainWindow.Cache.UpdateImages(input.AlbumID, input.SectionID, new long[] { input.UniqueID }, serverBound, changes);

            // redate the album, to resort
            this.MainWindow.Cache.RedateAlbum(input.AlbumID);
        }

        /// <summary>
        /// Handles the CanExecute event of the RevertCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void RevertCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = false;

            if (this.IsDeletedAlbum)
            {
                return;
            }

            // An image with no renditions cannot be reverted.
            if (this.ActiveImage != null && this.ActiveImage.Renditions.Count == 0)
            {
                return;
            }

            if (this.ActiveImage != null && !this.ActiveImage.IsVideo)
            {
                // Redeye is allowed alongside undo and revert because each click pushes its own
                // action while the tool stays open.
                e.CanExecute = (this.ActiveImage.HasTransforms || this.CurrentGraph.HasChanges || this.HasCaptionChanges) && (this.IsToolNonexclusive || this.IsRemovingRedeye);
            }
        }

        /// <summary>
        /// Sets the active image.
        /// </summary>
        /// <param name="image">The image.</param>
        private void SetActiveImage(LocalImage image)
        {
            this.ActiveImage = image;
        }

        /// <summary>
        /// Handles the Executed event of the RevertCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void RevertCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Redeye is closed first so the tool state does not outlive the reverted image.
            if (this.IsRemovingRedeye)
            {
                this.FinishRedeye();
            }

            if (this.HasCaptionChanges)
            {
                this.CaptionTextBox.Text = this.ActiveImage.Caption;
            }

            this.CancelIncrementalTransform();

            // Local unsaved actions are dropped before the cache is asked to revert stored
            // transforms.
            this.CurrentGraph.PopAll();

            if (this.ActiveImage.HasTransforms)
            {
                this.MainWindow.Cache.RevertImage(this.ActiveImage);
            }

            // HACK: setting the image multiple times causes the views to go out of sync with the object
            // to work around this, defer the setting
            LocalImage actualImage = this.ActiveImage;
            // Setting null runs OnActiveImageChanged, which saves the old image. The graph was
            // emptied just before, so only a caption change could be saved. The caption text was
            // reset above, so none is.
            this.ActiveImage = null;
            this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (SetActiveImageDelegate)this.SetActiveImage, actualImage);

            e.Handled = true;
        }

        /// <summary>
        /// Handles the CanExecute event of the UndoAllCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void UndoAllCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            // With no graph, CanExecute keeps its default of false.
            if (this.CurrentGraph == null)
            {
                return;
            }

            if (this.IsDeletedAlbum)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = (this.ActiveImage.HasTransforms || this.CurrentGraph.HasChanges || this.HasCaptionChanges) && (this.IsToolNonexclusive || this.IsRemovingRedeye);
        }

        /// <summary>
        /// Handles the Executed event of the UndoAllCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void UndoAllCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            if (this.IsRemovingRedeye)
            {
                this.FinishRedeye();
            }

            this.CancelIncrementalTransform();

            if (this.HasCaptionChanges)
            {
                this.CaptionTextBox.Text = this.ActiveImage.Caption;
            }

            this.CurrentGraph.PopAll();
        }

        /// <summary>
        /// Handles the CanExecute event of the UndoLastCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void UndoLastCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            if (this.CurrentGraph == null)
            {
                return;
            }

            if (this.IsDeletedAlbum)
            {
                e.CanExecute = false;
                return;
            }

            // Undo-last looks only at unsaved changes. Undo-all and revert also count transforms
            // already stored on the image.
            e.CanExecute = (this.CurrentGraph.HasChanges || this.HasCaptionChanges) && (this.IsToolNonexclusive || this.IsRemovingRedeye);
        }

        /// <summary>
        /// Handles the Executed event of the UndoLastCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void UndoLastCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Undo removes the most local change first: an open incremental action, then the
            // redeye tool, then unsaved caption text, and only then a graph action.
            if (this.AreIncrementalTransforming)
            {
                this.CancelIncrementalTransform();
            }
            else if (this.IsRemovingRedeye)
            {
                this.FinishRedeye();
            }
            else if (this.HasCaptionChanges)
            {
                this.CaptionTextBox.Text = this.ActiveImage.Caption;
                this.Focus();
            }
            else
            {
                this.CurrentGraph.Pop();

                // if we pop down to a single incremental action
                // then we need to re-open the incremental transform
                TransformAction top = this.CurrentGraph.Peek();

                // If undo leaves an incremental action on top, it is made adjustable again and the
                // sliders are loaded from its parameters.
                if (top != null && top.TransformType == TransformType.BeginIncremental)
                {
                    this.ReopenIncrementalTransform(top);
                }
            }
        }

        /// <summary>
        /// Handles the CanExecute event of the SaveCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void SaveCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            if (this.CurrentGraph == null)
            {
                return;
            }

            if (this.IsDeletedAlbum)
            {
                e.CanExecute = false;
                return;
            }

            // Save stays enabled during redeye, because Save also closes the redeye tool.
            e.CanExecute = this.CurrentGraph.HasChanges || this.HasCaptionChanges || this.IsRemovingRedeye;
        }

        /// <summary>
        /// Handles the Executed event of the SaveCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The event args may be null when this handler is called directly.
            if (e != null)
            {
                e.Handled = true;
            }

            this.CommitIncrementalTransform();
            this.Save(this.ActiveImage, true);
        }

        /// <summary>
        /// Saves the specified image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="recreateGraph">if set to <c>true</c> [recreate graph].</param>
        private void Save(LocalImage image, bool recreateGraph)
        {
            if (this.IsRemovingRedeye)
            {
                this.FinishRedeye();
            }

            // The caption is saved even when there are no graph actions or no graph.
            this.SaveCaption(image);

            if (this.CurrentGraph == null)
            {
                return;
            }

            TransformAction[] actions = this.CurrentGraph.GetActions();

            // With no actions, only the caption is saved.
            if (actions.Length == 0)
            {
                return;
            }

            // The whole graph is handed to the cache before PopAll empties it.
            this.MainWindow.Cache.TransformImage(image, false, this.CurrentGraph);

            this.CurrentGraph.PopAll();
            if (recreateGraph)
            {
                // The new graph is built from ActiveImage, not from the image argument. Callers
                // pass true only with ActiveImage.
                this.CurrentGraph = new TransformGraph(new MultiImage(this.ActiveImage));
            }

            image.Invalidate();
        }

        /// <summary>
        /// Handles the KeyDown event of the CaptionTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        private void CaptionTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.SaveCaption(this.ActiveImage);
                this.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops the typed text and restores the stored caption.
                this.CaptionTextBox.Text = this.ActiveImage.Caption;
                this.Focus();
                e.Handled = true;
            }

            // A key press can change HasCaptionChanges, which drives Save and the undo commands.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Gets a value indicating whether this instance has caption changes.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has caption changes; otherwise, <c>false</c>.
        /// </value>
        private bool HasCaptionChanges
        {
            get
            {
                LocalImage input = this.ActiveImage;

                if (input == null)
                {
                    return false;
                }

                // Whitespace-only or empty caption text and a null caption count as equal. For
                // example, "  " against null is no change, and " a " against "a" is no change.
                string newCaption = this.CaptionTextBox.Text.Trim();
                if (newCaption == String.Empty)
                {
                    newCaption = null;
                }

                string oldCaption = input.Caption;
                if (oldCaption == String.Empty)
                {
                    oldCaption = null;
                }

                if (newCaption != oldCaption)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Saves the caption.
        /// </summary>
        /// <param name="image">The image.</param>
        private void SaveCaption(LocalImage image)
        {
            if (image == null)
            {
                return;
            }

            if (this.HasCaptionChanges)
            {
                // The trimmed text is stored, so an all-space entry is saved as an empty string.
                string newCaption = this.CaptionTextBox.Text.Trim();

                ObjectChange[] changes;
                using (UpdateContext uc = new UpdateContext(image))
                {
                    image.Caption = newCaption;
                    // Changes are taken inside the UpdateContext, before it is disposed, and only
                    // the caption change is sent.
                    changes = uc.Changes.ToArray();
                }

                this.MainWindow.Cache.UpdateImage(image, changes);
            }

            // Focus goes back to the page so its key gestures work again after typing.
            this.Focus();
        }

        /// <summary>
        /// Effect commands the can_ execute.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void Effect_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = false;

            if (this.IsDeletedAlbum)
            {
                return;
            }

            // An image with no renditions has nothing to edit yet.
            if (this.ActiveImage != null && this.ActiveImage.Renditions.Count == 0)
            {
                return;
            }

            e.CanExecute = (this.ActiveImage != null && this.IsToolNonexclusive);
        }

        /// <summary>
        /// Image only effect commands the can_ execute.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private void ImageOnlyEffect_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;

            if (this.ActiveImage != null && this.ActiveImage.Renditions.Count == 0)
            {
                return;
            }

            // Unlike Effect_CanExecute, this rule excludes videos and does not check for the
            // deleted album.
            e.CanExecute = (this.ActiveImage != null && !this.ActiveImage.IsVideo && this.IsToolNonexclusive);
        }

        /// <summary>
        /// Handles the Executed event of the RotateLeftCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void RotateLeftCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The zoom is reset before rotating, because the image's dimensions swap.
            this.ImageViewer.ResetZoom();
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.RotateCounterclockwise));
            }
        }

        /// <summary>
        /// Handles the Executed event of the RotateRightCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void RotateRightCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.ImageViewer.ResetZoom();
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.RotateClockwise));
            }
        }

        /// <summary>
        /// Handles the Executed event of the AutoLevelsCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void AutoLevelsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.AutoLevels));
            }
        }

        /// <summary>
        /// Handles the Executed event of the GrayscaleCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void GrayscaleCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.SimpleGrayscale));
            }
        }

        /// <summary>
        /// Handles the Executed event of the AntiqueCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void AntiqueCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.Antique));
            }
        }

        /// <summary>
        /// Handles the Executed event of the SepiaCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void SepiaCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.Sepia));
            }
        }

        /// <summary>
        /// Handles the Executed event of the SharpenCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void SharpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            if (this.CurrentGraph != null)
            {
                this.CurrentGraph.Push(new TransformAction(TransformType.FilterSharpen));
            }
        }

        #endregion

        #region IsToolNonexclusive DependencyProperty

        /// <summary>
        /// The backing dependency property for IsToolNonexclusive
        /// </summary>
        public static readonly DependencyProperty IsToolNonexclusiveProperty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is tool nonexclusive.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is tool nonexclusive; otherwise, <c>false</c>.
        /// </value>
        public bool IsToolNonexclusive
        {
            get
            {
                return (bool)GetValue(IsToolNonexclusiveProperty);
            }

            set
            {
                SetValue(IsToolNonexclusiveProperty, value);
            }
        }

        /// <summary>
        /// Cancels the exclusive tools.
        /// </summary>
        private void CancelExclusiveTool()
        {
            // At most one exclusive tool is open at a time. This closes it by calling its cancel
            // handler with null arguments.
            if (!this.IsToolNonexclusive)
            {
                if (this.IsCropping)
                {
                    this.CancelCropCommand_Executed(null, null);
                }
                else if (this.IsRemovingRedeye)
                {
                    this.CancelRedeyeCommand_Executed(null, null);
                }
                else if (this.IsStraightening)
                {
                    this.CancelStraightenCommand_Executed(null, null);
                }
                else if (this.IsUnsharpMasking)
                {
                    this.CancelUnsharpMaskCommand_Executed(null, null);
                }
            }
        }
        #endregion

        #region IsCropping DependencyProperty

        /// <summary>
        /// The backing dependency property for IsCropping
        /// </summary>
        public static readonly DependencyProperty IsCroppingProperty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is cropping.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is cropping; otherwise, <c>false</c>.
        /// </value>
        public bool IsCropping
        {
            get
            {
                return (bool)GetValue(IsCroppingProperty);
            }

            set
            {
                SetValue(IsCroppingProperty, value);
            }
        }

        /// <summary>
        /// Handles the Executed event of the CropCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CropCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            // Aspect-ratio items are built once, on the first crop, and then reused.
            if (this.CropAspectRatio.Items.Count == 0)
            {
                foreach (AspectRatioInfo info in AspectRatios.Items)
                {
                    ComboBoxItem item = new ComboBoxItem();

                    item.BeginInit();

                    item.Content = info.Name;
                    item.Tag = info;
                    item.EndInit();

                    this.CropAspectRatio.Items.Add(item);
                }
            }

            // Selecting index 0 raises SelectionChanged, which hands the first aspect ratio to the
            // viewer.
            this.CropAspectRatio.SelectedIndex = 0;
            // Marking the tool exclusive disables the commands that check IsToolNonexclusive until
            // the crop ends.
            this.IsToolNonexclusive = false;
            this.IsCropping = true;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handles the SelectionChanged event of the CropAspectRatio control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void CropAspectRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem item = this.CropAspectRatio.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                this.ImageViewer.CropAspectRatio = item.Tag as AspectRatioInfo;
            }
        }

        /// <summary>
        /// Handles the Executed event of the RotateCropFrameCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void RotateCropFrameCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.ImageViewer.CropRectangle.Rotate();
        }

        /// <summary>
        /// Finishes the crop.
        /// </summary>
        private void FinishCrop()
        {
            this.IsToolNonexclusive = true;
            this.IsCropping = false;
            CommandManager.InvalidateRequerySuggested();
            this.ImageViewer.ResetZoom();
        }

        /// <summary>
        /// Handles the Executed event of the ApplyCropCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ApplyCropCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The crop bounds and image size are read before FinishCrop, because FinishCrop resets
            // the viewer's zoom.
            CropRectangle rect = this.ImageViewer.CropRectangle;
            Rect bounds = rect.Bounds;
            Size imageSize = rect.ImageSize;

            e.Handled = true;

            this.FinishCrop();

            this.CurrentGraph.Push(new TransformAction(TransformType.Crop, 0, bounds, imageSize));
        }

        /// <summary>
        /// Handles the Executed event of the CancelCropCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CancelCropCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }

            this.FinishCrop();
        }
        #endregion

        #region IsRemovingRedeye DependencyProperty

        /// <summary>
        /// The backing dependency property for IsRemovingRedeye
        /// </summary>
        public static readonly DependencyProperty IsRemovingRedeyeProperty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is removing redeye.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is removing redeye; otherwise, <c>false</c>.
        /// </value>
        public bool IsRemovingRedeye
        {
            get
            {
                return (bool)GetValue(IsRemovingRedeyeProperty);
            }

            set
            {
                SetValue(IsRemovingRedeyeProperty, value);
            }
        }

        /// <summary>
        /// Handles the Executed event of the RedeyeCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void RedeyeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            this.IsToolNonexclusive = false;
            this.IsRemovingRedeye = true;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handles the ValueChanged event of the RedeyeRadius control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedPropertyChangedEventArgs&lt;System.Double&gt;"/> instance containing the event data.</param>
        private void RedeyeRadius_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            // IsLoaded guards against ValueChanged firing during InitializeComponent, when named
            // elements may not be set yet.
            this.RedeyeRadiusTextBlock.Text = String.Format("Radius: {0} pixels", (int)Math.Round(e.NewValue));
        }

        /// <summary>
        /// Finishes the redeye process.
        /// </summary>
        private void FinishRedeye()
        {
            this.IsToolNonexclusive = true;
            this.IsRemovingRedeye = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handles the Executed event of the ApplyRedeyeCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ApplyRedeyeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.FinishRedeye();
        }

        /// <summary>
        /// Handles the Executed event of the CancelRedeyeCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CancelRedeyeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }

            this.FinishRedeye();
        }

        /// <summary>
        /// Handles the RedeyeRequest event of the ImageViewer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ImageViewer.RedeyeEventArgs"/> instance containing the event data.</param>
        private void ImageViewer_RedeyeRequest(object sender, ImageViewer.RedeyeEventArgs e)
        {
            // The radius is cut to a whole number of pixels. The bounds are a zero-size rect at
            // the clicked point.
            int radius = (int)this.RedeyeRadius.Value;
            Rect bounds = new Rect(e.Location.X, e.Location.Y, 0, 0);
            this.CurrentGraph.Push(new TransformAction(TransformType.Redeye, radius, bounds, e.ImageDimensions));
        }
        #endregion

        #region IsStraightening DependencyProperty

        /// <summary>
        /// The backing dependency property for IsStraightening
        /// </summary>
        public static readonly DependencyProperty IsStraighteningProperty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is straightening.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is straightening; otherwise, <c>false</c>.
        /// </value>
        public bool IsStraightening
        {
            get
            {
                return (bool)GetValue(IsStraighteningProperty);
            }

            set
            {
                SetValue(IsStraighteningProperty, value);
            }
        }

        /// <summary>
        /// Handles the Executed event of the StraightenCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void StraightenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            this.IsToolNonexclusive = false;
            // The slider is reset before IsStraightening is set, so each session starts at 0
            // degrees.
            this.StraightenAngle.Value = 0;
            this.IsStraightening = true;

            this.ShowStraightenGridCheckBox.IsChecked = UserSettings.Instance.Local.ShowStraightenGrid;
            this.ImageViewer.ShowStraightenGrid = UserSettings.Instance.Local.ShowStraightenGrid;
            // Zooming is turned off while straightening and turned back on in FinishStraighten.
            this.ImageViewer.AllowZooming = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handles the ValueChanged event of the StraightenAngle control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedPropertyChangedEventArgs&lt;System.Double&gt;"/> instance containing the event data.</param>
        private void StraightenAngle_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            // This maps the slider's ticks onto ±MaximumStraightenAngle degrees. The slider runs
            // from -100 to 100, so 50 ticks gives 50 × 8.5 / 100 = 4.25 degrees, and the ends give
            // ±8.5.
            double angle = (e.NewValue * MaximumStraightenAngle) / StraightenTicks;

            this.ImageViewer.StraightenAngle = angle;
        }

        /// <summary>
        /// Finishes the straighten process.
        /// </summary>
        private void FinishStraighten()
        {
            this.ImageViewer.AllowZooming = true;
            this.IsToolNonexclusive = true;
            this.IsStraightening = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handles the Executed event of the ApplyStraightenCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ApplyStraightenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The angle and real size are read before FinishStraighten, because finishing switches
            // zooming back on for the viewer.
            double value = this.ImageViewer.StraightenAngle;
            // The angle is stored as a whole number of thousandths of a degree, cut toward zero.
            // For example, 4.25 degrees becomes 4250, and -3.4567 becomes -3456.
            int magnitude = (int)(value * 1000);
            Size realSize = this.ImageViewer.GetRealSize();

            e.Handled = true;

            this.FinishStraighten();

            this.CurrentGraph.Push(new TransformAction(TransformType.Straighten, magnitude, Rect.Empty, realSize));
        }

        /// <summary>
        /// Handles the Executed event of the CancelStraightenCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CancelStraightenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }

            this.FinishStraighten();
        }

        /// <summary>
        /// Handles the Checked event of the ShowStraightenGridCheckbox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ShowStraightenGridCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // An unset (null) IsChecked counts as false. The choice is saved as a user setting.
            this.ImageViewer.ShowStraightenGrid = this.ShowStraightenGridCheckBox.IsChecked.GetValueOrDefault() && this.ShowStraightenGridCheckBox.IsChecked.HasValue;
            UserSettings.Instance.Local.ShowStraightenGrid = this.ImageViewer.ShowStraightenGrid;
            UserSettings.Instance.Save();
        }

        /// <summary>
        /// Handles the Unchecked event of the ShowStraightenGridCheckbox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ShowStraightenGridCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.ImageViewer.ShowStraightenGrid = this.ShowStraightenGridCheckBox.IsChecked.GetValueOrDefault() && this.ShowStraightenGridCheckBox.IsChecked.HasValue;
            UserSettings.Instance.Local.ShowStraightenGrid = this.ImageViewer.ShowStraightenGrid;
            UserSettings.Instance.Save();
        }
        #endregion

        #region IsUnsharpMasking DependencyProperty

        /// <summary>
        /// The backing dependency property for IsUnsharpMasking
        /// </summary>
        public static readonly DependencyProperty IsUnsharpMaskingProperty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is unsharp masking.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is unsharp masking; otherwise, <c>false</c>.
        /// </value>
        public bool IsUnsharpMasking
        {
            get
            {
                return (bool)GetValue(IsUnsharpMaskingProperty);
            }

            set
            {
                SetValue(IsUnsharpMaskingProperty, value);
            }
        }

        /// <summary>
        /// Handles the Executed event of the UnsharpMaskCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void UnsharpMaskCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            this.CommitIncrementalTransform();

            // The slider is set to 50 while IsUnsharpMasking is still false, so
            // UnsharpValue_ValueChanged ignores this change.
            this.UnsharpValue.Value = 50;
            this.IsToolNonexclusive = false;
            this.IsUnsharpMasking = true;
            CommandManager.InvalidateRequerySuggested();
            this.BeginIncrementalTransform(IncrementalTransform.UnsharpMask, (int)Math.Round(this.UnsharpValue.Value), 0);
        }

        /// <summary>
        /// Handles the ValueChanged event of the UnsharpValue control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void UnsharpValue_ValueChanged(object sender, RoutedEventArgs e)
        {
            // Slider changes outside an unsharp session are ignored.
            if (!this.IsUnsharpMasking)
            {
                return;
            }

            int value = (int)Math.Round(this.UnsharpValue.Value);
            this.UpdateIncrementalTransform(value, 0);
        }

        /// <summary>
        /// Finishes the unsharp process.
        /// </summary>
        private void FinishUnsharp()
        {
            this.IsToolNonexclusive = true;
            this.IsUnsharpMasking = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handles the Executed event of the ApplyUnsharpMaskCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void ApplyUnsharpMaskCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Committing keeps the unsharp action on the graph, while cancelling removes it.
            this.CommitIncrementalTransform();

            this.FinishUnsharp();
        }

        /// <summary>
        /// Handles the Executed event of the CancelUnsharpMaskCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CancelUnsharpMaskCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }

            // The action is removed before the tool state is cleared.
            this.CancelIncrementalTransform();
            this.FinishUnsharp();
        }
        #endregion

        #region Filmstrip event handlers

        /// <summary>
        /// Handles the MouseLeftButtonUp event of the FilmstripItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void FilmstripItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LocalImage image = ((FrameworkElement)sender).DataContext as LocalImage;

            // The item's DataContext can be null if its image was just removed.
            if (image == null)
            {
                // it's possible that this image just got removed
                return;
            }

            this.MoveTo(image);
        }

        /// <summary>
        /// Handles the MouseWheel event of the Filmstrip control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseWheelEventArgs"/> instance containing the event data.</param>
        private void Filmstrip_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A negative wheel delta (scrolling down) moves to the next item, and any other delta
            // to the previous item.
            if (e.Delta < 0)
            {
                if (NextCommand.CanExecute(null, this))
                {
                    NextCommand.Execute(null, this);
                }
            }
            else
            {
                if (PreviousCommand.CanExecute(null, this))
                {
                    PreviousCommand.Execute(null, this);
                }
            }
        }

        /// <summary>
        /// Scrolls the filmstrip to the specified position
        /// </summary>
        /// <param name="value">The value.</param>
        private void ScrollFilmstripTo(LocalImage value)
        {
            if (value == null)
            {
                return;
            }

            // find the position of the image
            ContentPresenter pres = null;

            // Only the container of the image's own section is searched. If it has not been
            // generated, there is no scroll.
            foreach (LocalSection section in this.SectionsContainer.Items)
            {
                if (section.UniqueID == value.SectionID)
                {
                    pres = this.SectionsContainer.ItemContainerGenerator.ContainerFromItem(section) as ContentPresenter;
                    break;
                }
            }

            if (pres == null)
            {
                return;
            }

            try
            {
                ItemsControl imcontrol = pres.ContentTemplate.FindName("PART_ItemsControl", pres) as ItemsControl;
                FilmstripItemPanel panel = WpfUtils.FindChild<FilmstripItemPanel>(imcontrol);

                Rect rect = panel.GetItemBounds(value);

                Vector vec = VisualTreeHelper.GetOffset(pres);

                double center = vec.X + rect.X + rect.Width + (rect.Width / 2);

                double halfWidth = this.FilmstripScrollViewer.ViewportWidth / 2;

                double targetOffset = center - halfWidth;

                this.FilmstripScrollViewer.ScrollToHorizontalOffset(targetOffset);
            }
            catch
            {
            }
        }

        #endregion

        #region IPage Implementation

        /// <summary>
        /// Called when the page becomes the active page.
        /// </summary>
        public void OnTransitionTo()
        {
            // set the splitter
            UserSettings.Instance.Positions["EditorPage.FilmstripSplitter"].Apply(this.MainGrid.RowDefinitions[0]);

            // bind to the selected album
            {
                // The page's DataContext, and through it ActiveAlbum, follows
                // AlbumsPage.SelectedAlbum one way.
                SetBinding(FrameworkElement.DataContextProperty, new Binding("SelectedAlbum")
                    {
                        Source = this.MainWindow.AlbumsPage,
                        Mode = BindingMode.OneWay
                    });

                // bind to AlbumType
                {
                    // The binding source is the album at this moment, so DataContext must be bound
                    // first.
                    SetBinding(AlbumTypeProperty, new Binding("AlbumType")
                    {
                        Source = this.ActiveAlbum,
                        Mode = BindingMode.OneWay
                    });
                    if (this.ActiveAlbum != null)
                    {
                        // IsDeletedAlbum is set here as well, because the AlbumType binding raises
                        // no change when the value equals the default.
                        this.IsDeletedAlbum = (this.ActiveAlbum.AlbumType == AlbumType.Deleted);
                    }
                }

                // set the active image
                LocalSection firstSection = this.ActiveAlbum.Sections[0];
                this.ActiveSection = firstSection;

                if (this.ActiveSection.Images.Count > 0)
                {
                    this.ActiveImage = firstSection.Images[0];
                }
                else
                {
                    this.ActiveImage = null;
                }

                // pre-cache small albums
                if (this.ActiveAlbum.IsPresent &&
                    this.ActiveAlbum.TotalItemCount < 25)
                {
                    this.MainWindow.ImageCache.EnqueueAlbum(this.ActiveAlbum, ImageRenditionType.WebMedium);
                }

                // Image levels are updated after bindings at DataBind priority have settled.
                this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (DummyDelegate)delegate
                {
                    this.ImageViewer.UpdateImageLevels();
                });

                this.Focus();
            }
        }

        /// <summary>
        /// Called when the page stops being the active page.
        /// </summary>
        public void OnTransitionFrom()
        {
            // save the splitter position
            UserSettings.Instance.Positions["EditorPage.FilmstripSplitter"] = new PositionData(this.MainGrid.RowDefinitions[0]);
            UserSettings.Instance.Save();

            // Pending edits are committed and saved before bindings are cleared and the image is
            // unset.
            this.CommitIncrementalTransform();
            this.Save(this.ActiveImage, false);

            BindingOperations.ClearBinding(this, EditorPage.AlbumTypeProperty);
            BindingOperations.ClearBinding(this, EditorPage.DataContextProperty);
            this.DataContext = null;
            // The image is cleared before the section. OnActiveImageChanged handles null and
            // returns before it reads the section.
            this.ActiveImage = null;
            this.ActiveSection = null;
        }

        #endregion

        #region Incremental Transform members

        /// <summary>
        /// Transforms whose parameters are adjusted incrementally
        /// </summary>
        private enum IncrementalTransform
        {
            /// Invalid transform
            Invalid = 0,

            /// Brightness/contrast adjustment
            BrightnessContrast = 1,

            /// Unsharp mask effect
            UnsharpMask = 2,
        }

        /// <summary>
        /// The incremental transform that is currently open
        /// </summary>
        private IncrementalTransform _currentIncremental;

        /// <summary>
        /// Gets a value indicating whether this instance is incremental transforming.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is incremental transforming; otherwise, <c>false</c>.
        /// </value>
        private bool AreIncrementalTransforming
        {
            get
            {
                return this._currentIncremental != IncrementalTransform.Invalid;
            }
        }

        /// <summary>
        /// Begins the incremental transform.
        /// </summary>
        /// <param name="transform">The transform.</param>
        private void BeginIncrementalTransform(IncrementalTransform transform)
        {
            this.BeginIncrementalTransform(transform, 0, 0);
        }

        /// <summary>
        /// Begins the incremental transform.
        /// </summary>
        /// <param name="transform">The transform.</param>
        /// <param name="defaultValue1">The default value1.</param>
        /// <param name="defaultValue2">The default value2.</param>
        private void BeginIncrementalTransform(IncrementalTransform transform, int defaultValue1, int defaultValue2)
        {
            // Starting the same kind of incremental transform again only updates the open action's
            // parameters, so repeated clicks on + or - never stack extra actions.
            if (this._currentIncremental == transform)
            {
                this.UpdateIncrementalTransform(defaultValue1, defaultValue2);
                return;
            }
            else if (this._currentIncremental != IncrementalTransform.Invalid)
            {
                // A different kind of incremental transform is committed first, so at most one
                // incremental action is open at a time.
                this.CommitIncrementalTransform();
            }

            this._currentIncremental = transform;
            CommandManager.InvalidateRequerySuggested();

            TransformType transformType;

            switch (transform)
            {
                case IncrementalTransform.BrightnessContrast:
                    transformType = TransformType.BeginIncremental;
                    break;
                case IncrementalTransform.UnsharpMask:
                    transformType = TransformType.UnsharpMask;
                    break;
                default:
                    transformType = TransformType.BeginIncremental;
                    break;
            }

            // The graph is flagged as incremental before the push, so the action pushed next is
            // treated as the adjustable one.
            this.CurrentGraph.IsIncrementalActive = true;
            this.CurrentGraph.Push(new TransformAction(transformType, defaultValue1, defaultValue2));
        }

        /// <summary>
        /// Reopens the incremental transform.
        /// </summary>
        /// <param name="action">The action.</param>
        private void ReopenIncrementalTransform(TransformAction action)
        {
            // An already open incremental transform is never replaced here.
            if (this._currentIncremental != IncrementalTransform.Invalid)
            {
                return;
            }

            CommandManager.InvalidateRequerySuggested();

            // BeginIncremental actions and any other type fall to the brightness/contrast case.
            // Only UnsharpMask is told apart.
            switch (action.TransformType)
            {
                default:
                    this.BrightnessSlider.Value = action.Parameter;
                    this.ContrastSlider.Value = action.Parameter2;
                    this._currentIncremental = IncrementalTransform.BrightnessContrast;
                    break;
                case TransformType.UnsharpMask:
                    this.UnsharpValue.Value = action.Parameter2;
                    this._currentIncremental = IncrementalTransform.UnsharpMask;
                    break;
            }
        }

        /// <summary>
        /// Cancels the incremental transform.
        /// </summary>
        private void CancelIncrementalTransform()
        {
            if (this._currentIncremental == IncrementalTransform.Invalid)
            {
                return;
            }

            // The state is cleared before FinishIncrementalTransform resets the sliders. The
            // slider ValueChanged handlers then reach UpdateIncrementalTransform while no
            // transform is open and return early, so the reset values are never written into the
            // action on the graph.
            IncrementalTransform prev = this._currentIncremental;
            this._currentIncremental = IncrementalTransform.Invalid;
            CommandManager.InvalidateRequerySuggested();

            this.FinishIncrementalTransform(prev);
            // Cancelling removes the action that BeginIncrementalTransform pushed. Committing
            // leaves it in place.
            this.CurrentGraph.Pop();
        }

        /// <summary>
        /// Commits the incremental transform.
        /// </summary>
        private void CommitIncrementalTransform()
        {
            if (this._currentIncremental == IncrementalTransform.Invalid)
            {
                return;
            }

            // As with cancelling, the state is cleared first so that resetting the sliders cannot
            // overwrite the action's committed parameters. Unlike cancel, the action stays on the
            // graph.
            IncrementalTransform prev = this._currentIncremental;
            this._currentIncremental = IncrementalTransform.Invalid;
            CommandManager.InvalidateRequerySuggested();

            this.FinishIncrementalTransform(prev);
        }

        /// <summary>
        /// Finishes the incremental transform.
        /// </summary>
        /// <param name="transform">The transform.</param>
        private void FinishIncrementalTransform(IncrementalTransform transform)
        {
            this.CurrentGraph.IsIncrementalActive = false;

            switch (transform)
            {
                case IncrementalTransform.BrightnessContrast:
                    // Closing brightness/contrast puts both sliders back at 0. Closing unsharp
                    // mask puts its slider back at 50.
                    this.BrightnessSlider.Value = 0;
                    this.ContrastSlider.Value = 0;
                    break;
                case IncrementalTransform.UnsharpMask:
                    this.UnsharpValue.Value = 50;
                    break;
            }
        }

        /// <summary>
        /// Updates the incremental transform.
        /// </summary>
        /// <param name="parameter1">The parameter1.</param>
        /// <param name="parameter2">The parameter2.</param>
        private void UpdateIncrementalTransform(int parameter1, int parameter2)
        {
            if (this._currentIncremental == IncrementalTransform.Invalid)
            {
                return;
            }

            // With no active image or no renditions, there is nothing to render, so slider moves
            // are ignored.
            if (this.ActiveImage == null || this.ActiveImage.Renditions.Count == 0)
            {
                return;
            }

            TransformAction last = this.CurrentGraph.Peek();
            if (last == null)
            {
                return;
            }

            // if the params are already correct, exit
            if (last.Parameter == parameter1 && last.Parameter2 == parameter2)
            {
                return;
            }

            // The top action is changed in place instead of pushing a new one, so dragging a
            // slider leaves one undo step.
            last.Parameter = parameter1;
            last.Parameter2 = parameter2;

            this.CurrentGraph.InvalidateLast(true);
            this.CurrentGraph.OnChanged();
            System.GC.Collect(3);
        }

        #region Brightness/Contrast helpers

        /// <summary>
        /// Handles the Click event of the BrightnessDown control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessDown_Click(object sender, RoutedEventArgs e)
        {
            // The value moves by the slider's LargeChange, which is 5, and the slider keeps it
            // within -100 to 100. For example, 98 + 5 becomes 100.
            this.BrightnessSlider.Value -= this.BrightnessSlider.LargeChange;
            // Begin either opens a brightness/contrast action with these values or updates the one
            // already open.
            this.BeginIncrementalTransform(IncrementalTransform.BrightnessContrast, (int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the Click event of the BrightnessUp control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessUp_Click(object sender, RoutedEventArgs e)
        {
            this.BrightnessSlider.Value += this.BrightnessSlider.LargeChange;
            this.BeginIncrementalTransform(IncrementalTransform.BrightnessContrast, (int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the ValueChanged event of the BrightnessSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessSlider_ValueChanged(object sender, RoutedEventArgs e)
        {
            // Slider changes only update an action that is already open. Opening happens on mouse
            // capture or on the +/- buttons.
            this.UpdateIncrementalTransform((int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the GotMouseCapture event of the BrightnessSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessSlider_GotMouseCapture(object sender, MouseEventArgs e)
        {
            this.BeginIncrementalTransform(IncrementalTransform.BrightnessContrast, (int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the LostMouseCapture event of the BrightnessSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Handles the GotKeyboardFocus event of the BrightnessSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessSlider_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the LostKeyboardFocus event of the BrightnessSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessSlider_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the KeyDown event of the BrightnessSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape drops the open adjustment. The slider is disabled and re-enabled on a
                // later dispatcher turn, and the key is marked handled so it does not also trigger
                // BackToAlbums.
                this.CancelIncrementalTransform();

                this.BrightnessSlider.IsEnabled = false;

                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, (DummyDelegate)delegate
                {
                    this.BrightnessSlider.IsEnabled = true;
                });

                e.Handled = true;
            }
        }
        #endregion

        #region Contrast helpers

        /// <summary>
        /// Handles the Click event of the ContrastDown control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastDown_Click(object sender, RoutedEventArgs e)
        {
            this.ContrastSlider.Value -= this.ContrastSlider.LargeChange;
            this.BeginIncrementalTransform(IncrementalTransform.BrightnessContrast, (int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the Click event of the ContrastUp control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastUp_Click(object sender, RoutedEventArgs e)
        {
            this.ContrastSlider.Value += this.ContrastSlider.LargeChange;
            this.BeginIncrementalTransform(IncrementalTransform.BrightnessContrast, (int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the ValueChanged event of the ContrastSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastSlider_ValueChanged(object sender, RoutedEventArgs e)
        {
            this.UpdateIncrementalTransform((int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the GotMouseCapture event of the ContrastSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastSlider_GotMouseCapture(object sender, MouseEventArgs e)
        {
            this.BeginIncrementalTransform(IncrementalTransform.BrightnessContrast, (int)Math.Round(this.BrightnessSlider.Value), (int)Math.Round(this.ContrastSlider.Value));
        }

        /// <summary>
        /// Handles the LostMouseCapture event of the ContrastSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Handles the GotKeyboardFocus event of the ContrastSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastSlider_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the LostKeyboardFocus event of the ContrastSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastSlider_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the KeyDown event of the ContrastSlider control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ContrastSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.CancelIncrementalTransform();

                this.ContrastSlider.IsEnabled = false;

                this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (DummyDelegate)delegate
                {
                    this.ContrastSlider.IsEnabled = true;
                });

                e.Handled = true;
            }
        }
        #endregion

        #endregion

        #region Delegates

        /// <summary>
        /// A delegate taking no arguments
        /// </summary>
        private delegate void DummyDelegate();

        /// <summary>
        /// Delegate for OnCurrentGraphChangedInternal
        /// </summary>
        /// <param name="tmp">The editor page.</param>
        /// <param name="args">The args.</param>
        private delegate void OnCurrentGraphChangedInternalDelegate(EditorPage tmp, DependencyPropertyChangedEventArgs args);

        /// <summary>
        /// Delegate for SetActiveImage
        /// </summary>
        /// <param name="image">The image.</param>
        private delegate void SetActiveImageDelegate(LocalImage image);

        #endregion
    }
}
