using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    [Serializable]
    [XmlType(Namespace = "http://dataaccessservice.meldatec.com/")]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    [DebuggerStepThrough()]
    public class TransformLog : MeldatecObject
    {
        private long transform_log_idField;
        private long image_idField;
        private int orig_widthField;
        private int orig_heightField;
        private TransformType transform_typeField;
        private System.DateTime transform_timeField;
        private int parameterField;
        private System.Nullable<int> crop_location_xField;
        private System.Nullable<int> crop_location_yField;
        private System.Nullable<int> crop_widthField;
        private System.Nullable<int> crop_heightField;

        #region serializable properties

        public long transform_log_id
        {
            get
            {
                return this.transform_log_idField;
            }
            set
            {
                this.transform_log_idField = value;
            }
        }

        public long image_id
        {
            get
            {
                return this.image_idField;
            }
            set
            {
                this.image_idField = value;
            }
        }

        public int orig_width
        {
            get
            {
                return this.orig_widthField;
            }
            set
            {
                this.orig_widthField = value;
            }
        }

        public int orig_height
        {
            get
            {
                return this.orig_heightField;
            }
            set
            {
                this.orig_heightField = value;
            }
        }

        public TransformType transform_type
        {
            get
            {
                return this.transform_typeField;
            }
            set
            {
                this.transform_typeField = value;
            }
        }

        public System.DateTime transform_time
        {
            get
            {
                return this.transform_timeField;
            }
            set
            {
                this.transform_timeField = value;
            }
        }

        public int parameter
        {
            get
            {
                return this.parameterField;
            }
            set
            {
                this.parameterField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<int> crop_location_x
        {
            get
            {
                return this.crop_location_xField;
            }
            set
            {
                this.crop_location_xField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<int> crop_location_y
        {
            get
            {
                return this.crop_location_yField;
            }
            set
            {
                this.crop_location_yField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<int> crop_width
        {
            get
            {
                return this.crop_widthField;
            }
            set
            {
                this.crop_widthField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<int> crop_height
        {
            get
            {
                return this.crop_heightField;
            }
            set
            {
                this.crop_heightField = value;
            }
        }
        #endregion
    }
}
