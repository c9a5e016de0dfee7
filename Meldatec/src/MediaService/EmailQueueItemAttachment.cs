namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EmailQueueItemAttachment : MeldatecObject {
        
        private long message_attachment_idField;
        
        private long message_idField;
        
        private string mime_typeField;
        
        private string file_nameField;
        
        private byte[] file_dataField;
        
        private string local_file_nameField;
        
        private string content_idField;
        
        public long message_attachment_id {
            get {
                return this.message_attachment_idField;
            }
            set {
                this.message_attachment_idField = value;
            }
        }
        
        public long message_id {
            get {
                return this.message_idField;
            }
            set {
                this.message_idField = value;
            }
        }
        
        public string mime_type {
            get {
                return this.mime_typeField;
            }
            set {
                this.mime_typeField = value;
            }
        }
        
        public string file_name {
            get {
                return this.file_nameField;
            }
            set {
                this.file_nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] file_data {
            get {
                return this.file_dataField;
            }
            set {
                this.file_dataField = value;
            }
        }
        
        public string local_file_name {
            get {
                return this.local_file_nameField;
            }
            set {
                this.local_file_nameField = value;
            }
        }
        
        public string content_id {
            get {
                return this.content_idField;
            }
            set {
                this.content_idField = value;
            }
        }
    }
}
