/*
 * Parameters for retrieving styles: an array of style IDs and an array of versions, both null by
 * default.
 */
using System;



using Meldatec.MediaService;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	[Serializable]
	public class RetrieveStylesParameters : OperationParameters
	{
		public long[]	StyleIDs = null;
		public int[]	Versions = null;
	}
}
