/*
 * Event data that carries an Operation and, when the two-argument constructor is used, its
 * OperationResult; the one-argument constructor leaves Result at its default.
 */
using System;

using Meldatec.ObjectModel;
using Meldatec.Operations;

namespace Meldatec.Backend.Queues
{
	#region public class WorkQueueEventArgs : EventArgs

	public class WorkQueueEventArgs : EventArgs
	{
		public readonly Operation Operation;
		public readonly OperationResult Result;

		public WorkQueueEventArgs( Operation operation )
		{
			Operation = operation;
		}

		public WorkQueueEventArgs( Operation operation, OperationResult result )
		{
			Operation = operation;
			Result = result;
		}
	}

	#endregion
}
