/*
 * Serializable-style parameter holder carrying one export entry for an operation.
 */
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.ObjectModel;

namespace Meldatec.Operations {
	public class ExportImageParameters : OperationParameters {
		public ExportEntry Entry;
	}
}
