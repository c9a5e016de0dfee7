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
    public class HomepageSignup : MeldatecObject
    {
        private long idField;
        private long uidField;
        private System.DateTime signup_dateField;
        private string email_addressField;
        private string first_nameField;
        private string last_nameField;
        private string nonceField;
        private string promo_codeField;
        private SignupState statusField;
        private string typeField;
        private System.Nullable<long> t_uidField;
        private string passwordField;
        private System.Nullable<long> existing_uidField;
        private int versionField;
        private System.DateTime last_modification_timeField;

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

        public System.DateTime signup_date
        {
            get
            {
                return this.signup_dateField;
            }
            set
            {
                this.signup_dateField = value;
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

        public string first_name
        {
            get
            {
                return this.first_nameField;
            }
            set
            {
                this.first_nameField = value;
            }
        }

        public string last_name
        {
            get
            {
                return this.last_nameField;
            }
            set
            {
                this.last_nameField = value;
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

        public string promo_code
        {
            get
            {
                return this.promo_codeField;
            }
            set
            {
                this.promo_codeField = value;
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

        public string type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> t_uid
        {
            get
            {
                return this.t_uidField;
            }
            set
            {
                this.t_uidField = value;
            }
        }

        public string password
        {
            get
            {
                return this.passwordField;
            }
            set
            {
                this.passwordField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> existing_uid
        {
            get
            {
                return this.existing_uidField;
            }
            set
            {
                this.existing_uidField = value;
            }
        }

        public int version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }

        public System.DateTime last_modification_time
        {
            get
            {
                return this.last_modification_timeField;
            }
            set
            {
                this.last_modification_timeField = value;
            }
        }
        #endregion
    }
}
