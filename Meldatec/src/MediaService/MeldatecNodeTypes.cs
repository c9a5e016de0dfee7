namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MeldatecNodeTypes : MeldatecObject {
        
        private int node_idField;
        
        private NodeType node_typeField;
        
        public int node_id {
            get {
                return this.node_idField;
            }
            set {
                this.node_idField = value;
            }
        }
        
        public NodeType node_type {
            get {
                return this.node_typeField;
            }
            set {
                this.node_typeField = value;
            }
        }
    }
}
