/*
 * Serializable parameters holding a template LocalImage and field names.
 */
using System;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
	[Serializable]
	public class UpdateImagesParameters : OperationParameters
	{
		public LocalImage Template;
		public string[] Fields;
	}
}
