/*
 * Carries a queue's state from before and after a change, both fixed when the object is built.
 */
using System;
using MeldatecUtilities;

namespace Meldatec.Backend
{
	public class QueueEventArgs : EventArgs
	{
		public readonly QueueState OldState;
		public readonly QueueState NewState;

		public QueueEventArgs(QueueState oldState, QueueState newState)
		{
			OldState = oldState;
			NewState = newState;
		}
	}
}
