/*
 * Works out where per-user cache data lives on disk. The root folder comes from the current user's
 * registry value or, failing that, a folder under local application data. Inside it, each user has
 * a User-{id} folder holding a Files folder, a Misc folder and the database file. GetRootCachePath
 * reads the root once and keeps it in _rootCachePath, while ReadCachePath and
 * GetFreeCacheDiskSpace read the registry again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Meldatec
{
	public static class Paths
	{
		private const string FileCacheName = "Files";
		private const string MiscFileCacheName = "Misc";
		private const string DataFileName = "LocalCache.sdf";
		private const string RegistryRoot = "Software\\Meldatec2";
		private const string CachePathKey = "CacheLocation";
		private const string ApplicationName = "Meldatec2";

		private static string _rootCachePath;

		public static string Escape(string path)
		{
			return path;
		}

		/// <summary>
		/// Any exception is swallowed and reported only as false.
		/// </summary>
		public static bool EnsureDirectoryExists(string path)
		{
			try
			{
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool IsPathValid(string path)
		{
			if (string.IsNullOrEmpty(path)) return false;
			try
			{
				return Directory.Exists(path);
			}
			catch
			{
				return false;
			}
		}

		public static string GetRootCachePath()
		{
			if (_rootCachePath == null)
				_rootCachePath = ReadCachePath();
			return _rootCachePath;
		}

		public static long[] GetUserIDs()
		{
			var ids = new List<long>();
			// A folder named User-42 yields 42; a name such as User-old fails to parse and is
			// skipped.
			foreach (string directory in Directory.GetDirectories(GetRootCachePath(), "User-*"))
			{
				long id;
				string name = Path.GetFileName(directory);
				if (long.TryParse(name.Replace("User-", ""), out id))
					ids.Add(id);
			}
			return ids.ToArray();
		}

		public static string GetUserCachePath(long userId)
		{
			return Path.Combine(GetRootCachePath(), string.Format("User-{0}", userId));
		}

		public static string GetFileCachePath(long userId)
		{
			return Path.Combine(GetUserCachePath(userId), FileCacheName);
		}

		public static string GetMiscFileCachePath(long userId)
		{
			return Path.Combine(GetUserCachePath(userId), MiscFileCacheName);
		}

		public static string GetDatabasePath(long userId)
		{
			string path = Path.Combine(GetUserCachePath(userId), DataFileName);
			if (path[path.Length - 1] == '\\')
				path = path.Substring(0, path.Length - 1);
			return path;
		}

		public static string GetConnectionString(long userId)
		{
			return GetConnectionString(userId, false);
		}

		public static string GetConnectionString(long userId, bool exclusive)
		{
			return string.Format("Data Source=\"{0}\"", Escape(GetDatabasePath(userId)));
		}

		public static string ReadCachePath()
		{
			string path = null;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryRoot, false))
			{
				if (key != null)
					path = key.GetValue(CachePathKey, null) as string;
			}

			// A saved location that no longer exists is deleted from the registry, so the default
			// is used both now and on later reads.
			if (path != null && !Directory.Exists(path))
			{
				SetCachePath(null);
				path = null;
			}

			if (path == null)
				path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationName);

			// The result of creating the folder is ignored, so the path is returned even if the
			// folder could not be created.
			EnsureDirectoryExists(path);
			return path;
		}

		public static void SetCachePath(string path)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryRoot))
			{
				// Passing null removes the stored value, and the false argument keeps DeleteValue
				// from throwing when the value is already absent.
				if (path == null)
					key.DeleteValue(CachePathKey, false);
				else
					key.SetValue(CachePathKey, path);
			}
		}

		public static long GetFreeCacheDiskSpace()
		{
			string path = ReadCachePath();
			try
			{
				return new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace;
			}
			catch
			{
				// Any failure in finding the drive returns this fixed value instead of raising an
				// error.
				return 209715201L;
			}
		}
	}
}
