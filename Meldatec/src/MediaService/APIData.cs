namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ApiData : MeldatecObject {
        
        private System.DateTime log_file_dateField;
        
        private string api_keyField;
        
        private string session_idField;
        
        private string method_nameField;
        
        public System.DateTime log_file_date {
            get {
                return this.log_file_dateField;
            }
            set {
                this.log_file_dateField = value;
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
        
        public string session_id {
            get {
                return this.session_idField;
            }
            set {
                this.session_idField = value;
            }
        }
        
        public string method_name {
            get {
                return this.method_nameField;
            }
            set {
                this.method_nameField = value;
            }
        }
    }
}
