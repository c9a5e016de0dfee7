namespace Meldatec.MediaService {
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DefaultPrintOptions : MeldatecObject {
        
        private long uidField;
        
        private int four_six_quantityField;
        
        private int four_d_quantityField;
        
        private int five_seven_quantityField;
        
        private int eight_ten_quantityField;
        
        private PaperSurface paper_surfaceField;
        
        private bool auto_cropField;
        
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        public int four_six_quantity {
            get {
                return this.four_six_quantityField;
            }
            set {
                this.four_six_quantityField = value;
            }
        }
        
        public int four_d_quantity {
            get {
                return this.four_d_quantityField;
            }
            set {
                this.four_d_quantityField = value;
            }
        }
        
        public int five_seven_quantity {
            get {
                return this.five_seven_quantityField;
            }
            set {
                this.five_seven_quantityField = value;
            }
        }
        
        public int eight_ten_quantity {
            get {
                return this.eight_ten_quantityField;
            }
            set {
                this.eight_ten_quantityField = value;
            }
        }
        
        public PaperSurface paper_surface {
            get {
                return this.paper_surfaceField;
            }
            set {
                this.paper_surfaceField = value;
            }
        }
        
        public bool auto_crop {
            get {
                return this.auto_cropField;
            }
            set {
                this.auto_cropField = value;
            }
        }
    }
}
