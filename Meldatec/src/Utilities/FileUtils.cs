/*
 * Maps file names and extensions to rendition media types, and maps media types back to a single
 * extension and a MIME type. It also maps audio formats to dotted extensions. FileNameToMediaType
 * pulls out the extension and hands it to ExtensionToMediaType. The two MediaTypeToExtension
 * overloads share one switch. ThreadBuffer is a growable byte array that FileCopier can fill with
 * a whole file when one is supplied.
 */
using System;
using System.Security.Cryptography;

using MeldatecUtilities;

namespace Meldatec.Utilities
{
  using MediaTypeEnum = Meldatec.MediaService.RenditionMediaType;

  public static class FileUtils
  {
    /// <summary>
    /// A null name yields None instead of an exception. Any other name has its extension lowercased
    /// with the invariant culture before matching.
    /// </summary>
    public static MediaService.RenditionMediaType FileNameToMediaType(string filename)
    {
      if (filename == null) return MediaService.RenditionMediaType.None;
      string extension = StringUtils.GetExtension(filename, false).ToLowerInvariant();
      return ExtensionToMediaType(extension);
    }

    public static MediaService.RenditionMediaType ExtensionToMediaType(string extensionWithoutDot)
    {
      // Lowercasing here as well lets callers pass a mixed-case extension directly. Any spelling
      // not listed falls through to None.
      extensionWithoutDot = extensionWithoutDot.ToLower();
      // Several spellings share one type, so "mpe", "mp2", "mpeg" and "mpg" all give Mpg. Only one
      // of them comes back from MediaTypeToExtension.
      switch (extensionWithoutDot)
      {
        case ("jpeg"):
        case ("jpg"):
          return MediaService.RenditionMediaType.Jpeg;
        case ("gif"):
          return MediaService.RenditionMediaType.Gif;
        case ("psd"):
          return MediaService.RenditionMediaType.Psd;
        case ("png"):
          return MediaService.RenditionMediaType.Png;
        case ("bmp"):
          return MediaService.RenditionMediaType.Bmp;
        case ("tga"):
          return MediaService.RenditionMediaType.Tga;
        case ("tif"):
        case ("tiff"):
          return MediaService.RenditionMediaType.Tif;
        case ("mp2"):
        case ("mpeg"):
        case ("mpg"):
        case ("mpe"):
          return MediaService.RenditionMediaType.Mpg;
        case ("avi"):
          return MediaService.RenditionMediaType.Avi;
        case ("mov"):
        case ("qtvr"):
        case ("qt"):
          return MediaService.RenditionMediaType.Mov;
        case ("wmv"):
          return MediaService.RenditionMediaType.Wmv;
        case ("mp4"):
        case ("m4v"):
        case ("mp4v"):
          return MediaService.RenditionMediaType.Mp4;
        case ("3gp"):
        case ("3gpp"):
          return MediaService.RenditionMediaType.Threegpp;
        case ("3g2"):
        case ("3gpp2"):
          return MediaService.RenditionMediaType.Threegpp2;
        case ("asf"):
        case ("asr"):
          return MediaService.RenditionMediaType.Asf;
        case ("mkv"):
          return MediaService.RenditionMediaType.Matroska;
        case ("flv"):
          return MediaService.RenditionMediaType.Flv;
        case ("ogg"):
        case ("ogm"):
          return MediaService.RenditionMediaType.Ogg;
        default:
          return MediaService.RenditionMediaType.None;
      }
    }

    /// <summary>
    /// The dot is prepended to the plain extension, so Jpeg gives ".jpg" when includeDot is true
    /// and "jpg" when it is false.
    /// </summary>
    public static string MediaTypeToExtension(MediaTypeEnum mediaType, bool includeDot)
    {
      var extension = MediaTypeToExtension(mediaType);
      if (includeDot) return "." + extension;
      else return extension;
    }

    /// <summary>
    /// Each listed type yields one extension that ExtensionToMediaType maps back to the same type.
    /// For example, Tif gives "tiff", Threegpp gives "3gpp" and Ogg gives "ogm".
    /// </summary>
    public static string MediaTypeToExtension(MediaTypeEnum mediaType)
    {
      switch (mediaType)
      {
        case (MediaService.RenditionMediaType.Jpeg):
          return "jpg";
        case (MediaService.RenditionMediaType.Gif):
          return "gif";
        case (MediaService.RenditionMediaType.Psd):
          return "psd";
        case (MediaService.RenditionMediaType.Png):
          return "png";
        case (MediaService.RenditionMediaType.Bmp):
          return "bmp";
        case (MediaService.RenditionMediaType.Tga):
          return "tga";
        case (MediaService.RenditionMediaType.Tif):
          return "tiff";
        case (MediaService.RenditionMediaType.Mpg):
          return "mpg";
        case (MediaService.RenditionMediaType.Avi):
          return "avi";
        case (MediaService.RenditionMediaType.Mov):
          return "mov";
        case (MediaService.RenditionMediaType.Wmv):
          return "wmv";
        case (MediaService.RenditionMediaType.Mp4):
          return "mp4";
        case (MediaService.RenditionMediaType.Threegpp):
          return "3gpp";
        case (MediaService.RenditionMediaType.Threegpp2):
          return "3gpp2";
        case (MediaService.RenditionMediaType.Asf):
          return "asf";
        case (MediaService.RenditionMediaType.Matroska):
          return "mkv";
        case (MediaService.RenditionMediaType.Flv):
          return "flv";
        case (MediaService.RenditionMediaType.Ogg):
          return "ogm";
        // Any type without a case here, None included, gets "jpg", which maps back to Jpeg rather
        // than to None.
        default:
          return "jpg";
      }
    }

    public static string MediaTypeToMimeType(MediaService.RenditionMediaType mediaType)
    {
      switch (mediaType)
      {
        case MediaService.RenditionMediaType.Bmp:
          return "image/bmp";
        case MediaService.RenditionMediaType.Gif:
          return "image/gif";
        case MediaService.RenditionMediaType.Jpeg:
          return "image/jpeg";
        case MediaService.RenditionMediaType.Psd:
          return "image/psd";
        case MediaService.RenditionMediaType.Tga:
          return "image/tga";
        case MediaService.RenditionMediaType.Tif:
          return "image/tiff";
        case MediaService.RenditionMediaType.Threegpp:
          return "video/3gpp";
        case MediaService.RenditionMediaType.Threegpp2:
          return "video/3gpp2";
        case MediaService.RenditionMediaType.Asf:
          return "video/x-ms-asf";
        case MediaService.RenditionMediaType.Avi:
          return "video/x-msvideo";
        case MediaService.RenditionMediaType.Divx:
          return "video/x-divx";
        case MediaService.RenditionMediaType.Flv:
          return "video/x-flv";
        case MediaService.RenditionMediaType.Matroska:
          return "video/x-matroska";
        case MediaService.RenditionMediaType.Mov:
          return "video/quicktime";
        case MediaService.RenditionMediaType.Mp4:
          return "video/mp4";
        case MediaService.RenditionMediaType.Ogg:
          return "application/ogg";
        case MediaService.RenditionMediaType.Wmv:
          return "video/x-ms-wmv";
        case MediaService.RenditionMediaType.Mpg:
          return "video/mpeg";
        // None and any type without a case get the generic binary MIME type.
        case MediaService.RenditionMediaType.None:
        default:
          return "application/octet-stream";
      }
    }

    /// <summary>
    /// The declared return type is object, but every branch returns a string with a leading dot.
    /// Unlisted formats get ".mp3".
    /// </summary>
    public static object GetAudioFormatExtension(MediaService.AudioFormat audioFormat)
    {
      switch (audioFormat)
      {
        case MediaService.AudioFormat.AAC:
          return ".aac";
        case MediaService.AudioFormat.MP3:
          return ".mp3";
        case MediaService.AudioFormat.OOG:
          return ".ogg";
        case MediaService.AudioFormat.WMA:
          return ".wma";
        default:
          return ".mp3";
      }
    }

  }

  /// <summary>
  /// FileCopier reads a whole file into Buffer at increasing offsets when the file is under its
  /// size limit and EnsureCapacity succeeds. Buffer must therefore hold at least the file length.
  /// </summary>
  public class ThreadBuffer
  {
    public byte[] Buffer;

    public void EnsureCapacity(int capacity)
    {
      // The requested capacity is padded by its remainder modulo 32000. For 100000 that is 100000
      // + 4000 = 104000, and for 10000 it is 20000. The size is never below the request when the
      // request is non-negative.
      var size = capacity + (capacity % (32 * 1000));
      // The array only grows and is never shrunk. A reallocation creates a new array, so earlier
      // contents are not carried over.
      if (Buffer == null)
        Buffer = new byte[size];
      else if (Buffer.Length < size)
        Buffer = new byte[size];
    }
  }
}
