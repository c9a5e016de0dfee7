using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using Meldatec.Backend;

namespace Meldatec.Backend
{
	public static class DataManagement
	{
		/// <summary>
		/// Must equal the TargetVersion of the last migration set, or MigrateSchema cannot reach it
		/// and returns false.
		/// </summary>
		public const int CurrentSchemaVersion = 13;

		public static void CreateUser(long userId)
		{
			// Get the database file path for this user
			string dbPath = Paths.GetDatabasePath(userId);

			// Ensure that the containing directory exists
			string dbDir = Path.GetDirectoryName(dbPath);
			Paths.EnsureDirectoryExists(dbDir);

			// Get the connection string for this user
			string connectionString = Paths.GetConnectionString(userId);

			// The schema script runs against a newly created file, so this fails if a database
			// already exists at dbPath.
			CreateUserCE(dbPath, connectionString, userId);
		}

		// Dummy empty database, so file adoption can copy files associated with it.
		public static void CreateDummyDatabase(string dbPath)
		{
			string connectionString = String.Format("Data Source=\"{0}\"", Paths.Escape(dbPath));
			CreateUserCE(dbPath, connectionString, 1);
		}

		private static void CreateUserCE(string dbPath, string connectionString, long userId)
		{
			using (SqlCeEngine engine = new SqlCeEngine(connectionString)) {
				engine.CreateDatabase();
			}

			// Get the script that creates the tables
			string localCacheCE = Meldatec.Properties.Resources.LocalCacheCE;

			try {
				using (IDbConnection conn = new SqlCeConnection(connectionString)) {
					conn.Open();

					using (IDbCommand cmd = conn.CreateCommand()) {
						// Splitting on every semicolon means the script must not contain a
						// semicolon inside a literal or comment; empty pieces are skipped.
						string[] sqlCommands = localCacheCE.Split(';');

						foreach (string sqlCommand in sqlCommands) {
							string scTrim = sqlCommand.Trim();
							if (scTrim.Length != 0) {
								try {
									RunCommand(cmd, scTrim);
								} catch {
									throw;
								}
							}
						}

						// Now create all the user's tables
						InnerCreateUser(cmd, userId);
					}
				}
			} catch {
				throw;
			}
		}

		private static void InnerCreateUser(IDbCommand cmd, long userId)
		{
			// Create the unique ID pool object, with some initial IDs in it (so we're not trivially guessing the first few object IDs)
			RunCommand(cmd, "INSERT INTO IdentifierPool (LastUniqueID) VALUES (100);");

			// Put the schema version in as current
			RunCommand(cmd, "INSERT INTO DataSystemInfo (SchemaVersion,LastPackTime) VALUES (" + CurrentSchemaVersion + ",NULL);");

			// Create the user and its local root record
			RunCommand(cmd, "INSERT INTO Users (ServiceID) VALUES ({0});", userId);
			// Every counter and space total starts at zero for a new user; the user ID is
			// formatted straight into the SQL text.
			RunCommand(cmd, "INSERT INTO LocalRoot (UserID,AudioVersion,StyleVersion,SettingsVersion,InvitationVersion,ServiceSpaceUsed,PendingSpaceDelta,CompletedSpaceDelta) VALUES ({0},0,0,0,0,0,0,0);", userId);
		}

		/// <summary>
		/// Formats arguments into the SQL text rather than binding parameters; returns true only
		/// when at least one row was affected.
		/// </summary>
		private static bool RunCommand(IDbCommand cmd, string commandText, params object[] args)
		{
			cmd.CommandText = string.Format(commandText, args);
			return cmd.ExecuteNonQuery() > 0;
		}

		/// <summary>
		/// Removes the user's whole data directory, not just the database file; a directory that is
		/// already gone counts as success, and any IO failure returns false.
		/// </summary>
		public static bool DeleteUser(long userId)
		{
			// Get the database path and its directory for this user
			string dbPath = Paths.GetDatabasePath(userId);
			string dataDir = Path.GetDirectoryName(dbPath);

			try {
				// Check to see if the directory exists anymore
				if (!Directory.Exists(dataDir)) {
					return true;
				}

				// Delete the directory and all its contents
				Directory.Delete(dataDir, true);
				return true;
			} catch {
				return false;
			}
		}

		public static DatabaseFileStatus QueryDatabaseFileStatus(long userId)
		{
			string dbPath = Paths.GetDatabasePath(userId);

			// See if there's a database file
			try {
				// A failure while checking for the file is reported as NotFound rather than
				// thrown.
				if (!File.Exists(dbPath)) {
					return DatabaseFileStatus.NotFound;
				}
			} catch {
				return DatabaseFileStatus.NotFound;
			}

			return QueryDatabaseFileStatusCE(userId, dbPath);
		}

		private static DatabaseFileStatus QueryDatabaseFileStatusCE(long userId, string dbPath)
		{
			string connectionString = Paths.GetConnectionString(userId);

			using (SqlCeEngine engine = new SqlCeEngine(connectionString)) {
				if (!engine.Verify()) {
					// See if we can repair it
					try {
						// Corrupted rows are dropped; a file that cannot be repaired is reported
						// as Corrupt, so Cache.Load deletes it and a fresh cache is built.
						engine.Repair(connectionString, RepairOption.DeleteCorruptedRows);
					} catch (Exception) {
						return DatabaseFileStatus.Corrupt;
					}

					return DatabaseFileStatus.Ok;
				}

				// It passed the test
				return DatabaseFileStatus.Ok;
			}
		}

		public static void PackDatabase(long userId)
		{
			string dbPath = Paths.GetDatabasePath(userId);

			if (!File.Exists(dbPath)) {
				return;
			}

			using (SqlCeEngine engine = new SqlCeEngine(Paths.GetConnectionString(userId))) {
				// Compacts in place; a missing file is skipped silently.
				engine.Compact(null);
			}
		}

		/// <summary>
		/// One step of schema migration; sets chain by PreviousVersion to TargetVersion.
		/// </summary>
		private class MigrationSet
		{
			public readonly int PreviousVersion;
			public readonly int TargetVersion;
			public readonly MigrationAction[] Actions;

			public MigrationSet(int previousVersion, int targetVersion, params MigrationAction[] actions)
			{
				PreviousVersion = previousVersion;
				TargetVersion = targetVersion;
				Actions = actions;
			}
		}

		private abstract class MigrationAction
		{
			public readonly string TableName;

			public MigrationAction(string tableName)
			{
				TableName = tableName;
			}

			public abstract bool Apply(IDbConnection connection, IDbCommand command);
		}

		private class AddColumnAction : MigrationAction
		{
			public readonly string ColumnName;
			public readonly bool IsNullable;
			public readonly DbType DataType;
			public readonly int DataSize;
			public readonly object DefaultValue;

			public AddColumnAction(string tableName, string columnName, bool isNullable, DbType dataType, int dataSize, object defaultValue)
				: base(tableName)
			{
				ColumnName = columnName;
				IsNullable = isNullable;
				DataType = dataType;
				DataSize = dataSize;
				DefaultValue = defaultValue;
			}

			/// <summary>
			/// Only the listed DbType values map to column types; any other type throws
			/// NotSupportedException before SQL is built.
			/// </summary>
			public override bool Apply(IDbConnection connection, IDbCommand command)
			{
				// Construct the data type portion
				string dataTypeText;
				switch (DataType) {
					case DbType.Boolean: dataTypeText = "BIT"; break;
					case DbType.Byte: dataTypeText = "TINYINT"; break;
					case DbType.Int32: dataTypeText = "INT"; break;
					case DbType.Int64: dataTypeText = "BIGINT"; break;
					case DbType.DateTime: dataTypeText = "DATETIME"; break;
					case DbType.Single: dataTypeText = "FLOAT"; break;
					case DbType.String: dataTypeText = "NTEXT"; break;
					case DbType.StringFixedLength: dataTypeText = "NVARCHAR(" + DataSize + ")"; break;
					case DbType.Binary: dataTypeText = "IMAGE"; break;
					default: throw new NotSupportedException("Data type " + DataType + " is not supported for colum " + ColumnName);
				}

				// Get the default value text
				string defaultText = null;
				// Booleans become 1 or 0, and every non-null default is quoted, so 0.0f becomes
				// '0' and 0L becomes '0'.
				if (DefaultValue is bool) {
					defaultText = (bool)DefaultValue ? "1" : "0";
				} else if (DefaultValue != null) {
					defaultText = DefaultValue.ToString();
				}

				// Create the clauses for this migration
				string commandText = string.Format(
					"ALTER TABLE {0} ADD {1} {2} {3} DEFAULT {4}",
					TableName,
					ColumnName,
					dataTypeText,
					(!IsNullable ? "NOT NULL" : string.Empty),
					(DefaultValue == null ? "NULL" : "'" + defaultText + "'")
				);

				// Run the migration SQL
				command.CommandType = CommandType.Text;
				command.CommandText = commandText;
				try {
					command.ExecuteNonQuery();
					return true;
				} catch {
					// The original exception is replaced, keeping only the column name and failing
					// SQL in the message.
					throw new Exception("Migrate::"+ColumnName+"::"+command.CommandText);
				}
			}
		}

		private class UpdateAllValuesAction : MigrationAction
		{
			public readonly string ColumnName;
			public readonly string Value;

			public UpdateAllValuesAction(string tableName, string columnName, string value)
				: base(tableName)
			{
				ColumnName = columnName;
				Value = value;
			}

			public override bool Apply(IDbConnection connection, IDbCommand command)
			{
				// Create the query to set the column to the value in all rows
				command.CommandType = CommandType.Text;
				// Value is inserted as raw SQL text, so a string value must carry its own quotes.
				command.CommandText = string.Format("UPDATE {0} SET {1}={2}", TableName, ColumnName, Value);

				try {
					command.ExecuteNonQuery();
					return true;
				} catch {
					throw;
				}
			}
		}

		/// <summary>
		/// Each PreviousVersion must be unique, because FindMigrationSet takes the first match; a
		/// database older than version 5 cannot be migrated.
		/// </summary>
		private static readonly MigrationSet[] _migrationSets = new MigrationSet[]
		{
			// Version 5 becomes version 6 by adding a column
			new MigrationSet(5, 6,
				new AddColumnAction("Albums", "ShmotificationList", true, DbType.String, 0, null)
			),

			// Version 6 becomes version 7 by adding two columns to the Albums table
			new MigrationSet(6, 7,
				new AddColumnAction("Albums", "HideDownloadFullSize", false, DbType.Boolean, 0, false),
				new AddColumnAction("Albums", "HideOrderPrints", false, DbType.Boolean, 0, false)
			),

			// Version 7 becomes version 8 by resetting the group version field for cache invalidation
			new MigrationSet(7, 8,
				new UpdateAllValuesAction("Groups", "Version", "0")
			),

			// Version 8 becomes version 9 by adding the field IsVideo to FullSizeUploads
			new MigrationSet(8, 9,
				new AddColumnAction("FullSizeUploads","IsVideo",false,DbType.Boolean,0,false)
			),

			// Version 9 becomes version 10 by adding the field NewsFeedHideNewAlbumPublished to UserAccountInfo
			new MigrationSet(9, 10,
				new AddColumnAction("UserAccountInfo","NewsFeedHideNewAlbumPublished",false,DbType.Boolean,0,false)
			),

			// Version 10 becomes version 11 by resetting the UserGlobal version and adding the public group fields
			new MigrationSet(10, 11,
				new UpdateAllValuesAction("UserGlobal", "Version", "0"),
				new AddColumnAction("UserGlobal", "PublicGroupID",  false, DbType.Int64, 0, 0L),
				new AddColumnAction("Albums", "InPublicGroup",      false, DbType.Boolean, 0, false)
			),

			// Version 11 becomes version 12 by adding the field AutoCaptionFromFilename to UserAccountInfo
			new MigrationSet(11, 12,
				new AddColumnAction("UserAccountInfo","AutoCaptionFromFilename",false,DbType.Boolean,0,false)
			),

			// Version 12 becomes version 13 by adding the GPS fields
			new MigrationSet(12, 13,
				new AddColumnAction("Albums","DisableGPS",false,DbType.Boolean,0,true),
				new AddColumnAction("UserWebsiteInfo","DisableGPS",false,DbType.Boolean,0,false),
				new AddColumnAction("Images","Latitude",false,DbType.Single,0,0.0f),
				new AddColumnAction("Images","Longitude",false,DbType.Single,0,0.0f)
			)
		};

		/// <summary>
		/// Plans the whole chain before touching the file, so a version with no path returns false
		/// without changes. Actions run without a transaction, so a failure part way leaves earlier
		/// columns added and the version unchanged.
		/// </summary>
		public static bool MigrateSchema(long userId, int currentVersion)
		{
			// Find the migration sets that are necessary (we might match more than one)
			Queue<MigrationSet> migrationsToRun = new Queue<MigrationSet>();
			int prevVersion = currentVersion;
			// A currentVersion at or above CurrentSchemaVersion queues nothing and still stamps
			// the current version. Example: from 10 it queues 10 to 11, 11 to 12 and 12 to 13.
			while (prevVersion < CurrentSchemaVersion) {
				MigrationSet migration = FindMigrationSet(prevVersion);
				if (migration == null) {
					// No migration exists from this database, it's ancient
					return false;
				}

				migrationsToRun.Enqueue(migration);
				prevVersion = migration.TargetVersion;
			}

			// Open this user's database file
			try {
				string connString = Paths.GetDatabasePath(userId);
				using (IDbConnection conn = DataCache.CreateConnection(connString)) {
					// Create a command over this connection
					using (IDbCommand cmd = conn.CreateCommand()) {
						// Loop over migrations, run them in turn
						while (migrationsToRun.Count > 0) {
							MigrationSet ms = migrationsToRun.Dequeue();
							foreach (MigrationAction action in ms.Actions) {
								bool result = action.Apply(conn, cmd);

								if (!result) {
									// Unable to apply the schema
									return false;
								}
							}
						}

						// Update the schema version
						cmd.CommandType = CommandType.Text;
						// Written only after every action succeeds, so a retry after failure
						// starts from the old version.
						cmd.CommandText = "UPDATE DataSystemInfo SET SchemaVersion=" + CurrentSchemaVersion + ";";
						cmd.ExecuteNonQuery();
					}
				}
			} catch {
				throw;
			}

			return true;
		}

		private static MigrationSet FindMigrationSet(int previousVersion)
		{
			foreach (MigrationSet set in _migrationSets) {
				if (set.PreviousVersion == previousVersion) {
					return set;
				}
			}

			return null;
		}
	}
}
