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
    public class RegisteredUserEmailList : MeldatecObject
    {
        private long uidField;
        private string email_listField;

        #region serializable properties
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

        public string email_list
        {
            get
            {
                return this.email_listField;
            }
            set
            {
                this.email_listField = value;
            }
        }
        #endregion
    }
}
