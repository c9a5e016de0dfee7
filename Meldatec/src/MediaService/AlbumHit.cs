namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AlbumHit : MeldatecObject {
        
        private long hit_idField;
        
        private long uidField;
        
        private long guest_uidField;
        
        private System.Nullable<long> album_idField;
        
        private System.DateTime timeField;
        
        private long group_idField;
        
        private string ip_addressField;
        
        public long hit_id {
            get {
                return this.hit_idField;
            }
            set {
                this.hit_idField = value;
            }
        }
        
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        public long guest_uid {
            get {
                return this.guest_uidField;
            }
            set {
                this.guest_uidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> album_id {
            get {
                return this.album_idField;
            }
            set {
                this.album_idField = value;
            }
        }
        
        public System.DateTime time {
            get {
                return this.timeField;
            }
            set {
                this.timeField = value;
            }
        }
        
        public long group_id {
            get {
                return this.group_idField;
            }
            set {
                this.group_idField = value;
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
    }
}
