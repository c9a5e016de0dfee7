using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    [Serializable]
    [XmlType(Namespace="http://dataaccessservice.meldatec.com/")]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    [DebuggerStepThrough()]
    public class CreditCardOptions : MeldatecObject
    {
        private long order_idField;
        private System.Nullable<long> credit_card_idField;
        private string transaction_idField;

        #region Serializable Properties

        public long order_id
        {
            get
            {
                return this.order_idField;
            }
            set
            {
                this.order_idField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> credit_card_id
        {
            get
            {
                return this.credit_card_idField;
            }
            set
            {
                this.credit_card_idField = value;
            }
        }

        public string transaction_id
        {
            get
            {
                return this.transaction_idField;
            }
            set
            {
                this.transaction_idField = value;
            }
        }
        #endregion
    }
}
