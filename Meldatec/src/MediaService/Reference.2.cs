namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class AlbumStyleResourceView : MeldatecObject {
        
        private long res_idField;
        
        private long album_idField;
        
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
        
        public long album_id {
            get {
                return this.album_idField;
            }
            set {
                this.album_idField = value;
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
    public partial class ApplicationSetting : MeldatecObject {
        
        private long setting_idField;
        
        private string setting_nameField;
        
        private string setting_descriptionField;
        
        private string default_valueField;
        
        private string global_override_valueField;
        
        private bool is_publicField;
        
        public long setting_id {
            get {
                return this.setting_idField;
            }
            set {
                this.setting_idField = value;
            }
        }
        
        public string setting_name {
            get {
                return this.setting_nameField;
            }
            set {
                this.setting_nameField = value;
            }
        }
        
        public string setting_description {
            get {
                return this.setting_descriptionField;
            }
            set {
                this.setting_descriptionField = value;
            }
        }
        
        public string default_value {
            get {
                return this.default_valueField;
            }
            set {
                this.default_valueField = value;
            }
        }
        
        public string global_override_value {
            get {
                return this.global_override_valueField;
            }
            set {
                this.global_override_valueField = value;
            }
        }
        
        public bool is_public {
            get {
                return this.is_publicField;
            }
            set {
                this.is_publicField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class BookOptions : MeldatecObject {
        
        private long cart_item_idField;
        
        private string book_xmlField;
        
        private string card_photoField;
        
        private string albums_listField;
        
        private System.Nullable<long> save_idField;
        
        private int page_countField;
        
        public long cart_item_id {
            get {
                return this.cart_item_idField;
            }
            set {
                this.cart_item_idField = value;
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
        
        public string card_photo {
            get {
                return this.card_photoField;
            }
            set {
                this.card_photoField = value;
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
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> save_id {
            get {
                return this.save_idField;
            }
            set {
                this.save_idField = value;
            }
        }
        
        public int page_count {
            get {
                return this.page_countField;
            }
            set {
                this.page_countField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ClickTracking : MeldatecObject {
        
        private long click_idField;
        
        private long uidField;
        
        private string tracking_nameField;
        
        private System.DateTime event_timeField;
        
        private string referrerField;
        
        private ClickTrackingParameter[] parametersField;
        
        public long click_id {
            get {
                return this.click_idField;
            }
            set {
                this.click_idField = value;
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
        
        public string tracking_name {
            get {
                return this.tracking_nameField;
            }
            set {
                this.tracking_nameField = value;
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
        
        public string referrer {
            get {
                return this.referrerField;
            }
            set {
                this.referrerField = value;
            }
        }
        
        public ClickTrackingParameter[] parameters {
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
    public partial class ClickTrackingParameter : MeldatecObject {
        
        private long click_idField;
        
        private string param_nameField;
        
        private string param_valueField;
        
        public long click_id {
            get {
                return this.click_idField;
            }
            set {
                this.click_idField = value;
            }
        }
        
        public string param_name {
            get {
                return this.param_nameField;
            }
            set {
                this.param_nameField = value;
            }
        }
        
        public string param_value {
            get {
                return this.param_valueField;
            }
            set {
                this.param_valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class CreditCardTransaction : MeldatecObject {
        
        private string request_idField;
        
        private System.DateTime transaction_dateField;
        
        private long uidField;
        
        private long order_idField;
        
        private long credit_card_idField;
        
        private string transaction_typeField;
        
        private string pnrefField;
        
        private string requestField;
        
        private string responseField;
        
        private int resultField;
        
        private string messageField;
        
        public string request_id {
            get {
                return this.request_idField;
            }
            set {
                this.request_idField = value;
            }
        }
        
        public System.DateTime transaction_date {
            get {
                return this.transaction_dateField;
            }
            set {
                this.transaction_dateField = value;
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
        
        public long order_id {
            get {
                return this.order_idField;
            }
            set {
                this.order_idField = value;
            }
        }
        
        public long credit_card_id {
            get {
                return this.credit_card_idField;
            }
            set {
                this.credit_card_idField = value;
            }
        }
        
        public string transaction_type {
            get {
                return this.transaction_typeField;
            }
            set {
                this.transaction_typeField = value;
            }
        }
        
        public string pnref {
            get {
                return this.pnrefField;
            }
            set {
                this.pnrefField = value;
            }
        }
        
        public string request {
            get {
                return this.requestField;
            }
            set {
                this.requestField = value;
            }
        }
        
        public string response {
            get {
                return this.responseField;
            }
            set {
                this.responseField = value;
            }
        }
        
        public int result {
            get {
                return this.resultField;
            }
            set {
                this.resultField = value;
            }
        }
        
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class CreditOffer : MeldatecObject {
        
        private long credit_offer_idField;
        
        private long uidField;
        
        private SkuType sku_typeField;
        
        private string offerField;
        
        private int quantityField;
        
        private System.DateTime expiration_dateField;
        
        public long credit_offer_id {
            get {
                return this.credit_offer_idField;
            }
            set {
                this.credit_offer_idField = value;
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
        
        public SkuType sku_type {
            get {
                return this.sku_typeField;
            }
            set {
                this.sku_typeField = value;
            }
        }
        
        public string offer {
            get {
                return this.offerField;
            }
            set {
                this.offerField = value;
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
        
        public System.DateTime expiration_date {
            get {
                return this.expiration_dateField;
            }
            set {
                this.expiration_dateField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class DiagnosticLog : MeldatecObject {
        
        private long log_idField;
        
        private System.DateTime log_timeField;
        
        private DiagnosticLogType log_typeField;
        
        private long target_uidField;
        
        private long calling_uidField;
        
        private string ipField;
        
        private string session_cookieField;
        
        private int node_idField;
        
        public long log_id {
            get {
                return this.log_idField;
            }
            set {
                this.log_idField = value;
            }
        }
        
        public System.DateTime log_time {
            get {
                return this.log_timeField;
            }
            set {
                this.log_timeField = value;
            }
        }
        
        public DiagnosticLogType log_type {
            get {
                return this.log_typeField;
            }
            set {
                this.log_typeField = value;
            }
        }
        
        public long target_uid {
            get {
                return this.target_uidField;
            }
            set {
                this.target_uidField = value;
            }
        }
        
        public long calling_uid {
            get {
                return this.calling_uidField;
            }
            set {
                this.calling_uidField = value;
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
        
        public string session_cookie {
            get {
                return this.session_cookieField;
            }
            set {
                this.session_cookieField = value;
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
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class DvdOptions : MeldatecObject {
        
        private long cart_item_idField;
        
        private string album_idsField;
        
        private int dvd_countField;
        
        private bool is_subscriptionField;
        
        private long owner_uidField;
        
        public long cart_item_id {
            get {
                return this.cart_item_idField;
            }
            set {
                this.cart_item_idField = value;
            }
        }
        
        public string album_ids {
            get {
                return this.album_idsField;
            }
            set {
                this.album_idsField = value;
            }
        }
        
        public int dvd_count {
            get {
                return this.dvd_countField;
            }
            set {
                this.dvd_countField = value;
            }
        }
        
        public bool is_subscription {
            get {
                return this.is_subscriptionField;
            }
            set {
                this.is_subscriptionField = value;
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
    public partial class FileUploadState : MeldatecObject {
        
        private long upload_state_idField;
        
        private FileUploadType upload_typeField;
        
        private long service_idField;
        
        private long uidField;
        
        private long filesizeField;
        
        private long bytes_receivedField;
        
        private string hashField;
        
        private string filenameField;
        
        private long node_idField;
        
        private System.DateTime created_dateField;
        
        private System.DateTime last_byte_received_dateField;
        
        private System.DateTime last_activity_dateField;
        
        public long upload_state_id {
            get {
                return this.upload_state_idField;
            }
            set {
                this.upload_state_idField = value;
            }
        }
        
        public FileUploadType upload_type {
            get {
                return this.upload_typeField;
            }
            set {
                this.upload_typeField = value;
            }
        }
        
        public long service_id {
            get {
                return this.service_idField;
            }
            set {
                this.service_idField = value;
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
        
        public long filesize {
            get {
                return this.filesizeField;
            }
            set {
                this.filesizeField = value;
            }
        }
        
        public long bytes_received {
            get {
                return this.bytes_receivedField;
            }
            set {
                this.bytes_receivedField = value;
            }
        }
        
        public string hash {
            get {
                return this.hashField;
            }
            set {
                this.hashField = value;
            }
        }
        
        public string filename {
            get {
                return this.filenameField;
            }
            set {
                this.filenameField = value;
            }
        }
        
        public long node_id {
            get {
                return this.node_idField;
            }
            set {
                this.node_idField = value;
            }
        }
        
        public System.DateTime created_date {
            get {
                return this.created_dateField;
            }
            set {
                this.created_dateField = value;
            }
        }
        
        public System.DateTime last_byte_received_date {
            get {
                return this.last_byte_received_dateField;
            }
            set {
                this.last_byte_received_dateField = value;
            }
        }
        
        public System.DateTime last_activity_date {
            get {
                return this.last_activity_dateField;
            }
            set {
                this.last_activity_dateField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class GiftCertificateOptions : MeldatecObject {
        
        private long cart_item_idField;
        
        private long recipient_person_idField;
        
        private string personal_messageField;
        
        private string delivery_methodField;
        
        private System.DateTime requested_delivery_dateField;
        
        private int monthsField;
        
        public long cart_item_id {
            get {
                return this.cart_item_idField;
            }
            set {
                this.cart_item_idField = value;
            }
        }
        
        public long recipient_person_id {
            get {
                return this.recipient_person_idField;
            }
            set {
                this.recipient_person_idField = value;
            }
        }
        
        public string personal_message {
            get {
                return this.personal_messageField;
            }
            set {
                this.personal_messageField = value;
            }
        }
        
        public string delivery_method {
            get {
                return this.delivery_methodField;
            }
            set {
                this.delivery_methodField = value;
            }
        }
        
        public System.DateTime requested_delivery_date {
            get {
                return this.requested_delivery_dateField;
            }
            set {
                this.requested_delivery_dateField = value;
            }
        }
        
        public int months {
            get {
                return this.monthsField;
            }
            set {
                this.monthsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ImageExif : MeldatecObject {
        
        private long image_idField;
        
        private System.Nullable<System.DateTime> exif_dateField;
        
        private byte[] zipped_exifField;
        
        private string exifField;
        
        public long image_id {
            get {
                return this.image_idField;
            }
            set {
                this.image_idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> exif_date {
            get {
                return this.exif_dateField;
            }
            set {
                this.exif_dateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] zipped_exif {
            get {
                return this.zipped_exifField;
            }
            set {
                this.zipped_exifField = value;
            }
        }
        
        public string exif {
            get {
                return this.exifField;
            }
            set {
                this.exifField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ImageGps : MeldatecObject {
        
        private long image_idField;
        
        private long uidField;
        
        private double latitudeField;
        
        private double longitudeField;
        
        private string street_addressField;
        
        private string cityField;
        
        private string stateField;
        
        private string countryField;
        
        private string zipcodeField;
        
        public long image_id {
            get {
                return this.image_idField;
            }
            set {
                this.image_idField = value;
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
        
        public double latitude {
            get {
                return this.latitudeField;
            }
            set {
                this.latitudeField = value;
            }
        }
        
        public double longitude {
            get {
                return this.longitudeField;
            }
            set {
                this.longitudeField = value;
            }
        }
        
        public string street_address {
            get {
                return this.street_addressField;
            }
            set {
                this.street_addressField = value;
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
        
        public string zipcode {
            get {
                return this.zipcodeField;
            }
            set {
                this.zipcodeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ImageSource : MeldatecObject {
        
        private long image_idField;
        
        private ImageSourceType sourceField;
        
        private string commentField;
        
        private long source_idField;
        
        public long image_id {
            get {
                return this.image_idField;
            }
            set {
                this.image_idField = value;
            }
        }
        
        public ImageSourceType source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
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
        
        public long source_id {
            get {
                return this.source_idField;
            }
            set {
                this.source_idField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class NewsFeedItem : MeldatecObject {
        
        private long news_feed_idField;
        
        private long uidField;
        
        private NewsFeedType news_typeField;
        
        private System.DateTime news_timeField;
        
        private System.DateTime show_afterField;
        
        private bool not_user_visibleField;
        
        private NewsFeedParameter[] parametersField;
        
        public long news_feed_id {
            get {
                return this.news_feed_idField;
            }
            set {
                this.news_feed_idField = value;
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
        
        public NewsFeedType news_type {
            get {
                return this.news_typeField;
            }
            set {
                this.news_typeField = value;
            }
        }
        
        public System.DateTime news_time {
            get {
                return this.news_timeField;
            }
            set {
                this.news_timeField = value;
            }
        }
        
        public System.DateTime show_after {
            get {
                return this.show_afterField;
            }
            set {
                this.show_afterField = value;
            }
        }
        
        public bool not_user_visible {
            get {
                return this.not_user_visibleField;
            }
            set {
                this.not_user_visibleField = value;
            }
        }
        
        public NewsFeedParameter[] parameters {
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
    public partial class NewsFeedParameter : MeldatecObject {
        
        private long news_feed_parameter_idField;
        
        private long news_feed_idField;
        
        private int parameter_idField;
        
        private string parameter_valueField;
        
        public long news_feed_parameter_id {
            get {
                return this.news_feed_parameter_idField;
            }
            set {
                this.news_feed_parameter_idField = value;
            }
        }
        
        public long news_feed_id {
            get {
                return this.news_feed_idField;
            }
            set {
                this.news_feed_idField = value;
            }
        }
        
        public int parameter_id {
            get {
                return this.parameter_idField;
            }
            set {
                this.parameter_idField = value;
            }
        }
        
        public string parameter_value {
            get {
                return this.parameter_valueField;
            }
            set {
                this.parameter_valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class Order : MeldatecObject {
        
        private long order_idField;
        
        private long uidField;
        
        private System.DateTime order_dateField;
        
        private bool shippableField;
        
        private PaymentType payment_typeField;
        
        private decimal subtotalField;
        
        private decimal applied_creditField;
        
        private decimal shipping_priceField;
        
        private decimal taxField;
        
        private decimal total_priceField;
        
        private OrderState order_stateField;
        
        private Shipment[] shipmentsField;
        
        public long order_id {
            get {
                return this.order_idField;
            }
            set {
                this.order_idField = value;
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
        
        public System.DateTime order_date {
            get {
                return this.order_dateField;
            }
            set {
                this.order_dateField = value;
            }
        }
        
        public bool shippable {
            get {
                return this.shippableField;
            }
            set {
                this.shippableField = value;
            }
        }
        
        public PaymentType payment_type {
            get {
                return this.payment_typeField;
            }
            set {
                this.payment_typeField = value;
            }
        }
        
        public decimal subtotal {
            get {
                return this.subtotalField;
            }
            set {
                this.subtotalField = value;
            }
        }
        
        public decimal applied_credit {
            get {
                return this.applied_creditField;
            }
            set {
                this.applied_creditField = value;
            }
        }
        
        public decimal shipping_price {
            get {
                return this.shipping_priceField;
            }
            set {
                this.shipping_priceField = value;
            }
        }
        
        public decimal tax {
            get {
                return this.taxField;
            }
            set {
                this.taxField = value;
            }
        }
        
        public decimal total_price {
            get {
                return this.total_priceField;
            }
            set {
                this.total_priceField = value;
            }
        }
        
        public OrderState order_state {
            get {
                return this.order_stateField;
            }
            set {
                this.order_stateField = value;
            }
        }
        
        public Shipment[] shipments {
            get {
                return this.shipmentsField;
            }
            set {
                this.shipmentsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class PremiumServiceOptions : MeldatecObject {
        
        private long cart_item_idField;
        
        private BillingType billing_typeField;
        
        private bool auto_renewField;
        
        private bool was_lapsedField;
        
        public long cart_item_id {
            get {
                return this.cart_item_idField;
            }
            set {
                this.cart_item_idField = value;
            }
        }
        
        public BillingType billing_type {
            get {
                return this.billing_typeField;
            }
            set {
                this.billing_typeField = value;
            }
        }
        
        public bool auto_renew {
            get {
                return this.auto_renewField;
            }
            set {
                this.auto_renewField = value;
            }
        }
        
        public bool was_lapsed {
            get {
                return this.was_lapsedField;
            }
            set {
                this.was_lapsedField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class PrintOptionImage : MeldatecObject {
        
        private long cart_item_idField;
        
        private long target_uidField;
        
        private long album_idField;
        
        private long image_idField;
        
        private int quantityField;
        
        private string back_printing_textField;
        
        private bool auto_cropField;
        
        public long cart_item_id {
            get {
                return this.cart_item_idField;
            }
            set {
                this.cart_item_idField = value;
            }
        }
        
        public long target_uid {
            get {
                return this.target_uidField;
            }
            set {
                this.target_uidField = value;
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
        
        public int quantity {
            get {
                return this.quantityField;
            }
            set {
                this.quantityField = value;
            }
        }
        
        public string back_printing_text {
            get {
                return this.back_printing_textField;
            }
            set {
                this.back_printing_textField = value;
            }
        }
        
        public bool auto_crop {
            get {
                return this.auto_cropField;
            }
            set {
                this.auto_cropField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class PrintOptions : MeldatecObject {
        
        private long cart_item_idField;
        
        private PaperSurface paper_surfaceField;
        
        private PrintOptionImage[] imagesField;
        
        public long cart_item_id {
            get {
                return this.cart_item_idField;
            }
            set {
                this.cart_item_idField = value;
            }
        }
        
        public PaperSurface paper_surface {
            get {
                return this.paper_surfaceField;
            }
            set {
                this.paper_surfaceField = value;
            }
        }
        
        public PrintOptionImage[] images {
            get {
                return this.imagesField;
            }
            set {
                this.imagesField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserArchiveSubscription : MeldatecObject {
        
        private long uidField;
        
        private long address_idField;
        
        private System.Nullable<System.DateTime> last_sentField;
        
        private System.DateTime email_sentField;
        
        private int periodField;
        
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
        
        public long address_id {
            get {
                return this.address_idField;
            }
            set {
                this.address_idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> last_sent {
            get {
                return this.last_sentField;
            }
            set {
                this.last_sentField = value;
            }
        }
        
        public System.DateTime email_sent {
            get {
                return this.email_sentField;
            }
            set {
                this.email_sentField = value;
            }
        }
        
        public int period {
            get {
                return this.periodField;
            }
            set {
                this.periodField = value;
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
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class Shipment : MeldatecObject {
        
        private long shipment_idField;
        
        private long order_idField;
        
        private bool shippableField;
        
        private SkuVendor sku_vendorField;
        
        private string vendor_order_statusField;
        
        private string external_idField;
        
        private System.Nullable<long> shipping_addr_idField;
        
        private ShippingMethod shipping_methodField;
        
        private System.Nullable<System.DateTime> shipping_dateField;
        
        private string tracking_numberField;
        
        private ShipmentState shipment_stateField;
        
        private CartItem[] itemsField;
        
        public long shipment_id {
            get {
                return this.shipment_idField;
            }
            set {
                this.shipment_idField = value;
            }
        }
        
        public long order_id {
            get {
                return this.order_idField;
            }
            set {
                this.order_idField = value;
            }
        }
        
        public bool shippable {
            get {
                return this.shippableField;
            }
            set {
                this.shippableField = value;
            }
        }
        
        public SkuVendor sku_vendor {
            get {
                return this.sku_vendorField;
            }
            set {
                this.sku_vendorField = value;
            }
        }
        
        public string vendor_order_status {
            get {
                return this.vendor_order_statusField;
            }
            set {
                this.vendor_order_statusField = value;
            }
        }
        
        public string external_id {
            get {
                return this.external_idField;
            }
            set {
                this.external_idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> shipping_addr_id {
            get {
                return this.shipping_addr_idField;
            }
            set {
                this.shipping_addr_idField = value;
            }
        }
        
        public ShippingMethod shipping_method {
            get {
                return this.shipping_methodField;
            }
            set {
                this.shipping_methodField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> shipping_date {
            get {
                return this.shipping_dateField;
            }
            set {
                this.shipping_dateField = value;
            }
        }
        
        public string tracking_number {
            get {
                return this.tracking_numberField;
            }
            set {
                this.tracking_numberField = value;
            }
        }
        
        public ShipmentState shipment_state {
            get {
                return this.shipment_stateField;
            }
            set {
                this.shipment_stateField = value;
            }
        }
        
        public CartItem[] items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ShipmentPrice : MeldatecObject {
        
        private long shipment_idField;
        
        private ShippingMethod shipping_methodField;
        
        private decimal shipping_costField;
        
        private decimal shipping_priceField;
        
        public long shipment_id {
            get {
                return this.shipment_idField;
            }
            set {
                this.shipment_idField = value;
            }
        }
        
        public ShippingMethod shipping_method {
            get {
                return this.shipping_methodField;
            }
            set {
                this.shipping_methodField = value;
            }
        }
        
        public decimal shipping_cost {
            get {
                return this.shipping_costField;
            }
            set {
                this.shipping_costField = value;
            }
        }
        
        public decimal shipping_price {
            get {
                return this.shipping_priceField;
            }
            set {
                this.shipping_priceField = value;
            }
        }
    }
}
