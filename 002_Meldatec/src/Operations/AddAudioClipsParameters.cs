using System;

using Meldatec.MediaService;

using LocalAssemblyInfo = Meldatec.AssemblyInfo;
using Meldatec.ObjectModel;
using System.Windows;
using TagLib;

namespace Meldatec.Operations
{
	/// <summary>
	/// Runtime serialization also needs LocalAudioClip to be serializable.
	/// </summary>
	[Serializable]
	public class AddAudioClipsParameters :  OperationParameters
	{
		public LocalAudioClip[] Clips;
	}
}
