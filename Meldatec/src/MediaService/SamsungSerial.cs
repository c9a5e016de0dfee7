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
    public class SamsungSerial : MeldatecObject
    {
        private string serialField;
        private long uidField;
        private System.DateTime redemptionField;

        #region serializable properties
        public string serial
        {
            get
            {
                return this.serialField;
            }
            set
            {
                this.serialField = value;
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

        public System.DateTime redemption
        {
            get
            {
                return this.redemptionField;
            }
            set
            {
                this.redemptionField = value;
            }
        }
        #endregion
    }
}
