namespace Meldatec.MediaService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class RegisteredUserPublicProfile : MeldatecObject {

        private string vanity_urlField;

        private ImageInfo profilePictureField;
        
        private bool isDisabledField;
        
        private bool hasContentField;

        private string emailAddressField;

        private long uidField;

        private string first_nameField;
        
        private string last_nameField;
        
        private System.Nullable<long> user_image_idField;
        
        private string cityField;
        
        private string stateField;
        
        private string countryField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;

        public string vanity_url {
            get {
                return this.vanity_urlField;
            }
            set {
                this.vanity_urlField = value;
            }
        }

        public ImageInfo ProfilePicture {
            get {
                return this.profilePictureField;
            }
            set {
      	this.profilePictureField = value;
            }
        }

        public bool IsDisabled {
            get {
                return this.isDisabledField;
            }
            set {
                this.isDisabledField = value;
            }
        }

        public bool HasContent {
            get {
                return this.hasContentField;
            }
            set {
                this.hasContentField = value;
            }
        }

        public string EmailAddress {
            get {
                return this.emailAddressField;
            }
            set {
                this.emailAddressField = value;
            }
        }

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }

        public string first_name {
            get {
                return this.first_nameField;
            }
            set {
                this.first_nameField = value;
            }
        }
        
        public string last_name {
            get {
                return this.last_nameField;
            }
            set {
                this.last_nameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> user_image_id {
            get {
                return this.user_image_idField;
            }
            set {
                this.user_image_idField = value;
            }
        }

        public string city {
            get {
                return this.cityField;
            }
            set {
                this.cityField = value;
            }
        }

        public string state {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
            }
        }

        public string country {
            get {
                return this.countryField;
            }
            set {
                this.countryField = value;
            }
        }

        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }

        public System.DateTime last_modification_time {
            get {
                return this.last_modification_timeField;
            }
            set {
                this.last_modification_timeField = value;
            }
        }
    }
}

namespace Meldatec.MediaService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class ClientVersions : MeldatecObject {

        private AlbumAndVersion[] albumsField;

        private GroupAndVersion[] groupsField;

        private System.Nullable<int> registered_user_versionField;

        private System.Nullable<int> account_info_versionField;

        private System.Nullable<int> public_profile_versionField;

        private System.Nullable<int> website_info_versionField;

        private System.Nullable<int> billing_info_versionField;

        private System.Nullable<int> invitation_versionField;

        private System.Nullable<int> audio_versionField;

        private System.Nullable<int> style_versionField;

        private System.Nullable<int> max_albumsField;

        public AlbumAndVersion[] albums {
            get {
                return this.albumsField;
            }
            set {
                this.albumsField = value;
            }
        }

        public GroupAndVersion[] groups {
            get {
                return this.groupsField;
            }
            set {
                this.groupsField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> registered_user_version {
            get {
                return this.registered_user_versionField;
            }
            set {
                this.registered_user_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> account_info_version {
            get {
                return this.account_info_versionField;
            }
            set {
                this.account_info_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> public_profile_version {
            get {
                return this.public_profile_versionField;
            }
            set {
                this.public_profile_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> website_info_version {
            get {
                return this.website_info_versionField;
            }
            set {
                this.website_info_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> billing_info_version {
            get {
                return this.billing_info_versionField;
            }
            set {
                this.billing_info_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> invitation_version {
            get {
                return this.invitation_versionField;
            }
            set {
                this.invitation_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> audio_version {
            get {
                return this.audio_versionField;
            }
            set {
                this.audio_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> style_version {
            get {
                return this.style_versionField;
            }
            set {
                this.style_versionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> max_albums {
            get {
                return this.max_albumsField;
            }
            set {
                this.max_albumsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class AlbumAndVersion {

        private long album_idField;

        private int versionField;

        private bool need_image_infosField;

        public long album_id {
            get {
                return this.album_idField;
            }
            set {
                this.album_idField = value;
            }
        }

        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
       
        public bool need_image_infos {
            get {
                return this.need_image_infosField;
            }
            set {
                this.need_image_infosField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class GroupAndVersion {

        private long group_idField;

        private int versionField;

        public long group_id {
            get {
                return this.group_idField;
            }
            set {
                this.group_idField = value;
            }
        }

        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class SearchRequest {

        private long targetUidField;

        private long[] search_albumsField;

        private string searchStringField;

        private string[] search_termsField;

        private bool searchAlbumDescriptionsField;

        private bool searchAlbumNamesField;

        private bool searchCaptionsField;

        private bool searchFilenamesField;

        private bool excludeFilePathsField;

        public long targetUid {
            get {
                return this.targetUidField;
            }
            set {
                this.targetUidField = value;
            }
        }

        public long[] search_albums {
            get {
                return this.search_albumsField;
            }
            set {
                this.search_albumsField = value;
            }
        }

        public string searchString {
            get {
                return this.searchStringField;
            }
            set {
                this.searchStringField = value;
            }
        }

        public string[] search_terms {
            get {
                return this.search_termsField;
            }
            set {
                this.search_termsField = value;
            }
   }

        public bool searchAlbumDescriptions {
            get {
                return this.searchAlbumDescriptionsField;
            }
            set {
                this.searchAlbumDescriptionsField = value;
            }
        }

        public bool searchAlbumNames {
            get {
                return this.searchAlbumNamesField;
            }
            set {
                this.searchAlbumNamesField = value;
            }
        }

        public bool searchCaptions {
            get {
                return this.searchCaptionsField;
            }
            set {
                this.searchCaptionsField = value;
            }
        }

        public bool searchFilenames {
            get {
                return this.searchFilenamesField;
            }
            set {
                this.searchFilenamesField = value;
            }
        }

        public bool excludeFilePaths {
            get {
                return this.excludeFilePathsField;
            }
            set {
                this.excludeFilePathsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class NewsContext {

        private NewsContextType typeField;

        private string[] group_nameField;

        private long[] group_idField;

        public NewsContextType type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }

        public string[] group_name {
            get {
                return this.group_nameField;
            }
            set {
                this.group_nameField = value;
            }
        }

        public long[] group_id {
            get {
      	return this.group_idField;
            }
            set {
                this.group_idField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class UploadCompleteResult {

        private int new_versionField;
        private ImageInfo image_infoField;
        private AudioClip audio_clipField;

        public int new_version {
            get {
                return this.new_versionField;
            }
            set {
                this.new_versionField = value;
            }
        }

        public ImageInfo image_info {
            get {
                return this.image_infoField;
            }
            set {
                this.image_infoField = value;
            }
        }

        public AudioClip audio_clip {
            get {
                return this.audio_clipField;
            }
            set {
                this.audio_clipField = value;
            }
        }
    }
}

namespace Meldatec.MediaService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class InvitePerson {

        private string first_nameField;

        private string last_nameField;

        private string email_addressField;

        private long uidField;

        public string first_name {
            get {
                return this.first_nameField;
            }
            set {
                this.first_nameField = value;
            }
        }

        public string last_name {
            get {
                return this.last_nameField;
            }
            set {
                this.last_nameField = value;
            }
        }

        public string email_address {
            get {
                return this.email_addressField;
            }
            set {
                this.email_addressField = value;
            }
        }

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class ImgTransform {
        
        private TransformType transform_typeField;
        
        private PhanSize imageSizeField;
        
        private PhanRect crop_transformField;
        
        private int parameterField;

        public TransformType transform_type {
            get {
                return this.transform_typeField;
            }
            set {
                this.transform_typeField = value;
            }
        }

        public PhanSize imageSize {
  	 get {
                return this.imageSizeField;
            }
            set {
                this.imageSizeField = value;
            }
        }

        public PhanRect crop_transform {
            get {
                return this.crop_transformField;
            }
            set {
                this.crop_transformField = value;
            }
        }

        public int parameter {
            get {
                return this.parameterField;
            }
            set {
                this.parameterField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class ImageAndVersion {
        
        private long image_idField;
        
        private int versionField;
        
        public long image_id {
            get {
                return this.image_idField;
            }
            set {
                this.image_idField = value;
            }
        }
        
        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }
}
