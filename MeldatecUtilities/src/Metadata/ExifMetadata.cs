/*
 * Turns the EXIF entries System.Drawing reads from an image into display text and a GPS position.
 * GetExifProperties loads the file and wraps each PropertyItem in an ExifPropertyItem. GetExifText
 * and GetExifGPS then pick entries by tag id and read their values through ExifValue: ReturnString
 * for text, and Rationals for the degree, minute and second parts of a position. The Labels table
 * decides which tags appear in the text and under what name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace MeldatecUtilities.Metadata
{
    /// <summary>A GPS position as EXIF stores it: magnitudes in degrees with hemisphere flags.</summary>
    public class GpsInfo
    {
        /// <summary>
        /// These hold what ToDegrees sums; the hemisphere is kept in north and east, not as a sign.
        /// </summary>
        public double latitude;
        public double longitude;
        public bool north;
        public bool east;
    }

    public static class ExifMetadata
    {
        /// <summary>
        /// GetExifText shows only the tags listed here, so adding a pair is enough to show another
        /// tag, provided ReturnString formats its type.
        /// </summary>
        private static readonly Dictionary<KnownEXIFIDCodes, string> Labels = new Dictionary<KnownEXIFIDCodes, string>
        {
            { KnownEXIFIDCodes.ImageDescription, "Description" },
            { KnownEXIFIDCodes.EquipMake, "Camera Make" },
            { KnownEXIFIDCodes.EquipModel, "Camera Model" },
            { KnownEXIFIDCodes.Orientation, "Orientation" },
            { KnownEXIFIDCodes.XResolution, "X Resolution" },
            { KnownEXIFIDCodes.YResolution, "Y Resolution" },
            { KnownEXIFIDCodes.ResolutionUnit, "Resolution Unit" },
            { KnownEXIFIDCodes.SoftwareUsed, "Software" },
            { KnownEXIFIDCodes.DateTime, "Date/Time" },
            { KnownEXIFIDCodes.Artist, "Artist" },
            { KnownEXIFIDCodes.Copyright, "Copyright" },
            { KnownEXIFIDCodes.ExifExposureTime, "Exposure Time" },
            { KnownEXIFIDCodes.ExifFNumber, "F-Number" },
            { KnownEXIFIDCodes.ExifExposureProg, "Exposure Program" },
            { KnownEXIFIDCodes.ExifISOSpeed, "ISO Speed" },
            { KnownEXIFIDCodes.ExifDTOrig, "Date Taken" },
            { KnownEXIFIDCodes.ExifDTDigitized, "Date Digitized" },
            { KnownEXIFIDCodes.ExifExposureBias, "Exposure Bias" },
            { KnownEXIFIDCodes.ExifMaxAperture, "Max Aperture" },
            { KnownEXIFIDCodes.ExifMeteringMode, "Metering Mode" },
            { KnownEXIFIDCodes.ExifLightSource, "Light Source" },
            { KnownEXIFIDCodes.ExifFlash, "Flash" },
            { KnownEXIFIDCodes.ExifFocalLength, "Focal Length" },
            { KnownEXIFIDCodes.ExifUserComment, "User Comment" },
            { KnownEXIFIDCodes.ExifColorSpace, "Color Space" },
            { KnownEXIFIDCodes.ExifPixXDim, "Width" },
            { KnownEXIFIDCodes.ExifPixYDim, "Height" },
            { KnownEXIFIDCodes.ExifExposureMode, "Exposure Mode" },
            { KnownEXIFIDCodes.ExifWhiteBalance, "White Balance" },
            { KnownEXIFIDCodes.ExifFocalLengthIn35mm, "Focal Length (35mm)" },
            { KnownEXIFIDCodes.GpsLatitude, "GPS Latitude" },
            { KnownEXIFIDCodes.GpsLatitudeRef, "GPS Latitude Ref" },
            { KnownEXIFIDCodes.GpsLongitude, "GPS Longitude" },
            { KnownEXIFIDCodes.GpsLongitudeRef, "GPS Longitude Ref" },
            { KnownEXIFIDCodes.GpsAltitude, "GPS Altitude" },
        };

        /// <summary>The EXIF entries of an image file, or null when the file cannot be read as an image.</summary>
        public static ExifPropertyItem[] GetExifProperties(string fileName)
        {
            try
            {
                // The wrappers keep the value byte arrays, which stay usable after the image is
                // disposed; any failure, such as a missing file or a file that is not an image,
                // gives null.
                using (Image image = Image.FromFile(fileName))
                    return Array.ConvertAll(image.PropertyItems, item => new ExifPropertyItem(item));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetExifText(PropertyItem[] items)
        {
            // Wraps the raw items so they take the same path as loaded ones, with no extra lines.
            return GetExifText(Array.ConvertAll(items, item => new ExifPropertyItem(item)), null);
        }

        /// <summary>
        /// One "Label: value" line for each known entry with a value, in file order, followed by the
        /// extra lines that are not null or empty.
        /// </summary>
        public static string GetExifText(ExifPropertyItem[] items, string[] extraLines)
        {
            List<string> lines = new List<string>();
            foreach (ExifPropertyItem item in items)
            {
                string label;
                // The id is cast to the enum only for the lookup, so tags missing from Labels are
                // skipped without error.
                if (!Labels.TryGetValue((KnownEXIFIDCodes)item.Id, out label))
                    continue;
                string value = item.Convert().ReturnString();
                // An entry whose value reads as empty, such as one of an unhandled type or a blank
                // string, adds no line.
                if (value.Length > 0)
                    lines.Add(label + ": " + value);
            }
            if (extraLines != null)
                lines.AddRange(Array.FindAll(extraLines, line => !string.IsNullOrEmpty(line)));
            // The lines are joined with the platform newline and none follows the last; no entries
            // and no extra lines give an empty string.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>The GPS position of the entries, or null when they hold no latitude and longitude.</summary>
        public static GpsInfo GetExifGPS(ExifPropertyItem[] items)
        {
            ExifPropertyItem latitude = null, longitude = null, latitudeRef = null, longitudeRef = null;
            foreach (ExifPropertyItem item in items)
            {
                // If a tag occurs more than once, the last entry wins.
                switch ((KnownEXIFIDCodes)item.Id)
                {
                    case KnownEXIFIDCodes.GpsLatitude: latitude = item; break;
                    case KnownEXIFIDCodes.GpsLongitude: longitude = item; break;
                    case KnownEXIFIDCodes.GpsLatitudeRef: latitudeRef = item; break;
                    case KnownEXIFIDCodes.GpsLongitudeRef: longitudeRef = item; break;
                }
            }
            // Both magnitudes are required; the hemisphere references are not.
            if (latitude == null || longitude == null)
                return null;

            GpsInfo info = new GpsInfo();
            info.latitude = ToDegrees(latitude.Convert().Rationals);
            info.longitude = ToDegrees(longitude.Convert().Rationals);
            // Only an exact "S" or "W" flips a hemisphere, so a missing reference or any other
            // text counts as north or east.
            info.north = latitudeRef == null || latitudeRef.Convert().ReturnString() != "S";
            info.east = longitudeRef == null || longitudeRef.Convert().ReturnString() != "W";
            return info;
        }

        /// <summary>Degrees, minutes and seconds to degrees: 47, 30, 36 gives 47.51.</summary>
        private static double ToDegrees(double[] dms)
        {
            double degrees = 0;
            // Only the first three numbers count, the i-th divided by 60 to the power i; the two
            // values 10 and 15 give 10.25, and an empty array gives 0.
            for (int i = 0; i < dms.Length && i < 3; i++)
                degrees += dms[i] / Math.Pow(60, i);
            return degrees;
        }
    }
}
