using System;
using System.Data;
using System.IO;
using System.Threading;
using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
	#region Delegates
	public class FileCacheWriteEventArgs : EventArgs
	{
		public readonly FileBin Bin;
		public readonly long ImageID;
		public readonly long RenditionID;
		public readonly string Path;
		public readonly bool Successful;


		public FileCacheWriteEventArgs(FileBin bin, long imageId, long renditionId, string path, bool successful)
		{
			Bin = bin;
			ImageID = imageId;
			RenditionID = renditionId;
			Path = path;
			Successful = successful;
		}
	}
	#endregion

	/// <summary>
	/// A blocking monitor using the file name as the lock to establish a critical section.
	/// </summary>
	public class FileLock : IDisposable
	{
		private object _syncRoot;


		/// <summary>
		/// Locks on the interned copy of the name, so every FileLock for equal file name text
		/// shares one monitor, and so does any other code that locks on that interned string. The
		/// lock is reentrant on the same thread.
		/// </summary>
		public FileLock(string fileName)
		{
			_syncRoot = String.Intern(fileName);
			Monitor.Enter(_syncRoot);
		}


		/// <summary>
		/// Must be called on the thread that created the lock, since Monitor.Exit fails on a thread
		/// that does not own it.
		/// </summary>
		public void Dispose()
		{
			Monitor.Exit(_syncRoot);
		}
	}

	#region Classes
	/// <summary>
	/// Provides a way to allocate new identifiers backed permanently by
	/// the server side cache
	/// </summary>
	public class IdentifierPool
	{
		private const int FetchSize = 10000;
		private DataCache _dataCache;
		private bool _isValid;
		private long _currentId;
		private long _maxId;
		private object _syncRoot;


		public IdentifierPool(DataCache dataCache)
		{
			_dataCache = dataCache;
			_syncRoot = new object();
		}


		/// <summary>
		/// Allocates a new, system unique identifier for an arbitrary
		/// client object.
		/// </summary>
		/// <returns>New ID</returns>
		public long AllocateID()
		{
			// The lock keeps concurrent callers from receiving the same ID or refetching a batch
			// twice.
			lock (_syncRoot)
			{
				if (!_isValid)
				{
					FetchIDs();
				}

				long newID = _currentId++;

				// _maxId is exclusive. With a batch of 0 to 10000, returning 9999 leaves
				// _currentId at 10000, so the next call fetches 10000 to 20000.
				if (_currentId == _maxId)
				{
					_isValid = false;
				}

				return newID;
			}
		}


		/// <summary>
		/// Reserves the next FetchSize IDs in the database before any of them is handed out. IDs
		/// left when the process ends are never reused, and none is issued twice.
		/// </summary>
		private void FetchIDs()
		{
			using (DataConnection dataConnection = DataConnection.FromThreadContext(_dataCache))
			{
				// Serializes the read and the update, so two fetches cannot read the same
				// LastUniqueID.
				using (new TableLock<DataSystemInfo>())
				{
					try
					{
						using (IDbCommand command = dataConnection.CreateCommand())
						{
							command.CommandText = "SELECT LastUniqueID FROM IdentifierPool";
							object val = command.ExecuteScalar();

							long lastUniqueId;
							long upUniqueId;

							// Fetch the next batch of IDs, adding them to the pool
							if (val == null)
							{
								lastUniqueId = 0;
								upUniqueId = lastUniqueId + FetchSize;

								command.CommandText = String.Format("INSERT INTO IdentifierPool (LastUniqueID) VALUES ({0})", upUniqueId);
								int res = command.ExecuteNonQuery();
								// On failure the fields are not updated and _isValid stays false,
								// so the next AllocateID retries the fetch.
								if (res == 0)
								{
									throw new System.ApplicationException("Unable to update IdentifierPool");
								}
							}
							else
							{
								lastUniqueId = (long)val;
								upUniqueId = lastUniqueId + FetchSize;

								command.CommandText = String.Format("UPDATE IdentifierPool SET LastUniqueID={0}", upUniqueId);
								int res = command.ExecuteNonQuery();
								if (res == 0)
								{
									throw new System.ApplicationException("Unable to update IdentifierPool");
								}
							}

							// The stored value is the exclusive upper bound of the batch just
							// reserved.
							_currentId = lastUniqueId;
							_maxId = upUniqueId;
							_isValid = true;
						}
					}
					catch
					{
						throw;
					}
				}
			}
		}
	}

	/// <summary>
	/// Single file cache implementation for objects not unique to a given user.
	/// 
	/// User files are provided (with logic) by the <see cref="UserContext"/>.
	/// </summary>
	public class MiscCache
	{
		private const int BufferSize = 65536;

		private readonly long _userId;
		private readonly string _fileCacheRoot;


		public MiscCache(long userId)
		{
			_userId = userId;
			_fileCacheRoot = Paths.GetMiscFileCachePath(_userId);
			// Creates the cache directory up front, so later writes need not check for it.
			Paths.EnsureDirectoryExists(_fileCacheRoot);
		}


		public static string GetKey(ServiceStyle style, StyleThumbnailType type)
		{
			// For example, a style with ServiceID 42 gives "Style.42.<type name>.gif".
			return String.Format("Style.{0}.{1}.gif", style.ServiceID, type);
		}


		public string GetFilePath(string key)
		{
			return Path.Combine(_fileCacheRoot, key);
		}


		public bool Exists(string key)
		{
			string path = GetFilePath(key);
			return File.Exists(path);
		}


		public long GetFileSize(string key)
		{
			string path = GetFilePath(key);
			if (!File.Exists(path))
			{
				// A missing file and an empty file both report 0.
				return 0;
			}
			return new FileInfo(path).Length;
		}


		public long GetTotalSize()
		{
			long totalSize = 0;
			DirectoryInfo directory = new DirectoryInfo(_fileCacheRoot);

			// Counts only files directly in the root, not subdirectories.
			foreach (FileInfo fileInfo in directory.GetFiles())
			{
				totalSize += fileInfo.Length;
			}

			return totalSize;
		}


		/// <summary>
		/// Prepares a file for read operations.
		/// 
		/// Use of this key without existence guarantee is done at caller's own risk.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <returns>Stream prepared for read operations</returns>
		public Stream BeginRead(string key)
		{
			string path = GetFilePath(key);
			if (!File.Exists(path))
			{
				// Returns null rather than throwing when the file is missing. The caller disposes
				// the returned stream.
				return null;
			}
			return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
		}


		/// <summary>
		/// Reads the specified file from cache to memory.
		/// 
		/// Use of this key without existence guarantee is done at caller's own risk.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <returns>Bytes of file if OK, NULL upon failure</returns>
		public byte[] Read(string key)
		{
			string path = GetFilePath(key);

			try
			{
				if (!File.Exists(path))
				{
					return null;
				}
				return File.ReadAllBytes(path);
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Reads the specified file from cache to memory, at the specified offset below
		/// a specified length.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <param name="position">Byte offset to start reading from</param>
		/// <param name="length">Maximum number of bytes to read.</param>
		/// <returns>Bytes of file if OK, NULL upon failure</returns>
		public byte[] Read(string key, long position, int length)
		{
			string path = GetFilePath(key);

			try
			{
				if (!File.Exists(path))
				{
					return null;
				}

				using (FileStream stream = File.OpenRead(path))
				{
					byte[] buffer = new byte[length];
					stream.Seek(position, SeekOrigin.Begin);
					// Reading past the end yields a shorter or empty buffer. For example, a
					// 100-byte file with position 90 and length 20 returns 10 bytes.
					int read = stream.Read(buffer, 0, length);

					if (read < length)
					{
						Array.Resize<byte>(ref buffer, read);
					}

					return buffer;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Reads the specified file from disk to memory.
		/// 
		/// If the supplied buffer is too small, -1 is returned.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <param name="buffer">Byte buffer recieving file</param>
		/// <returns>Total number of bytes read into buffer, or -1 upon error</returns>
		public long Read(string key, byte[] buffer)
		{
			string path = GetFilePath(key);

			try
			{
				if (!File.Exists(path))
				{
					return -1;
				}
				using (Stream input = BeginRead(key))
				{
					// Fails with -1 instead of partly filling a buffer that is too small.
					if (buffer.Length < input.Length)
					{
						return -1;
					}
					return input.Read(buffer, 0, (int)input.Length);
				}
			}
			catch (Exception)
			{
				return -1;
			}
		}


		/// <summary>
		/// Reads the specified file from disk to the passed stream.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <param name="stream">Stream receiving bytes</param>
		/// <returns>true if OK, false otherwise</returns>
		public bool Read(string key, Stream stream)
		{
			string path = GetFilePath(key);

			try
			{
				if (!File.Exists(path))
				{
					return false;
				}
				using (Stream input = BeginRead(key))
				{
					byte[] buffer = new byte[BufferSize];

					while (input.Position < input.Length)
					{
						int read = input.Read(buffer, 0, buffer.Length);
						// Stops if the file stops returning bytes before its reported length. The
						// destination stream is left open for the caller.
						if (read <= 0)
						{
							break;
						}
						stream.Write(buffer, 0, read);
					}
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}


		/// <summary>
		/// Prepares a stream for write operations.
		/// 
		/// Use of this key without existence guarantee is done at caller's own risk.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <returns>Stream prepared for write operations</returns>
		public Stream BeginWrite(string key)
		{
			string path = GetFilePath(key);
			// FileMode.Create truncates an existing entry. FileShare.None blocks readers until the
			// stream is disposed.
			return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.None);
		}


		public bool Write(string key, string sourceFile)
		{
			string path = GetFilePath(key);

			try
			{
				// Overwrites any existing entry with the same key.
				File.Copy(sourceFile, path, true);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Writes an entire buffer out to disk
		/// 
		/// Use of this key without existence guarantee is done at caller's own risk.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <param name="source">Bytes to save in new file</param>
		/// <returns>true if OK, false upon failure</returns>
		public bool Write(string key, byte[] source)
		{
			string path = GetFilePath(key);
			bool useAsync = false;

			try
			{
				// The existing file is truncated before writing, so a failure can leave a partial
				// or empty entry.
				using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync))
				{
					stream.Write(source, 0, source.Length);
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Writes contents of an input strema to file cache.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <param name="source">Input stream to source data from</param>
		/// <param name="writeMode">Write mode requested by the caller</param>
		/// <returns>true if OK, false upon failure</returns>
		public bool Write(string key, Stream source, FileCacheWriteMode writeMode)
		{
			string path = GetFilePath(key);
			bool useAsync = false;

			try
			{
				using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync))
				{
					byte[] buffer = new byte[BufferSize];
					// Copies from the source's current position to its end. A source without
					// Position or Length support makes this return false.
					while (source.Position < source.Length)
					{
						int read = source.Read(buffer, 0, buffer.Length);
						if (read <= 0)
						{
							break;
						}
						stream.Write(buffer, 0, read);
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Deletes a file from disk.
		/// 
		/// Use of this key without existence guarantee is done at caller's own risk.
		/// </summary>
		/// <param name="key">Cached entry ID</param>
		/// <returns>true if OK or File doesn't exist, false upon failure</returns>
		public bool Delete(string key)
		{
			string path = GetFilePath(key);

			try
			{
				// A missing file counts as deleted.
				if (!File.Exists(path))
				{
					return true;
				}
				File.Delete(path);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
	#endregion

	#region Serialization
	[Serializable]
	public class ServiceReference
	{
		public readonly Type Type;
		public readonly long? ServiceID;
		public readonly long? UniqueID;


		public ServiceReference(Type type, long? serviceId, long? uniqueId)
		{
			Type = type;
			System.Diagnostics.Debug.Assert(serviceId.HasValue);
			ServiceID = serviceId;
			UniqueID = uniqueId;
		}


		public static ServiceReference FromServiceID<T>(long serviceId) where T : BaseObject
		{
			return new ServiceReference(typeof(T), serviceId, null);
		}
		public static ServiceReference FromUniqueID<T>(long uniqueId) where T : BaseObject
		{
			return new ServiceReference(typeof(T), null, uniqueId);
		}


		public bool IsComplete
		{
			get
			{
				// Complete only when both identifiers are present.
				return ServiceID != null && UniqueID != null;
			}
		}
	}
	#endregion
}
