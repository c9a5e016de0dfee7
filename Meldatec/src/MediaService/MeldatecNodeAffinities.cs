namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MeldatecNodeAffinities : MeldatecObject {
        
        private int node_idField;
        
        private int affinityField;
        
        public int node_id {
            get {
                return this.node_idField;
            }
            set {
                this.node_idField = value;
            }
        }
        
        public int affinity {
            get {
                return this.affinityField;
            }
            set {
                this.affinityField = value;
            }
        }
    }
}
