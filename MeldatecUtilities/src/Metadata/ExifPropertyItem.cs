/*
 * Wraps one EXIF entry and decodes its raw bytes by EXIF type code. ExifPropertyItem copies the
 * tag id, the type and the value array out of a System.Drawing PropertyItem. Convert hands the
 * wrapper to an ExifValue, which reads those bytes anew on each call: as a date, as display text
 * through ReturnString, or as rational numbers. Entries with several values become comma-separated
 * lists.
 */
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;

namespace MeldatecUtilities.Metadata
{
    /// <summary>One EXIF entry as System.Drawing reads it: tag id, EXIF type and raw value bytes.</summary>
    public class ExifPropertyItem
    {
        public readonly int Id;
        public readonly short Type;
        public readonly byte[] Value;

        public ExifPropertyItem(PropertyItem item)
        {
            Id = item.Id;
            Type = item.Type;
            // A missing value becomes an empty array, so every reader in ExifValue sees length 0
            // instead of null and returns empty text or no numbers.
            Value = item.Value ?? new byte[0];
        }

        public ExifValue Convert()
        {
            return new ExifValue(this);
        }
    }

    /// <summary>The value of an EXIF entry read as a date or as display text.</summary>
    public class ExifValue
    {
        /// <summary>
        /// These are the EXIF field type codes; any type not listed here falls to the default case
        /// of ReturnString and reads as empty.
        /// </summary>
        private const short Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5, Undefined = 7, SLong = 9, SRational = 10;

        private readonly ExifPropertyItem _item;

        public ExifValue(ExifPropertyItem item)
        {
            _item = item;
        }

        /// <summary>An EXIF date ("2010:07:04 15:30:00"); DateTime.MinValue when the value is not one.</summary>
        public DateTime ParsedDate
        {
            get
            {
                DateTime date;
                // Any text that does not match the pattern exactly, including an empty value,
                // gives DateTime.MinValue rather than an exception.
                if (DateTime.TryParseExact(ReturnString(), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    return date;
                return DateTime.MinValue;
            }
        }

        /// <summary>The numbers of a rational entry, e.g. the degrees, minutes and seconds of a GPS position.</summary>
        internal double[] Rationals
        {
            get
            {
                // Each rational takes 8 bytes, numerator then denominator; trailing bytes short of
                // a full pair are ignored, so 20 bytes give 2 values.
                double[] values = new double[_item.Value.Length / 8];
                for (int i = 0; i < values.Length; i++)
                    values[i] = ReadRational(i * 8);
                return values;
            }
        }

        public string ReturnString()
        {
            byte[] value = _item.Value;
            switch (_item.Type)
            {
                case Ascii:
                    return Trim(Encoding.UTF8.GetString(value));
                case Undefined:
                    // A user comment starts with an 8-byte character code, e.g. "ASCII\0\0\0" or "UNICODE\0".
                    if (_item.Id == (int)KnownEXIFIDCodes.ExifUserComment && value.Length >= 8)
                    {
                        // The code is cut at its padding, so "UNICODE\0" becomes "UNICODE"; after
                        // any other code the text is decoded as UTF-8.
                        string code = Encoding.ASCII.GetString(value, 0, 8).TrimEnd('\0', ' ');
                        Encoding encoding = code == "UNICODE" ? Encoding.Unicode : Encoding.UTF8;
                        return Trim(encoding.GetString(value, 8, value.Length - 8));
                    }
                    // Other undefined entries, and user comments shorter than the 8-byte code, are
                    // read as ASCII.
                    return Trim(Encoding.ASCII.GetString(value));
                case Byte:
                    return string.Join(", ", Array.ConvertAll(value, b => b.ToString(CultureInfo.InvariantCulture)));
                case Short:
                    // Each count drops a trailing partial value, so 5 bytes of Short give two
                    // numbers.
                    return Join(value.Length / 2, i => BitConverter.ToUInt16(value, i * 2).ToString(CultureInfo.InvariantCulture));
                case Long:
                    return Join(value.Length / 4, i => BitConverter.ToUInt32(value, i * 4).ToString(CultureInfo.InvariantCulture));
                case SLong:
                    return Join(value.Length / 4, i => BitConverter.ToInt32(value, i * 4).ToString(CultureInfo.InvariantCulture));
                case Rational:
                case SRational:
                    return Join(value.Length / 8, i => FormatRational(i * 8));
                default:
                    return string.Empty;
            }
        }

        private static string Join(int count, Func<int, string> format)
        {
            string[] parts = new string[count];
            for (int i = 0; i < count; i++)
                parts[i] = format(i);
            return string.Join(", ", parts);
        }

        private static string Trim(string text)
        {
            return text.Trim('\0', ' ', '\r', '\n');
        }

        private double ReadRational(int offset)
        {
            bool signed = _item.Type == SRational;
            // Signed types read both halves as Int32 and unsigned ones as UInt32, so the bytes FF
            // FF FF FF read as -1 or as 4294967295.
            double numerator = signed ? BitConverter.ToInt32(_item.Value, offset) : (double)BitConverter.ToUInt32(_item.Value, offset);
            double denominator = signed ? BitConverter.ToInt32(_item.Value, offset + 4) : (double)BitConverter.ToUInt32(_item.Value, offset + 4);
            // A zero denominator yields 0 instead of infinity or NaN.
            return denominator == 0 ? 0 : numerator / denominator;
        }

        /// <summary>Whole values as integers, 1/n values (exposure times) as fractions, others as decimals.</summary>
        private string FormatRational(int offset)
        {
            bool signed = _item.Type == SRational;
            // Widening to long keeps every UInt32 value positive for the remainder test below.
            long numerator = signed ? BitConverter.ToInt32(_item.Value, offset) : BitConverter.ToUInt32(_item.Value, offset);
            long denominator = signed ? BitConverter.ToInt32(_item.Value, offset + 4) : BitConverter.ToUInt32(_item.Value, offset + 4);
            if (denominator == 0)
                return "0";
            // For example, 300/1 gives "300", 1/250 gives "1/250", 28/10 gives "2.8", and 2/500
            // gives "0.004", since only a numerator of exactly 1 keeps the fraction form.
            if (numerator % denominator == 0)
                return (numerator / denominator).ToString(CultureInfo.InvariantCulture);
            if (numerator == 1)
                return "1/" + denominator.ToString(CultureInfo.InvariantCulture);
            return ReadRational(offset).ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
