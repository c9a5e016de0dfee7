namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DefaultOrderOptions : MeldatecObject {
        
        private long uidField;
        
        private PaymentType payment_typeField;
        
        private System.Nullable<long> credit_card_idField;
        
        private System.Nullable<long> shipping_addr_idField;
        
        private ShippingMethod shipping_methodField;
        
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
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
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> credit_card_id {
            get {
                return this.credit_card_idField;
            }
            set {
                this.credit_card_idField = value;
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
    }
}
