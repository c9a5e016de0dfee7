/*
 * Maps object-model types onto tables in a per-user SQL Server Compact database, and keeps one
 * shared in-memory instance per type and key. Reads go through GetObject and GetObjects. These
 * check the memory cache, run a SELECT, build objects with the type's generated factory, fill them
 * from the reader, and read relations up to the requested depth; the cache hands back whichever
 * instance was stored first. Writes build INSERT, UPDATE and DELETE text from per-type
 * TypeCacheEntry metadata, which is built by reflection over an implementation class and then
 * memoized. Most queries reuse the caller's DataConnection command, so the paths that add
 * parameters clear them again. Search, download bookkeeping and ID resolution helpers run plain
 * SQL against named tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;

using MeldatecUtilities;

using Meldatec.Diagnostics;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
	/// <summary>
	/// Each instance serves one user. The user id picks the database file and is also the key of
	/// that user's LocalRoot. The memory cache, type cache and mapping lookup all live on the
	/// instance. The memory cache is locked per type when it is read and written.
	/// </summary>
	public class DataCache
	{
        #region LookupCommands

        #region CommandPool

        /// <summary>
        /// Pools of single-key SELECT commands, keyed by the table name and key column joined with
        /// no separator, so "Images" and "AlbumID" give "ImagesAlbumID".
        /// </summary>
        [ThreadStatic]
        private Dictionary<string, CommandPool> _lookupCommands;

        private CommandPoolEntry GetLookupCommand(DataConnection dc, string tableName, string keyColumn)
        {
            if (_lookupCommands == null)
                _lookupCommands = new Dictionary<string, CommandPool>();

            CommandPool entry;

            lock (_lookupCommands)
            {
                // On a hit the command comes straight from the existing pool; the miss path below
                // runs outside this lock.
                if (_lookupCommands.TryGetValue(tableName + keyColumn, out entry))
                    return entry.Request(dc);
            }

            entry = new CommandPool();

            // The allocator is handed to the pool and builds a command on the given connection.
            // tableName and keyColumn are captured and placed in the SQL text unquoted, so they
            // must be plain identifiers. The single parameter is typed Int64 and left without a
            // value; IssueLookup binds it.
            entry.Allocator = delegate (DataConnection dataConnection)
            {
                IDbCommand cmd = dataConnection.CreateCommand();
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}=@Key", tableName, keyColumn);

                IDbDataParameter keyParameter = cmd.CreateParameter();
                keyParameter.ParameterName = "@Key";
                keyParameter.DbType = DbType.Int64;

                cmd.Parameters.Add(keyParameter);

                return cmd;
            };

            if (_lookupCommands == null)
                _lookupCommands = new Dictionary<string, CommandPool>();

            lock (_lookupCommands)
                _lookupCommands[tableName + keyColumn] = entry;

            return entry.Request(dc);
        }

        #endregion CommandPool

        /// <summary>
        /// Gets a pooled command, points it at dc's connection and binds keyValue to its only
        /// parameter. Callers wrap the returned entry in using and read from entry.Command inside
        /// that block.
        /// </summary>
        private CommandPoolEntry IssueLookup(DataConnection dc, string tableName, string keyColumn, long keyValue)
        {
            CommandPoolEntry entry = GetLookupCommand(dc, tableName, keyColumn);

            // The connection is set on every call, because a pooled command can last have run on a
            // different connection.
            entry.Command.Connection = dc.Connection;
            ((IDbDataParameter)entry.Command.Parameters[0]).Value = keyValue;

            return entry;
        }

        #endregion LookupCommands

		#region Properties

        /// <summary>
        /// Chooses the database path and connection string, and GetLocalRoot uses it as the primary
        /// key of the user's LocalRoot.
        /// </summary>
        private readonly long _userId;
        private string       _sessionCookie;
        private readonly string _connectionString;
        /// <summary>
        /// Source of new local IDs for AllocateID; it is given this cache when it is built.
        /// </summary>
        private IdentifierPool _idPool;
        public string SessionCookie { get { return _sessionCookie; } set { _sessionCookie = value; } }

		/// <summary>
		/// The outer key is the generic argument T used at the call site, not the object's runtime
		/// type, so an object inserted as LocalImage is found only through
		/// GetFromMemoryCache&lt;LocalImage&gt;. The outer dictionary is locked for lookups and
		/// adds, and each inner dictionary is locked separately for its entries.
		/// </summary>
		private Dictionary<Type, Dictionary<long, BaseObject>> _memoryCache = new Dictionary<Type, Dictionary<long, BaseObject>>();
		/// <summary>
		/// TypeCacheEntry per interface type, built on demand by GetTypeCacheEntry.
		/// </summary>
		private TypeLookup<TypeCacheEntry> _typeCache     = new TypeLookup<TypeCacheEntry>();
		/// <summary>
		/// Property mappings per implementation class, memoized by GetMappings.
		/// </summary>
		private TypeLookup<DataPropertyMapping[]> _mappingLookup = new TypeLookup<DataPropertyMapping[]>();

		#endregion Properties

		#region Constructor

        /// <summary>
        /// Resolves the user's connection string, creates the ID pool and then warms the type
        /// cache. The reflection over the listed model types therefore happens during construction
        /// rather than on the first read.
        /// </summary>
        public DataCache(long userId)
        {
            _userId = userId;
            _connectionString = Paths.GetConnectionString(_userId);
            _idPool = new IdentifierPool(this);

            Prime();
        }

        /// <summary>
        /// Builds the TypeCacheEntry for each type in a fixed list and discards the result; only
        /// the side effect on the type cache matters. Because the constructor calls this, a type
        /// whose implementation class cannot be resolved fails while the DataCache is being
        /// constructed.
        /// </summary>
        public void Prime()
        {
            GetTypeCacheEntry(typeof(LocalRoot));
            GetTypeCacheEntry(typeof(DataSystemInfo));
            GetTypeCacheEntry(typeof(Operation));
            GetTypeCacheEntry(typeof(FullSizeEntry));
            GetTypeCacheEntry(typeof(LocalAlbum));
            GetTypeCacheEntry(typeof(LocalAudioClip));
            GetTypeCacheEntry(typeof(LocalImage));
            GetTypeCacheEntry(typeof(LocalImageExif));
            GetTypeCacheEntry(typeof(LocalImageRendition));
            GetTypeCacheEntry(typeof(LocalSection));
            GetTypeCacheEntry(typeof(ServiceGroup));
            GetTypeCacheEntry(typeof(ServiceGroupAlbum));
            GetTypeCacheEntry(typeof(ServiceGroupMember));
            GetTypeCacheEntry(typeof(ServicePublicProfile));
            GetTypeCacheEntry(typeof(ServiceStyle));
            GetTypeCacheEntry(typeof(ServiceUserAccountInfo));
            GetTypeCacheEntry(typeof(ServiceUserBillingInfo));
            GetTypeCacheEntry(typeof(ServiceUserEmailAddress));
            GetTypeCacheEntry(typeof(ServiceUserGlobal));
            GetTypeCacheEntry(typeof(ServiceUserWebsiteInfo));
        }
		#endregion Constructor
        
        #region Methods

        #region Database Connections

        /// <summary>
        /// Opens the user's database file, trying up to three times with a 100 ms pause after each
        /// failure. If the connection is still closed after the third try, it logs, sends an error
        /// report and ends the process with exit code -1. Callers therefore never receive a closed
        /// connection from this overload.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            string dbPath = Paths.GetDatabasePath(_userId);
            // The path is passed through Paths.Escape and wrapped in double quotes inside the Data
            // Source value.
            SqlCeConnection connection = new SqlCeConnection(String.Format("Data Source=\"{0}\"", Paths.Escape(dbPath)));

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    connection.Open();
                }
                catch (Exception ex)
                {
                    Log.Write("CreateConnection: failed to open database; ex: " + ex.ToString());
                    Thread.Sleep(100);
                    continue;
                }

                // Reached only after Open succeeds, which ends the retry loop early.
                break;
            }

            if (connection.State != ConnectionState.Open)
            {
                Log.Write("CreateConnection: db not open!!!!");
                Reporter.Report(ReportEvent.FromError(_userId, _sessionCookie, null, "DataCache db open", "closed db! app will fail to work right!", true),
                    false, true, dbPath);
                System.Environment.Exit(-1);
            }

            return connection;
        }


		/// <summary>
		/// The same three-try loop for any database file, but with a 10 ms pause and no exit. If
		/// every attempt fails, the connection is returned closed, so callers must check its State.
		/// </summary>
		public static IDbConnection CreateConnection(string dbPath)
		{
			SqlCeConnection connection = new SqlCeConnection(String.Format("Data Source=\"{0}\"", Paths.Escape(dbPath)));

			for (int i = 0; i < 3; i ++)
			{
				try
				{
					connection.Open();
				}
				catch (Exception ex)
				{
					Log.Write("CreateConnection: failed to open database; ex: " + ex.ToString());
					Thread.Sleep(10);
					continue;
				}

				break;
			}

			return connection;
		}
        
        /// <summary>
        /// Each thread keeps one connection, created on first use, for the user it was opened for.
        /// A DataCache of another user on the same thread opens a connection to its own database.
        /// </summary>
        [ThreadStatic]
        private static IDbConnection _threadConnection;
        /// <summary>
        /// User whose database _threadConnection was opened for. It is zero on a thread that has
        /// not yet opened a connection.
        /// </summary>
        [ThreadStatic]
        private static long _threadConnectionUserId;
		/// <summary>
		/// Opens the thread's connection on first use through CreateConnection. If the thread last
		/// served another user, the stored connection is replaced with a new one for this user. A
		/// thread that alternates between users therefore opens a connection on every switch.
		/// </summary>
		public IDbConnection GetThreadConnection()
		{
			if (_threadConnection == null || _threadConnectionUserId != _userId)
			{
				_threadConnection = CreateConnection();
				_threadConnectionUserId = _userId;
			}

			return _threadConnection;
		}
        #endregion Database Connections

        #region LocalRoot fetch

        /// <summary>
        /// Returns the user's LocalRoot filled at least two levels deep. A cached root with depth 2
        /// or more is returned at once. A cached root with depth 0 or 1 goes through GetObject,
        /// which reads the row again and reads relations to depth 2.
        /// </summary>
        public LocalRoot GetLocalRoot()
        {
            LocalRoot value;

            if (GetFromMemoryCache(_userId, out value))
            {
                if (value.ChildFillDepth >= 2)
                    return value;
            }

            return GetObject<LocalRoot>(_userId, 2);
        }

        #endregion LocalRoot fetch

        #region Local id generation

        /// <summary>
        /// Returns the next local ID from the pool created in the constructor.
        /// </summary>
        public long AllocateID()
        {
            return _idPool.AllocateID();
        }

        #endregion Local id generation

        #region Attribute Caching

        /// <summary>
        /// Returns null when the type lacks the attribute. Attribute.GetCustomAttribute includes
        /// inherited attributes and throws AmbiguousMatchException if more than one matching
        /// attribute is found.
        /// </summary>
        public static T GetAttribute<T>(Type type) where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(type, typeof(T));
        }

        #endregion Attribute Caching

        #region Read Object

        /// <summary>
        /// Relations are read only at the top level (currentDepth 0), and then only when the type
        /// has array mappings, or has child mappings and maxDepth is above zero. For example, a
        /// type with no arrays and two child mappings read at maxDepth 0 gives false, so only its
        /// own columns load. Array mappings are read even at maxDepth 0.
        /// </summary>
        static bool ShouldReadRelations(TypeCacheEntry cacheEntry, int currentDepth, int maxDepth)
		{
			return ((cacheEntry.ArrayMappings.Length > 0) || ((maxDepth > 0) && (cacheEntry.ChildMappings.Length > 0))) && (currentDepth == 0);
		}

        /// <summary>
        /// Serializes a value with BinaryFormatter for a SerializedObject column and returns null
        /// for null, which AddObject then stores as DBNull. The 10000 is only the stream's starting
        /// capacity; larger object graphs grow it.
        /// </summary>
        private static byte[] SerializeObject(object value)
        {
            if (value == null)
                return null;

            BinaryFormatter formatter = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream(10000))
            {
                formatter.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        #region Exists method

        /// <summary>
        /// Checks the memory cache first, then counts matching rows, with the key formatted into
        /// the SQL text as a number. For a type without a primary key the key is ignored and the
        /// count covers the whole table, so the result only says whether the table has any row.
        /// </summary>
        public bool Exists<T>(DataConnection dc, long key) where T : BaseObject
        {
            T value;

            if (GetFromMemoryCache(key, out value))
                return true;

            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));
            IDbCommand cmd = dc.Command;

            if (cacheEntry.PrimaryKey != null)
                cmd.CommandText = String.Format("SELECT COUNT({1}) FROM {0} WHERE {1}={2}", cacheEntry.TableName, cacheEntry.PrimaryKey.PropertyName, key);
            else
                cmd.CommandText = String.Format("SELECT COUNT(*) FROM {0}", cacheEntry.TableName);

            // COUNT yields a 32-bit integer, which is what the cast expects.
            int count = (int)cmd.ExecuteScalar();

            return (count > 0);
        }

        /// <summary>
        /// Returns true for an empty array and defers to Exists for a single key. Otherwise it
        /// checks only the keys missing from the memory cache, running one parameterized COUNT per
        /// key and stopping at the first key with no row. Keys [5, 8, 9] with 8 cached run at most
        /// two queries, for 5 and 9. This path reads PrimaryKey.PropertyName, so T needs a primary
        /// key.
        /// </summary>
        public bool AllExist<T>(DataConnection dc, long[] keys) where T : BaseObject
        {
            if (keys.Length == 0)
                return true;

            if (keys.Length == 1)
                return Exists<T>(dc, keys[0]);

            List<long> questionableKeys = new List<long>();
            T value;

            foreach (long key in keys)
            {
                if (!GetFromMemoryCache(key, out value))
                    questionableKeys.Add(key);
            }

            if (questionableKeys.Count == 0)
                return true;

            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));
            IDbCommand cmd = dc.Command;

            // The single @Key parameter is added once and rebound for each key in the loop.
            cmd.CommandText = String.Format("SELECT COUNT({1}) FROM {0} WHERE {1}=@Key;", cacheEntry.TableName, cacheEntry.PrimaryKey.PropertyName);
            {
                IDbDataParameter keyParam = cmd.CreateParameter();
                keyParam.ParameterName = "@Key";
                keyParam.DbType = DbType.Int64;
                keyParam.Direction = ParameterDirection.Input;

                cmd.Parameters.Add(keyParam);

                foreach (long key in questionableKeys)
                {
                    keyParam.Value = key;

                    if ((int)cmd.ExecuteScalar() == 0)
                    {
                        // Parameters are cleared on both exits because the command belongs to dc
                        // and the next query on it reuses it.
                        cmd.Parameters.Clear();
                        return false;
                    }
                }
            }

            cmd.Parameters.Clear();
            return true;
        }

        #endregion Exists method

        #region Object fill control methods

        /// <summary>
        /// Refills an object whose ChildFillDepth is below maxDepth; objects already deep enough
        /// are left alone. Types with a primary key are reloaded by key, keyless types by the
        /// table-wide GetObject. The returned object is dropped, so value itself only gains
        /// relations when it is the instance held in the memory cache.
        /// </summary>
        public void FillToDepth<T>(T value, int maxDepth) where T : BaseObject
        {
            if (value.ChildFillDepth < maxDepth)
            {
                TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

                if (cacheEntry.PrimaryKey != null)
                {
                    using (DataConnection dc = DataConnection.FromThreadContext(this))
                        GetObject<T>(dc, value.PrimaryKey, maxDepth);
                }
                else
                {
                    using (DataConnection dc = DataConnection.FromThreadContext(this))
                        GetObject<T>(dc, maxDepth);
                }
            }
        }

        /// <summary>
        /// Borrows the thread's DataConnection for the read and disposes it afterwards.
        /// </summary>
        public T GetObject<T>(int maxDepth) where T : BaseObject
        {
            using (DataConnection dc = DataConnection.FromThreadContext(this))
                return GetObject<T>(dc, maxDepth);
        }

        /// <summary>
        /// Reads a keyless type. The memory cache is probed under key 0. The null argument binds to
        /// the string overload, which runs SELECT * with no WHERE and uses only the first row.
        /// </summary>
        public T GetObject<T>(DataConnection dc, int maxDepth) where T : BaseObject
        {
            T value = default(T);

            if (GetFromMemoryCache(0, out value))
            {
                if (value.ChildFillDepth >= maxDepth)
                    return value;
            }

            return GetObject<T>(dc, null, maxDepth);
        }

        /// <summary>
        /// Keyed read that borrows the thread's DataConnection and disposes it afterwards.
        /// </summary>
        public T GetObject<T>(long key, int maxDepth) where T : BaseObject
        {
            using (DataConnection dc = DataConnection.FromThreadContext(this))
                return GetObject<T>(dc, key, maxDepth);
        }

        /// <summary>
        /// A cached object that is deep enough is returned without any query. Otherwise the row is
        /// fetched through a pooled SELECT on the primary key column. If the query yields nothing,
        /// either no row or a rejected LoadFrom, but a shallower cached object existed, that object
        /// is returned with ChildFillDepth set to maxDepth and no relations read.
        /// </summary>
        public T GetObject<T>(DataConnection dc, long key, int maxDepth) where T : BaseObject
        {
            T value = default(T);

            if (GetFromMemoryCache(key, out value))
            {
                if (value.ChildFillDepth >= maxDepth)
                    return value;
            }

            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

            // The type must have a primary key, since its property name is the lookup column.
            using (CommandPoolEntry entry = IssueLookup(dc, cacheEntry.TableName, cacheEntry.PrimaryKey.PropertyName, key))
            {
                T result = GetObjectCore<T>(dc, cacheEntry, entry.Command, maxDepth);
                
                if (result == null && value != null)
                {
                    value.ChildFillDepth = maxDepth;
                    return value;
                }

                return result;
            }
        }

        /// <summary>
        /// Reads the first row that matches an SQL condition. expression goes into the text after
        /// WHERE exactly as given, so it must already be valid SQL with its literals quoted; null
        /// selects from the whole table. The text replaces whatever dc.Command held before.
        /// </summary>
        public T GetObject<T>(DataConnection dc, string expression, int maxDepth) where T : BaseObject
        {
            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));
            IDbCommand cmd = dc.Command;

            cmd.CommandText = String.Format("SELECT * FROM {0} {1}",
                    cacheEntry.TableName,
                    (expression != null) ? "WHERE " + expression : String.Empty
                    );

            return GetObjectCore<T>(dc, cacheEntry, cmd, maxDepth);
        }

        /// <summary>
        /// Runs cmd inside a TableLock&lt;T&gt; scope and reads at most one row; no row, or a
        /// failed LoadFrom, gives null. The loaded key is then checked in the memory cache. A
        /// cached instance that is deep enough wins outright. A shallower cached instance replaces
        /// the fresh object, so relations are read into the shared instance. Depth never drops
        /// because of Math.Max. The result of InsertIntoMemoryCache is returned because an instance
        /// stored earlier under the key takes precedence.
        /// </summary>
        private T GetObjectCore<T>(DataConnection dc, TypeCacheEntry cacheEntry, IDbCommand cmd, int maxDepth) where T : BaseObject
        {
            T value = default(T);

            using (new TableLock<T>())
            {
                using (IDataReader r = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!r.Read())
                        return default(T);

                    // New objects come from the type's CreateObject delegate, which is given this
                    // cache.
                    value = (T)cacheEntry.CreateObject(this);

                    if (!value.LoadFrom(r))
                        return default(T);
                }
            }

            long key = value.PrimaryKey;
            T cachedValue;

            if (GetFromMemoryCache(key, out cachedValue))
            {
                if (cachedValue.ChildFillDepth >= maxDepth)
                    return cachedValue;

                value = cachedValue;
            }

            value.DataCache = this;

            // Relations are read after the reader is disposed and the table lock is released, with
            // the object already attached to this cache.
            if (ShouldReadRelations(cacheEntry, 0, maxDepth))
                value.ReadRelations(dc, maxDepth);

            value.ChildFillDepth = Math.Max(value.ChildFillDepth, maxDepth);
            value = InsertIntoMemoryCache(key, value);

            return value;
        }

        #endregion Object fill control methods

        #region GetObjects methods

        /// <summary>
        /// Same as the ordered overload, with no ORDER BY.
        /// </summary>
        public List<T> GetObjects<T>(DataConnection dc, string expression, int maxDepth) where T : BaseObject
        {
            return GetObjects<T>(dc, expression, maxDepth, null);
        }

        /// <summary>
        /// Selects every row whose column named key equals keyValue, using the pooled single-key
        /// command. key can be any Int64 column, such as a foreign key, not only the primary key.
        /// </summary>
        public List<T> GetObjects<T>(DataConnection dc, string key, long keyValue, int maxDepth) where T : BaseObject
        {
            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

            using (CommandPoolEntry entry = IssueLookup(dc, cacheEntry.TableName, key, keyValue))
                return GetObjectsCore<T>(dc, cacheEntry, entry.Command, maxDepth);
        }

        /// <summary>
        /// Builds SELECT * with an optional WHERE and ORDER BY, each inserted verbatim; null leaves
        /// that clause out. For example, table Images with expression "AlbumID=3" and orderBy
        /// "UniqueID" gives SELECT * FROM Images WHERE AlbumID=3 ORDER BY UniqueID.
        /// </summary>
        public List<T> GetObjects<T>(DataConnection dc, string expression, int maxDepth, string orderBy) where T : BaseObject
        {
            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));
            IDbCommand cmd = dc.Command;

            cmd.CommandText = String.Format("SELECT * FROM {0}{1}{2}",
                    cacheEntry.TableName,
                    (expression != null) ? " WHERE " + expression : String.Empty,
                    (orderBy != null) ? " ORDER BY " + orderBy : String.Empty
                    );

            return GetObjectsCore<T>(dc, cacheEntry, cmd, maxDepth);
        }

        /// <summary>
        /// Reads every row under TableLock&lt;T&gt; into a list in result order. For types with a
        /// primary key, each row is matched against the memory cache. A cached instance takes the
        /// row's place in the list and is marked for relation reading only if its depth is below
        /// maxDepth. An uncached row is inserted into the cache and marked. Rows of keyless types
        /// are never cached and are always marked. Rows whose LoadFrom fails are skipped and use no
        /// list slot or bit.
        /// </summary>
        private List<T> GetObjectsCore<T>(DataConnection dc, TypeCacheEntry cacheEntry, IDbCommand cmd, int maxDepth) where T : BaseObject
        {
            List<T> values = new List<T>();
            // One bit per returned row marks which rows still need relations read. The array starts
            // at 10240 bits and doubles whenever a result set fills it.
            BitArray cacheMisses = new BitArray(10240, false);
            // Decided once for the type, before any row is read.
            bool relationsToRead = ShouldReadRelations(cacheEntry, 0, maxDepth);

            using (new TableLock<T>())
            {
                using (IDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
                {
                    while (r.Read())
                    {
                        T value = (T)cacheEntry.CreateObject(this);

                        if (value.LoadFrom(r))
                        {
                            // The size check runs before the new row's index (values.Count) is
                            // used, so the bit for that row always exists.
                            if (values.Count == cacheMisses.Length)
                                cacheMisses.Length *= 2;

                            if (cacheEntry.PrimaryKey != null)
                            {
                                long key = value.PrimaryKey;
                                T cachedValue;

                                if (GetFromMemoryCache(key, out cachedValue))
                                {
                                    values.Add(cachedValue);

                                    if (cachedValue.ChildFillDepth < maxDepth)
                                        cacheMisses[values.Count - 1] = true;
                                }
                                else
                                {
                                    // The return value is used because InsertIntoMemoryCache keeps
                                    // any instance already stored under the key.
                                    value = InsertIntoMemoryCache(key, value);
                                    value.DataCache = this;
                                    values.Add(value);
                                    cacheMisses[values.Count - 1] = true;
                                }
                            }
                            else
                            {
                                value.DataCache = this;
                                values.Add(value);
                                cacheMisses[values.Count - 1] = true;
                            }
                        }
                    }
                }
            }

            // With no rows there is nothing to fill, and the empty list is returned.
            if (values.Count == 0)
                return values;

            // Runs after the reader and table lock are released. Each marked object gets
            // ReadRelations and has its depth raised to at least maxDepth. Unmarked objects keep
            // their current state.
            if (relationsToRead)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (cacheMisses[i])
                    {
                        T value = values[i];
                        value.ReadRelations(dc, maxDepth);
                        value.ChildFillDepth = Math.Max(value.ChildFillDepth, maxDepth);
                    }
                }
            }

            return values;
        }

        #endregion GetObjects methods

        #endregion Read Object

        #region Write Object

        #region Database Helpers

        /// <summary>
        /// Maps a CLR type to the DbType used for insert parameters. Any type not listed, such as
        /// Single or Decimal, falls through to Int32.
        /// </summary>
        static DbType GetDBType(Type type)
        {
            if (type == typeof(Int64))
                return DbType.Int64;

            if (type == typeof(Boolean))
                return DbType.Boolean;

            if (type == typeof(Int32))
                return DbType.Int32;

            if (type == typeof(DateTime))
                return DbType.DateTime;

            if (type == typeof(String))
                return DbType.String;

            if (type == typeof(Byte))
                return DbType.Byte;

            if (type == typeof(Double))
                return DbType.Double;

            if (type == typeof(Byte[]))
                return DbType.Binary;

            return DbType.Int32;
        }

        #endregion Database Helpers

        /// <summary>
        /// Builds a parameterized INSERT for T's table. The identity primary key is left out, and
        /// so is every mapping other than Field or SerializedObject. Each remaining mapping adds
        /// its column and parameter in Mappings order. A ServiceReference adds two Int64 columns,
        /// the property name plus UniqueID and the property name plus ServiceID. AddObject fills
        /// the parameters by position, so this order and these skip rules must stay in step with
        /// its loop.
        /// </summary>
        private IDbCommand CreateInsert<T>(DataConnection dc, TypeCacheEntry cacheEntry) where T : BaseObject
        {
            string primaryKeyName = (cacheEntry.PrimaryKey != null && cacheEntry.PrimaryKey.IsIdentity) ? cacheEntry.PrimaryKey.PropertyName : null;
            IDbCommand cmd = dc.CreateCommand();

            StringBuilder fieldNames     = new StringBuilder();
            StringBuilder parameterNames = new StringBuilder();
            string parameterName;
            string parameterName2;
			
            foreach (DataPropertyMapping property in cacheEntry.Mappings)
            {
                if (property.PropertyName == primaryKeyName) // if primary ID is only way to look up this object
                    continue;

                if ((property.MappingType != DataPropertyMappingType.Field) && (property.MappingType != DataPropertyMappingType.SerializedObject))
                    continue;

                if (property.MemberType == typeof(ServiceReference))
                {
                    fieldNames.AppendFormat("{0}UniqueID,{0}ServiceID,", property.PropertyName);

                    parameterName = "@" + property.PropertyName + "UniqueID";
                    parameterNames.Append(parameterName);
                    parameterNames.Append(',');

                    IDbDataParameter param = cmd.CreateParameter();
                    param.DbType = GetDBType(typeof(Int64));
                    param.ParameterName = parameterName;
                    cmd.Parameters.Add(param);

                    parameterName2 = "@" + property.PropertyName + "ServiceID";
                    parameterNames.Append(parameterName2);
                    parameterNames.Append(',');

                    IDbDataParameter param2 = cmd.CreateParameter();
                    param2.DbType = GetDBType(typeof(Int64));
                    param2.ParameterName = parameterName2;
                    cmd.Parameters.Add(param2);
                }
                else
                {
                    // Column names are bracketed, as one of them (Default) is an SQL keyword.
                    fieldNames.AppendFormat("[{0}],", property.PropertyName);

                    parameterName = "@" + property.PropertyName;
                    parameterNames.Append(parameterName);
                    parameterNames.Append(',');

                    IDbDataParameter param = cmd.CreateParameter();

                    // byte[] columns use SqlCe's Image type instead of a DbType; the as-cast
                    // expects dc to create SqlCeParameter objects.
                    if (property.DataType == typeof(byte[]))
                    {
                        SqlCeParameter cep = param as SqlCeParameter;
                        cep.SqlDbType = SqlDbType.Image;
                    }
                    else
                    {
                        param.DbType = GetDBType(property.DataType);
                    }

                    param.ParameterName = parameterName;
                    cmd.Parameters.Add(param);
                }
            }

            // Drops the trailing comma from each list. For example, mappings Name and Caption on
            // table Images give INSERT INTO Images ([Name],[Caption]) VALUES (@Name,@Caption);.
            fieldNames.Remove(fieldNames.Length - 1, 1);
            parameterNames.Remove(parameterNames.Length - 1, 1);
            cmd.CommandText = String.Format("INSERT INTO {0} ({1}) VALUES ({2});", cacheEntry.TableName, fieldNames.ToString(), parameterNames.ToString());

            return cmd;
        }

        /// <summary>
        /// One prepared INSERT per type on each thread, built by the first AddObject call on that
        /// thread and reused afterwards.
        /// </summary>
        [ThreadStatic]
        static Dictionary<Type, IDbCommand> _inserts;

        /// <summary>
        /// Inserts value's row, then its array rows if the type has a primary key, then caches it.
        /// Field values are read by reflection from the backing fields, serialized where the
        /// mapping says so, and bound to the cached INSERT by position. Any exception, or zero
        /// affected rows, returns false with the object neither cached nor attached to this cache.
        /// The key used for array rows and the cache is read from value after the insert.
        /// </summary>
        public bool AddObject<T>(DataConnection dc, T value) where T : BaseObject
        {
            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

            string primaryKeyName = cacheEntry.PrimaryKey != null && cacheEntry.PrimaryKey.IsIdentity ? cacheEntry.PrimaryKey.PropertyName : null;

            if (_inserts == null)
                _inserts = new Dictionary<Type, IDbCommand>();

            if (!_inserts.TryGetValue(typeof(T), out IDbCommand insert))
            {
                insert = CreateInsert<T>(dc, cacheEntry);
                _inserts[typeof(T)] = insert;
            }

            insert.Connection = dc.Connection;

            List<DataPropertyMapping> arrayMappings = null;
            // Position in insert.Parameters. It advances by two for a ServiceReference and by one
            // for any other written field, matching the order CreateInsert used.
            int parameterIndex = 0;

            foreach (DataPropertyMapping property in cacheEntry.Mappings)
            {
                if (property.PropertyName == primaryKeyName) // if primary ID is only way to look up this object
                    continue;

                // Child mappings write nothing here. Array mappings are collected and written
                // after the main row exists.
                switch (property.MappingType)
                {
                    case DataPropertyMappingType.Child:
                        continue;

                    case DataPropertyMappingType.Array:
                        if (arrayMappings == null)
                            arrayMappings = new List<DataPropertyMapping>();

                        arrayMappings.Add(property);
                        continue;
                }

                object fieldValue = property.Field.GetValue(value);

                if (property.MappingType == DataPropertyMappingType.SerializedObject)
                    fieldValue = SerializeObject(fieldValue);

                // A null reference, or a null half of a reference, is sent as DBNull.
                if (property.MemberType == typeof(ServiceReference))
                {
                    object nullValue = DBNull.Value;
                    object uniqueId = nullValue;
                    object serviceId = nullValue;

                    if (fieldValue != null)
                    {
                        uniqueId = ((ServiceReference)fieldValue).UniqueID;

                        if (uniqueId == null)
                            uniqueId = nullValue;

                        serviceId = ((ServiceReference)fieldValue).ServiceID;

                        if (serviceId == null)
                            serviceId = nullValue;
                    }

                    ((IDbDataParameter)insert.Parameters[parameterIndex + 0]).Value = uniqueId;
                    ((IDbDataParameter)insert.Parameters[parameterIndex + 1]).Value = serviceId;
                    parameterIndex += 2;
                }
                else
                {
                    if (fieldValue == null)
                        ((IDbDataParameter)insert.Parameters[parameterIndex]).Value = DBNull.Value;
                    else
                        ((IDbDataParameter)insert.Parameters[parameterIndex]).Value = fieldValue;

                    parameterIndex++;
                }
            }

            try
            {
                int rowCount = insert.ExecuteNonQuery();

                if (rowCount <= 0)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Detaches the shared command from dc's connection on every exit; the next call
                // binds it again.
                insert.Connection = null;
            }

            value.DataCache = this;

            if (cacheEntry.PrimaryKey != null)
            {
                long key = value.PrimaryKey;

                // Array rows need the owner's key, so they are written only for types with a
                // primary key.
                if (arrayMappings != null)
                    if (!InsertArray(cacheEntry, arrayMappings, dc, key, value))
                        return false;

                // The object is cached only if no other instance already holds the key; the return
                // value is not used here.
                InsertIntoMemoryCache(key, value);
            }

            return true;
        }

        /// <summary>
        /// Only value's primary key is taken from the object, and the change list alone decides
        /// what is written. An empty list returns true without a query.
        /// </summary>
        public bool UpdateObject<T>(DataConnection dc, T value, ObjectChange[] changes) where T : BaseObject
        {
            if (changes.Length == 0)
                return true;

            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));
            long key = value.PrimaryKey;

            return UpdateObject<T>(dc, key, changes);
        }

        /// <summary>
        /// Builds one UPDATE for all non-array changes, then rewrites the array tables. Each change
        /// is resolved by property name through the type's Lookup, so an unknown name throws
        /// KeyNotFoundException. If T has no primary key, the UPDATE has no WHERE and applies to
        /// every row. Returns false when the UPDATE throws.
        /// </summary>
        public bool UpdateObject<T>(DataConnection dc, long key, ObjectChange[] changes) where T : BaseObject
        {
            if (changes.Length == 0)
                return true;

            IDbCommand cmd = dc.Command;
            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

            List<ObjectChange> arrayChanges = null;
            PrimaryKeyAttribute primaryKey = cacheEntry.PrimaryKey;
            StringBuilder changeString = new StringBuilder();

            foreach (ObjectChange change in changes)
            {
                DataPropertyMapping property = cacheEntry.Lookup[change.Property];

                switch (property.MappingType)
                {
                    case DataPropertyMappingType.Array:
                        if (arrayChanges == null)
                            arrayChanges = new List<ObjectChange>();

                        arrayChanges.Add(change);
                        continue;

                    case DataPropertyMappingType.Field:
                        // Only a change to an identity primary key is dropped. Other field changes
                        // and all non-array mapping types fall through to the SET clause.
                        if (primaryKey != null && property.PropertyName == primaryKey.PropertyName && primaryKey.IsIdentity)
                            continue;
                        break;
                }

                // The separator goes before each entry except the first, so skipped changes leave
                // no stray commas.
                if (changeString.Length != 0)
                    changeString.Append(",");

                // A ServiceReference sets two columns with literal numbers or NULL. For example, a
                // property Ref with UniqueID 7 and no ServiceID gives
                // RefUniqueID=7,RefServiceID=NULL.
                if (property.MemberType == typeof(ServiceReference))
                {
                    if (change.NewValue != null)
                    {
                        ServiceReference serviceReference = (ServiceReference)change.NewValue;
                        changeString.AppendFormat("{0}UniqueID={1},{0}ServiceID={2}", change.Property,
                            serviceReference.UniqueID.HasValue ? serviceReference.UniqueID.Value.ToString() : "NULL",
                            serviceReference.ServiceID.HasValue ? serviceReference.ServiceID.Value.ToString() : "NULL");
                    }
                    else
                    {
                        changeString.AppendFormat("{0}UniqueID=NULL,{0}ServiceID=NULL", change.Property);
                    }
                }
                else if (change.NewValue != null)
                {
                    // Serialized objects and strings are bound as parameters named after the
                    // property. Every other type becomes literal SQL text: enums as their integer
                    // value, bools as 1 or 0, doubles and floats in invariant culture, and
                    // anything else through its ToString in the current culture.
                    if (change.IsSerializedObject)
                    {
                        changeString.AppendFormat("{0}=@{0}", change.Property);

                        IDbDataParameter param = cmd.CreateParameter();
                        param.ParameterName = "@" + change.Property;

                        SqlCeParameter cep = param as SqlCeParameter;
                        cep.SqlDbType = SqlDbType.Image;

                        byte[] blob = DataUtilities.Serialize(change.NewValue);
                        param.Value = blob;

                        cmd.Parameters.Add(param);
                    }
                    else if (change.NewValue is string)
                    {
                        changeString.AppendFormat("{0}=@{0}", change.Property);

                        IDbDataParameter param = cmd.CreateParameter();
                        param.ParameterName = "@" + change.Property;
                        param.DbType = DbType.String;
                        param.Value = change.NewValue;

                        cmd.Parameters.Add(param);
                    }
                    else if (change.NewValue is DateTime?||
                        change.NewValue is DateTime)
                    {
                        // hack to workaround SqlCeParameter locale bug
                        DateTime dateTimeVal = (DateTime)change.NewValue;
                        // The value is quoted and formatted with the invariant culture's general
                        // pattern, month/day/year followed by the time, so the text does not
                        // depend on the machine's locale.
                        changeString.AppendFormat("{0}='{1}'", change.Property, dateTimeVal.ToString(CultureInfo.InvariantCulture.DateTimeFormat));
                    }
                    else if (change.NewValue is Enum)
                        changeString.AppendFormat("{0}={1}", change.Property, (int)change.NewValue);
                    else if (change.NewValue is bool)
                        changeString.AppendFormat("{0}={1}", change.Property, ((bool)change.NewValue) ? 1 : 0);
                    else if (change.NewValue is double)
                        changeString.AppendFormat("{0}={1}", change.Property, ((double)change.NewValue).ToString(CultureInfo.InvariantCulture));
                    else if (change.NewValue is float)
                        changeString.AppendFormat("{0}={1}", change.Property, ((float)change.NewValue).ToString(CultureInfo.InvariantCulture));
                    else
                        changeString.AppendFormat("{0}={1}", change.Property, change.NewValue);
                }
                else
                {
                    // A null NewValue sets the column to NULL.
                    changeString.AppendFormat("{0}=NULL", change.Property);
                }
            }

            // A failed UPDATE is logged and returns false, before the array changes.
            try
            {
                // If every change was an array change or a skipped key, the SET list is empty and
                // no UPDATE runs.
                if (changeString.Length > 0)
                {
                    // Example: table Albums, a string change to Name and a true bool change to a
                    // flag column, with key 12, give UPDATE Albums SET Name=@Name,<flag>=1 WHERE
                    // <primary key column>=12.
                    cmd.CommandText = String.Format("UPDATE {0} SET {1} {2}", cacheEntry.TableName, changeString.ToString(), 
                                (cacheEntry.PrimaryKey != null) ? String.Format("WHERE {0}={1}", cacheEntry.PrimaryKey.PropertyName, key) : "");

                    int stocks = cmd.ExecuteNonQuery();
                }
            }
            catch 
            {
                Log.Write("DataCache::UpdateObject<" + typeof(T).Name + ">: exception during execute; command text: " + cmd.CommandText);
                return false;
            }
            finally
            {
                // Parameters are cleared on both success and failure, before array handling reuses
                // cmd.
                cmd.Parameters.Clear();
            }

            // Array tables are rewritten only after the UPDATE has succeeded.
            if (arrayChanges != null)
                if (!HandleArrayChanges(cacheEntry, arrayChanges, cmd, key, true))
                    return false;
            
            return true;
        }

		/// <summary>
		/// Doubles single quotes for use inside an SQL string literal, so it's becomes it''s.
		/// </summary>
		private static string Escape(string value)
		{
			return value.Replace("'", "''");
		}
		#region Array mapping handling

        /// <summary>
        /// For each array change, optionally deletes the owner's rows from the relation table, then
        /// inserts one row per element as INSERT INTO table VALUES (key, element), with both values
        /// written as literals. This relies on the table's columns being owner key then value, in
        /// that order. Without a foreign key, the delete removes every row in the relation table.
        /// Exceptions from any statement propagate to the caller; otherwise the result is true.
        /// </summary>
        private bool HandleArrayChanges(TypeCacheEntry cacheEntry, List<ObjectChange> arrayChanges, IDbCommand cmd, long key, bool deleteOldRows)
        {
            foreach (ObjectChange change in arrayChanges)
            {
                DataPropertyMapping property = cacheEntry.Lookup[change.Property];

                if (deleteOldRows)
                {
                    cmd.CommandText = String.Format("DELETE FROM {0} {1}", property.ArrayRelation.TableName,
                            property.ArrayRelation.ForeignKey != null ? String.Format("WHERE {0}={1}", property.ArrayRelation.ForeignKey, key) : "");

                    cmd.ExecuteNonQuery();
                }

                // A null or empty array leaves the owner with no rows after the delete.
                Array newValue = (Array)change.NewValue;

                if ((newValue != null) && (newValue.Length > 0))
                {
                    for (int i = 0; i < newValue.Length; i++)
                    {
                        cmd.CommandText = String.Format("INSERT INTO {0} VALUES ({1},{2});", property.ArrayRelation.TableName, key, newValue.GetValue(i));
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            return true;
        }

        private bool InsertArray<T>(TypeCacheEntry cacheEntry, List<DataPropertyMapping> mappings, DataConnection dc, long key, T value)
        {
            IDbCommand cmd = dc.Command;

            foreach (DataPropertyMapping property in mappings)
            {
                Array fieldValue = (Array)property.Field.GetValue(value);

                if ((fieldValue != null) && (fieldValue.Length > 0))
                {
                    cmd.CommandText = String.Format("INSERT INTO {0} VALUES ({1},@1);", property.ArrayRelation.TableName, key);

                    IDbDataParameter valueParam = cmd.CreateParameter();
                    valueParam.DbType = DbType.Int64;
                    valueParam.Direction = ParameterDirection.Input;
                    valueParam.ParameterName = "@1";

                    cmd.Parameters.Add(valueParam);

                    for (int i = 0; i < fieldValue.Length; i++)
                    {
                        valueParam.Value = fieldValue.GetValue(i);

                        cmd.ExecuteNonQuery();
                    }

                    cmd.Parameters.Clear();
                }
            }

            return true;
        }
        #endregion Array mapping handling

        #region Delete Object

        /// <summary>
        /// Deletes the row by primary key and removes the cached instance. The key column comes
        /// from T's PrimaryKeyAttribute, so T must carry one. If no row was deleted, it returns
        /// false and leaves any cached instance in place.
        /// </summary>
        public bool RemoveObject<T>(DataConnection dc, long key) where T : BaseObject
        {
            PrimaryKeyAttribute primaryKeyAttribute = GetAttribute<PrimaryKeyAttribute>(typeof(T));

            if (!RemoveObjects<T>(dc, String.Format("{0}={1}", primaryKeyAttribute.PropertyName, key)))
                return false;

            T value;

            // The object removes itself from the memory cache.
            if (GetFromMemoryCache(key, out value))
                value.RemoveFromMemoryCache();

            return true;
        }

        /// <summary>
        /// Deletes the rows matching a verbatim SQL condition and reports whether any were removed.
        /// Cached instances of those rows stay in the memory cache.
        /// </summary>
        public bool RemoveObjects<T>(DataConnection dc, string expression) where T : BaseObject
        {
            string tableName = TableAttribute.GetName(typeof(T));
            IDbCommand cmd = dc.Command;

            cmd.CommandText = String.Format("DELETE FROM {0} WHERE {1}", tableName, expression);

            int ret = cmd.ExecuteNonQuery();
            return (ret > 0);
        }

        /// <summary>
        /// Empties both the table and the memory cache for T. It returns true whenever the DELETE
        /// does not throw, including for a table that was already empty.
        /// </summary>
        public bool RemoveAll<T>(DataConnection dc) where T : BaseObject
        {
            string tableName = TableAttribute.GetName(typeof(T));
            IDbCommand cmd = dc.Command;

            cmd.CommandText = String.Format("DELETE FROM {0}", tableName);
            cmd.ExecuteNonQuery();

            RemoveFromMemoryCache<T>();

            return true;
        }

        #endregion Delete Object

        #endregion Write Object

        #region Upgrade

        /// <summary>
        /// Maps a local UniqueID to its service ID. It tries the memory cache first, then the
        /// type's table, then the OperationMappings table by PrimaryKey. Null input, or no match
        /// anywhere, gives null.
        /// </summary>
        public long? GetServiceID<T>(IDbCommand cmd, long? uniqueId) where T : LocalObject
        {
            if (!uniqueId.HasValue)
                return null;

            T cachedObject;

            if (GetFromMemoryCache(uniqueId.Value, out cachedObject))
                return cachedObject.ServiceID;

            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

            // The nullable id is formatted as its number here, since HasValue was checked above.
            cmd.CommandText = String.Format("SELECT ServiceID FROM {0} WHERE UniqueID={1}", cacheEntry.TableName, uniqueId);
            object ret = cmd.ExecuteScalar();

            if ((ret != null) && (!(ret is DBNull)))
                return (long)ret;

            cmd.CommandText = String.Format("SELECT ServiceID FROM OperationMappings WHERE PrimaryKey={0}", uniqueId);
            ret = cmd.ExecuteScalar();

            if ((ret != null) && (!(ret is DBNull)))
                return (long)ret;

            return null;
        }

        /// <summary>
        /// The reverse lookup of GetServiceID, without the memory-cache step: it searches the
        /// type's table by ServiceID, then OperationMappings.
        /// </summary>
        public long? GetUniqueID<T>(IDbCommand cmd, long? serviceId) where T : LocalObject
        {
            if (!serviceId.HasValue)
                return null;

            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

            cmd.CommandText = String.Format("SELECT UniqueID FROM {0} WHERE ServiceID={1}", cacheEntry.TableName, serviceId);
            object ret = cmd.ExecuteScalar();

            if ((ret != null) && (!(ret is DBNull)))
                return (long)ret;

            cmd.CommandText = String.Format("SELECT PrimaryKey FROM OperationMappings WHERE ServiceID={0}", serviceId);
            ret = cmd.ExecuteScalar();

            if ((ret != null) && (!(ret is DBNull)))
                return (long)ret;

            return null;
        }

        /// <summary>
        /// Fills in the missing half of each ServiceReference property on value. A reference
        /// without a ServiceID looks one up from its UniqueID; a reference without a UniqueID looks
        /// that up from its ServiceID. Only LocalAudioClip and LocalImage targets are resolved.
        /// Properties come from the public properties of T as written at the call site, and a
        /// property is set only when a lookup succeeds.
        /// </summary>
        public void UpdateServiceReferences<T>(IDbCommand cmd, T value) where T : BaseObject
        {
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                if (property.PropertyType == typeof(ServiceReference))
                {
                    ServiceReference fixedValue = null;
                    ServiceReference currentValue = property.GetValue(value, null) as ServiceReference;

                    if (currentValue != null)
                    {
                        // When both ids are null this branch runs with a null UniqueID,
                        // GetServiceID returns null, and the reference stays unchanged.
                        if (currentValue.ServiceID == null)
                        {
                            long? resolvedId = null;

                            if (currentValue.Type == typeof(LocalAudioClip))
                                resolvedId = GetServiceID<LocalAudioClip>(cmd, currentValue.UniqueID);
                            else if (currentValue.Type == typeof(LocalImage))
                                resolvedId = GetServiceID<LocalImage>(cmd, currentValue.UniqueID);

                            if (resolvedId != null)
                                fixedValue = new ServiceReference(currentValue.Type, resolvedId.Value, currentValue.UniqueID);
                        }
                        else if (currentValue.UniqueID == null)
                        {
                            long? resolvedId = null;

                            if (currentValue.Type == typeof(LocalAudioClip))
                                resolvedId = GetUniqueID<LocalAudioClip>(cmd, currentValue.ServiceID);
                            else if (currentValue.Type == typeof(LocalImage))
                                resolvedId = GetUniqueID<LocalImage>(cmd, currentValue.ServiceID);

                            if (resolvedId != null)
                                fixedValue = new ServiceReference(currentValue.Type, currentValue.ServiceID, resolvedId.Value);
                        }
                    }

                    if (fixedValue != null)
                        property.SetValue(value, fixedValue, null);
                }
            }
        }

        #endregion Upgrade

        #region Changes

        /// <summary>
        /// Captures the current value of every field and array mapping.
        /// </summary>
        public ObjectChange[] CreateChanges<T>(T value) where T : BaseObject
        {
            return CreateChanges<T>(value, null);
        }

        /// <summary>
        /// Builds one ObjectChange per Field or Array mapping, holding the object's current value.
        /// When properties is given, only those names are included, and names that match no such
        /// mapping are ignored. Other mapping types, such as Child or SerializedObject, are never
        /// included. If nothing matches, the result is an empty array, which UpdateObject treats as
        /// nothing to write.
        /// </summary>
        public ObjectChange[] CreateChanges<T>(T value, List<string> properties) where T : BaseObject
        {
            TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));
            List<DataPropertyMapping> toRead = new List<DataPropertyMapping>(cacheEntry.Mappings.Length);

            if (properties == null)
            {
                foreach (DataPropertyMapping property in cacheEntry.Mappings)
                {
                    if ((property.MappingType == DataPropertyMappingType.Field) || (property.MappingType == DataPropertyMappingType.Array))
                        toRead.Add(property);
                }
            }
            else
            {
                foreach (DataPropertyMapping property in cacheEntry.Mappings)
                {
                    if ((property.MappingType == DataPropertyMappingType.Field) || (property.MappingType == DataPropertyMappingType.Array))
                    {
                        if (properties.Contains(property.PropertyName))
                            toRead.Add(property);
                    }
                }
            }

            if (toRead.Count == 0)
                return new ObjectChange[0];

            // The third ObjectChange argument flags mappings that carry a SerializedObject
            // attribute.
            List<ObjectChange> changes = new List<ObjectChange>(toRead.Count);

            foreach (DataPropertyMapping property in toRead)
                changes.Add(new ObjectChange(property.PropertyName, property.Field.GetValue(value), property.SerializedObject != null));

            return changes.ToArray();
        }

        #endregion Changes

        #region ConvertFrom

		/// <summary>
		/// Builds a T from a service-side value with the type's ConvertFrom delegate.
		/// </summary>
		public T ConvertFrom<T, V>(V serviceValue) where T : BaseObject
		{
			TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

			if (cacheEntry == null) return default(T);

			return (T)cacheEntry.ConvertFrom(this, serviceValue);
		}

        #endregion ConvertFrom

        #region Memory Cache

        #region GetFromMemoryCache method

        /// <summary>
        /// Looks up key in T's own dictionary. Types marked DoNotCache always miss without touching
        /// any counter. A type seen for the first time gets an empty dictionary here, and the
        /// lookup counts as a miss. The outer lock is released before the inner one is taken, so
        /// the two locks are never held at the same time.
        /// </summary>
        public bool GetFromMemoryCache<T>(long key, out T value) where T : BaseObject
        {
			if (Attribute.IsDefined(typeof(T), typeof(DoNotCacheAttribute)))
			{
				value = null;
				return(false);
			}

            Dictionary<long, BaseObject> cache;

            lock (_memoryCache)
            {
                if (!_memoryCache.TryGetValue(typeof(T), out cache))
                {
                    Interlocked.Increment(ref DataStatistics.MemoryStoreMissCount);
                    cache = new Dictionary<long, BaseObject>();
                    _memoryCache.Add(typeof(T), cache);
                    value = null;
                    return(false);
                }
            }

            // This lock covers only T's dictionary, so lookups for different types do not block
            // each other.
            lock (cache)
            {
                if (cache.TryGetValue(key, out BaseObject cachedValue))
                {
                    Interlocked.Increment(ref DataStatistics.MemoryStoreHitCount);

                    value = (T)cachedValue;
                    return true;
                }
                else
                {
                    Interlocked.Increment(ref DataStatistics.MemoryStoreMissCount);
                    value = null;
                    return false;
                }
            }
		}

		#endregion GetFromMemoryCache method

		#region InsertIntoMemoryCache method

		/// <summary>
		/// Adds value under key unless an instance is already stored there. In that case the
		/// earlier instance is returned and value is not stored, so callers must continue with the
		/// return value. DoNotCache types are returned unchanged and never stored.
		/// </summary>
		public T InsertIntoMemoryCache<T>(long key, T value) where T : BaseObject
		{
			if (Attribute.IsDefined(typeof(T), typeof(DoNotCacheAttribute)))
				return(value);

            Dictionary<long, BaseObject> cache;

            lock (_memoryCache)
			{
                if (!_memoryCache.TryGetValue(typeof(T), out cache))
                {
					cache = new Dictionary<long, BaseObject>();
					_memoryCache.Add(typeof(T), cache);
				}
			}
              
            lock (cache)
            {
				if (cache.TryGetValue(key, out var cachedValue))
                {
                    Interlocked.Increment(ref DataStatistics.MemoryStoreReplaceCount);
                    return ((T) cachedValue);
                }
                else
                {
                    Interlocked.Increment(ref DataStatistics.MemoryStoreInsertCount);
                    cache.Add(key, value);
                    return(value);
                }
            }
        }

        #endregion InsertIntoMemoryCache method

        #region RemoveFromMemoryCache method

        /// <summary>
        /// Clears every cached instance of T. The remove counter goes up once per call, not once
        /// per entry.
        /// </summary>
        public void RemoveFromMemoryCache<T>() where T : BaseObject
        {
			if (Attribute.IsDefined(typeof(T), typeof(DoNotCacheAttribute)))
				return;

            Dictionary<long, BaseObject> cache;

            lock (_memoryCache)
			{
				if (!_memoryCache.TryGetValue(typeof(T), out cache))
					return;
			}
              
			Interlocked.Increment(ref DataStatistics.MemoryStoreRemoveCount);

            lock (cache)
                cache.Clear();
        }

        /// <summary>
        /// Removes one key. The counter is incremented even when the key was absent.
        /// </summary>
        public void RemoveFromMemoryCache<T>(long key) where T : BaseObject
        {
			if (Attribute.IsDefined(typeof(T), typeof(DoNotCacheAttribute)))
				return;

            Dictionary<long, BaseObject> cache;

            lock (_memoryCache)
			{
				if (!_memoryCache.TryGetValue(typeof(T), out cache))
					return;
			}
              
			Interlocked.Increment(ref DataStatistics.MemoryStoreRemoveCount);

            lock (cache)
                cache.Remove(key);
        }
        #endregion RemoveFromMemoryCache method

		#region ClearMemoryCache methods

		/// <summary>
		/// Drops all per-type dictionaries; the next lookup for a type creates a new one.
		/// </summary>
		private void ClearMemoryCache()
		{
            lock (_memoryCache)
                _memoryCache.Clear();
        }

        #endregion ClearMemoryCache methods

        #endregion Memory Cache

		#region Users ids

		/// <summary>
		/// Records a service user ID in the Users table, with the number written directly into the
		/// SQL text.
		/// </summary>
		public bool AddUserID(DataConnection dc, long userId)
		{
			IDbCommand cmd = dc.Command;
			cmd.CommandText = "INSERT INTO Users (ServiceID) VALUES (" + userId + ")";

			int ret = cmd.ExecuteNonQuery();
			return (ret > 0);
		}

		/// <summary>
		/// Reads every ServiceID stored in Users as an Int64.
		/// </summary>
		public List<long> GetUserIDs(DataConnection dc)
		{
			List<long> ids = new List<long>();

			IDbCommand cmd = dc.Command;
			cmd.CommandText = "SELECT ServiceID FROM Users";

			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					ids.Add(reader.GetInt64(0));
				}
			}

			return ids;
		}

		#endregion Users ids

		#region Download API

		/// <summary>
		/// Sets IsPresent on all listed renditions in one UPDATE with an IN list. For example, ids
		/// 4 and 9 with isPresent true give UPDATE ImageRenditions SET IsPresent=1 WHERE UniqueID
		/// IN (4,9). An empty array returns true without a query, since IN () is not valid SQL.
		/// Errors reach the caller.
		/// </summary>
		public bool MarkRenditionsPresent(DataConnection dc, long[] renditionIds, bool isPresent)
		{
			if (renditionIds.Length == 0)
				return true;

			IDbCommand cmd = dc.Command;

			try
			{
				string idString = StringUtils.Join<long>(renditionIds, ",");

				cmd.CommandText = "UPDATE ImageRenditions SET IsPresent=" + (isPresent ? 1 : 0) + " WHERE UniqueID IN (" + idString + ")";
				cmd.ExecuteNonQuery();
			}
			catch
			{
				throw;
			}

			return true;
		}

        /// <summary>
        /// Lists images that have no rendition row of the full type, using the thread's connection.
        /// </summary>
        public long[] GetImagesMissingFullsize()
        {
            List<long> missingImages = new List<long>();

            using (DataConnection dc = DataConnection.FromThreadContext(this))
            {
                IDbCommand cmd = dc.Command;

                // The rendition type is stored as its number.
                cmd.CommandText = String.Format("SELECT UniqueID FROM Images AS i WHERE NOT EXISTS ( SELECT UniqueID FROM ImageRenditions AS ir WHERE ir.ImageID=i.UniqueID AND RenditionType={0} )",
                    (int)ImageRenditionType.Full);

                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        missingImages.Add(reader.GetInt64(0));
                    }
                }
            }

            return missingImages.ToArray();
        }

		/// <summary>
		/// Return the size of all the thumbnails and renditions on disk
		/// </summary>
		public long TotalDiskCacheSize()
		{
			// Only rows flagged as present are summed. SUM over no rows yields NULL, which is
			// returned as 0.
			using (DataConnection dc = DataConnection.FromThreadContext(this))
			{
				IDbCommand cmd = dc.Command;

				cmd.CommandText = "SELECT SUM(FileSize) FROM ImageRenditions WHERE IsPresent=1";
				object ret = cmd.ExecuteScalar();

				return (ret == null || ret is DBNull) ? 0 : (long)ret;
			}
		}

		/// <summary>
		/// Sums FileSize over every rendition row, present or not; no rows gives 0.
		/// </summary>
		public long EstimatedServiceSize()
		{
			using (DataConnection dc = DataConnection.FromThreadContext(this))
			{
				IDbCommand cmd = dc.Command;

				cmd.CommandText = "SELECT SUM(FileSize) FROM ImageRenditions";
				object ret = cmd.ExecuteScalar();

				return (ret == null || ret is DBNull) ? 0 : (long)ret;
			}
		}
		#endregion Download API		

		#region Searching

		/// <summary>
		/// Finds the AlbumID of the image with this service ID. No such image, or a NULL AlbumID,
		/// gives null; if several rows match, ExecuteScalar returns the first one's value.
		/// </summary>
		public long? AlbumContainingImage(DataConnection dc, long serviceImageId)
		{
			IDbCommand cmd = dc.Command;
			cmd.CommandText = String.Format("SELECT AlbumID FROM Images WHERE ServiceID={0}", serviceImageId);

			object ret = cmd.ExecuteScalar();

			if ((ret is DBNull) || (ret == null))
				return null;

			return (long)ret;
		}

		/// <summary>
		/// Matches albums whose Name alone, or Description alone, contains every term.
		/// </summary>
		public long[] SearchAlbums(DataConnection dc, string[] terms)
		{
			return SearchCore(dc, "Albums", new string[] { "Name", "Description" }, terms);
		}

		public long[] SearchSections(DataConnection dc, string[] terms)
		{
			return SearchCore(dc, "Sections", new string[] { "Name", "Description" }, terms);
		}

		/// <summary>
		/// Searches image captions, file names, or both. With neither chosen it returns an empty
		/// array. When file names are not searched, or full stored paths may match, a single
		/// SearchCore query covers all chosen columns. Otherwise captions are searched on their
		/// own, and file names go through two passes: SQL LIKE on the whole stored name, then an
		/// in-memory check on the last path segment.
		/// </summary>
		public long[] SearchImages(DataConnection dc, string[] terms, bool useCaptions, bool useFilenames, bool includeFullFilePaths)
		{
			List<string> columns = new List<string>();

			if (useCaptions)
				columns.Add("Caption");

			if (useFilenames)
				columns.Add("OriginalFilename");

			if (columns.Count == 0)
				return new long[0] ;

			// Full paths count here, so the stored OriginalFilename is matched as it is.
			if (!useFilenames || includeFullFilePaths)
				return SearchCore(dc, "Images", columns.ToArray(), terms);

			long[] captionResults = useCaptions ? SearchCore(dc, "Images", new string[] { "Caption" }, terms) : new long[0];
			StringBuilder queryBuilder = new StringBuilder();
			IDbCommand cmd = dc.Command;

			queryBuilder.Append("SELECT UniqueID,OriginalFilename FROM Images WHERE ");

			int c = 0;

			foreach (string term in terms)
			{
				if (c > 0)
					queryBuilder.Append(" AND ");

				// Parameters @Term0, @Term1, and so on, each wrap one term in % wildcards, and all
				// of them are ANDed against OriginalFilename.
				string parameterName = "@Term" + c;
				queryBuilder.AppendFormat("OriginalFilename LIKE {0}", parameterName);

				IDbDataParameter param = cmd.CreateParameter();
				param.ParameterName = parameterName;
				param.DbType = DbType.String;
				param.Value = "%" + term + "%";
				cmd.Parameters.Add(param);

				c++;
			}

			FastLookupList<long> idResults = new FastLookupList<long>();
			List<string> fullFiles         = new List<string>();

			cmd.CommandText = queryBuilder.ToString();

			try
			{
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						long id                = reader.GetInt64(0);
						string originalFilename = reader.GetString(1);

						idResults.Add(id);
						fullFiles.Add(originalFilename);
					}
				}
			}
			finally
			{
				cmd.Parameters.Clear();
			}

			string[] compareTerms = new string[terms.Length];

			for (int i = 0; i < terms.Length; i++)
				compareTerms[i] = terms[i].ToLowerInvariant();

			// Filter final list by including only those entries where the file name contains all the search terms
			int count = idResults.Count;

			// Walks backwards so that RemoveAt(i) does not shift entries still to be visited,
			// which keeps fullFiles aligned with idResults for the indices left. Example: term
			// "beach" and stored name beach\img1.jpg pass the LIKE, but the file name img1.jpg
			// lacks the term, so that id is removed.
			for (int i = count - 1; i >= 0; i--)
			{
				// Both sides are lower-cased with the invariant culture, so the match ignores
				// case.
				string filename = Path.GetFileName(fullFiles[i]).ToLowerInvariant();

				foreach (string term in compareTerms)
				{
					if (!filename.Contains(term))
					{
						idResults.RemoveAt(i);
						break;
					}
				}
			}

			// Compose results from the caption/file name filtered images
			foreach (long id in captionResults)
				idResults.AddIfNeeded(id);

			return idResults.ToArray();
		}

		private long[] SearchCore(DataConnection dc, string tableName, string[] columns, string[] terms)
		{
			StringBuilder queryBuilder = new StringBuilder();
			IDbCommand cmd = dc.Command;

			queryBuilder.AppendFormat("SELECT UniqueID FROM {0} WHERE ", tableName);

			int c0 = 0;
			foreach (string columnName in columns)
			{
				if (c0 > 0)
					queryBuilder.Append(" OR ");

				queryBuilder.Append("( ");

				int c1 = 0;
				foreach (string term in terms)
				{
					if (c1 > 0)
						queryBuilder.Append(" AND ");

					string parameterName = String.Format("@Term{0}_{1}", c0, c1);
					queryBuilder.AppendFormat("{0} LIKE {1}", columnName, parameterName);

					IDbDataParameter param = cmd.CreateParameter();
					param.ParameterName = parameterName;
					param.DbType = DbType.String;
					// % and _ inside a term are passed through and keep their LIKE pattern
					// meaning.
					param.Value = "%" + term + "%";
					cmd.Parameters.Add(param);

					c1++;
				}

				queryBuilder.Append(" ) ");

				c0++;
			}

			List<long> results = new List<long>();

			cmd.CommandText = queryBuilder.ToString();

			try
			{
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						long id = reader.GetInt64(0);
						results.Add(id);
					}
				}
			}
			finally
			{
				cmd.Parameters.Clear();
			}

			return results.ToArray();
		}

		/// <summary>
		/// Returns the characters of source in reverse order, so "abc" becomes "cba" and an empty
		/// string stays empty.
		/// </summary>
		private static string Reverse(string source)
		{
			char[] x = new char[source.Length];

			for (int i = source.Length - 1, j = 0; i >= 0; i--, j++)
				x[j] = source[i];

			return new string(x);
		}
        #endregion Searching

        #region TypeCacheEntry

        /// <summary>
        /// Per-type metadata: the table name, singleton flag, primary key attribute and the
        /// implementation class's property mappings, plus generated delegates that create, convert,
        /// clone and selectively copy instances. Every field is readonly and set once in the
        /// constructor.
        /// </summary>
        public class TypeCacheEntry
        {
            public readonly string                                        TableName;
            public readonly bool                                          IsSingleton;
            public readonly PrimaryKeyAttribute                           PrimaryKey;
            public readonly DataPropertyMapping[]                         Mappings;
            public readonly DataPropertyMapping[]                         ChildMappings;
            public readonly DataPropertyMapping[]                         ArrayMappings;
            /// <summary>
            /// Mappings indexed by property name, which UpdateObject and HandleArrayChanges use to
            /// resolve ObjectChange.Property.
            /// </summary>
            public readonly Dictionary<string, DataPropertyMapping>       Lookup;
            public readonly Type                                          ImplType;
            public readonly CreateObjectDelegate                          CreateObject;
            public readonly ConvertFromDelegate                           ConvertFrom;
            public readonly CloneDelegate                                 Clone;
            public readonly SelectiveCopyDelegate                         SelectiveCopy;

            public TypeCacheEntry(string tableName, bool isSingleton, PrimaryKeyAttribute primaryKey, 
                DataPropertyMapping[] mappings, Type implType, CreateObjectDelegate createObject, ConvertFromDelegate convertFrom,
                CloneDelegate clone, SelectiveCopyDelegate selectiveCopy)
            {
                TableName     = tableName;
                IsSingleton   = isSingleton;
                PrimaryKey    = primaryKey;
                Mappings      = mappings;

                // Dictionary.Add throws on a repeated property name, so mapping names must be
                // unique.
                Lookup        = new Dictionary<string, DataPropertyMapping>(mappings.Length);

                foreach (DataPropertyMapping property in mappings)
                    Lookup.Add(property.PropertyName, property);

                ImplType      = implType;
                CreateObject  = createObject;
                ConvertFrom   = convertFrom;
                Clone         = clone;
                SelectiveCopy = selectiveCopy;

                List<DataPropertyMapping> children = new List<DataPropertyMapping>();
                List<DataPropertyMapping> arrays   = new List<DataPropertyMapping>();

                // Collects child and array mappings separately so ShouldReadRelations can test
                // their counts directly. Other mapping types appear only in Mappings.
                foreach (DataPropertyMapping property in mappings)
                {
                    switch (property.MappingType)
                    {
                        case DataPropertyMappingType.Child:
                            children.Add(property);
                            continue;
                        case DataPropertyMappingType.Array:
                            arrays.Add(property);
                            continue;
                    }
                }

                ChildMappings = children.ToArray();
                ArrayMappings = arrays.ToArray();
            }
        }

        #endregion TypeCacheEntry

        #region Type Cache

        /// <summary>
        /// Returns the memoized entry for type, building one on a miss. If two threads build an
        /// entry for a new type at the same time, the entry returned by AddIfNeeded is the one
        /// used.
        /// </summary>
        public TypeCacheEntry GetTypeCacheEntry(Type type)
        {
            TypeCacheEntry cachedEntry = _typeCache[type];

            if (cachedEntry == null)
            {
                Interlocked.Increment(ref DataStatistics.TypeCacheMissCount);
                cachedEntry = CreateTypeCacheEntry(type);
                cachedEntry = _typeCache.AddIfNeeded(type, cachedEntry);
            }
            else
            {
                Interlocked.Increment(ref DataStatistics.TypeCacheHitCount);
            }

            return cachedEntry;
        }

        /// <summary>
        /// The table name, singleton flag and primary key come from attributes on the interface
        /// type, while the mappings and delegates come from the implementation class.
        /// </summary>
        private TypeCacheEntry CreateTypeCacheEntry(Type type)
        {
            // Each interface type T needs a class named
            // Meldatec.ObjectModel.Implementations.<T.Name>Impl. A missing class gives null here
            // and fails in GetMappings.
            Type implType = Type.GetType("Meldatec.ObjectModel.Implementations." + type.Name + "Impl", false);
            DataPropertyMapping[] mappings = GetMappings(implType);

            CreateObjectDelegate createObject = DataUtilities.GenerateCreateObject(implType);
            ConvertFromDelegate convertFrom = DataUtilities.GenerateConvertFrom(implType);
            string tableName                = TableAttribute.GetName(type);
            bool isSingleton                = GetAttribute<SingletonAttribute>(type) != null;
            PrimaryKeyAttribute primaryKey  = GetAttribute<PrimaryKeyAttribute>(type);
			CloneDelegate clone             = (CloneDelegate)TypeUtils.CreateClone(implType);
			SelectiveCopyDelegate copy      = (SelectiveCopyDelegate)TypeUtils.CreateSelectiveFieldCopy(implType);

			TypeCacheEntry cacheEntry = new TypeCacheEntry(tableName, isSingleton, primaryKey, mappings, implType, createObject, convertFrom, clone, copy);

            return cacheEntry;
        }

		/// <summary>
		/// Returns the clone delegate held in the type's cached entry, so repeated calls return the
		/// same delegate.
		/// </summary>
		public CloneDelegate GetCloner<T>() where T : BaseObject
		{
			TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

			return cacheEntry.Clone;
		}

		public SelectiveCopyDelegate GetSelectiveCopier<T>() where T : BaseObject
		{
			TypeCacheEntry cacheEntry = GetTypeCacheEntry(typeof(T));

			return cacheEntry.SelectiveCopy;
		}

        #endregion Type Cache

        #region Mapping Cache

        /// <summary>
        /// Memoizes the mappings for each implementation class and returns the array that
        /// AddIfNeeded hands back.
        /// </summary>
        private DataPropertyMapping[] GetMappings(Type implType)
        {
            DataPropertyMapping[] cachedMappings = _mappingLookup[implType];

            if (cachedMappings != null)
                return cachedMappings;

            cachedMappings = GetMappingsCore(implType);

            return _mappingLookup.AddIfNeeded(implType, cachedMappings);
        }

        /// <summary>
        /// Builds one mapping for each public instance property that has a non-public instance
        /// field named "_" plus the property name; properties without such a field are skipped. The
        /// rules are tried in order: ServiceReference type, ChildRelation, ArrayRelation, then
        /// DatabaseBacking with or without SerializedObject. A property that matches none of them
        /// adds nothing. For example, a property Caption backed by _Caption with only
        /// DatabaseBacking becomes a plain field mapping.
        /// </summary>
        private static DataPropertyMapping[] GetMappingsCore(Type implType)
        {
            PropertyInfo[] properties = implType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            List<DataPropertyMapping> mappings = new List<DataPropertyMapping>(properties.Length);

            foreach (PropertyInfo property in properties)
            {
                // Read before the other attributes because the ServiceReference rule takes its
                // Type and Ordinal.
                DatabaseBackingAttribute dbAttr = (DatabaseBackingAttribute)Attribute.GetCustomAttribute(property, typeof(DatabaseBackingAttribute), true);
                FieldInfo field = implType.GetField("_" + property.Name, BindingFlags.NonPublic | BindingFlags.Instance);

                if (field == null)
                    continue;

                if (property.PropertyType == typeof(ServiceReference))
                {
                    // A ServiceReference property is mapped from its DatabaseBacking attribute
                    // even if it also carries relation attributes.
                    mappings.Add(new DataPropertyMapping(dbAttr.Type, dbAttr.Ordinal, property, field));
                    continue;
                }

                ChildRelationAttribute childRelationAttr = (ChildRelationAttribute)Attribute.GetCustomAttribute(property, typeof(ChildRelationAttribute));

                if (childRelationAttr != null)
                {
                    OrderingAttribute orderingAttribute = (OrderingAttribute)Attribute.GetCustomAttribute(property, typeof(OrderingAttribute));
                    QueryOptimizationAttribute[] optimizationAttributes = (QueryOptimizationAttribute[])Attribute.GetCustomAttributes(property, typeof(QueryOptimizationAttribute));

                    // For a collection property the mapping type is its first generic argument, so
                    // a List<LocalImage> property maps LocalImage; any other child property maps
                    // its own type.
                    bool isCollection = property.PropertyType.GetInterface("ICollection") != null;
                    mappings.Add(new DataPropertyMapping(isCollection ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType, childRelationAttr, property, field, orderingAttribute, optimizationAttributes));
                    continue;
                }

                ArrayRelationAttribute arrayRelationAttribute = (ArrayRelationAttribute)Attribute.GetCustomAttribute(property, typeof(ArrayRelationAttribute));

                if (arrayRelationAttribute != null)
                {
                    // The array's element type, for example long for a long[] property.
                    mappings.Add(new DataPropertyMapping(property.PropertyType.GetElementType(), arrayRelationAttribute, property, field));
                    continue;
                }

                if (dbAttr != null)
                {
                    SerializedObjectAttribute soAttribute = (SerializedObjectAttribute)Attribute.GetCustomAttribute(property, typeof(SerializedObjectAttribute));

                    if (soAttribute != null)
                    {
                        mappings.Add(new DataPropertyMapping(dbAttr.Type, dbAttr.Ordinal, soAttribute, property, field));
                        continue;
                    }

                    mappings.Add(new DataPropertyMapping(dbAttr.Type, dbAttr.Ordinal, property, field));
                    continue;
                }
            }

            return mappings.ToArray();
        }

        #endregion Mapping Cache

        #endregion Methods
    }
}
