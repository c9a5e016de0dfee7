namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MeldatecNode : MeldatecObject {
        
        private int node_idField;
        
        private string hostnameField;
        
        private MeldatecNodeTypes[] node_typesField;
        
        private MeldatecNodeAffinities[] affinitiesField;
        
        private string public_ip_addressField;
        
        private string internal_ip_addressField;
        
        private bool enabledField;
        
        public int node_id {
            get {
                return this.node_idField;
            }
            set {
                this.node_idField = value;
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
        
        public MeldatecNodeTypes[] node_types {
            get {
                return this.node_typesField;
            }
            set {
                this.node_typesField = value;
            }
        }
        
        public MeldatecNodeAffinities[] affinities {
            get {
                return this.affinitiesField;
            }
            set {
                this.affinitiesField = value;
            }
        }
        
        public string public_ip_address {
            get {
                return this.public_ip_addressField;
            }
            set {
                this.public_ip_addressField = value;
            }
        }
        
        public string internal_ip_address {
            get {
                return this.internal_ip_addressField;
            }
            set {
                this.internal_ip_addressField = value;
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
    }
}
