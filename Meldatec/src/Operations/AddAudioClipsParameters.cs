/*
 * Operation input that holds the audio clips to be added.
 */
using System;

using Meldatec.MediaService;

using Meldatec.ObjectModel;
using System.Windows;

namespace Meldatec.Operations
{
	[Serializable]
	public class AddAudioClipsParameters :  OperationParameters
	{
		public LocalAudioClip[] Clips;
	}
}
