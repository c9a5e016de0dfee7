namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PasswordResetRequest : MeldatecObject {
        
        private long request_idField;
        
        private long uidField;
        
        private string requesting_ipField;
        
        private string emailed_toField;
        
        private string nonceField;
        
        private bool usedField;
        
        public long request_id {
            get {
                return this.request_idField;
            }
            set {
                this.request_idField = value;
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
        
        public string requesting_ip {
            get {
                return this.requesting_ipField;
            }
            set {
                this.requesting_ipField = value;
            }
        }
        
        public string emailed_to {
            get {
                return this.emailed_toField;
            }
            set {
                this.emailed_toField = value;
            }
        }
        
        public string nonce {
            get {
                return this.nonceField;
            }
            set {
                this.nonceField = value;
            }
        }
        
        public bool used {
            get {
                return this.usedField;
            }
            set {
                this.usedField = value;
            }
        }
    }
}
