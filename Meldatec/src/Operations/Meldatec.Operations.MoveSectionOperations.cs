/*
 * Parameters for moving a section, carrying only the target ordinal as an int.
 */
using System;
using System.Drawing.Imaging;

using Meldatec.MediaService;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	[Serializable]
	public class MoveSectionParameters : OperationParameters
	{
		public int	TargetOrdinal;
	}
}
