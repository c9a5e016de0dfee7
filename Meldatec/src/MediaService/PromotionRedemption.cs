namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PromotionRedemption : MeldatecObject {
        
        private long promotion_redemption_idField;
        
        private long uidField;
        
        private string promotion_codeField;
        
        private System.DateTime excercise_dateField;
        
        private string commentsField;
        
        private PromotionRedemptionVariables[] variablesField;

        public long promotion_redemption_id {
            get {
                return this.promotion_redemption_idField;
            }
            set {
                this.promotion_redemption_idField = value;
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
        
        public string promotion_code {
            get {
                return this.promotion_codeField;
            }
            set {
                this.promotion_codeField = value;
            }
        }
        
        public System.DateTime excercise_date {
            get {
                return this.excercise_dateField;
            }
            set {
                this.excercise_dateField = value;
            }
        }
        
        public string comments {
            get {
                return this.commentsField;
            }
            set {
                this.commentsField = value;
            }
        }
        
        public PromotionRedemptionVariables[] variables {
            get {
                return this.variablesField;
            }
            set {
                this.variablesField = value;
            }
        }
    }
}
