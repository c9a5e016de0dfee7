// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not served and has no Linux build.
// It holds only the members Meldatec calls and hands the work to SQLite (Microsoft.Data.Sqlite on the
// system's libsqlite3). It answers the program's SQL unchanged, as SQL Server Compact does: values come
// back typed by the declared column type (INT as Int32, TINYINT as Byte, BIT as Boolean), COUNT comes
// back as Int32, a command joins its connection's open transaction, a transaction begun inside another
// nests in it, a connection only opens an existing file, and SqlCeEngine creates, verifies, repairs and
// compacts the database file. SQLite locks the whole file where SQL Server Compact locks rows, so all
// threads' connections to a file share one SQLite connection and its transaction.

using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public enum RepairOption
	{
		DeleteCorruptedRows
	}

	public sealed class SqlCeConnection : DbConnection
	{
		private string _connectionString;
		// SQLite locks the whole file for a writer where SQL Server Compact locks rows, so every
		// connection open to a file, on any thread, shares one SQLite connection and its transaction.
		// SQLite (built serialized, as Debian's is) serialises the calls; a lock on the SQLite connection
		// guards only Microsoft.Data.Sqlite's list of commands, a statement's count of changed rows and
		// the state here, and is never held across a transaction.
		private sealed class Shared
		{
			public string Key;
			public SqliteConnection Connection;
			public int Users;
			public List<int> Threads = new List<int>(); // the thread of each open transaction
			public bool Rollback;                       // the outermost one was rolled back
			public int Named;
			public List<string> Savepoints = new List<string>(); // SQLite's stack of savepoints
		}

		private static readonly Dictionary<string, Shared> _open = new Dictionary<string, Shared>();
		private Shared _shared;

		public SqlCeConnection(string connectionString)
		{
			_connectionString = connectionString;
		}

		private SqliteConnection _connection { get { return _shared == null ? null : _shared.Connection; } }

		public override string ConnectionString { get { return _connectionString; } set { _connectionString = value; } }
		public override string Database { get { return String.Empty; } }
		public override string DataSource { get { return GetPath(_connectionString); } }
		public override string ServerVersion { get { return _connection == null ? String.Empty : _connection.ServerVersion; } }
		public override ConnectionState State { get { return _connection == null ? ConnectionState.Closed : _connection.State; } }

		// SQL Server Compact opens only a database file that exists; CreateDatabase makes one.
		public override void Open()
		{
			string path = GetPath(_connectionString);
			string key = Path.GetFullPath(path);
			lock (_open)
			{
				if (!_open.TryGetValue(key, out _shared))
					_open[key] = _shared = new Shared { Key = key, Connection = OpenSqlite(path, SqliteOpenMode.ReadWrite) };
				_shared.Users++;
			}
		}

		public override void Close()
		{
			if (_shared == null)
				return;
			lock (_open)
			{
				if (--_shared.Users == 0)
				{
					_open.Remove(_shared.Key);
					_shared.Connection.Dispose();
				}
			}
			_shared = null;
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		// A transaction begun while another thread's is open waits for it to end, as SQL Server Compact waits
		// for a locked row, up to its default lock timeout (2 s); one still open then may be waiting on this
		// thread (as the work queue's AddImages waits for the import worker), so this one nests in it. A
		// transaction begun inside another nests as a savepoint, and the outermost one commits (or rolls
		// back) once every transaction begun inside it has ended.
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			lock (_connection)
			{
				int thread = Threading.Thread.CurrentThread.ManagedThreadId;
				for (int i = 0; i < 20 && _shared.Threads.Count > 0 && !_shared.Threads.Contains(thread); i++)
					Threading.Monitor.Wait(_connection, 100);
				string savepoint = null;
				if (_shared.Threads.Count == 0)
				{
					Execute("BEGIN IMMEDIATE");
					_shared.Rollback = false;
				}
				else
				{
					savepoint = "nested" + (++_shared.Named);
					Execute("SAVEPOINT " + savepoint);
					_shared.Savepoints.Add(savepoint);
				}
				_shared.Threads.Add(thread);
				return new SqlCeTransaction(this, savepoint);
			}
		}

		// Savepoints of several threads may end out of order: one still on SQLite's stack is released when
		// it is on top, and a rollback also drops those begun after it (their work is undone with it).
		internal void End(string savepoint, bool commit)
		{
			lock (_connection)
			{
				int index = _shared.Savepoints.IndexOf(savepoint);
				if (savepoint == null)
					_shared.Rollback = !commit;
				else if (index >= 0 && (!commit || index == _shared.Savepoints.Count - 1))
				{
					if (!commit)
						Execute("ROLLBACK TO " + savepoint);
					Execute("RELEASE " + savepoint);
					_shared.Savepoints.RemoveRange(index, _shared.Savepoints.Count - index);
				}
				_shared.Threads.Remove(Threading.Thread.CurrentThread.ManagedThreadId);
				if (_shared.Threads.Count == 0)
				{
					_shared.Savepoints.Clear();
					Execute(_shared.Rollback ? "ROLLBACK" : "COMMIT");
					Threading.Monitor.PulseAll(_connection);
				}
			}
		}

		private void Execute(string sql)
		{
			using (SqliteCommand command = CreateSqliteCommand(null))
			{
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
		}

		protected override DbCommand CreateDbCommand()
		{
			return new SqlCeCommand { Connection = this };
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		// A command run on this connection while a transaction is open takes part in it, as in SQL Server Compact
		// (the transaction is begun in SQL, so Microsoft.Data.Sqlite's commands need no Transaction).
		internal SqliteCommand CreateSqliteCommand(DbTransaction transaction)
		{
			if (_connection == null)
				throw new InvalidOperationException("The connection is not open.");

			lock (_connection)
				return _connection.CreateCommand();
		}

		internal static string GetPath(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			return (string)builder["Data Source"];
		}

		internal static SqliteConnection OpenSqlite(string path, SqliteOpenMode mode)
		{
			SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
			SqliteConnection connection = new SqliteConnection(builder.ToString());
			try
			{
				connection.Open();
			}
			catch
			{
				connection.Dispose();
				throw;
			}
			return connection;
		}
	}

	public sealed class SqlCeTransaction : DbTransaction
	{
		private readonly SqlCeConnection _connection;
		private readonly string _savepoint;
		private bool _done;

		internal SqlCeTransaction(SqlCeConnection connection, string savepoint)
		{
			_connection = connection;
			_savepoint = savepoint;
		}

		public override IsolationLevel IsolationLevel { get { return IsolationLevel.Serializable; } }
		protected override DbConnection DbConnection { get { return _connection; } }

		public override void Commit()
		{
			End(true);
		}

		public override void Rollback()
		{
			End(false);
		}

		private void End(bool commit)
		{
			if (_done)
				throw new InvalidOperationException("The transaction has already ended.");
			_done = true;
			_connection.End(_savepoint, commit);
		}

		// A transaction left open is rolled back.
		protected override void Dispose(bool disposing)
		{
			if (disposing && !_done && _connection.State == ConnectionState.Open)
				End(false);
			base.Dispose(disposing);
		}
	}

	public sealed class SqlCeCommand : DbCommand
	{
		private SqlCeConnection _connection;
		private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }

		protected override DbConnection DbConnection { get { return _connection; } set { _connection = (SqlCeConnection)value; } }
		protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }
		protected override DbTransaction DbTransaction { get; set; }

		public new SqlCeParameter CreateParameter()
		{
			return new SqlCeParameter();
		}

		protected override DbParameter CreateDbParameter()
		{
			return CreateParameter();
		}

		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		public override int ExecuteNonQuery()
		{
			SqliteCommand command = CreateSqliteCommand();
			lock (command.Connection)
				using (command)
					return command.ExecuteNonQuery();
		}

		// The first column of the first row, typed as the reader types it (so COUNT is an Int32); null without a row.
		public override object ExecuteScalar()
		{
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
				return reader.Read() ? reader.GetValue(0) : null;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			SqliteCommand command = CreateSqliteCommand();
			try
			{
				return new SqlCeDataReader(command, command.ExecuteReader(behavior));
			}
			catch
			{
				command.Dispose();
				throw;
			}
		}

		private SqliteCommand CreateSqliteCommand()
		{
			if (_connection == null)
				throw new InvalidOperationException("The command has no connection.");

			SqliteCommand command = _connection.CreateSqliteCommand(DbTransaction);
			command.CommandText = CommandText;

			foreach (SqlCeParameter parameter in _parameters)
			{
				object value = parameter.Value;
				if (value == null)
					value = DBNull.Value;
				else if (value is Enum)
					value = Convert.ToInt64(value);

				SqliteParameter sqliteParameter = new SqliteParameter(parameter.ParameterName, value);
				if (parameter.DbType == DbType.Binary)
					sqliteParameter.SqliteType = SqliteType.Blob;
				command.Parameters.Add(sqliteParameter);
			}

			return command;
		}
	}

	public sealed class SqlCeParameter : DbParameter
	{
		private SqlDbType _sqlDbType = SqlDbType.NVarChar;

		public override DbType DbType { get; set; } = DbType.String;
		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override object Value { get; set; }

		// Image is the type the program sets for byte arrays and serialized objects.
		public SqlDbType SqlDbType
		{
			get { return _sqlDbType; }
			set
			{
				_sqlDbType = value;
				if (value == SqlDbType.Image || value == SqlDbType.VarBinary || value == SqlDbType.Binary)
					DbType = DbType.Binary;
			}
		}

		public override void ResetDbType()
		{
			DbType = DbType.String;
		}
	}

	public sealed class SqlCeParameterCollection : DbParameterCollection
	{
		private readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();

		public override int Count { get { return _items.Count; } }
		public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }

		public override int Add(object value)
		{
			_items.Add((SqlCeParameter)value);
			return _items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
				Add(value);
		}

		public override void Clear() { _items.Clear(); }
		public override bool Contains(object value) { return _items.Contains(value as SqlCeParameter); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
		public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
		public override int IndexOf(object value) { return _items.IndexOf(value as SqlCeParameter); }
		public override int IndexOf(string parameterName) { return _items.FindIndex(p => p.ParameterName == parameterName); }
		public override void Insert(int index, object value) { _items.Insert(index, (SqlCeParameter)value); }
		public override void Remove(object value) { _items.Remove(value as SqlCeParameter); }
		public override void RemoveAt(int index) { _items.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
		protected override DbParameter GetParameter(int index) { return _items[index]; }
		protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
		protected override void SetParameter(int index, DbParameter value) { _items[index] = (SqlCeParameter)value; }
		protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = (SqlCeParameter)value; }
	}

	public sealed class SqlCeDataReader : DbDataReader
	{
		private readonly SqliteCommand _command;
		private readonly SqliteDataReader _reader;

		internal SqlCeDataReader(SqliteCommand command, SqliteDataReader reader)
		{
			_command = command;
			_reader = reader;
		}

		public override int Depth { get { return _reader.Depth; } }
		public override int FieldCount { get { return _reader.FieldCount; } }
		public override bool HasRows { get { return _reader.HasRows; } }
		public override bool IsClosed { get { return _reader.IsClosed; } }
		public override int RecordsAffected { get { return _reader.RecordsAffected; } }
		public override object this[int ordinal] { get { return GetValue(ordinal); } }
		public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

		public override bool Read() { return _reader.Read(); }
		public override bool NextResult() { return _reader.NextResult(); }
		public override bool IsDBNull(int ordinal) { return _reader.IsDBNull(ordinal); }
		public override bool GetBoolean(int ordinal) { return _reader.GetBoolean(ordinal); }
		public override byte GetByte(int ordinal) { return _reader.GetByte(ordinal); }
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
		public override char GetChar(int ordinal) { return _reader.GetChar(ordinal); }
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
		public override string GetDataTypeName(int ordinal) { return _reader.GetDataTypeName(ordinal); }
		public override DateTime GetDateTime(int ordinal) { return _reader.GetDateTime(ordinal); }
		public override decimal GetDecimal(int ordinal) { return _reader.GetDecimal(ordinal); }
		public override double GetDouble(int ordinal) { return _reader.GetDouble(ordinal); }
		public override Type GetFieldType(int ordinal) { return _reader.GetFieldType(ordinal); }
		public override float GetFloat(int ordinal) { return _reader.GetFloat(ordinal); }
		public override Guid GetGuid(int ordinal) { return _reader.GetGuid(ordinal); }
		public override short GetInt16(int ordinal) { return _reader.GetInt16(ordinal); }
		public override int GetInt32(int ordinal) { return _reader.GetInt32(ordinal); }
		public override long GetInt64(int ordinal) { return _reader.GetInt64(ordinal); }
		public override string GetName(int ordinal) { return _reader.GetName(ordinal); }
		public override int GetOrdinal(string name) { return _reader.GetOrdinal(name); }
		public override string GetString(int ordinal) { return _reader.GetString(ordinal); }
		public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

		// SQLite keeps whole numbers as Int64 and dates as text; SQL Server Compact gives each column its declared type.
		public override object GetValue(int ordinal)
		{
			if (_reader.IsDBNull(ordinal))
				return DBNull.Value;

			if (_reader.GetName(ordinal).StartsWith("COUNT(", StringComparison.OrdinalIgnoreCase))
				return _reader.GetInt32(ordinal);

			switch (_reader.GetDataTypeName(ordinal).ToUpperInvariant())
			{
				case "INT": return _reader.GetInt32(ordinal);
				case "BIGINT": return _reader.GetInt64(ordinal);
				case "SMALLINT": return _reader.GetInt16(ordinal);
				case "TINYINT": return _reader.GetByte(ordinal);
				case "BIT": return _reader.GetBoolean(ordinal);
				case "FLOAT": return _reader.GetDouble(ordinal);
				case "REAL": return _reader.GetFloat(ordinal);
				case "DATETIME": return _reader.GetDateTime(ordinal);
				case "NTEXT": return _reader.GetString(ordinal);
				case "IMAGE": return _reader.GetFieldValue<byte[]>(ordinal);
				default: return _reader.GetValue(ordinal);
			}
		}

		public override int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
				values[i] = GetValue(i);
			return count;
		}

		public override void Close()
		{
			lock (_command.Connection)
			{
				_reader.Dispose();
				_command.Dispose();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}
	}

	public sealed class SqlCeEngine : IDisposable
	{
		private readonly string _connectionString;

		public SqlCeEngine(string connectionString)
		{
			_connectionString = connectionString;
		}

		// Makes a new, empty database file; as in SQL Server Compact, an existing file is an error.
		public void CreateDatabase()
		{
			string path = SqlCeConnection.GetPath(_connectionString);
			if (File.Exists(path))
				throw new IOException("The database file already exists: " + path);

			using (SqliteConnection connection = SqlCeConnection.OpenSqlite(path, SqliteOpenMode.ReadWriteCreate))
				Execute(connection, "PRAGMA user_version=0");
		}

		// True when the file opens as a database and its integrity check finds nothing wrong.
		public bool Verify()
		{
			try
			{
				using (SqliteConnection connection = SqlCeConnection.OpenSqlite(SqlCeConnection.GetPath(_connectionString), SqliteOpenMode.ReadOnly))
				using (SqliteCommand command = connection.CreateCommand())
				{
					command.CommandText = "PRAGMA integrity_check";
					return "ok".Equals(command.ExecuteScalar() as string, StringComparison.OrdinalIgnoreCase);
				}
			}
			catch (SqliteException)
			{
				return false;
			}
		}

		// Rebuilds the database from what can still be read: every table and index, with the rows read
		// before a table's first damaged page (the rest are dropped). A file whose schema cannot be read
		// cannot be repaired and throws. The result replaces the file named by connectionString.
		public void Repair(string connectionString, RepairOption options)
		{
			string source = SqlCeConnection.GetPath(_connectionString);
			string target = SqlCeConnection.GetPath(connectionString ?? _connectionString);
			string rebuilt = target + ".repair";
			File.Delete(rebuilt);

			try
			{
				using (SqliteConnection from = SqlCeConnection.OpenSqlite(source, SqliteOpenMode.ReadOnly))
				using (SqliteConnection to = SqlCeConnection.OpenSqlite(rebuilt, SqliteOpenMode.ReadWriteCreate))
				{
					List<string[]> schema = new List<string[]>();
					using (SqliteCommand command = from.CreateCommand())
					{
						command.CommandText = "SELECT type, name, sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY type DESC";
						using (SqliteDataReader reader = command.ExecuteReader())
							while (reader.Read())
								schema.Add(new string[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
					}

					using (SqliteTransaction transaction = to.BeginTransaction())
					{
						foreach (string[] item in schema)
						{
							Execute(to, item[2], transaction);
							if (item[0] == "table")
								CopyRows(from, to, transaction, item[1]);
						}
						transaction.Commit();
					}
				}

				File.Copy(rebuilt, target, true);
			}
			finally
			{
				File.Delete(rebuilt);
			}
		}

		// Only compacting in place (a null destination) is used.
		public void Compact(string connectionString)
		{
			if (connectionString != null)
				throw new NotSupportedException("Compact to another file");

			using (SqliteConnection connection = SqlCeConnection.OpenSqlite(SqlCeConnection.GetPath(_connectionString), SqliteOpenMode.ReadWrite))
				Execute(connection, "VACUUM");
		}

		public void Dispose()
		{
		}

		private static void CopyRows(SqliteConnection from, SqliteConnection to, SqliteTransaction transaction, string table)
		{
			using (SqliteCommand read = from.CreateCommand())
			using (SqliteCommand write = to.CreateCommand())
			{
				write.Transaction = transaction;
				read.CommandText = "SELECT * FROM \"" + table + "\"";
				try
				{
					using (SqliteDataReader reader = read.ExecuteReader())
					{
						string[] names = new string[reader.FieldCount];
						for (int i = 0; i < names.Length; i++)
						{
							names[i] = "@p" + i;
							write.Parameters.Add(new SqliteParameter(names[i], DBNull.Value));
						}
						write.CommandText = "INSERT INTO \"" + table + "\" VALUES (" + String.Join(",", names) + ")";

						while (reader.Read())
						{
							for (int i = 0; i < names.Length; i++)
								write.Parameters[i].Value = reader.GetValue(i);
							write.ExecuteNonQuery();
						}
					}
				}
				catch (SqliteException)
				{
					// The table's pages past this point are damaged; the rows read so far are kept.
				}
			}
		}

		private static void Execute(SqliteConnection connection, string sql, SqliteTransaction transaction = null)
		{
			using (SqliteCommand command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
		}
	}
}
