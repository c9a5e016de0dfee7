using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://dataaccessservice.meldatec.com/")]
    public partial class Section:MeldatecObject 
    {
        
        private long section_idField;
        
        private long album_idField;
        
        private string nameField;
        
        private string descrField;
        
        private System.Nullable<long> slideshow_audio_clip_idField;
        
        private System.Nullable<long> lead_image_idField;
        
        private int num_imagesField;
        
        private string image_orderField;
        
        private long backup_sizeField;
        
        private System.Nullable<System.DateTime> deleted_dateField;
        
        private bool use_album_audioField;
        
        private ImageInfo[] image_infosField;

        private object leadThumbnailField;

        /// <remarks/>
        public long section_id {
            get {
                return this.section_idField;
            }
            set {
                this.section_idField = value;
            }
        }
        
        /// <remarks/>
        public long album_id {
            get {
                return this.album_idField;
            }
            set {
                this.album_idField = value;
            }
        }
        
        /// <remarks/>
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        public string descr {
            get {
                return this.descrField;
            }
            set {
                this.descrField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> slideshow_audio_clip_id {
            get {
                return this.slideshow_audio_clip_idField;
            }
            set {
                this.slideshow_audio_clip_idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> lead_image_id {
            get {
                return this.lead_image_idField;
            }
            set {
                this.lead_image_idField = value;
            }
        }
        
        /// <remarks/>
        public int num_images {
            get {
                return this.num_imagesField;
            }
            set {
                this.num_imagesField = value;
            }
        }
        
        /// <remarks/>
        public string image_order {
            get {
                return this.image_orderField;
            }
            set {
                this.image_orderField = value;
            }
        }
        
        /// <remarks/>
        public long backup_size {
            get {
                return this.backup_sizeField;
            }
            set {
                this.backup_sizeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> deleted_date {
            get {
                return this.deleted_dateField;
            }
            set {
                this.deleted_dateField = value;
            }
        }
        
        /// <remarks/>
        public bool use_album_audio {
            get {
                return this.use_album_audioField;
            }
            set {
                this.use_album_audioField = value;
            }
        }
        
        /// <remarks/>
        public ImageInfo[] image_infos {
            get {
                return this.image_infosField;
            }
            set {
                this.image_infosField = value;
            }
        }

        /// <remarks/>
        public object LeadThumbnail
        {
            get
            {
                return this.leadThumbnailField;
            }
            set
            {
                this.leadThumbnailField = value;
            }
        }
    }
}
