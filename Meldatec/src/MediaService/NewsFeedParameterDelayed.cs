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
    public class NewsFeedParameterDelayed : MeldatecObject
    {
        private long news_feed_parameter_idField;
        private long news_feed_idField;
        private int parameter_idField;
        private string parameter_valueField;

        #region serializable properties
        public long news_feed_parameter_id
        {
            get
            {
                return this.news_feed_parameter_idField;
            }
            set
            {
                this.news_feed_parameter_idField = value;
            }
        }

        public long news_feed_id
        {
            get
            {
                return this.news_feed_idField;
            }
            set
            {
                this.news_feed_idField = value;
            }
        }

        public int parameter_id
        {
            get
            {
                return this.parameter_idField;
            }
            set
            {
                this.parameter_idField = value;
            }
        }

        public string parameter_value
        {
            get
            {
                return this.parameter_valueField;
            }
            set
            {
                this.parameter_valueField = value;
            }
        }
        #endregion
    }
}
