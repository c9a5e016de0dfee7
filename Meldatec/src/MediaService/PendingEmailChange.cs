using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    [Serializable]
    [XmlType(Namespace = "http://dataaccessservice.meldatec.com/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    public class PendingEmailChange : MeldatecObject
    {
        private long idField;
        private long uidField;
        private System.DateTime submit_dateField;
        private string email_addressField;
        private string nonceField;
        private bool is_primaryField;
        private SignupState statusField;

        #region serializable properties
        public long id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        public long uid
        {
            get
            {
                return this.uidField;
            }
            set
            {
                this.uidField = value;
            }
        }

        public System.DateTime submit_date
        {
            get
            {
                return this.submit_dateField;
            }
            set
            {
                this.submit_dateField = value;
            }
        }

        public string email_address
        {
            get
            {
                return this.email_addressField;
            }
            set
            {
                this.email_addressField = value;
            }
        }

        public string nonce
        {
            get
            {
                return this.nonceField;
            }
            set
            {
                this.nonceField = value;
            }
        }

        public bool is_primary
        {
            get
            {
                return this.is_primaryField;
            }
            set
            {
                this.is_primaryField = value;
            }
        }

        public SignupState status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }
        #endregion
    }
}
