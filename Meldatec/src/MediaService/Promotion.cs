namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Promotion : MeldatecObject {
        
        private string promotion_codeField;
        
        private string descriptionField;
        
        private System.DateTime begin_dateField;
        
        private System.DateTime expirationField;
        
        private string ownerField;
        
        private System.Nullable<int> admin_requiredField;
        
        private PromotionVariables[] variablesField;
        
        public string promotion_code {
            get {
                return this.promotion_codeField;
            }
            set {
                this.promotion_codeField = value;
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
        
        public System.DateTime begin_date {
            get {
                return this.begin_dateField;
            }
            set {
                this.begin_dateField = value;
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
        
        public string owner {
            get {
                return this.ownerField;
            }
            set {
                this.ownerField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> admin_required {
            get {
                return this.admin_requiredField;
            }
            set {
                this.admin_requiredField = value;
            }
        }
        
        public PromotionVariables[] variables {
            get {
                return this.variablesField;
            }
            set {
                this.variablesField = value;
            }
        }
    }
}
