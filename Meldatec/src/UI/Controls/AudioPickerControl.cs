/*
 * Lets the user choose slideshow music for an album and for each of its sections. When the
 * DataContext is a LocalAlbum and AudioClips is set, Setup wraps the album in an AudioPickerAlbum
 * and each section in an AudioPickerSection, turning stored clip IDs into clip objects. The
 * commands open the music library, preview a chosen clip, or open a selection dialog, and they
 * change only these wrappers. ApplyAlbumChanges and ApplySectionChanges later copy the choices
 * back to the model as clip IDs. The _settingUp flag keeps the "use same" checkbox handlers from
 * rewriting every section while code itself sets that checkbox.
 */
namespace Meldatec.UI.Controls
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Drawing.Imaging;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Interop;

	using Meldatec.ObjectModel;
	using Meldatec.Collections;
	using Meldatec.Backend;
	using Meldatec.UI.Dialogs;
	
	/// <summary>
	/// Holds an album and the clip chosen for it as dependency properties, so bindings update when
	/// the choice changes. The constructor turns the album's stored clip ID into a clip object.
	/// </summary>
	public class AudioPickerAlbum : DependencyObject
	{
		public static readonly DependencyProperty AlbumProperty = DependencyProperty.Register("Album", typeof(LocalAlbum), typeof(AudioPickerAlbum), new UIPropertyMetadata(null));
		public LocalAlbum Album
		{
			get { return (LocalAlbum)GetValue(AlbumProperty); }
			set { SetValue(AlbumProperty, value); }
		}

		public static readonly DependencyProperty AudioClipProperty = DependencyProperty.Register("AudioClip", typeof(LocalAudioClip), typeof(AudioPickerAlbum), new UIPropertyMetadata(null));
		public LocalAudioClip AudioClip
		{
			get { return (LocalAudioClip)GetValue(AudioClipProperty); }
			set { SetValue(AudioClipProperty, value); }
		}

		public AudioPickerAlbum(LocalAlbum album, IEnumerable<LocalAudioClip> clips)
		{
			Album = album;
			// AudioClip stays null when no ID is stored. It is also null when the stored ID
			// matches no clip in the list, even though the album still holds that ID.
			if (album.SlideshowAudioClipID.HasValue == true)
			{
				AudioClip = AudioPickerControl.GetAudioClip(clips, album.SlideshowAudioClipID.Value);
			}
		}
	}
	
	/// <summary>
	/// A section paired with the shared album wrapper, plus the section's own clip and its inherit
	/// flag. The section row's preview and choose logic reads the album wrapper's clip from here.
	/// </summary>
	public class AudioPickerSection : DependencyObject
	{
		public static readonly DependencyProperty AlbumProperty = DependencyProperty.Register("Album", typeof(AudioPickerAlbum), typeof(AudioPickerSection), new UIPropertyMetadata(null));
		public AudioPickerAlbum Album
		{
			get { return (AudioPickerAlbum)GetValue(AlbumProperty); }
			set { SetValue(AlbumProperty, value); }
		}

		public static readonly DependencyProperty SectionProperty = DependencyProperty.Register("Section", typeof(LocalSection), typeof(AudioPickerSection), new UIPropertyMetadata(null));
		public LocalSection Section
		{
			get { return (LocalSection)GetValue(SectionProperty); }
			set { SetValue(SectionProperty, value); }
		}

		public static readonly DependencyProperty AudioClipProperty = DependencyProperty.Register("AudioClip", typeof(LocalAudioClip), typeof(AudioPickerSection), new UIPropertyMetadata(null));
		public LocalAudioClip AudioClip
		{
			get { return (LocalAudioClip)GetValue(AudioClipProperty); }
			set { SetValue(AudioClipProperty, value); }
		}

		public static readonly DependencyProperty InheritProperty = DependencyProperty.Register("Inherit", typeof(bool), typeof(AudioPickerSection), new UIPropertyMetadata(false));
		public bool Inherit
		{
			get { return (bool)GetValue(InheritProperty); }
			set { SetValue(InheritProperty, value); }
		}

		public AudioPickerSection(AudioPickerAlbum album, LocalSection section, IEnumerable<LocalAudioClip> clips)
		{
			Album = album;
			Section = section;
			if (section.SlideshowAudioClipID.HasValue == true)
			{
				AudioClip = AudioPickerControl.GetAudioClip(clips, section.SlideshowAudioClipID.Value);
			}
			// Inherit is copied separately from the clip lookup, so a section can start with
			// Inherit true and a resolved clip at the same time.
			Inherit = section.InheritAlbumAudio;
		}
	}

	/// <summary>
	/// Interaction logic for AudioPickerControl.xaml
	/// </summary>
	public partial class AudioPickerControl : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Passed to the preview call and to the selection dialog. Nothing in this class assigns
		/// it.
		/// </summary>
		public Cache Cache;

		public static readonly RoutedUICommand MusicLibraryCommand;
		public static readonly RoutedUICommand PreviewCommand;
		public static readonly RoutedUICommand ChooseCommand;

		/// <summary>
		/// AudioClips gets a change callback that runs Setup again. Only assigning a new collection
		/// fires it; adding to or removing from the existing collection does not.
		/// </summary>
		static AudioPickerControl()
		{
			AudioClipsProperty = DependencyProperty.Register("AudioClips", typeof(SynchronizedObservableCollection<LocalAudioClip>), typeof(AudioPickerControl), new UIPropertyMetadata(null, new PropertyChangedCallback(OnAudioClipsChanged)));
			PickerAlbumProperty = DependencyProperty.Register("PickerAlbum", typeof(AudioPickerAlbum), typeof(AudioPickerControl), new UIPropertyMetadata(null));
			PickerSectionsProperty = DependencyProperty.Register("PickerSections", typeof(SynchronizedObservableCollection<AudioPickerSection>), typeof(AudioPickerControl), new UIPropertyMetadata(null));
			
			MusicLibraryCommand = new RoutedUICommand("Add tracks to your music library", "MusicLibraryCommand", typeof(AudioPickerControl));
			PreviewCommand = new RoutedUICommand("Preview the currently selected music", "PreviewCommand", typeof(AudioPickerControl));
			ChooseCommand = new RoutedUICommand("Pick music to play in the slideshow", "ChooseCommand", typeof(AudioPickerControl));
		}
		
		/// <summary>
		/// PickerSections is created before InitializeComponent and is never null afterwards here.
		/// Setup and the DataContext handler call Clear on it without a null check.
		/// </summary>
		public AudioPickerControl()
		{
			PickerSections = new SynchronizedObservableCollection<AudioPickerSection>();
			InitializeComponent();
			
			this.CommandBindings.Add(new CommandBinding(MusicLibraryCommand, new ExecutedRoutedEventHandler(MusicLibraryCommand_Executed)));
			this.CommandBindings.Add(new CommandBinding(PreviewCommand, new ExecutedRoutedEventHandler(PreviewCommand_Executed), new CanExecuteRoutedEventHandler(PreviewCommand_CanExecute)));
			this.CommandBindings.Add(new CommandBinding(ChooseCommand, new ExecutedRoutedEventHandler(ChooseCommand_Executed), new CanExecuteRoutedEventHandler(ChooseCommand_CanExecute)));

			this.Loaded += this.AudioPickerControl_Loaded;
			this.Unloaded += this.AudioPickerControl_Unloaded;
			this.DataContextChanged += this.AudioPickerControl_DataContextChanged;
		}
		
		private void AudioPickerControl_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void AudioPickerControl_Unloaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Any DataContext that is not a LocalAlbum, null included, empties the picker. An album
		/// context runs Setup, which still needs AudioClips.
		/// </summary>
		private void AudioPickerControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			LocalAlbum album = this.DataContext as LocalAlbum;
			
			if (album == null)
			{
				PickerAlbum = null;
				PickerSections.Clear();
				return;
			}
			
			Setup();
		}
		
		/// <summary>
		/// Rebuilds the wrappers from the current album and clip list, and empties them if either
		/// is missing. The checkbox ends up checked only when every section inherits. For example,
		/// with three sections where one has InheritAlbumAudio false, it is unchecked; with zero
		/// sections it is checked.
		/// </summary>
		public void Setup()
		{
			if (AudioClips == null)
			{
				PickerAlbum = null;
				PickerSections.Clear();
				return;
			}

			// Set before UseSameCheckBox changes, so UseSame_Checked and UseSame_Unchecked return
			// at once and leave the new section wrappers as loaded.
			_settingUp = true;

			LocalAlbum album = this.DataContext as LocalAlbum;
			if (album == null)
			{
				PickerAlbum = null;
				PickerSections.Clear();
				_settingUp = false;
				return;
			}
			
			// A fresh wrapper replaces the old one, so choices not yet applied to the album are
			// dropped.
			PickerAlbum = new AudioPickerAlbum(album, AudioClips);
			
			PickerSections.Clear();
			
			bool inherit = true;
			foreach (LocalSection section in album.Sections)
			{
				AudioPickerSection pickerSection = new AudioPickerSection(PickerAlbum, section, AudioClips);
				if (pickerSection.Inherit == false)
				{
					inherit = false;
				}
				PickerSections.Add(pickerSection);
			}
			
			UseSameCheckBox.IsChecked = inherit;
			
			_settingUp = false;
		}

		/// <summary>
		/// Linear search that returns the first clip whose UniqueID matches, or null when none
		/// does.
		/// </summary>
		public static LocalAudioClip GetAudioClip(IEnumerable<LocalAudioClip> clips, long uniqueAudioClipId)
		{
			foreach (LocalAudioClip clip in clips)
			{
				if (clip.UniqueID == uniqueAudioClipId)
				{
					return clip;
				}
			}
			
			return null;
		}

		public static readonly DependencyProperty AudioClipsProperty;
		public SynchronizedObservableCollection<LocalAudioClip> AudioClips
		{
			get { return (SynchronizedObservableCollection<LocalAudioClip>)this.GetValue(AudioClipsProperty); }
			set { this.SetValue(AudioClipsProperty, value); }
		}

		private static void OnAudioClipsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			AudioPickerControl control = sender as AudioPickerControl;
			if (control != null)
			{
				control.Setup();
			}
		}

		public static readonly DependencyProperty PickerAlbumProperty;
		public AudioPickerAlbum PickerAlbum
		{
			get { return (AudioPickerAlbum)this.GetValue(PickerAlbumProperty); }
			set { this.SetValue(PickerAlbumProperty, value); }
		}

		public static readonly DependencyProperty PickerSectionsProperty;
		public SynchronizedObservableCollection<AudioPickerSection> PickerSections
		{
			get { return (SynchronizedObservableCollection<AudioPickerSection>)this.GetValue(PickerSectionsProperty); }
			set { this.SetValue(PickerSectionsProperty, value); }
		}

		/// <summary>
		/// The music library dialog's ShowDialog takes a Windows Forms IWin32Window, so the WPF
		/// main window's handle is wrapped as its owner. Once it closes, the current choices are
		/// checked against AudioClips, because clips may have been removed.
		/// </summary>
		private void MusicLibraryCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			
			MainWindow main = MainWindow.FindMainWindow();
			System.Windows.Forms.IWin32Window mainWindow = System.Windows.Forms.NativeWindow.FromHandle((new WindowInteropHelper(main)).Handle);
			
			Meldatec.UI.Dialogs.MusicLibrary.MusicLibrary dialog = new Meldatec.UI.Dialogs.MusicLibrary.MusicLibrary(main.Cache);
			dialog.ShowDialog(mainWindow);

			if (PickerAlbum != null)
			{
				// NOTE: If they removed the audio clip out from under us, we need to get rid of the audio clip on the GUI
				//       Sadly, the GUI never seems to respond if we change odd things in the clips list.
				//       We win by keeping some link/ref to the currently chosen audio clip, and then setting audioClip from
				//       non-null to null, and then back to the desired non-null value.
				if (PickerAlbum.AudioClip != null)
				{
					if (this.AudioClips.Contains(PickerAlbum.AudioClip) == false)
					{
						PickerAlbum.AudioClip = null;
					}
					else
					{
						LocalAudioClip temp = PickerAlbum.AudioClip;
						PickerAlbum.AudioClip = null;
						PickerAlbum.AudioClip = temp;
					}
				}
				
				if (PickerSections != null)
				{
					foreach (AudioPickerSection section in PickerSections)
					{
						if (section.AudioClip != null)
						{
							// A section whose clip was removed also goes back to inheriting, so it
							// falls back to the album's music. The album itself just ends up with
							// no music.
							if (this.AudioClips.Contains(section.AudioClip) == false)
							{
								section.AudioClip = null;
								section.Inherit = true;
							}
							else
							{
								LocalAudioClip temp = section.AudioClip;
								section.AudioClip = null;
								section.AudioClip = temp;
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// CanExecute starts false, so each early return leaves preview disabled. The DataContext
		/// of the element that raised the command tells an album row from a section row. An album
		/// clip with no ServiceID can always be previewed; one with a ServiceID also needs
		/// Connectivity.IsOnlineFast. A section row needs its own clip and no inheritance; it has
		/// no connectivity check.
		/// </summary>
		private void PreviewCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = true;
			
			AudioPickerAlbum album = this.PickerAlbum;
			
			if (album == null)
			{
				return;
			}
			
			FrameworkElement visual = e.OriginalSource as FrameworkElement;
			if (visual == null)
			{
				return;
			}
			
			if (visual.DataContext is LocalAlbum)
			{
				if (album.AudioClip == null)
				{
					e.CanExecute = false;
				}
				else if (album.AudioClip.ServiceID.HasValue == false)
				{
					e.CanExecute = true;
				}
				else if (Connectivity.IsOnlineFast == true)
				{
					e.CanExecute = true;
				}
				else
				{
					e.CanExecute = false;
				}
			}
			else if (visual.DataContext is AudioPickerSection)
			{
				AudioPickerSection section = visual.DataContext as AudioPickerSection;
				if (section == null)
				{
					return;
				}
				
				if (section.AudioClip == null)
				{
					e.CanExecute = false;
				}
				else if (section.Inherit == true)
				{
					e.CanExecute = false;
				}
				else
				{
					e.CanExecute = true;
				}
			}
		}

		/// <summary>
		/// Relies on PreviewCommand_CanExecute having confirmed a clip exists. OriginalSource and
		/// PickerAlbum are dereferenced without checks.
		/// </summary>
		private void PreviewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			
			FrameworkElement visual = e.OriginalSource as FrameworkElement;
			
			if (visual.DataContext is LocalAlbum)
			{
				AudioPickerAlbum album = this.PickerAlbum;
				LocalAudioClip audioClip = album.AudioClip;
				CommonCommands.PreviewAudioClip(this.Cache, MainWindow.FindMainWindow(), audioClip);
			}
			else if (visual.DataContext is AudioPickerSection)
			{
				AudioPickerSection section = visual.DataContext as AudioPickerSection;
				LocalAudioClip audioClip = section.AudioClip;
				CommonCommands.PreviewAudioClip(this.Cache, MainWindow.FindMainWindow(), audioClip);
			}
		}

		/// <summary>
		/// Enabled for any album or section row once PickerAlbum exists. Other sources leave
		/// CanExecute false.
		/// </summary>
		private void ChooseCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = true;
			
			if (PickerAlbum == null)
			{
				return;
			}
			
			FrameworkElement visual = e.OriginalSource as FrameworkElement;
			if (visual == null)
			{
				return;
			}
			
			if (visual.DataContext is LocalAlbum)
			{
				e.CanExecute = true;
			}
			else if (visual.DataContext is AudioPickerSection)
			{
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Sets up the dialog from the current album or section state. Results are written back
		/// only when ShowDialog returns true.
		/// </summary>
		private void ChooseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			
			AudioSelectionDialog dialog = new Meldatec.UI.Dialogs.AudioSelectionDialog(this.Cache);
			dialog.AudioClips = this.AudioClips;
			dialog.Owner = MainWindow.FindMainWindow();
			
			FrameworkElement visual = e.OriginalSource as FrameworkElement;
			
			if (visual.DataContext is LocalAlbum)
			{
				AudioPickerAlbum album = this.PickerAlbum;
				
				dialog.PromptText = "Please select the music options for the album:";
				dialog.AllowInherit = false;
				dialog.AllowNone = true;
				dialog.AllowSelection = true;
				if (album.AudioClip == null)
				{
					dialog.UseNone = true;
					dialog.PreselectedAudioClip = null;
				}
				else
				{
					dialog.UseSelected = true;
					dialog.PreselectedAudioClip = album.AudioClip;
				}
			}
			else if (visual.DataContext is AudioPickerSection)
			{
				AudioPickerSection section = visual.DataContext as AudioPickerSection;

				dialog.PromptText = "Please select the music options for the section:";
				dialog.AllowInherit = true;
				dialog.AllowNone = true;
				dialog.AllowSelection = true;
				if (section.Inherit == true)
				{
					// An inheriting section preselects the album's clip, so the dialog shows the
					// music that section would play.
					dialog.InheritAudio = true;
					dialog.PreselectedAudioClip = this.PickerAlbum.AudioClip;
				}
				else if (section.AudioClip == null)
				{
					dialog.UseNone = true;
					dialog.PreselectedAudioClip = null;
				}
				else
				{
					dialog.UseSelected = true;
					dialog.PreselectedAudioClip = section.AudioClip;
				}
			}

			if (dialog.ShowDialog() == true)
			{
				if (visual.DataContext is LocalAlbum)
				{
					AudioPickerAlbum album = this.PickerAlbum;
					
					if (dialog.UseNone == true)
					{
						album.AudioClip = null;
					}
					else
					{
						album.AudioClip = dialog.SelectedAudioClip;
					}
				}
				else if (visual.DataContext is AudioPickerSection)
				{
					AudioPickerSection section = visual.DataContext as AudioPickerSection;
					
					// Inherit comes from the dialog first, and an inheriting section drops its own
					// clip. For example, if the user picks inherit on a section that had clip A,
					// it ends with Inherit true and AudioClip null.
					section.Inherit = dialog.InheritAudio;
					if (section.Inherit == true)
					{
						section.AudioClip = null;
					}
					else
					{
						if (dialog.UseNone == true)
						{
							section.AudioClip = null;
						}
						else
						{
							section.AudioClip = dialog.SelectedAudioClip;
						}
						// Choosing music of its own for any section, including none, unchecks "use
						// same". The flag stops UseSame_Unchecked from copying the album's clip
						// over every section, including the one just chosen.
						_settingUp = true;
						this.UseSameCheckBox.IsChecked = false;
						_settingUp = false;
					}
				}
			}
		}
		
		/// <summary>
		/// Writes the album choice back as an ID. If nothing is stored and nothing is chosen, the
		/// album is left untouched; otherwise the ID becomes the chosen clip's UniqueID or null.
		/// For example, a stored 42 with no chosen clip becomes null. PickerAlbum is used without a
		/// check, so it needs an earlier Setup that built one.
		/// </summary>
		public void ApplyAlbumChanges(LocalAlbum album)
		{
			if (album.SlideshowAudioClipID.HasValue == false)
			{
				if (PickerAlbum.AudioClip == null)
				{
					return;
				}
				album.SlideshowAudioClipID = PickerAlbum.AudioClip.UniqueID;
			}
			else
			{
				if (PickerAlbum.AudioClip == null)
				{
					album.SlideshowAudioClipID = null;
				}
				else
				{
					album.SlideshowAudioClipID = PickerAlbum.AudioClip.UniqueID;
				}
			}
		}
		
		/// <summary>
		/// Finds the wrapper whose Section == the given section and merges it back. If both sides
		/// inherit, nothing changes. If the model inherits but the picker does not, inheritance is
		/// turned off and the picker's clip ID, or null, is stored. If the picker inherits, the
		/// model is set to inherit. Otherwise the stored ID follows the picker's clip. A section
		/// with no matching wrapper is left unchanged.
		/// </summary>
		public void ApplySectionChanges(LocalSection section)
		{
			foreach (AudioPickerSection pickerSection in PickerSections)
			{
				if (pickerSection.Section == section)
				{
					if (section.InheritAlbumAudio == true)
					{
						if (pickerSection.Inherit == true)
						{
							break;
						}
						else
						{
							section.InheritAlbumAudio = false;
							section.SlideshowAudioClipID = (pickerSection.AudioClip != null) ? (long?)pickerSection.AudioClip.UniqueID : null;
						}
					}
					else if (pickerSection.Inherit == true)
					{
						// Switching to inherit leaves the stored SlideshowAudioClipID as it was.
						section.InheritAlbumAudio = true;
					}
					else
					{
						if (section.SlideshowAudioClipID.HasValue == false)
						{
							if (pickerSection.AudioClip == null)
							{
								break;
							}
							section.SlideshowAudioClipID = pickerSection.AudioClip.UniqueID;
						}
						else
						{
							if (pickerSection.AudioClip == null)
							{
								section.SlideshowAudioClipID = null;
							}
							else
							{
								section.SlideshowAudioClipID = (pickerSection.AudioClip != null) ? (long?)pickerSection.AudioClip.UniqueID : null;
							}
						}
					}
					break;
				}
			}
		}
		
		/// <summary>
		/// Checking "use same" makes every section inherit and drop its own clip. It is skipped
		/// while code is setting the box.
		/// </summary>
		private void UseSame_Checked(object sender, RoutedEventArgs e)
		{
			if (_settingUp == true)
			{
				return;
			}
			
			foreach (AudioPickerSection section in PickerSections)
			{
				section.Inherit = true;
				section.AudioClip = null;
			}
		}

		/// <summary>
		/// Unchecking gives every section the album's current clip as its own. Playback is
		/// unchanged at first, but each section can now be changed alone. PickerAlbum is
		/// dereferenced here.
		/// </summary>
		private void UseSame_Unchecked(object sender, RoutedEventArgs e)
		{
			if (_settingUp == true)
			{
				return;
			}
			
			foreach (AudioPickerSection section in PickerSections)
			{
				section.Inherit = false;
				section.AudioClip = PickerAlbum.AudioClip;
			}
		}
		
		/// <summary>
		/// True only while Setup or ChooseCommand_Executed changes UseSameCheckBox itself.
		/// </summary>
		private bool _settingUp;
	}
}
