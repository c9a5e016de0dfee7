using System;
using System.IO;

namespace MeldatecUtilities
{
  public static class StringUtils
  {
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
  }
}
