/*
 * Parameters for an account info update: a ServiceUserAccountInfo template plus a Fields string
 * array, neither given a default.
 */
using System;

using Meldatec.MediaService;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	[Serializable]
	public class UpdateAccountInfoParameters : OperationParameters
	{
		public ServiceUserAccountInfo	Template;
		public string[] 					Fields;
	}
}
