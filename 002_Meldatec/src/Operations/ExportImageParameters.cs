using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.IPC;
using Meldatec.Localization;
using Meldatec.ObjectModel;
using Meldatec.ObjectModel.Selectors;

namespace Meldatec.Operations {
	/// <summary>
	/// Parameters carrying the single export entry this operation works on.
	/// </summary>
	public class ExportImageParameters : OperationParameters {
		public ExportEntry Entry;
	}
}
