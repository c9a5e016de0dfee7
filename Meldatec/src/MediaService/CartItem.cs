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
    public class CartItem : MeldatecObject
    {
        private long cart_item_idField;
        private System.Nullable<long> cart_idField;
        private System.DateTime date_addedField;
        private int quantityField;
        private SkuType sku_typeField;
        private SkuVendor sku_vendorField;
        private string sku_descriptionField;
        private bool shippableField;
        private System.Nullable<long> shipment_idField;
        private decimal unit_priceField;

        #region serializable properties
        public long cart_item_id
        {
            get
            {
                return this.cart_item_idField;
            }
            set
            {
                this.cart_item_idField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> cart_id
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

        public System.DateTime date_added
        {
            get
            {
                return this.date_addedField;
            }
            set
            {
                this.date_addedField = value;
            }
        }

        public int quantity
        {
            get
            {
                return this.quantityField;
            }
            set
            {
                this.quantityField = value;
            }
        }

        public SkuType sku_type
        {
            get
            {
                return this.sku_typeField;
            }
            set
            {
                this.sku_typeField = value;
            }
        }

        public SkuVendor sku_vendor
        {
            get
            {
                return this.sku_vendorField;
            }
            set
            {
                this.sku_vendorField = value;
            }
        }

        public string sku_description
        {
            get
            {
                return this.sku_descriptionField;
            }
            set
            {
                this.sku_descriptionField = value;
            }
        }

        public bool shippable
        {
            get
            {
                return this.shippableField;
            }
            set
            {
                this.shippableField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> shipment_id
        {
            get
            {
                return this.shipment_idField;
            }
            set
            {
                this.shipment_idField = value;
            }
        }

        public decimal unit_price
        {
            get
            {
                return this.unit_priceField;
            }
            set
            {
                this.unit_priceField = value;
            }
        }
        #endregion
    }
}
