namespace Meldatec.MediaService
{
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class AppSetting {
        
        private long setting_idField;
        
        private string setting_nameField;
        
        private string setting_valueField;
        
        /// <remarks/>
        public long setting_id {
            get {
                return this.setting_idField;
            }
            set {
                this.setting_idField = value;
            }
        }
        
        /// <remarks/>
        public string setting_name {
            get {
                return this.setting_nameField;
            }
            set {
                this.setting_nameField = value;
            }
        }
        
        /// <remarks/>
        public string setting_value {
            get {
                return this.setting_valueField;
            }
            set {
                this.setting_valueField = value;
            }
        }
    }
}
