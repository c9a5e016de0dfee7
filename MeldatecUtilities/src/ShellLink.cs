/*
 * Reads the whole shortcut file once in the constructor, and Target walks it section by section on
 * each call. It steps past the header, whose size is its first field, then past the optional item
 * ID list, into LinkInfo, and finally through the string data to the relative path. ReadString
 * pulls NUL-terminated strings out of the buffer at offsets taken from LinkInfo fields, each
 * counted from the start of LinkInfo.
 */
using System;
using System.IO;
using System.Text;

namespace MeldatecUtilities
{
    /// <summary>
    /// Reads the target path of a Windows shortcut (.lnk) file from the file itself (the Shell Link
    /// binary format): the local base path and path suffix of its LinkInfo, the network share name
    /// when it points at one, or else its relative path taken from the shortcut's folder.
    /// </summary>
    public class ShellLink : IDisposable
    {
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, IsUnicode = 0x80;

        private readonly string _path;
        private readonly byte[] _data;

        public ShellLink(string path)
        {
            _path = path;
            _data = File.ReadAllBytes(path);
        }

        /// <summary>The path the shortcut points at, or null when the file names none.</summary>
        public string Target
        {
            get
            {
                // 0x14 holds the link flags that say which optional sections follow the header.
                int flags = BitConverter.ToInt32(_data, 0x14);
                int offset = BitConverter.ToInt32(_data, 0);
                if ((flags & HasLinkTargetIDList) != 0)
                    offset += 2 + BitConverter.ToUInt16(_data, offset);

                if ((flags & HasLinkInfo) != 0)
                {
                    int headerSize = BitConverter.ToInt32(_data, offset + 4);
                    int infoFlags = BitConverter.ToInt32(_data, offset + 8);
                    // A LinkInfo header of 0x24 bytes or more carries the Unicode offsets at 0x1C
                    // and 0x20, which are preferred over the ANSI ones at 0x10 and 0x18.
                    bool unicode = headerSize >= 0x24;
                    string suffix = unicode
                        ? ReadString(offset + BitConverter.ToInt32(_data, offset + 0x20), true)
                        : ReadString(offset + BitConverter.ToInt32(_data, offset + 0x18), false);
                    // Flag 1 marks a local volume path and flag 2 a network share; the local path
                    // is tried first.
                    if ((infoFlags & 1) != 0)
                    {
                        string basePath = unicode
                            ? ReadString(offset + BitConverter.ToInt32(_data, offset + 0x1C), true)
                            : ReadString(offset + BitConverter.ToInt32(_data, offset + 0x10), false);
                        return basePath + suffix;
                    }
                    if ((infoFlags & 2) != 0)
                    {
                        int network = offset + BitConverter.ToInt32(_data, offset + 0x14);
                        string netName = ReadString(network + BitConverter.ToInt32(_data, network + 8), false);
                        return suffix.Length > 0 ? netName + "\\" + suffix : netName;
                    }
                    // With neither location flag, LinkInfo is skipped by its total size, stored in
                    // its first field.
                    offset += BitConverter.ToInt32(_data, offset);
                }

                bool wide = (flags & IsUnicode) != 0;
                if ((flags & HasName) != 0)
                    offset += 2 + BitConverter.ToUInt16(_data, offset) * (wide ? 2 : 1);
                if ((flags & HasRelativePath) != 0)
                {
                    int count = BitConverter.ToUInt16(_data, offset);
                    string relative = wide ? Encoding.Unicode.GetString(_data, offset + 2, count * 2) : Encoding.Default.GetString(_data, offset + 2, count);
                    // Resolved against the shortcut's own folder, so "..\a.txt" in C:\x\y\s.lnk
                    // gives C:\x\a.txt.
                    return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path)), relative));
                }
                return null;
            }
        }

        private string ReadString(int start, bool unicode)
        {
            int end = start;
            if (unicode)
            {
                // Steps by whole characters, so a zero byte inside one character is not taken for
                // the two-byte terminator.
                while (_data[end] != 0 || _data[end + 1] != 0)
                    end += 2;
                return Encoding.Unicode.GetString(_data, start, end - start);
            }
            while (_data[end] != 0)
                end++;
            return Encoding.Default.GetString(_data, start, end - start);
        }

        public void Dispose()
        {
        }
    }
}
