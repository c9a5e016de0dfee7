namespace Meldatec.MediaService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class GroupUserMembership : MeldatecObject {
        
        private long group_idField;
        
        private long uidField;
        
        private bool adminField;
        
        private System.DateTime join_dateField;

        public long group_id {
            get {
                return this.group_idField;
            }
            set {
                this.group_idField = value;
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

        public bool admin {
            get {
                return this.adminField;
            }
            set {
                this.adminField = value;
            }
        }

        public System.DateTime join_date {
            get {
                return this.join_dateField;
            }
            set {
                this.join_dateField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class GroupAlbumMembership : MeldatecObject {
        
        private long group_idField;
        
        private long album_idField;
        
        private long owner_uidField;

        public long group_id {
            get {
                return this.group_idField;
            }
            set {
                this.group_idField = value;
            }
        }
        
        public long album_id {
            get {
                return this.album_idField;
            }
            set {
                this.album_idField = value;
            }
        }
     
        public long owner_uid {
            get {
                return this.owner_uidField;
            }
            set {
                this.owner_uidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class Group : MeldatecObject {
        
        private int numGroupMembersField;
        
        private bool canAddContentField;
        
        private long group_idField;
        
        private string nameField;
        
        private string descrField;
        
        private long owner_uidField;
        
        private bool members_inviteField;
        
        private bool members_add_contentField;
        
        private bool user_createdField;
        
        private bool openedField;
        
        private bool hide_membersField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;
        
        private GroupAlbumMembership[] album_membershipsField;
        
        private GroupUserMembership[] user_membershipsField;

        public int NumGroupMembers {
          get {
                return this.numGroupMembersField;
            }
            set {
                this.numGroupMembersField = value;
            }
        }

        public bool CanAddContent {
            get {
                return this.canAddContentField;
            }
            set {
                this.canAddContentField = value;
            }
        }

        public long group_id {
            get {
                return this.group_idField;
            }
            set {
                this.group_idField = value;
            }
        }
        
        public string name {
            get {
                return this.nameField;
            }
            set {
      	        this.nameField = value;
      	    }
        }
        
        public string descr {
            get {
                return this.descrField;
            }
            set {
                this.descrField = value;
            }
        }

        public long owner_uid {
            get {
                return this.owner_uidField;
            }
            set {
                this.owner_uidField = value;
            }
        }     

        public bool members_invite {
            get {
                return this.members_inviteField;
            }
            set {
                this.members_inviteField = value;
            }
        }
        
        public bool members_add_content {
            get {
                return this.members_add_contentField;
            }
            set {
                this.members_add_contentField = value;
            }
        }

        public bool user_created {
            get {
                return this.user_createdField;
            }
            set {
                this.user_createdField = value;
            }
        }

        public bool opened {
            get {
                return this.openedField;
            }
            set {
                this.openedField = value;
            }
        }

        public bool hide_members {
            get {
                return this.hide_membersField;
            }
            set {
                this.hide_membersField = value;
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

        public GroupAlbumMembership[] album_memberships {
            get {
                return this.album_membershipsField;
            }
            set {
                this.album_membershipsField = value;
            }
        }
       
        public GroupUserMembership[] user_memberships {
            get {
                return this.user_membershipsField;
            }
            set {
                this.user_membershipsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class ErrorItem : MeldatecObject {
        
        private long error_idField;
        
        private long event_idField;
        
        private string src_functionField;
        
        private string descriptionField;
        
        private ErrorType error_typeField;

        public long error_id {
            get {
                return this.error_idField;
            }
            set {
                this.error_idField = value;
            }
        }
        
        public long event_id {
            get {
                return this.event_idField;
            }
            set {
                this.event_idField = value;
            }
        }
        
        public string src_function {
            get {
                return this.src_functionField;
            }
            set {
                this.src_functionField = value;
            }
        }

        public string description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }

        public ErrorType error_type {
            get {
                return this.error_typeField;
            }
            set {
                this.error_typeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class ExceptionItem : MeldatecObject {
        
        private long exception_idField;
        
        private long event_idField;
        
        private ExceptionType exception_typeField;
        
        private string sourceField;
        
        private string stack_traceField;
        
        private string function_nameField;
        
        private string exception_classField;

        public long exception_id {
            get {
                return this.exception_idField;
            }
            set {
                this.exception_idField = value;
            }
        }

        public long event_id {
            get {
                return this.event_idField;
            }
            set {
                this.event_idField = value;
        }
    }

        public ExceptionType exception_type {
            get {
                return this.exception_typeField;
            }
            set {
                this.exception_typeField = value;
            }
        }

        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }

        public string stack_trace {
            get {
                return this.stack_traceField;
            }
            set {
                this.stack_traceField = value;
            }
        }
        
        public string function_name {
            get {
                return this.function_nameField;
            }
            set {
                this.function_nameField = value;
            }
        }

        public string exception_class {
            get {
                return this.exception_classField;
            }
            set {
                this.exception_classField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class EventItem : MeldatecObject {
        
        private long event_idField;
        
        private System.DateTime event_timeField;
        
        private EventType event_typeField;
        
        private System.Nullable<long> target_uidField;
        
        private System.Nullable<long> calling_uidField;
        
        private string log_msgField;
        
        private string ipField;
        
        private int node_idField;
        
        private string session_cookieField;
        
        private string event_sourceField;
        
        private EventParameter[] parametersField;

        public long event_id {
            get {
                return this.event_idField;
            }
            set {
                this.event_idField = value;
            }
        }

        public System.DateTime event_time {
            get {
                return this.event_timeField;
            }
            set {
                this.event_timeField = value;
            }
        }

        public EventType event_type {
            get {
                return this.event_typeField;
        }
            set {
                this.event_typeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> target_uid {
            get {
                return this.target_uidField;
            }
            set {
                this.target_uidField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> calling_uid {
            get {
                return this.calling_uidField;
            }
            set {
                this.calling_uidField = value;
            }
        }

        public string log_msg {
            get {
                return this.log_msgField;
            }
            set {
                this.log_msgField = value;
            }
        }

        public string ip {
            get {
                return this.ipField;
            }
            set {
                this.ipField = value;
            }
        }

        public int node_id {
            get {
                return this.node_idField;
            }
            set {
                this.node_idField = value;
            }
        }

        public string session_cookie {
            get {
                return this.session_cookieField;
            }
            set {
                this.session_cookieField = value;
            }
        }

        public string event_source {
            get {
                return this.event_sourceField;
            }
            set {
                this.event_sourceField = value;
            }
        }

        public EventParameter[] parameters {
            get {
                return this.parametersField;
            }
            set {
                this.parametersField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class RegisteredUserStyleResourceView : MeldatecObject {
        
        private long res_idField;
        
        private long uidField;
        
        private RenderElement render_elementField;
        
        private string res_locationField;

        public long res_id {
            get {
                return this.res_idField;
            }
            set {
                this.res_idField = value;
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

        public RenderElement render_element {
            get {
                return this.render_elementField;
            }
            set {
                this.render_elementField = value;
            }
        }

        public string res_location {
            get {
                return this.res_locationField;
            }
            set {
                this.res_locationField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class RegisteredUserFeaturedImage : MeldatecObject {
        
        private long uidField;
        
        private long album_idField;
        
        private long image_idField;
        
        private int ordinalField;

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }

        public long album_id {
            get {
                return this.album_idField;
            }
            set {
                this.album_idField = value;
            }
        }

        public long image_id {
            get {
                return this.image_idField;
            }
            set {
                this.image_idField = value;
            }
        }

        public int ordinal {
            get {
                return this.ordinalField;
            }
            set {
                this.ordinalField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class RegisteredUserWebsiteInfo : MeldatecObject {
        
        private long uidField;

        private string titleField;

        private string descrField;

        private string timeless_headerField;

        private bool reverse_chronField;

        private int styleField;
        
        private int interaction_modelField;
        
        private System.Nullable<System.DateTime> style_serializationField;
        
        private int year_start_monthField;
        
        private bool year_start_use_preceding_yearField;
        
        private FeaturedImageMode lead_image_modeField;
        
        private bool allow_commentsField;
        
        private int listing_num_rowsField;
        
        private bool timeless_firstField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;
        
        private RegisteredUserFeaturedImage[] featured_imagesField;

        private RegisteredUserStyleResourceView[] website_style_resourcesField;

        private TocLayout toc_layoutField;

        private bool disable_gpsField;

        private bool disable_guest_shareField;

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }

        public string title {
            get {
                return this.titleField;
            }
            set {
                this.titleField = value;
            }
        }

        public string descr {
            get {
                return this.descrField;
            }
            set {
                this.descrField = value;
            }
        }

        public string timeless_header {
            get {
                return this.timeless_headerField;
            }
            set {
                this.timeless_headerField = value;
            }
        }

        public bool reverse_chron {
            get {
                return this.reverse_chronField;
            }
            set {
                this.reverse_chronField = value;
            }
        }

        public int style {
            get {
                return this.styleField;
            }
            set {
                this.styleField = value;
            }
        }

        public int interaction_model {
            get {
                return this.interaction_modelField;
            }
            set {
                this.interaction_modelField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> style_serialization {
            get {
                return this.style_serializationField;
            }
            set {
                this.style_serializationField = value;
            }
        }

  	 public int year_start_month {
            get {
                return this.year_start_monthField;
            }
            set {
                this.year_start_monthField = value;
            }
        }

        public bool year_start_use_preceding_year {
            get {
                return this.year_start_use_preceding_yearField;
            }
            set {
                this.year_start_use_preceding_yearField = value;
            }
        }

        public FeaturedImageMode lead_image_mode {
            get {
                return this.lead_image_modeField;
            }
            set {
                this.lead_image_modeField = value;
            }
        }

        public bool allow_comments {
            get {
                return this.allow_commentsField;
            }
            set {
                this.allow_commentsField = value;
            }
        }

        public int listing_num_rows {
            get {
                return this.listing_num_rowsField;
            }
            set {
                this.listing_num_rowsField = value;
            }
        }

        public bool timeless_first {
            get {
                return this.timeless_firstField;
            }
            set {
                this.timeless_firstField = value;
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

        public RegisteredUserFeaturedImage[] featured_images {
  	 get {
                return this.featured_imagesField;
            }
            set {
                this.featured_imagesField = value;
            }
        }

        public RegisteredUserStyleResourceView[] website_style_resources {
            get {
                return this.website_style_resourcesField;
            }
            set {
                this.website_style_resourcesField = value;
            }
        }
        
        public TocLayout toc_layout {
            get {
                return this.toc_layoutField;
            }
            set {
                this.toc_layoutField = value;
            }
        }

        public bool disable_gps {
            get {
                return this.disable_gpsField;
            }
            set {
                this.disable_gpsField = value;
            }
        }

        public bool disable_guest_share {
          get {
              return this.disable_guest_shareField;
          }
          set {
              this.disable_guest_shareField = value;
          }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public class ImageRendition : MeldatecObject {

        private long rendition_idField;

        private long image_idField;

        private ImageRenditionType rendition_typeField;

        private string file_keyField;

        private int heightField;

        private int widthField;

        private System.DateTime createdField;

        private long filesizeField;

        private int qualityField;

        private RenditionMediaType media_typeField;

        public long rendition_id {
            get {
                return this.rendition_idField;
            }
            set {
                this.rendition_idField = value;
            }
        }

        public long image_id {
            get {
                return this.image_idField;
            }
            set {
                this.image_idField = value;
            }
        }

        public ImageRenditionType rendition_type {
            get {
                return this.rendition_typeField;
            }
            set {
                this.rendition_typeField = value;
            }
        }

        public string file_key {
            get {
                return this.file_keyField;
            }
            set {
                this.file_keyField = value;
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

        public int width {
            get {
                return this.widthField;
            }
            set {
                this.widthField = value;
            }
      }

        public System.DateTime created {
            get {
                return this.createdField;
            }
            set {
      	this.createdField = value;
            }
        }

        public long filesize {
            get {
                return this.filesizeField;
            }
            set {
                this.filesizeField = value;
            }
        }

        public int quality {
            get {
                return this.qualityField;
            }
            set {
                this.qualityField = value;
            }
        }

        public RenditionMediaType media_type {
            get {
                return this.media_typeField;
            }
            set {
                this.media_typeField = value;
            }
        }
    }
}
