// Stand-in for the Windows Media Player COM control (WMPLib), which is not served: only the members
// Meldatec calls. newMedia reads the file's tags for real (see IWMPMedia.cs). Playback is a plain
// stand-in, as there is no audio device here: the player keeps its URL and play state and raises
// PlayStateChange when play() and stop() change that state, but it makes no sound.
using System;

namespace WMPLib
{
	public enum WMPPlayState
	{
		wmppsUndefined,
		wmppsStopped,
		wmppsPlaying,
		wmppsBuffering,
		wmppsWaiting,
		wmppsReady,
		wmppsMediaEnded,
	}

	public delegate void WMPPlayStateChangeEventHandler(int NewState);

	public class WindowsMediaPlayerClass
	{
		private string _url = "";
		private WMPPlayState _playState = WMPPlayState.wmppsUndefined;

		public event WMPPlayStateChangeEventHandler PlayStateChange;

		/// <summary>
		/// The media to play; a new URL stops what was playing and leaves the player ready.
		/// </summary>
		public string URL
		{
			get { return _url; }
			set
			{
				_url = value ?? "";
				SetPlayState(_url.Length == 0 ? WMPPlayState.wmppsUndefined : WMPPlayState.wmppsReady);
			}
		}

		public void play()
		{
			if (_url.Length > 0)
				SetPlayState(WMPPlayState.wmppsPlaying);
		}

		public void stop()
		{
			if (_playState != WMPPlayState.wmppsUndefined)
				SetPlayState(WMPPlayState.wmppsStopped);
		}

		public IWMPMedia newMedia(string url)
		{
			return new TaggedMedia(url);
		}

		private void SetPlayState(WMPPlayState state)
		{
			if (_playState == state)
				return;

			_playState = state;

			WMPPlayStateChangeEventHandler handler = PlayStateChange;
			if (handler != null)
				handler((int)state);
		}
	}
}
