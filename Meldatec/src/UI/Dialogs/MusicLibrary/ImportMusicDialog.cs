using System;
using System.IO;
using System.Windows.Forms;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Dialogs.MusicLibrary
{
	/// <summary>
	/// Asks for one music file and reads its tags. After OK, IsProtectedClip tells whether the file
	/// is copy-protected, and AudioTrack is a new clip for it.
	/// </summary>
	public class ImportMusicDialog
	{
		private string _fileName;
		private AudioInfo _info;

		public DialogResult ShowDialog()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Title = "Add Music";
				dialog.Filter = "Music files (*.mp3, *.wma, *.m4a, *.mp4, *.ogg)|*.mp3;*.wma;*.m4a;*.mp4;*.ogg";

				if (dialog.ShowDialog() != DialogResult.OK)
					return DialogResult.Cancel;

				_fileName = dialog.FileName;
			}

			_info = AudioTagParser.ParseFile(_fileName);

			return DialogResult.OK;
		}

		public bool IsProtectedClip
		{
			get { return _info != null && _info.IsProtected; }
		}

		/// <summary>The clip for the chosen file, titled by its tags or else by its file name.</summary>
		public LocalAudioClip AudioTrack
		{
			get
			{
				if (_fileName == null)
					return null;

				LocalAudioClip result = Factory.Create<LocalAudioClip>();
				result.Filename = _fileName;
				result.FileSize = new FileInfo(_fileName).Length;

				if (_info != null)
				{
					result.Title = _info.Title;
					result.Album = _info.Album;
					result.Artist = _info.Artist;
				}

				if (String.IsNullOrEmpty(result.Title))
					result.Title = Path.GetFileNameWithoutExtension(_fileName);

				switch (Path.GetExtension(_fileName).ToLower())
				{
					case ".mp3": result.Format = Meldatec.MediaService.AudioFormat.MP3; break;
					case ".wma": result.Format = Meldatec.MediaService.AudioFormat.WMA; break;
					case ".ogg": result.Format = Meldatec.MediaService.AudioFormat.OOG; break;
					case ".m4a":
					case ".mp4":
						result.Format = Meldatec.MediaService.AudioFormat.AAC;
						break;
				}

				return result;
			}
		}
	}
}
