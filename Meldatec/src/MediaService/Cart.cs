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
    public class Cart : MeldatecObject
    {
        private long cart_idField;
        private long uidField;
        private System.DateTime cart_createdField;
        private bool purchasedField;
        private CartItem[] itemsField;

        #region serializable properties

        public long cart_id
        {
            get
            {
                return this.cart_idField;
            }
            set
            {
                this.cart_idField = value;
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

        public System.DateTime cart_created
        {
            get
            {
                return this.cart_createdField;
            }
            set
            {
                this.cart_createdField = value;
            }
        }

        public bool purchased
        {
            get
            {
                return this.purchasedField;
            }
            set
            {
                this.purchasedField = value;
            }
        }

        public CartItem[] items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }
        #endregion
    }
}
