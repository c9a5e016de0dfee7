namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AutoMailerEvent : MeldatecObject {
        
        private long automailer_event_idField;
        
        private long uidField;
        
        private System.DateTime dateField;
        
        private long message_idField;
        
        private long message_type_idField;
        
        private AutoMailerEventParameter[] parametersField;
        
        public long automailer_event_id {
            get {
                return this.automailer_event_idField;
            }
            set {
                this.automailer_event_idField = value;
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
        
        public System.DateTime date {
            get {
                return this.dateField;
            }
            set {
                this.dateField = value;
            }
        }
        
        public long message_id {
            get {
                return this.message_idField;
            }
            set {
                this.message_idField = value;
            }
        }
        
        public long message_type_id {
            get {
                return this.message_type_idField;
            }
            set {
                this.message_type_idField = value;
            }
        }
        
        public AutoMailerEventParameter[] parameters {
            get {
                return this.parametersField;
            }
            set {
                this.parametersField = value;
            }
        }
    }
}
