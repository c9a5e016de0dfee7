namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Affinities : MeldatecObject {
        
        private int affinityField;
        
        private int weightField;
        
        public int affinity {
            get {
                return this.affinityField;
            }
            set {
                this.affinityField = value;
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
