namespace Meldatec.UI.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for the flyout panel.
    /// </summary>
    public partial class FlyoutPanel : ItemsControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the FlyoutPanel class.
        /// </summary>
        public FlyoutPanel()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(FlyoutPanel_Loaded);
        }
        #endregion Constructor

        #region Event Handlers

        private void FlyoutPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded so FindResource can reach resources through the tree. A missing key
            // makes FindResource throw.
            Style _flyoutStyle = this.FindResource("FlyoutButton") as Style;
            // Every item must be a Button, or the cast in this loop throws.
            foreach (Button button in   this.Items)
            {
                button.Style = _flyoutStyle;
            }
        }
        #endregion Event Handlers
    }
}
