using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class ClientSearchResult {
        
        private string[] searchTermsField;
        
        private Album[] albumsField;
        
        private Section[] sectionsField;
        
        private ImageInfo[] imagesField;
        
        private ClientSearchHit[] hitsField;
        
        /// <remarks/>
        public string[] SearchTerms {
            get {
                return this.searchTermsField;
            }
            set {
                this.searchTermsField = value;
            }
        }
        
        /// <remarks/>
        public Album[] Albums {
            get {
                return this.albumsField;
            }
            set {
                this.albumsField = value;
            }
        }
        
        /// <remarks/>
        public Section[] Sections {
            get {
                return this.sectionsField;
            }
            set {
                this.sectionsField = value;
            }
        }
        
        /// <remarks/>
        public ImageInfo[] Images {
            get {
                return this.imagesField;
            }
            set {
                this.imagesField = value;
            }
        }
        
        /// <remarks/>
        public ClientSearchHit[] Hits {
            get {
                return this.hitsField;
            }
            set {
                this.hitsField = value;
            }
        }
    }
}
