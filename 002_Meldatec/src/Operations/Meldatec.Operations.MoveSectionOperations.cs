using System;
using System.Drawing.Imaging;

using Meldatec.ErrorCodes;
using Meldatec.Exceptions;
using Meldatec.Interface;
using Meldatec.Library.AlbumBackend;
using Meldatec.Library.ImageRendition;
using Meldatec.Logging;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	/// <summary>
	/// Serializable so the parameters can be stored or passed between processes; TargetOrdinal is
	/// the section's new position.
	/// </summary>
	[Serializable]
	public class MoveSectionParameters : OperationParameters
	{
		public int	TargetOrdinal;
	}
}
