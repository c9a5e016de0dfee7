namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CreditCardTransactions : MeldatecObject {
        
        private long cc_transaction_idField;
        
        private System.DateTime dateField;
        
        private long card_idField;
        
        private float amountField;
        
        private string statusField;
        
        private TransactionType transaction_typeField;
        
        private string auth_codeField;
        
        private string encryped_raw_requestField;
        
        private string raw_responseField;
        
        private int result_codeField;
        
        private string messageField;
        
        public long cc_transaction_id {
            get {
                return this.cc_transaction_idField;
            }
            set {
                this.cc_transaction_idField = value;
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
        
        public long card_id {
            get {
                return this.card_idField;
            }
            set {
                this.card_idField = value;
            }
        }
        
        public float amount {
            get {
                return this.amountField;
            }
            set {
                this.amountField = value;
            }
        }
        
        public string status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        public TransactionType transaction_type {
            get {
                return this.transaction_typeField;
            }
            set {
                this.transaction_typeField = value;
            }
        }
        
        public string auth_code {
            get {
                return this.auth_codeField;
            }
            set {
                this.auth_codeField = value;
            }
        }
        
        public string encryped_raw_request {
            get {
                return this.encryped_raw_requestField;
            }
            set {
                this.encryped_raw_requestField = value;
            }
        }
        
        public string raw_response {
            get {
                return this.raw_responseField;
            }
            set {
                this.raw_responseField = value;
            }
        }
        
        public int result_code {
            get {
                return this.result_codeField;
            }
            set {
                this.result_codeField = value;
            }
        }
        
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
    }
}
