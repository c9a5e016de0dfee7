/*
 * An inline editor for a section's description. Turning IsEditing on copies the bound
 * LocalSection's description into the text box and then focuses it. Saving writes a changed
 * description through an UpdateContext and the main window's cache, then leaves edit mode. A save
 * can come from the save button, from Save(), or from the text box losing focus to something
 * outside the control. Cancel only leaves edit mode.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Pages.Albums
{
	public partial class SectionEditControl
	{
		public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register("IsEditing", typeof(bool), typeof(SectionEditControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None, OnIsEditingChanged));
	    public AlbumsPage AlbumsPage;

        public SectionEditControl()
        {
            InitializeComponent();
        }

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

		private static void OnIsEditingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var control = sender as SectionEditControl;
			if (control != null)
			{
				
                // Raised on every change of IsEditing, in either direction, before any text is
                // loaded.
                control.IsEditingChanged(control, EventArgs.Empty);
				
				if (control.IsEditing)
				{
                    var section = (LocalSection)control.DataContext;
                    if (section == null) return;
                    
                    control.DescriptionTextBox.Text = section.Description;

					// Focus is deferred until the dispatcher is idle, after pending layout and
					// render work.
					control.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (DummyDelegate)delegate
					{
						control.DescriptionTextBox.Focus();
					});
				}
			}
		}
	    
        public event EventHandler IsEditingChanged;

        public void Save() {
			SaveButton_Click(this, null);
		}
		
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsEditing) return;

            var section = (LocalSection)DataContext;
            if (section == null) return;

            var description = DescriptionTextBox.Text;
            // Empty text is stored as null, so a null description with an empty box counts as
            // unchanged.
            if (String.IsNullOrEmpty(description)) description = null;

            var changed = (section.Description != description);
            
			if (changed)
					using (var context = new UpdateContext(section))
					{
						if (changed) section.Description = description;
						AlbumsPage.MainWindow.Cache.UpdateSection(section, context.Changes.ToArray());
					}
            // Edit mode ends whether or not anything was saved.
            IsEditing = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsEditing = false;
        }

        private delegate void DummyDelegate();

        private void DescriptionTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus moving to the Save or Cancel button inside this control does not save, so
            // Cancel can still discard the edit.
            if (IsKeyboardFocusWithin) return;
            
            Save();
        }
	}
}
