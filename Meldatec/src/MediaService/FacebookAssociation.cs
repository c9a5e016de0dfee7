namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class FacebookAssociation : MeldatecObject {
        
        private long meldatecUIDField;
        
        private long facebookUIDField;
        
        private string facebookSessionKeyField;
        
        public long meldatecUID {
            get {
                return this.meldatecUIDField;
            }
            set {
                this.meldatecUIDField = value;
            }
        }
        
        public long facebookUID {
            get {
                return this.facebookUIDField;
            }
            set {
                this.facebookUIDField = value;
            }
        }
        
        public string facebookSessionKey {
            get {
                return this.facebookSessionKeyField;
            }
            set {
                this.facebookSessionKeyField = value;
            }
        }
    }
}
