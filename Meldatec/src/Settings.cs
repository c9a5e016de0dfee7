/*
 * Keeps application settings as a name-to-string table and exposes them as typed properties with
 * built-in defaults. The table is filled either from the local ApplicationSettings table or from
 * the media service; a service load also rewrites the local table, so a later database load can
 * restore it. After either load, OnSettingsLoaded pushes selected values into other components.
 * Lookups convert the stored string on each call and fall back to the default when a key is
 * missing, null or unparsable.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;

using Meldatec.Backend;
using Meldatec.MediaService;

using Log = Meldatec.Log;
using Seltazo;

namespace Meldatec
{
	/// <summary>
	/// Every property reads the current table on each access, so values change as soon as a reload
	/// swaps the table.
	/// </summary>
	public static class CommonSettings
	{
		public static class Global
		{
			public static long MaximumVideoBytes
			{
				get {
					// The default is 2^31 bytes, which is 2 GiB.
					return ApplicationSettings.GetValue<long>("global.video.maxbytes", 2147483648L);
				}
			}
			
			public static float MaximumVideoSeconds
			{
				get {
					return ApplicationSettings.GetValue<float>("global.video.maxseconds", 600);
				}
			}
			
			public static long MaximumImageBytes
			{
				get {
					// The default of 20971520 is 20 × 1048576 bytes, which is 20 MiB.
					return ApplicationSettings.GetValue<long>("global.image.maxbytes", 20971520L);
				}
			}
		}

		public static class User
		{
			public static bool ExternalLinkEnabled
			{
				get {
					return ApplicationSettings.GetValue<bool>("user.externallink.enabled", true);
				}
			}
			
			public static bool DiagnosticsEnabled
			{
				get {
					return ApplicationSettings.GetValue<bool>("user.diagnostics.enabled", false);
				}
			}
			
			public static long Capacity
			{
				get {
					return ApplicationSettings.GetValue<long>("user.capacity", 1000000000L);
				}
			}

			public static int MaximumAudioClips
			{
				get {
					return ApplicationSettings.GetValue<int>("user.maxaudioclips", 20);
				}
			}
		}

		public static class Client
		{
			public static int AlbumMaximumImages
			{
				get {
					return ApplicationSettings.GetValue<int>("client.album.maximages", 3000);
				}
			}
			
			public static float MaximumSlideshowTimePerImage
			{
				get {
					return ApplicationSettings.GetValue<float>("album.slideshowperimagetime.max", 20);
				}
			}

			public static int SectionMaximumImages
			{
				get {
					return ApplicationSettings.GetValue<int>("client.section.maximages", 500);
				}
			}
			
			public static int TrialAlertThreshold
			{
				get {
					return ApplicationSettings.GetValue<int>("client.billing.trialalertthreshhold", 27);
				}
			}

			public static long DefaultAudioClipID
			{
				get {
					// The value is parsed as int and then widened to long, so a stored
					// "5000000000" fails int.TryParse and yields 3.
					return ApplicationSettings.GetValue<int>("client.audio.defaultclipid", 3);
				}
			}


			public static class ExternalVideo
			{
				public static double FlvMinimumKbpsPerPixel
				{
					get {
						return ApplicationSettings.GetValue<double>("client.video.external.flv.minkbpsperpixel", 0.002947083333);
					}
				}
				
				public static int FlvTargetBitrate
				{
					get {
						return ApplicationSettings.GetValue<int>("client.video.external.flv.targetbitrate", 904);
					}
				}

				public static int Version
				{
					get {
						return ApplicationSettings.GetValue<int>("client.video.external.player.version", 4);
					}
				}

				public static int MinimumWidth
				{
					get {
						return ApplicationSettings.GetValue<int>("client.video.external.player.minwidth", 300);
					}
				}
				
				public static int ControllerHeight
				{
					get {
						return ApplicationSettings.GetValue<int>("client.video.external.player.controllerheight", 54);
					}
				}
				
				public static bool Transparent
				{
					get {
						return ApplicationSettings.GetValue<bool>("client.video.external.player.transparent", true);
					}
				}

			}
		}

		public static class WindowsClient
		{
			public static string[] ImageExtensions
			{
				get {
					// Split keeps empty entries, so "jpg;;png" gives three elements, one of them
					// empty. Entries carry no leading dot, and the IsPermitted methods compare
					// them case-sensitively.
					return ApplicationSettings.GetValue<string>("winclient.image.extensions", "jpg;jpeg;gif;tiff;tif;bmp;png;thm").Split(';');
				}
			}
			
			public static string[] VideoExtensions
			{
				get {
					return ApplicationSettings.GetValue<string>("winclient.video.extensions", "avi;mpg;mpeg;wmv;mov;mp4;m4v;mp4v;3gp;3gpp;3g2;3gpp2").Split(';');
				}
			}
			
			public static bool ImportUnrenderableVideoFiles
			{
				get {
					return ApplicationSettings.GetValue<bool>("winclient.video.importunrenderablefiles", true);
				}
			}

			public static string[] NativeQuicktimeExtensions
			{
				get {
					 return ApplicationSettings.GetValue<string>("winclient.video.nativequicktimeextensions", "mov;qt;mp4;m4v;mp4v;3gp;3gpp;3g2;3gpp2").Split(';');
				}
			}

			public static bool DeleteFullsizeAfterUpload {
				get {
					return ApplicationSettings.GetValue<bool>("winclient.fullsize.deleteafterupload", true);
				}
			}

			public static class ExceptionReporter
			{
				public static bool SendDiagnosticsLogs
				{
					get {
						return ApplicationSettings.GetValue<bool>("winclient.exceptionreporter.senddiagnosticslogs", true);
					}
				}
			}
		}
	}

	public static class ApplicationSettings
	{
		/// <summary>
		/// These four prefixes are sent to the service to choose which settings it returns.
		/// </summary>
		private const string ClientPrefix = "client";
		private const string WindowsClientPrefix = "winclient";
		private const string UserPrefix = "user";
		private const string GlobalPrefix = "global";

		/// <summary>
		/// Guards both swapping the table and looking values up. A load builds a complete new
		/// dictionary and replaces the old one, so readers never see a half-filled table.
		/// </summary>
		private static object _syncRoot = new object();
		private static Dictionary<string, string> _settings = new Dictionary<string, string>();

		/// <summary>
		/// Returns false without touching the current settings if any database error occurs. When a
		/// name appears in several rows, the last row wins. A NULL Value is stored as null, which
		/// GetValue then turns into the default.
		/// </summary>
		public static bool FromDatabase(DataConnection dc)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			try {
				using (IDbCommand command = dc.CreateCommand()) {
					command.CommandText = "SELECT Name,Value FROM ApplicationSettings";

					using (IDataReader reader = command.ExecuteReader()) {
						while (reader.Read()) {
							string name = reader.GetString(0);
							if (reader.IsDBNull(1))
								settings[name] = null;
							else
								settings[name] = reader.GetString(1);
						}
					}
				}
			} catch (Exception) {
				return false;
			}

			lock (_syncRoot)
				_settings = settings;

			OnSettingsLoaded(settings);
			return true;
		}
		
		/// <summary>
		/// Makes up to four attempts (retry 0 to 3), but only when the call throws. A returned
		/// failure code is not retried and gives false. On success the in-memory table is replaced
		/// first and the local table is rewritten afterwards.
		/// </summary>
		public static bool FromService(DataConnection dc, string sessionCookie, long userId, MediaService.MediaService service)
		{
			AppSetting[] settings = null;
			ReturnCode returnCode = ReturnCode.SystemError;

			for (int retry = 0; retry <= 3; ++retry) {
				try {
					returnCode = service.GetApplicationSettings(sessionCookie, userId, true,
						WindowsClientPrefix, ClientPrefix, UserPrefix, GlobalPrefix,
						out settings);
				} catch {
					// Trace: exceptions on attempts 0, 1 and 2 go round the loop again, an
					// exception on attempt 3 returns false, and any attempt that returns breaks
					// out.
					if (retry == 3)
						return false;
					else
						continue;
				}
				break;
			}

			if (returnCode != ReturnCode.Success)
				return false;
			else if (settings == null)
				return false;

			Dictionary<string, string> loadedSettings = new Dictionary<string, string>();

			foreach (AppSetting setting in settings) {
				loadedSettings[setting.setting_name] = setting.setting_value;
			}

			lock (_syncRoot)
				_settings = loadedSettings;

			// Errors while rewriting the local table are swallowed, so the method still returns
			// true with the new settings active in memory even if the stored copy is incomplete.
			using (IDbCommand command = dc.CreateCommand()) {
				try { 

					command.CommandText = "DELETE FROM ApplicationSettings";
					command.ExecuteNonQuery();

					// One command with two parameters is reused for every row, and only the
					// parameter values change on each pass.
					command.CommandText = "INSERT INTO ApplicationSettings (Name,Value) VALUES (@name,@value);";

					IDbDataParameter parameter = command.CreateParameter();
					parameter.DbType = DbType.String;
					parameter.Direction = ParameterDirection.Input;
					parameter.ParameterName = "@name";
					command.Parameters.Add(parameter);

					parameter = command.CreateParameter();
					parameter.DbType = DbType.String;
					parameter.Direction = ParameterDirection.Input;
					parameter.ParameterName = "@value";
					command.Parameters.Add(parameter);
				
					// A null value is written as DBNull so the row stores NULL, which FromDatabase
					// reads back as null.
					foreach (KeyValuePair<string, string> kv in loadedSettings) {
						((IDbDataParameter) command.Parameters[0]).Value = kv.Key;
						((IDbDataParameter) command.Parameters[1]).Value = kv.Value != null ? (object) kv.Value : DBNull.Value;
						command.ExecuteNonQuery();
					}
				} catch (Exception) {
				}
			}

			OnSettingsLoaded(loadedSettings);
			return true;
		}

		/// <summary>
		/// Reads through CommonSettings, so it has to run after _settings has been replaced;
		/// otherwise it would push the previous values.
		/// </summary>
		private static void OnSettingsLoaded(Dictionary<string, string> settings)
		{
			VideoImporter.QuickTimeExtensions = CommonSettings.WindowsClient.NativeQuicktimeExtensions;
			Log.IsEnabled = true;
			Meldatec.Diagnostics.Reporter.SendDiagnosticsLogs = CommonSettings.WindowsClient.ExceptionReporter.SendDiagnosticsLogs;
		}

		public static T GetValue<T>(string settingName)
		{
			return GetValue<T>(settingName, default(T));
		}

		public static T GetValue<T>(string settingName, T defaultValue)
		{
			// When the table or the name is null, this returns default(T) and not the supplied
			// default.
			if (_settings == null || settingName == null)
				return default(T);

			bool found;
			string value;

			// The lock covers only the lookup; the conversion runs outside it on the local copy of
			// the string.
			lock (_syncRoot)
				found = _settings.TryGetValue(settingName, out value);

			if (found) {
				return (T) ConvertValue<T>(value, defaultValue);
			}
			return defaultValue;
		}
		
		/// <summary>
		/// A null value returns the caller's default. Supported types are string, bool, int, long,
		/// float and double; any other T throws NotSupportedException, but only when the key exists
		/// with a non-null value.
		/// </summary>
		private static object ConvertValue<T>(string value, T defaultValue)
		{
			if (value == null)
				return defaultValue;
			
			if (typeof(T) == typeof(string))
				return value;
			
			if (typeof(T) == typeof(bool)) {
				// Example: " TRUE " becomes "true" and parses to true, and "1" or "0" are also
				// accepted. Anything else, such as "yes", gives the default.
				value = value.ToLowerInvariant().Trim();
				if (value == "1")
					return true;
				else if (value == "0")
					return false;
				else {
					bool b;
					if (bool.TryParse(value, out b))
						return b;
					
					return defaultValue;
				}
			}
			
			if (typeof(T) == typeof(int)) {
				int i;
				// int and long use the current culture, while float and double below use the
				// invariant culture, so "0.5" parses the same way under every locale.
				if (int.TryParse(value, out i))
					return i;
				
				return defaultValue;
			}
			
			if (typeof(T) == typeof(long)) {
				long l;
				if (long.TryParse(value, out l))
					return l;
				
				return defaultValue;
			}
			
			if (typeof(T) == typeof(float)) {
				float f;
				if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
					return f;
				
				return defaultValue;
			}
			
			if (typeof(T) == typeof(double)) {
				double d;
				if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
					return d;
				
				return defaultValue;
			}
			
			throw new NotSupportedException(string.Format("Type {0} is not supported by the converter.", typeof(T).ToString()));
		}
		
		/// <summary>
		/// Builds a new array on each call, image extensions first and then video extensions.
		/// </summary>
		public static string[] PermittedExtensions
		{
			get {
				string[] image = CommonSettings.WindowsClient.ImageExtensions;
				string[] video = CommonSettings.WindowsClient.VideoExtensions;
				string[] all = new string[image.Length + video.Length];
				Array.Copy(image, all, image.Length);
				Array.Copy(video, 0, all, image.Length, video.Length);
				return all;
			}
		}
		
		/// <summary>
		/// extension must not be null. One leading dot is removed and the comparison is ordinal, so
		/// ".mov" matches "mov" but ".MOV" does not.
		/// </summary>
		public static bool IsPermittedVideoExtension(string extension)
		{
			if (extension.Length > 0 && extension[0] == '.')
				extension = extension.Substring(1, extension.Length -1);
			foreach (string ext in CommonSettings.WindowsClient.VideoExtensions){
				if (ext == extension)
					return true;
			}
			return false;
		}
		
		public static bool IsPermittedImageExtension(string extension)
		{
			if (extension.Length > 0 && extension[0] == '.')
				extension = extension.Substring(1, extension.Length -1);
			foreach (string ext in CommonSettings.WindowsClient.ImageExtensions){
				if (ext == extension)
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Checks against the combined image and video list, with the same dot and case rules.
		/// </summary>
		public static bool IsPermittedExtension(string extension)
		{
			if (extension.Length > 0 && extension[0] == '.')
				extension = extension.Substring(1, extension.Length -1);
			foreach (string ext in PermittedExtensions){
				if (ext == extension)
					return true;
			}
			return false;
		}
	}
}
