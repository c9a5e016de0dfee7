using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Meldatec;
using Meldatec.Utilities;
using Meldatec.Backend;
using Meldatec.MediaService;

namespace Meldatec.Backend
{
	#region CommandPool class
	/// <summary>
	/// Provides reusable queue for efficient resource allocation.
	/// </summary>
	public class CommandPool : IDisposable
	{
		/// <summary>
		/// Commands returned by Release wait here for reuse; access is guarded by locking the queue
		/// itself.
		/// </summary>
		Queue<IDbCommand> _pool = new Queue<IDbCommand>();

		public AllocateCommandPoolEntry Allocator;

		/// <summary>
		/// Reuses a pooled command when one is queued, otherwise builds one through Allocator,
		/// which must be set by then.
		/// </summary>
		public CommandPoolEntry Request(DataConnection dc)
		{
			lock (_pool)
				if (_pool.Count > 0)
					return new CommandPoolEntry(this, _pool.Dequeue());

			// allocate a new one if necessary
			IDbCommand command = Allocator(dc);
			return new CommandPoolEntry(this, command);
		}

		/// <summary>
		/// Connection and transaction are cleared before queuing so a recycled command never
		/// carries over the previous caller's state.
		/// </summary>
		public void Release(CommandPoolEntry entry)
		{
			// clear stuff that uses ADONET to make sure things don't survive recycling
			entry.Command.Transaction = null;
			entry.Command.Connection = null;

			lock (_pool)
				_pool.Enqueue(entry.Command);
		}

		/// <summary>
		/// Disposes only the commands currently queued; commands still held by entries are not
		/// reached.
		/// </summary>
		public void Dispose()
		{
			foreach (IDbCommand c in _pool)
				c.Dispose();
			_pool.Clear();
			Allocator = null;
		}
	}

	/// <summary>
	/// Disposing an entry hands its command back to the pool rather than disposing the command.
	/// </summary>
	public class CommandPoolEntry : IDisposable
	{
		public readonly CommandPool Pool;
		public readonly IDbCommand Command;

		public CommandPoolEntry(CommandPool pool, IDbCommand command)
		{
			Pool = pool;
			Command = command;
		}

		public void Dispose()
		{
			Pool.Release(this);
		}
	}
	#endregion
}
