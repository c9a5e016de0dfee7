using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    /// <summary>
    /// This class encapsulates one image.
    /// </summary>
    [Serializable]
    [XmlType(Namespace="http://dataaccessservice.meldatec.com/")]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    [DebuggerStepThrough()]
    public class ImageInfo : MeldatecObject
    {
        private System.DateTime exif_dateField;
        private string exifField;
        private TransformLog[] transformsField;
        private bool mobileHasFullRenditionField;
        private int mobileVideoQualityField;
        private long ownerUIDField;
        private int affinityNodeField;
        private long image_idField;
        private long album_idField;
        private long section_idField;
        private System.DateTime upload_dateField;
        private System.Nullable<System.DateTime> image_dateField;
        private int original_widthField;
        private int original_heightField;
        private string original_filenameField;
        private string original_hashField;
        private long original_filesizeField;
        private int error_flagField;
        private bool hideField;
        private string captionField;
        private bool is_videoField;
        private double video_durationField;
        private double video_aspect_ratioField;
        private int video_orientationField;
        private int versionField;
        private System.DateTime last_modification_timeField;
        private bool has_gpsField;
        private System.Nullable<System.DateTime> deleted_dateField;
        private ImageRendition[] renditionsField;

        #region serializable properties
        public DateTime exif_date
        {
            get
            {
                return exif_dateField;
            }

            set
            {
                exif_dateField = value;
            }
        }

        public string exif
        {
            get
            {
                return exifField;
            }

            set
            {
                exifField = value;
            }
        }

        public TransformLog[] transforms
        {
            get
            {
                return this.transformsField;
            }

            set
            {
                this.transformsField = value;
            }
        }

        public bool mobileHasFullRendition
        {
            get
            {
                return mobileHasFullRenditionField;
            }

            set
            {
                mobileHasFullRenditionField = value;
            }
        }

        public int mobileVideoQuality
        {
            get
            {
                return mobileVideoQualityField;
            }

            set
            {
                mobileVideoQualityField = value;
            }
        }

        public long OwnerUID
        {
            get
            {
                return this.ownerUIDField;
            }
            set
            {
                this.ownerUIDField = value;
            }
        }

        public int AffinityNode
        {
            get
            {
                return this.affinityNodeField;
            }
            set
            {
                this.affinityNodeField = value;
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

        public long album_id
        {
            get
            {
                return this.album_idField;
            }
            set
            {
                this.album_idField = value;
            }
        }

        public long section_id
        {
            get
            {
                return this.section_idField;
            }
            set
            {
                this.section_idField = value;
            }
        }

        public System.DateTime upload_date 
        {
            get {
                return this.upload_dateField;
            }
            set {
                this.upload_dateField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> image_date
        {
            get
            {
                return this.image_dateField;
            }
            set
            {
                this.image_dateField = value;
            }
        }

        public int original_width
        {
            get
            {
                return this.original_widthField;
            }
            set
            {
                this.original_widthField = value;
            }
        }

        public int original_height
        {
            get
            {
                return this.original_heightField;
            }
            set
            {
                this.original_heightField = value;
            }
        }

        public string original_filename
        {
            get
            {
                return this.original_filenameField;
            }
            set
            {
                this.original_filenameField = value;
            }
        }

        public string original_hash
        {
            get
            {
                return this.original_hashField;
            }
            set
            {
                this.original_hashField = value;
            }
        }

        public long original_filesize
        {
            get
            {
                return this.original_filesizeField;
            }
            set
            {
                this.original_filesizeField = value;
            }
        }

        public int error_flag
        {
            get
            {
                return this.error_flagField;
            }
            set
            {
                this.error_flagField = value;
            }
        }

        public bool hide
        {
            get
            {
                return this.hideField;
            }
            set
            {
                this.hideField = value;
            }
        }

        public string caption
        {
            get
            {
                return this.captionField;
            }
            set
            {
                this.captionField = value;
            }
        }

        public bool is_video
        {
            get
            {
                return this.is_videoField;
            }
            set
            {
                this.is_videoField = value;
            }
        }

        public double video_duration
        {
            get
            {
                return this.video_durationField;
            }
            set
            {
                this.video_durationField = value;
            }
        }

        public double video_aspect_ratio
        {
            get
            {
                return this.video_aspect_ratioField;
            }
            set
            {
                this.video_aspect_ratioField = value;
            }
        }

        public int video_orientation
        {
            get
            {
                return this.video_orientationField;
            }
            set
            {
                this.video_orientationField = value;
            }
        }

        public int version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }

        public System.DateTime last_modification_time
        { 
            get 
            { 
                return this.last_modification_timeField; 
            } 
            set 
            { 
                this.last_modification_timeField = value; 
            } 
        }

        public bool has_gps
        {
            get
            {
                return this.has_gpsField;
            }
            set
            {
                this.has_gpsField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> deleted_date
        {
            get
            {
                return this.deleted_dateField;
            }
            set
            {
                this.deleted_dateField = value;
            }
        }

        public ImageRendition[] renditions
        {
            get
            {
                return this.renditionsField;
            }
            set
            {
                this.renditionsField = value;
            }
        }
        #endregion
    }
}
