/*
 * Offers three radio choices, inherit, none or a track from the list, and the caller can hide any
 * of them. Before showing the dialog, the caller fills AudioClips, the prompt, the Allow flags,
 * the starting radio state and PreselectedAudioClip. After it closes, the caller reads
 * InheritAudio, UseNone, UseSelected and SelectedAudioClip. Preview plays the selected track
 * through CommonCommands.PreviewAudioClip with the cache given to the constructor, and OK is
 * enabled only once the checked choice is complete.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Meldatec.Collections;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// Chooses the slideshow music of an album or section: the album's music (inherit), none,
	/// or one track of the music library. The caller says which choices are offered.
	/// </summary>
	public partial class AudioSelectionDialog : Window
	{
		/// <summary>
		/// Used only by Preview. The parameterless constructor leaves it null.
		/// </summary>
		private Cache _cache;

		public static readonly RoutedUICommand PreviewCommand = new RoutedUICommand( "Listen to the selected track", "PreviewCommand", typeof( AudioSelectionDialog ) );
		public static readonly RoutedUICommand OkCommand = new RoutedUICommand( "Use the chosen music", "OkCommand", typeof( AudioSelectionDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Close without changes", "CancelCommand", typeof( AudioSelectionDialog ) );

		public AudioSelectionDialog()
		{
			this.InitializeComponent();

			this.CommandBindings.Add( new CommandBinding( AudioSelectionDialog.PreviewCommand, this.PreviewCommand_Executed, this.PreviewCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( AudioSelectionDialog.OkCommand, this.OkCommand_Executed, this.OkCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( AudioSelectionDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		public AudioSelectionDialog( Cache cache )
			: this()
		{
			_cache = cache;
		}

		public SynchronizedObservableCollection<LocalAudioClip> AudioClips
		{
			// Gives null when the list was given any other kind of source.
			get { return this.ClipsListBox.ItemsSource as SynchronizedObservableCollection<LocalAudioClip>; }
			set { this.ClipsListBox.ItemsSource = value; }
		}

		public string PromptText
		{
			get { return this.PromptTextBlock.Text; }
			set { this.PromptTextBlock.Text = value; }
		}

		public bool AllowInherit
		{
			get { return this.InheritRadioButton.Visibility == Visibility.Visible; }
			// Collapsed rather than hidden, so a withheld choice takes no space in the layout.
			set { this.InheritRadioButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public bool AllowNone
		{
			get { return this.NoneRadioButton.Visibility == Visibility.Visible; }
			set { this.NoneRadioButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public bool AllowSelection
		{
			get { return this.SelectedRadioButton.Visibility == Visibility.Visible; }
			set
			{
				this.SelectedRadioButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				// The track list is shown or hidden together with its radio button, since it
				// serves only that choice.
				this.ClipsListBox.Visibility = this.SelectedRadioButton.Visibility;
			}
		}

		public bool InheritAudio
		{
			// IsChecked is a nullable bool, and comparing with true counts null as unchecked.
			get { return this.InheritRadioButton.IsChecked == true; }
			set { this.InheritRadioButton.IsChecked = value; }
		}

		public bool UseNone
		{
			get { return this.NoneRadioButton.IsChecked == true; }
			set { this.NoneRadioButton.IsChecked = value; }
		}

		public bool UseSelected
		{
			get { return this.SelectedRadioButton.IsChecked == true; }
			set { this.SelectedRadioButton.IsChecked = value; }
		}

		/// <summary>The track selected in the list when the dialog opens.</summary>
		public LocalAudioClip PreselectedAudioClip
		{
			// Reads the same list selection as SelectedAudioClip. Only the setter, which also
			// scrolls, differs.
			get { return this.ClipsListBox.SelectedItem as LocalAudioClip; }
			set
			{
				this.ClipsListBox.SelectedItem = value;
				// A null value clears the selection without scrolling.
				if (value != null)
					this.ClipsListBox.ScrollIntoView( value );
			}
		}

		public LocalAudioClip SelectedAudioClip
		{
			// Not cleared when another choice is checked. UseSelected tells whether the selection
			// applies.
			get { return this.ClipsListBox.SelectedItem as LocalAudioClip; }
		}

		private void PreviewCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			e.CanExecute = this.SelectedAudioClip != null;
		}

		private void PreviewCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			CommonCommands.PreviewAudioClip( _cache, this, this.SelectedAudioClip );
		}

		private void OkCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// A track must be chosen before "Play this track" can be kept.
			e.CanExecute = this.InheritAudio || this.UseNone || (this.UseSelected && this.SelectedAudioClip != null);
		}

		private void OkCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			// The choice stays in the radio buttons and list for the caller to read after the
			// dialog returns true.
			this.DialogResult = true;
			this.Close();
		}

		private void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.DialogResult = false;
			this.Close();
		}
	}
}
