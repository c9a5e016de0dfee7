using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldatecUtilities
{
    public static class StringUtils
    {
        /// <summary>A plain address check: one @, no spaces, and a dot in the domain.</summary>
        public static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>The extension of a file name with the leading dot, case kept ("" when there is none).</summary>
        public static string GetExtension(string path)
        {
            return GetExtension(path, true);
        }

        public static string GetExtension(string path, bool includeDot)
        {
            string extension = Path.GetExtension(path) ?? "";
            if (!includeDot && extension.StartsWith("."))
                extension = extension.Substring(1);
            return extension;
        }

        public static string Join<T>(T[] values, string separator)
        {
            return string.Join(separator, Array.ConvertAll(values, value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>A byte count for display, e.g. 512 bytes, 1.5 KB, 10 GB; negative counts keep their sign.</summary>
        public static string GetSizeString(long bytes)
        {
            string[] units = { "KB", "MB", "GB", "TB" };
            double size = Math.Abs((double)bytes);
            if (size < 1024)
                return bytes + " bytes";
            int unit = -1;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return (bytes < 0 ? "-" : "") + size.ToString("0.#") + " " + units[unit];
        }

        /// <summary>Cuts a string to at most maxLength characters; null stays null.</summary>
        public static string truncate(string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, maxLength);
        }

        /// <summary>The text of a gzip-compressed UTF-8 string; null gives null.</summary>
        public static string UnZipString(byte[] zipped)
        {
            if (zipped == null)
                return null;
            using (GZipStream gzip = new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>The pattern part of a file dialog filter: "jpg", "png" give "*.jpg;*.png".</summary>
        public static string MakeFileDialogFilter(string[] extensions)
        {
            return string.Join(";", Array.ConvertAll(extensions, extension => "*." + extension.TrimStart('.')));
        }
    }
}
