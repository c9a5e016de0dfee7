namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ApiKey : MeldatecObject {
        
        private string api_keyField;
        
        private string private_keyField;
        
        private string company_nameField;
        
        private string contact_nameField;
        
        private string contact_emailField;
        
        private string contact_phoneField;
        
        private string signup_promo_codeField;
        
        private System.Nullable<int> priviledgesField;
        
        public string api_key {
            get {
                return this.api_keyField;
            }
            set {
                this.api_keyField = value;
            }
        }
        
        public string private_key {
            get {
                return this.private_keyField;
            }
            set {
                this.private_keyField = value;
            }
        }
        
        public string company_name {
            get {
                return this.company_nameField;
            }
            set {
                this.company_nameField = value;
            }
        }
        
        public string contact_name {
            get {
                return this.contact_nameField;
            }
            set {
                this.contact_nameField = value;
            }
        }
        
        public string contact_email {
            get {
                return this.contact_emailField;
            }
            set {
                this.contact_emailField = value;
            }
        }
        
        public string contact_phone {
            get {
                return this.contact_phoneField;
            }
            set {
                this.contact_phoneField = value;
            }
        }
        
        public string signup_promo_code {
            get {
                return this.signup_promo_codeField;
            }
            set {
                this.signup_promo_codeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> priviledges {
            get {
                return this.priviledgesField;
            }
            set {
                this.priviledgesField = value;
            }
        }
    }
}
