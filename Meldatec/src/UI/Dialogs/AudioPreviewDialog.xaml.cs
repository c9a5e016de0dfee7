/*
 * Plays one audio clip in a small window. The constructor picks a source address from the clip and
 * the cache, the Loaded handler starts playback and the Closing handler stops it. The player's
 * Playing, Buffering and Ended events all run one handler, which resets the status text and the
 * play button's label from the player's current state. The play command switches between stopping
 * and playing, and it is enabled only when an address was chosen. When no address could be built,
 * the status text says why and nothing plays.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Meldatec.ObjectModel;
using Meldatec.UI.Converters;
using Meldatec.UI.Interop;
using Meldatec.Utilities;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// Plays one slideshow track: the local file of a track not yet uploaded, else the service's
	/// copy. Playing starts when the dialog opens and stops when it closes.
	/// </summary>
	public partial class AudioPreviewDialog : Window
	{
		/// <summary>
		/// Holds one player per dialog. SourceUrl stays null when no address applies, and both Play
		/// and PlayCommand_CanExecute test for that null.
		/// </summary>
		private MediaPlayerControl _mpc = new MediaPlayerControl();

		public static readonly RoutedUICommand PlayCommand = new RoutedUICommand( "Play or stop the track", "PlayCommand", typeof( AudioPreviewDialog ) );
		public static readonly RoutedUICommand CloseCommand = new RoutedUICommand( "Stop and close", "CloseCommand", typeof( AudioPreviewDialog ) );

		/// <summary>
		/// Binds the two commands on the window, so any element in it that invokes them reaches
		/// these handlers. The clip constructor runs this first through : this().
		/// </summary>
		public AudioPreviewDialog()
		{
			this.InitializeComponent();

			this.CommandBindings.Add( new CommandBinding( AudioPreviewDialog.PlayCommand, this.PlayCommand_Executed, this.PlayCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( AudioPreviewDialog.CloseCommand, this.CloseCommand_Executed ) );
		}

		public AudioPreviewDialog( Cache cache, LocalAudioClip clip )
			: this()
		{
			this.ClipText.Text = AudioClipStringConverter.GetString( clip );

			// The same addresses the music library plays from.
			if (!clip.ServiceID.HasValue)
			{
				_mpc.SourceUrl = clip.Filename;
			}
			else if (!clip.IsUserTrack)
			{
				_mpc.SourceUrl = string.Format( "http://{0}/photoshare/psaudio/{1}", cache.MediaNode.hostname, clip.Filename );
			}
			else if (cache.IsActive && cache.SessionCookie != null)
			{
				_mpc.SourceUrl = string.Format( "https://{3}/mediaservice/x.transfer?method=GetAudio&target_uid={0}&session_cookie={1}&audio_clip_id={2}", cache.UserID, cache.SessionCookie, clip.ServiceID.Value, cache.MediaNode.hostname );
			}
			else
			{
				// No source is set on this branch, so the play command stays disabled and Play
				// returns at once, which leaves this message on screen.
				this.StatusText.Text = "Your own tracks can be played only while you are connected.";
			}

			// The three events share one handler, which reads the state from the player rather
			// than from the event.
			_mpc.Playing += new EventHandler( this._mpc_StateChanged );
			_mpc.Buffering += new EventHandler( this._mpc_StateChanged );
			_mpc.Ended += new EventHandler( this._mpc_StateChanged );

			this.Loaded += new RoutedEventHandler( this.AudioPreviewDialog_Loaded );
			this.Closing += new CancelEventHandler( this.AudioPreviewDialog_Closing );
		}

		private void AudioPreviewDialog_Loaded( object sender, RoutedEventArgs e )
		{
			Play();
		}

		private void AudioPreviewDialog_Closing( object sender, CancelEventArgs e )
		{
			// Close, also called by CloseCommand, raises Closing, so every way of closing stops
			// the track.
			_mpc.Stop();
		}

		/// <summary>
		/// Without a player here, the track goes to the application that plays such files.
		/// </summary>
		private void Play()
		{
			if (_mpc.SourceUrl == null)
				return;

			// If Start returns false, the address is handed to BrowserUtils.Launch, and the
			// message is shown only if that fails as well.
			if (!_mpc.Start())
			{
				if (!BrowserUtils.Launch( _mpc.SourceUrl ))
				{
					this.StatusText.Text = "No application could be found to play this track.";
				}
			}
		}

		private void _mpc_StateChanged( object sender, EventArgs e )
		{
			// Buffering is tested first, so a player that reports both states shows Buffering....
			// The button reads Stop in either state, which matches the test in
			// PlayCommand_Executed.
			if (_mpc.IsBuffering)
				this.StatusText.Text = "Buffering...";
			else if (_mpc.IsPlaying)
				this.StatusText.Text = "Playing...";
			else
				this.StatusText.Text = String.Empty;

			this.PlayButton.Content = (_mpc.IsPlaying || _mpc.IsBuffering) ? "Stop" : "Play";
		}

		private void PlayCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			// Marking the query handled ends its routing. With a null address the command, and any
			// control bound to it, is disabled.
			e.Handled = true;
			e.CanExecute = _mpc.SourceUrl != null;
		}

		private void PlayCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			// Buffering counts as playing here, so pressing the button while buffering stops the
			// player instead of starting it again.
			if (_mpc.IsPlaying || _mpc.IsBuffering)
				_mpc.Stop();
			else
				Play();
		}

		private void CloseCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.Close();
		}
	}
}
