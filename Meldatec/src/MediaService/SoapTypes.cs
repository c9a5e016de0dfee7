/*
 * Data classes that XmlSerializer writes into and reads from SOAP messages, each under the XML
 * namespace named in its XmlType attribute. EventParameter turns any value into one name/value
 * text pair, using the invariant culture. PhanSize and PhanRect carry whole-number sizes and
 * rectangles. The accessor classes hold only a parameterless constructor here. Every class keeps a
 * public parameterless constructor, which XmlSerializer needs in order to build objects while
 * reading.
 */
namespace Meldatec.MediaService
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// One name/value pair of an EventItem. Values of any type are sent as text.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class EventParameter : MeldatecObject {

        private string parameterField;

        private string valueField;

        /// <summary>
        /// XmlSerializer calls this constructor when reading, leaving both fields null until it
        /// sets the properties.
        /// </summary>
        public EventParameter() {
        }

        public EventParameter(string name, object value) {
            this.parameterField = name;
            // A null value becomes an empty string, not null, so the value element is still
            // written. The invariant culture keeps the text the same on every machine: 1.5 becomes
            // "1.5", never "1,5".
            this.valueField = (value == null) ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public EventParameter(string name, string format, params object[] args) {
            // With arguments, the format is filled in under the invariant culture: ("size",
            // "{0}x{1}", 640, 480) gives "640x480". An explicit null array also takes the text as
            // it is.
            this.parameterField = name;
            // With no arguments the text is taken as it is, so braces in it need no escaping.
            this.valueField = (args == null || args.Length == 0) ? format : string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// XmlSerializer uses the property names as element names, so renaming either lowercase
        /// property changes the XML that is written and read.
        /// </summary>
        public string parameter {
            get {
                return this.parameterField;
            }
            set {
                this.parameterField = value;
            }
        }

        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class PhanSize {

        private int widthField;

        private int heightField;

        public PhanSize() {
        }

        /// <summary>
        /// Width and height are stored as given, with no check, so negative or zero sizes pass
        /// through unchanged.
        /// </summary>
        public PhanSize(int width, int height) {
            this.widthField = width;
            this.heightField = height;
        }

        public int width {
            get {
                return this.widthField;
            }
            set {
                this.widthField = value;
            }
        }

        public int height {
            get {
                return this.heightField;
            }
            set {
                this.heightField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class PhanRect {

        private int xField;

        private int yField;

        private int widthField;

        private int heightField;

        public PhanRect() {
        }

        /// <summary>
        /// x and y come before the size, and all four values are stored without any check.
        /// </summary>
        public PhanRect(int x, int y, int width, int height) {
            this.xField = x;
            this.yField = y;
            this.widthField = width;
            this.heightField = height;
        }

        public int x {
            get {
                return this.xField;
            }
            set {
                this.xField = value;
            }
        }

        public int y {
            get {
                return this.yField;
            }
            set {
                this.yField = value;
            }
        }

        public int width {
            get {
                return this.widthField;
            }
            set {
                this.widthField = value;
            }
        }

        public int height {
            get {
                return this.heightField;
            }
            set {
                this.heightField = value;
            }
        }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class BoolAccessor {
        /// <summary>
        /// The only member shown here; XmlSerializer needs it to create the object.
        /// </summary>
        public BoolAccessor(){
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ColorAccessor {
        public ColorAccessor(){
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ImageAccessor {
        public ImageAccessor(){
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class SizeAccessor {
        public SizeAccessor(){
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class StringAccessor {
        public StringAccessor(){
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class WeightAccessor {
        public WeightAccessor(){
        }
    }
}
