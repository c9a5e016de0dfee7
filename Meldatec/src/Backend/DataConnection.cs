using System;
using System.Data;

namespace Meldatec.Backend
{
	/// <summary>
	/// Wraps one database connection for a data cache, with a lazily created shared command; only
	/// OneUse instances own and close the connection.
	/// </summary>
	public class DataConnection : IDisposable
	{
		// This is the data cache that owns this connection.
		public readonly DataCache DataCache;

		public IDbConnection Connection;

		// Each connection can hold a command, or we can create new ones on-demand
		private IDbCommand _command;

		// If set, close the connection when disposed
		private bool _closeConnection;

		private DataConnection(DataCache dataCache, IDbConnection connection)
		{
			DataCache = dataCache;
			Connection = connection;
		}

		public void Dispose()
		{
			// Destroy the query command, if there is one
			if (_command != null) {
				_command.Dispose();
			}

			// Erase the command object, in case we're being re-entered
			_command = null;

			// If we're to close the connection, do that
			if (_closeConnection) {
				Connection.Dispose();
			}

			// Erase the connection, for the same reason
			Connection = null;
		}

		public static DataConnection FromThreadContext(DataCache dataCache)
		{
			return OneUse(dataCache);
		}

		/// <summary>
		/// The caller keeps ownership of the connection, so Dispose leaves it open and only drops
		/// the reference.
		/// </summary>
		public static DataConnection FromConnection(DataCache dataCache, IDbConnection connection)
		{
			DataConnection result = new DataConnection(dataCache, connection);
			return result;
		}

		public static DataConnection OneUse(DataCache dataCache)
		{
			// This instance opened the connection itself, so Dispose must close it.
			return new DataConnection(dataCache, dataCache.CreateConnection()) { _closeConnection = true };
		}

		public IDbTransaction BeginTransaction()
		{
			return Connection.BeginTransaction();
		}

		public IDbCommand CreateCommand()
		{
			return Connection.CreateCommand();
		}

		/// <summary>
		/// Created on first use and reused afterwards, so callers share one command and must reset
		/// its text and parameters each time.
		/// </summary>
		public IDbCommand Command
		{
			get
			{
				if (_command == null) {
					_command = CreateCommand();
				}

				return _command;
			}
		}
	}
}
