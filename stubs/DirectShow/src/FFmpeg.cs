// Stand-in helper (not DirectShow): runs Debian's ffprobe/ffmpeg for the QuartzTypeLib and
// DexterLib stand-ins in this folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace QuartzTypeLib
{
	/// <summary>
	/// Runs ffprobe or ffmpeg (found on PATH) and hands back what they write.
	/// </summary>
	internal static class FFmpeg
	{
		/// <summary>
		/// The key=value lines ffprobe prints for the given entries, e.g.
		/// "stream=codec_type,width,height:format=duration". Throws when ffprobe cannot read the file.
		/// </summary>
		public static List<KeyValuePair<string, string>> Probe(string filename, string entries)
		{
			byte[] output = Run("ffprobe", "-v error -show_entries " + entries + " -of default=noprint_wrappers=1 " + Quote(filename));
			List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
			foreach(string line in Encoding.UTF8.GetString(output).Split('\n'))
			{
				int equals = line.IndexOf('=');
				if(equals > 0)
					values.Add(new KeyValuePair<string, string>(line.Substring(0, equals), line.Substring(equals + 1).Trim()));
			}
			return values;
		}

		/// <summary>
		/// Runs the program and returns its standard output; a nonzero exit throws with its error
		/// output as the message.
		/// </summary>
		public static byte[] Run(string program, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.CreateNoWindow = true;
			using(Process process = Process.Start(info))
			{
				StringBuilder errors = new StringBuilder();
				process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if(e.Data != null) lock(errors) errors.AppendLine(e.Data); };
				process.BeginErrorReadLine();
				MemoryStream output = new MemoryStream();
				process.StandardOutput.BaseStream.CopyTo(output);
				process.WaitForExit();
				if(process.ExitCode != 0)
					throw new IOException(program + " failed (" + process.ExitCode + "): " + errors.ToString().Trim());
				return output.ToArray();
			}
		}

		/// <summary>
		/// Quotes one argument the way Mono splits an argument string on Linux.
		/// </summary>
		public static string Quote(string argument)
		{
			return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}
	}
}
