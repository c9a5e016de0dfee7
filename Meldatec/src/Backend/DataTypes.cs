using System;
using System.Data;
using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
	#region Enums

	/// <summary>
	/// How a property of an object maps to the database.
	/// </summary>
	public enum DataPropertyMappingType
	{
		Field,
		Child,
		Array,
		SerializedObject
	}

	/// <summary>
	/// The state of a user's database file. Missing is another name for NotFound.
	/// </summary>
	public enum DatabaseFileStatus
	{
		Ok,
		NotFound,
		Missing = NotFound,
		Corrupt
	}

	/// <summary>
	/// How a file bin treats its files. The frequent-access and large-file bins are capped caches
	/// that evict their least recently used files; a permanent bin never deletes on its own.
	/// </summary>
	public enum FileAccessBehavior
	{
		Permanent,
		LeastRecentlyUsed,
		FrequentAccess = LeastRecentlyUsed,
		LargeFiles = LeastRecentlyUsed
	}

	public enum FileCacheWriteMode
	{
	}

	#endregion Enums

	#region Delegates

	public delegate IDbCommand AllocateCommandPoolEntry(DataConnection dc);

	public delegate void CopyPropertiesDelegate(object source, object target);

	public delegate BaseObject CreateObjectDelegate(DataCache dataCache);

	public delegate BaseObject ConvertFromDelegate(DataCache dataCache, object source);

	public delegate void FileRemovedEventHandler(FileCache sender, FileBin bin, long imageId, long renditionId);

	#endregion Delegates

	/// <summary>
	/// Counters of the data cache's memory store and type cache, raised with Interlocked.
	/// </summary>
	public static class DataStatistics
	{
		public static long MemoryStoreHitCount;
		public static long MemoryStoreMissCount;
		public static long MemoryStoreInsertCount;
		public static long MemoryStoreReplaceCount;
		public static long MemoryStoreRemoveCount;
		public static long TypeCacheHitCount;
		public static long TypeCacheMissCount;
	}
}
