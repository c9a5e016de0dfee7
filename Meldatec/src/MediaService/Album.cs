using System.Xml.Serialization;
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
    public partial class Album:MeldatecObject
    {

        private string ownerNameField;

        private long groupIdField;

        private string externalLinkField;

        private string rssField;

        private object leadThumbnailField;

        private Meldatec.MediaService.ImageInfo leadImageField;

        private long album_idField;

        private long owner_uidField;

        private string nameField;

        private string descrField;

        private AlbumType album_typeField;

        private System.DateTime start_dateField;

        private System.DateTime end_dateField;

        private System.DateTime creation_dateField;

        private System.Nullable<int> styleField;

        private int interaction_modelField;

        private System.Nullable<System.DateTime> style_serializationField;

        private string system_passwordField;

        private bool auto_dateField;

        private System.Nullable<long> slideshow_audio_clip_idField;

        private bool slideshow_effectsField;

        private bool slideshow_include_videoField;

        private bool slideshow_loopField;

        private double slideshow_time_per_imageField;

        private System.Nullable<long> first_image_idField;

        private System.Nullable<long> lead_image_idField;

        private string section_orderField;

        private System.Nullable<System.DateTime> deleted_dateField;

        private string last_writerField;

        private string shmodifications_listField;

        private bool hide_dl_fullsizeField;

        private bool hide_order_printsField;

        private int versionField;

        private System.DateTime last_modification_timeField;

        private Section[] sectionsField;

        private AlbumStyleResourceView[] style_resourcesField;

        private GroupAlbumMembership[] groupsField;

        private bool disable_gpsField;

        /// <remarks/>
        public string OwnerName
        {
            get
            {
                return this.ownerNameField;
            }
            set
            {
                this.ownerNameField = value;
            }
        }

        /// <remarks/>
        public long GroupId
        {
            get
            {
                return this.groupIdField;
            }
            set
            {
                this.groupIdField = value;
            }
        }

        /// <remarks/>
        public string ExternalLink
        {
            get
            {
                return this.externalLinkField;
            }
            set
            {
                this.externalLinkField = value;
            }
        }

        /// <remarks/>
        public string Rss
        {
            get
            {
                return this.rssField;
            }
            set
            {
                this.rssField = value;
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

        /// <remarks/>
        public Meldatec.MediaService.ImageInfo LeadImage
        {
            get
            {
                return this.leadImageField;
            }
            set
            {
                this.leadImageField = value;
            }
        }

        /// <remarks/>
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

        /// <remarks/>
        public long owner_uid
        {
            get
            {
                return this.owner_uidField;
            }
            set
            {
                this.owner_uidField = value;
            }
        }

        /// <remarks/>
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        public string descr
        {
            get
            {
                return this.descrField;
            }
            set
            {
                this.descrField = value;
            }
        }

        /// <remarks/>
        public AlbumType album_type
        {
            get
            {
                return this.album_typeField;
            }
            set
            {
                this.album_typeField = value;
            }
        }

        /// <remarks/>
        public System.DateTime start_date
        {
            get
            {
                return this.start_dateField;
            }
            set
            {
                this.start_dateField = value;
            }
        }

        /// <remarks/>
        public System.DateTime end_date
        {
            get
            {
                return this.end_dateField;
            }
            set
            {
                this.end_dateField = value;
            }
        }

        /// <remarks/>
        public System.DateTime creation_date
        {
            get
            {
                return this.creation_dateField;
            }
            set
            {
                this.creation_dateField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<int> style
        {
            get
            {
                return this.styleField;
            }
            set
            {
                this.styleField = value;
            }
        }

        /// <remarks/>
        public int interaction_model
        {
            get
            {
                return this.interaction_modelField;
            }
            set
            {
                this.interaction_modelField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<System.DateTime> style_serialization
        {
            get
            {
                return this.style_serializationField;
            }
            set
            {
                this.style_serializationField = value;
            }
        }

        /// <remarks/>
        public string system_password
        {
            get
            {
                return this.system_passwordField;
            }
            set
            {
                this.system_passwordField = value;
            }
        }

        /// <remarks/>
        public bool auto_date
        {
            get
            {
                return this.auto_dateField;
            }
            set
            {
                this.auto_dateField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> slideshow_audio_clip_id
        {
            get
            {
                return this.slideshow_audio_clip_idField;
            }
            set
            {
                this.slideshow_audio_clip_idField = value;
            }
        }

        /// <remarks/>
        public bool slideshow_effects
        {
            get
            {
                return this.slideshow_effectsField;
            }
            set
            {
                this.slideshow_effectsField = value;
            }
        }

        /// <remarks/>
        public bool slideshow_include_video
        {
            get
            {
                return this.slideshow_include_videoField;
            }
            set
            {
                this.slideshow_include_videoField = value;
            }
        }

        /// <remarks/>
        public bool slideshow_loop
        {
            get
            {
                return this.slideshow_loopField;
            }
            set
            {
                this.slideshow_loopField = value;
            }
        }

        /// <remarks/>
        public double slideshow_time_per_image
        {
            get
            {
                return this.slideshow_time_per_imageField;
            }
            set
            {
                this.slideshow_time_per_imageField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> first_image_id
        {
            get
            {
                return this.first_image_idField;
            }
            set
            {
                this.first_image_idField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> lead_image_id
        {
            get
            {
                return this.lead_image_idField;
            }
            set
            {
                this.lead_image_idField = value;
            }
        }

        /// <remarks/>
        public string section_order
        {
            get
            {
                return this.section_orderField;
            }
            set
            {
                this.section_orderField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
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

        /// <remarks/>
        public string last_writer
        {
            get
            {
                return this.last_writerField;
            }
            set
            {
                this.last_writerField = value;
            }
        }

        /// <remarks/>
        public string shmodifications_list
        {
            get
            {
                return this.shmodifications_listField;
            }
            set
            {
                this.shmodifications_listField = value;
            }
        }

        /// <remarks/>
        public bool hide_dl_fullsize
        {
            get
            {
                return this.hide_dl_fullsizeField;
            }
            set
            {
                this.hide_dl_fullsizeField = value;
            }
        }

        /// <remarks/>
        public bool hide_order_prints
        {
            get
            {
                return this.hide_order_printsField;
            }
            set
            {
                this.hide_order_printsField = value;
            }
        }

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
        public Section[] sections
        {
            get
            {
                return this.sectionsField;
            }
            set
            {
                this.sectionsField = value;
            }
        }

        /// <remarks/>
        public AlbumStyleResourceView[] style_resources
        {
            get
            {
                return this.style_resourcesField;
            }
            set
            {
                this.style_resourcesField = value;
            }
        }

        /// <remarks/>
        public GroupAlbumMembership[] groups
        {
            get
            {
                return this.groupsField;
            }
            set
            {
                this.groupsField = value;
            }
        }

        /// <remarks/>
        public bool disable_gps
        {
            get
            {
                return this.disable_gpsField;
            }
            set
            {
                this.disable_gpsField = value;
            }
        }
    }
}
