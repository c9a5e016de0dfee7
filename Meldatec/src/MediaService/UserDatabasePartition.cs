namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class UserDatabasePartition : MeldatecObject {
        
        private int partition_idField;
        
        private string hostnameField;
        
        private string backup_ip_addressField;
        
        private string ip_addressField;
        
        private string databasenameField;
        
        private bool enabledField;
        
        private int weightField;
        
        public int partition_id {
            get {
                return this.partition_idField;
            }
            set {
                this.partition_idField = value;
            }
        }
        
        public string hostname {
            get {
                return this.hostnameField;
            }
            set {
                this.hostnameField = value;
            }
        }
        
        public string backup_ip_address {
            get {
                return this.backup_ip_addressField;
            }
            set {
                this.backup_ip_addressField = value;
            }
        }
        
        public string ip_address {
            get {
                return this.ip_addressField;
            }
            set {
                this.ip_addressField = value;
            }
        }
        
        public string databasename {
            get {
                return this.databasenameField;
            }
            set {
                this.databasenameField = value;
            }
        }
        
        public bool enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
            }
        }
        
        public int weight {
            get {
                return this.weightField;
            }
            set {
                this.weightField = value;
            }
        }
    }
}
