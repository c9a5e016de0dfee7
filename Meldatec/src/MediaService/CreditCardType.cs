namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CreditCardType : MeldatecObject {
        
        private string card_typeField;
        
        private string friendly_nameField;
        
        private bool supportedField;
        
        private int norderField;
        
        public string card_type {
            get {
                return this.card_typeField;
            }
            set {
                this.card_typeField = value;
            }
        }
        
        public string friendly_name {
            get {
                return this.friendly_nameField;
            }
            set {
                this.friendly_nameField = value;
            }
        }
        
        public bool supported {
            get {
                return this.supportedField;
            }
            set {
                this.supportedField = value;
            }
        }
        
        public int norder {
            get {
                return this.norderField;
            }
            set {
                this.norderField = value;
            }
        }
    }
}
