namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PromotionVariables : MeldatecObject {
        
        private string promotion_codeField;
        
        private PromotionTypeEnum promotion_typeField;
        
        private double variable_valueField;
        
        public string promotion_code {
            get {
                return this.promotion_codeField;
            }
            set {
                this.promotion_codeField = value;
            }
        }
        
        public PromotionTypeEnum promotion_type {
            get {
                return this.promotion_typeField;
            }
            set {
                this.promotion_typeField = value;
            }
        }
        
        public double variable_value {
            get {
                return this.variable_valueField;
            }
            set {
                this.variable_valueField = value;
            }
        }
    }
}
