using System;

using Meldatec.ErrorCodes;
using Meldatec.Exceptions;
using Meldatec.Library.AlbumBackend;
using Meldatec.Logging;
using Meldatec.Library.FrontendComponents.PreviewOrder;

using Meldatec.Library.PreviewOrderBackend; 

using Meldatec.Library.AlbumTemplate;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	[Serializable]
	public class RetrieveStylesParameters : OperationParameters
	{
		/// <summary>
		/// Null by default, so callers must set both arrays; Versions appears to pair index by
		/// index with StyleIDs.
		/// </summary>
		public long[]	StyleIDs = null;
		public int[]	Versions = null;
	}
}
