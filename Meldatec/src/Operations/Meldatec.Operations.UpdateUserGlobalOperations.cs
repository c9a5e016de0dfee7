/*
 * Parameters for a user global update: a ServiceUserGlobal template plus a Fields string array,
 * neither given a default.
 */
using System;

using Meldatec.ObjectModel;

using Meldatec.MediaService;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	[Serializable]
	public class UpdateUserGlobalParameters : OperationParameters
	{
		public ServiceUserGlobal	Template;
		public string[] 					Fields;
	}
}
