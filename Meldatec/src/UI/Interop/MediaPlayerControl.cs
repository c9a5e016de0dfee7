/*
 * Wraps a Windows Media Player COM object to play one URL. It turns the player's play-state
 * changes into Playing, Buffering and Ended events and the IsPlaying and IsBuffering flags.
 * IsSupported probes once and caches the answer in static fields shared by all instances. Start
 * creates the player lazily and plays; Stop halts it and raises Ended itself.
 */
using System;
using WMPLib;

namespace Meldatec.UI.Interop
{
	public class MediaPlayerControl
	{
		private static bool _hasCheckedSupported;
		private static bool _isSupported;

		private WindowsMediaPlayerClass _wmp;
		private string _sourceUrl;
		private bool _isPlaying;
		private bool _isBuffering;

		public MediaPlayerControl()
		{
		}

		public static bool IsSupported
		{
			get
			{
				if (_hasCheckedSupported)
				{
					return _isSupported;
				}

				try
				{
					// The instance is thrown away; only whether construction throws matters.
					new WindowsMediaPlayerClass();

					_isSupported = true;
				}
				catch
				{
					_isSupported = false;
				}

				_hasCheckedSupported = true;

				return _isSupported;
			}
		}

		public string SourceUrl
		{
			get { return _sourceUrl; }
			set { _sourceUrl = value; }
		}

		public bool IsPlaying
		{
			get { return _isPlaying; }
		}

		public bool IsBuffering
		{
			get { return _isBuffering; }
		}

		public event EventHandler Playing;
		public event EventHandler Ended;
		public event EventHandler Buffering;

		/// <summary>
		/// Plays SourceUrl. False when no player can be made, so the caller can hand the file to
		/// another application.
		/// </summary>
		public bool Start()
		{
			if (!IsSupported)
				return false;

			try
			{
				// The player is created and its handler subscribed once per instance, so repeated
				// Start calls reuse it without subscribing twice.
				if (_wmp == null)
				{
					_wmp = new WindowsMediaPlayerClass();
					_wmp.PlayStateChange += WmpPlayStateChange;
				}

				_wmp.URL = _sourceUrl;
				_wmp.play();
			}
			catch
			{
				// Any failure while setting the URL or playing is reported as false, the same as
				// an unsupported system.
				return false;
			}

			return true;
		}

		public void Stop()
		{
			if(_wmp != null)
			{
				try
				{
					_wmp.stop();
				}
				catch
				{
				}

				// Flags are reset and Ended is raised even when stop threw.
				_isPlaying = false;
				_isBuffering = false;

				EventHandler end = Ended;
				if (end != null)
				{
					end(this, EventArgs.Empty);
				}
			}
		}

		private void WmpPlayStateChange(int newState)
		{
			EventHandler handler = null;

			// Waiting and Ready count as playing. States not listed, such as paused, leave the
			// flags unchanged and raise no event.
			switch (newState)
			{
				case (int)WMPPlayState.wmppsStopped:
				case (int)WMPPlayState.wmppsMediaEnded:
					_isPlaying = false;
					_isBuffering = false;
					handler = Ended;
					break;
				case (int)WMPPlayState.wmppsPlaying:
				case (int)WMPPlayState.wmppsWaiting:
				case (int)WMPPlayState.wmppsReady:
					_isPlaying = true;
					_isBuffering = false;
					handler = Playing;
					break;
				case (int)WMPPlayState.wmppsBuffering:
					_isPlaying = true;
					_isBuffering = true;
					handler = Buffering;
					break;
			}

			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
