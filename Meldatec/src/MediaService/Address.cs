using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    [Serializable]
    [XmlType(Namespace = "http://dataaccessservice.meldatec.com/")]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    [DebuggerStepThrough()]
    public class Address : MeldatecObject
    {
        private long address_idField;
        private long uidField;
        private string first_nameField;
        private string last_nameField;
        private string address1Field;
        private string address2Field;
        private string cityField;
        private string stateField;
        private string postal_codeField;
        private string countryField;

        #region serializable properties
        public long address_id
        {
            get
            {
                return this.address_idField;
            }
            set
            {
                this.address_idField = value;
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

        public string address1
        {
            get
            {
                return this.address1Field;
            }
            set
            {
                this.address1Field = value;
            }
        }

        public string address2
        {
            get
            {
                return this.address2Field;
            }
            set
            {
                this.address2Field = value;
            }
        }

        public string city
        {
            get
            {
                return this.cityField;
            }
            set
            {
                this.cityField = value;
            }
        }

        public string state
        {
            get
            {
                return this.stateField;
            }
            set
            {
                this.stateField = value;
            }
        }

        public string postal_code
        {
            get
            {
                return this.postal_codeField;
            }
            set
            {
                this.postal_codeField = value;
            }
        }

        public string country
        {
            get
            {
                return this.countryField;
            }
            set
            {
                this.countryField = value;
            }
        }
        #endregion
    }
}
