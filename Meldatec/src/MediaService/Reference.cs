#pragma warning disable 1591

namespace Meldatec.MediaService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class RegisteredUsersMobileInfo : MeldatecObject {
        
        private long uidField;
        
        private long album_idField;
        
        private System.DateTime album_dateField;
        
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
        
        public System.DateTime album_date {
            get {
                return this.album_dateField;
            }
            set {
                this.album_dateField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PSPageStatistic : MeldatecObject {
        
        private long idField;
        
        private int node_idField;
        
        private string page_typeField;
        
        private System.DateTime time_periodField;
        
        private int request_countField;
        
        private int request_missField;
        
        private int request_cachedField;
        
        private int request_imsField;
        
        private double time_per_requestField;
        
        public long id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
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
        
        public string page_type {
            get {
                return this.page_typeField;
            }
            set {
                this.page_typeField = value;
            }
        }
        
        public System.DateTime time_period {
            get {
                return this.time_periodField;
            }
            set {
                this.time_periodField = value;
            }
        }
        
        public int request_count {
            get {
                return this.request_countField;
            }
            set {
                this.request_countField = value;
            }
        }
        
        public int request_miss {
            get {
                return this.request_missField;
            }
            set {
                this.request_missField = value;
            }
        }
        
        public int request_cached {
            get {
                return this.request_cachedField;
            }
            set {
                this.request_cachedField = value;
            }
        }
        
        public int request_ims {
            get {
                return this.request_imsField;
            }
            set {
                this.request_imsField = value;
            }
        }
        
        public double time_per_request {
            get {
                return this.time_per_requestField;
            }
            set {
                this.time_per_requestField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AlbumVersion : MeldatecObject {
        
        private long album_idField;
        
        private long owner_uidField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;
        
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class VideosWithoutFlv : MeldatecObject {
        private long uidField;
        
        private long image_idField;
        
        private VideoState stateField;
        
        private int transformer_idField;
        
        private long exception_idField;
        
        private int failure_countField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;
        
        private System.Nullable<System.DateTime> time_addedField;
        
        private System.Nullable<System.DateTime> time_startedField;
        
        private System.Nullable<System.DateTime> time_completeField;

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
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

        public VideoState state {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
            }
        }

        public int transformer_id {
            get {
                return this.transformer_idField;
            }
            set {
                this.transformer_idField = value;
            }
        }

        public long exception_id {
            get {
                return this.exception_idField;
            }
            set {
                this.exception_idField = value;
            }
        }

        public int failure_count {
            get {
                return this.failure_countField;
            }
            set {
                this.failure_countField = value;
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

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> time_added {
            get {
                return this.time_addedField;
            }
            set {
                this.time_addedField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> time_started {
            get {
                return this.time_startedField;
            }
            set {
                this.time_startedField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> time_complete {
            get {
                return this.time_completeField;
            }
            set {
                this.time_completeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class UserSetting : MeldatecObject {
        
        private long uidField;
        
        private long setting_idField;
        
        private string setting_valueField;
        
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        public long setting_id {
            get {
                return this.setting_idField;
            }
            set {
                this.setting_idField = value;
            }
        }
        
        public string setting_value {
            get {
                return this.setting_valueField;
            }
            set {
                this.setting_valueField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class StyleResource : MeldatecObject {
        
        private long res_idField;
        
        private int style_idField;
        
        private StyleResourceType res_typeField;
        
        private int subtypeField;
        
        private RenderElement render_elementField;
        
        private string textField;
        
        private string res_locationField;
        
        private long instance_idField;
        
        private StyleResourceFormat res_formatField;
        
        public long res_id {
            get {
                return this.res_idField;
            }
            set {
                this.res_idField = value;
            }
        }
        
        public int style_id {
            get {
                return this.style_idField;
            }
            set {
                this.style_idField = value;
            }
        }
        
        public StyleResourceType res_type {
            get {
                return this.res_typeField;
            }
            set {
                this.res_typeField = value;
            }
        }
        
        public int subtype {
            get {
                return this.subtypeField;
            }
            set {
                this.subtypeField = value;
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
        
        public string text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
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
        
        public long instance_id {
            get {
                return this.instance_idField;
            }
            set {
                this.instance_idField = value;
            }
        }
        
        public StyleResourceFormat res_format {
            get {
                return this.res_formatField;
            }
            set {
                this.res_formatField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class RegisteredUserStyleResource : MeldatecObject {
        
        private long res_idField;
        
        private long uidField;
        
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
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MediaType : MeldatecObject {
        
        private long media_typeField;
        
        private string mime_typeField;
        
        public long media_type {
            get {
                return this.media_typeField;
            }
            set {
                this.media_typeField = value;
            }
        }
        
        public string mime_type {
            get {
                return this.mime_typeField;
            }
            set {
                this.mime_typeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Layout : MeldatecObject {
        private long layout_idField;
        
        private string simple_nameField;
        
        private string full_nameField;
        
        private bool enabledField;
        
        private int interaction_modelField;
        
        private System.DateTime modified_timeField;
        
        private StyleLayout[] stylesField;

        public long layout_id {
            get {
                return this.layout_idField;
            }
            set {
                this.layout_idField = value;
            }
        }

        public string simple_name {
            get {
                return this.simple_nameField;
            }
            set {
                this.simple_nameField = value;
            }
        }

        public string full_name {
            get {
                return this.full_nameField;
            }
            set {
                this.full_nameField = value;
            }
        }

        public bool enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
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

        public System.DateTime modified_time {
            get {
                return this.modified_timeField;
            }
            set {
                this.modified_timeField = value;
            }
        }

        public StyleLayout[] styles {
            get {
                return this.stylesField;
            }
            set {
                this.stylesField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class StyleLayout : MeldatecObject {
        private int style_idField;
        
        private int layout_idField;

        public int style_id {
            get {
                return this.style_idField;
            }
            set {
                this.style_idField = value;
            }
        }

        public int layout_id {
            get {
                return this.layout_idField;
            }
            set {
                this.layout_idField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class InteractionModel : MeldatecObject {
        private int interaction_model_idField;

        private string simple_nameField;

        private string full_nameField;

        private InteractionModelType typeField;

        private bool enabledField;

        private string descriptionField;

        public int interaction_model_id {
            get {
                return this.interaction_model_idField;
            }
            set {
                this.interaction_model_idField = value;
            }
        }

        public string simple_name {
            get {
                return this.simple_nameField;
            }
            set {
                this.simple_nameField = value;
            }
        }

        public string full_name {
            get {
                return this.full_nameField;
            }
            set {
                this.full_nameField = value;
            }
        }

        public InteractionModelType type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }

        public bool enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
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
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AudioClipVersion : MeldatecObject {
        private long uidField;

        private int versionField;

        private System.DateTime last_modification_timeField;

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AlbumStyleResource : MeldatecObject {
        private long res_idField;

        private long album_idField;

        public long res_id {
            get {
                return this.res_idField;
            }
            set {
                this.res_idField = value;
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
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AlbumComment : MeldatecObject {
        private string nameField;

        private long comment_idField;

        private long uidField;

        private long album_idField;

        private long image_idField;

        private string commentField;

        private System.DateTime comment_dateField;

        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public long comment_id {
            get {
                return this.comment_idField;
            }
            set {
                this.comment_idField = value;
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

        public string comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }

        public System.DateTime comment_date {
            get {
                return this.comment_dateField;
            }
            set {
                this.comment_dateField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AlbumYear : MeldatecObject {
        private long album_idField;

        private long owner_uidField;

        private int yearField;

        private System.DateTime end_dateField;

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

        public int year {
            get {
                return this.yearField;
            }
            set {
                this.yearField = value;
            }
        }

        public System.DateTime end_date {
            get {
                return this.end_dateField;
            }
            set {
                this.end_dateField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ApiStatistic : MeldatecObject {
        private long idField;

        private int node_idField;

        private string api_keyField;

        private System.DateTime time_periodField;

        private string functionField;

        private int request_countField;

        public long id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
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

        public string api_key {
            get {
                return this.api_keyField;
            }
            set {
                this.api_keyField = value;
            }
        }

        public System.DateTime time_period {
            get {
                return this.time_periodField;
            }
            set {
                this.time_periodField = value;
            }
        }

        public string function {
            get {
                return this.functionField;
            }
            set {
                this.functionField = value;
            }
        }

        public int request_count {
            get {
                return this.request_countField;
            }
            set {
                this.request_countField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class RegisteredUserNotificationState : MeldatecObject {
        private long uidField;
        
        private string stateField;

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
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
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class StoredCreditCardArchive : MeldatecObject {
        private long credit_card_idField;
        
        private string home_phoneField;

        private string cell_phoneField;

        private string address1Field;

        private string address2Field;

        private string cityField;

        private string state_or_regionField;

        private string postal_codeField;

        private string countryField;

        private long uidField;

        private string name_on_cardField;

        private string card_numberField;

        private string card_typeField;

        private System.DateTime expirationField;

        private string security_codeField;

        private string last_four_digitsField;

        public long credit_card_id {
            get {
                return this.credit_card_idField;
            }
            set {
                this.credit_card_idField = value;
            }
        }

        public string home_phone {
            get {
                return this.home_phoneField;
            }
            set {
                this.home_phoneField = value;
            }
        }

        public string cell_phone {
            get {
                return this.cell_phoneField;
            }
            set {
                this.cell_phoneField = value;
            }
        }

        public string address1 {
            get {
                return this.address1Field;
            }
            set {
                this.address1Field = value;
            }
        }

        public string address2 {
            get {
                return this.address2Field;
            }
            set {
                this.address2Field = value;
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

        public string state_or_region {
            get {
                return this.state_or_regionField;
            }
            set {
                this.state_or_regionField = value;
            }
        }

        public string postal_code {
            get {
                return this.postal_codeField;
            }
            set {
                this.postal_codeField = value;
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

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }

        public string name_on_card {
            get {
                return this.name_on_cardField;
            }
            set {
                this.name_on_cardField = value;
            }
        }

        public string card_number {
            get {
                return this.card_numberField;
            }
            set {
                this.card_numberField = value;
            }
        }

        public string card_type {
            get {
                return this.card_typeField;
            }
            set {
                this.card_typeField = value;
            }
        }

        public System.DateTime expiration {
            get {
                return this.expirationField;
            }
            set {
                this.expirationField = value;
            }
        }

        public string security_code {
            get {
                return this.security_codeField;
            }
            set {
                this.security_codeField = value;
            }
        }

        public string last_four_digits {
            get {
                return this.last_four_digitsField;
            }
            set {
                this.last_four_digitsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Session : MeldatecObject {
        private string session_cookieField;

        private long uidField;

        private System.DateTime creationField;

        private System.DateTime expirationField;

        private SessionPriv[] privsField;

        public string session_cookie {
            get {
                return this.session_cookieField;
            }
            set {
                this.session_cookieField = value;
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

        public System.DateTime creation {
            get {
                return this.creationField;
            }
            set {
                this.creationField = value;
            }
        }

        public System.DateTime expiration {
            get {
                return this.expirationField;
            }
            set {
                this.expirationField = value;
            }
        }

        public SessionPriv[] privs {
            get {
                return this.privsField;
            }
            set {
                this.privsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SessionPriv : MeldatecObject {
        private string session_cookieField;
        
        private long album_idField;

        public string session_cookie {
            get {
                return this.session_cookieField;
            }
            set {
                this.session_cookieField = value;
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
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PhanString : MeldatecObject {
        private long string_idField;

        private string nameField;

        private LocalizedString[] localized_stringsField;

        public long string_id {
            get {
                return this.string_idField;
            }
            set {
                this.string_idField = value;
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

        public LocalizedString[] localized_strings {
            get {
                return this.localized_stringsField;
            }
            set {
                this.localized_stringsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class LocalizedString : MeldatecObject {
        private long localized_string_idField;

        private long string_idField;

        private long locale_idField;

        private string string_textField;

        public long localized_string_id {
            get {
                return this.localized_string_idField;
            }
            set {
                this.localized_string_idField = value;
            }
        }

        public long string_id {
            get {
                return this.string_idField;
            }
            set {
                this.string_idField = value;
            }
        }

        public long locale_id {
            get {
                return this.locale_idField;
            }
            set {
                this.locale_idField = value;
            }
        }

        public string string_text {
            get {
                return this.string_textField;
            }
            set {
                this.string_textField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MessageTypes : MeldatecObject {
        private long message_type_idField;

        private string nameField;

        private System.Nullable<long> html_body_string_idField;

        private System.Nullable<long> text_body_string_idField;

        private System.Nullable<long> subject_string_idField;

        public long message_type_id {
            get {
                return this.message_type_idField;
            }
            set {
                this.message_type_idField = value;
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

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> html_body_string_id {
            get {
                return this.html_body_string_idField;
            }
            set {
                this.html_body_string_idField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> text_body_string_id {
            get {
                return this.text_body_string_idField;
            }
            set {
                this.text_body_string_idField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> subject_string_id {
            get {
                return this.subject_string_idField;
            }
            set {
                this.subject_string_idField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SavedProjects : MeldatecObject {
        private long save_idField;

        private long uidField;

        private string book_xmlField;

        private string albums_listField;

        private string project_nameField;

        private System.DateTime date_modifiedField;

        private SavedProjectStatus statusField;

        private int quantityField;

        private SkuType sku_typeField;

        public long save_id {
            get {
                return this.save_idField;
            }
            set {
                this.save_idField = value;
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

        public string book_xml {
            get {
                return this.book_xmlField;
            }
            set {
                this.book_xmlField = value;
            }
        }

        public string albums_list {
            get {
                return this.albums_listField;
            }
            set {
                this.albums_listField = value;
            }
        }

        public string project_name {
            get {
                return this.project_nameField;
            }
            set {
                this.project_nameField = value;
            }
        }

        public System.DateTime date_modified {
            get {
                return this.date_modifiedField;
            }
            set {
                this.date_modifiedField = value;
            }
        }

        public SavedProjectStatus status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }

        public int quantity {
            get {
                return this.quantityField;
            }
            set {
                this.quantityField = value;
            }
        }

        public SkuType sku_type {
            get {
                return this.sku_typeField;
            }
            set {
                this.sku_typeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class FaqQuestions : MeldatecObject {
        private long question_idField;

        private string questionField;

        private string answerField;

        private bool enabledField;

        private int ordField;

        private string question_nameField;

        public long question_id {
            get {
                return this.question_idField;
            }
            set {
                this.question_idField = value;
            }
        }

        public string question {
            get {
                return this.questionField;
            }
            set {
                this.questionField = value;
            }
        }

        public string answer {
            get {
                return this.answerField;
            }
            set {
                this.answerField = value;
            }
        }

        public bool enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
            }
        }

        public int ord {
            get {
                return this.ordField;
            }
            set {
                this.ordField = value;
            }
        }

        public string question_name {
            get {
                return this.question_nameField;
            }
            set {
                this.question_nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.example/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EmailQueueItem : MeldatecObject {
        private long message_idField;

        private EmailStatus statusField;

        private System.DateTime status_changed_dateField;

        private System.DateTime queued_dateField;

        private string smtp_fromField;

        private string display_fromField;

        private string smtp_toField;

        private string display_toField;

        private string smtp_reply_toField;

        private string display_reply_toField;

        private string subjectField;

        private string body_textField;

        private string body_htmlField;

        private int retry_countField;

        private EmailQueueItemAttachment[] attachmentsField;

        public long message_id {
            get {
                return this.message_idField;
            }
            set {
                this.message_idField = value;
            }
        }

        public EmailStatus status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }

        public System.DateTime status_changed_date {
            get {
                return this.status_changed_dateField;
            }
            set {
                this.status_changed_dateField = value;
            }
        }

        public System.DateTime queued_date {
            get {
                return this.queued_dateField;
            }
            set {
                this.queued_dateField = value;
            }
        }

        public string smtp_from {
            get {
                return this.smtp_fromField;
            }
            set {
                this.smtp_fromField = value;
            }
        }

        public string display_from {
            get {
                return this.display_fromField;
            }
            set {
                this.display_fromField = value;
            }
        }

        public string smtp_to {
            get {
                return this.smtp_toField;
            }
            set {
                this.smtp_toField = value;
            }
        }

        public string display_to {
            get {
                return this.display_toField;
            }
            set {
                this.display_toField = value;
            }
        }

        public string smtp_reply_to {
            get {
                return this.smtp_reply_toField;
            }
            set {
                this.smtp_reply_toField = value;
            }
        }

        public string display_reply_to {
            get {
                return this.display_reply_toField;
            }
            set {
                this.display_reply_toField = value;
            }
        }

        public string subject {
            get {
                return this.subjectField;
            }
            set {
                this.subjectField = value;
            }
        }

        public string body_text {
            get {
                return this.body_textField;
            }
            set {
                this.body_textField = value;
            }
        }

        public string body_html {
            get {
                return this.body_htmlField;
            }
            set {
                this.body_htmlField = value;
            }
        }

        public int retry_count {
            get {
                return this.retry_countField;
            }
            set {
                this.retry_countField = value;
            }
        }

        public EmailQueueItemAttachment[] attachments {
            get {
                return this.attachmentsField;
            }
            set {
                this.attachmentsField = value;
            }
        }
    }
}

#pragma warning restore 1591
