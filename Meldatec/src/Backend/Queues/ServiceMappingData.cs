/*
 * Holds a Type together with an array of long IDs; the constructor keeps the array reference it is
 * given rather than a copy.
 */
using System;

using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Operations;

using Meldatec.Utilities;

namespace Meldatec.Backend.Queues
{
	#region public class ServiceMappingData

	public class ServiceMappingData
	{
		public readonly Type Type;
		public readonly long[] UniqueIDs;

		public ServiceMappingData( Type type, long[] uniqueIds )
		{
			Type = type;
			UniqueIDs = uniqueIds;
		}
	}

	#endregion
}
