namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class RegisteredUserMarketingInfo : MeldatecObject {
        
        private long uidField;
        
        private UserSource sourceField;
        
        private System.Nullable<long> invited_byField;
        
        private System.Nullable<System.DateTime> registered_dateField;
        
        private System.Nullable<System.DateTime> first_login_dateField;
        
        private System.Nullable<System.DateTime> content_created_dateField;
        
        private System.Nullable<System.DateTime> last_content_emailField;
        
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        public UserSource source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> invited_by {
            get {
                return this.invited_byField;
            }
            set {
                this.invited_byField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> registered_date {
            get {
                return this.registered_dateField;
            }
            set {
                this.registered_dateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> first_login_date {
            get {
                return this.first_login_dateField;
            }
            set {
                this.first_login_dateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> content_created_date {
            get {
                return this.content_created_dateField;
            }
            set {
                this.content_created_dateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> last_content_email {
            get {
                return this.last_content_emailField;
            }
            set {
                this.last_content_emailField = value;
            }
        }
    }
}
