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
    public class NewsFeedItemDelayed : MeldatecObject
    {
        private long news_feed_idField;
        private long uidField;
        private NewsFeedType news_typeField;
        private System.DateTime news_timeField;
        private System.DateTime show_afterField;
        private bool not_user_visibleField;
        private NewsFeedParameterDelayed[] parametersField;

        #region serializable properties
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

        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }

        public NewsFeedType news_type
        {
            get
            {
                return this.news_typeField;
            }
            set
            {
                this.news_typeField = value;
            }
        }

        public System.DateTime news_time
        {
            get
            {
                return this.news_timeField;
            }
            set
            {
                this.news_timeField = value;
            }
        }

        public System.DateTime show_after
        {
            get
            {
                return this.show_afterField;
            }
            set
            {
                this.show_afterField = value;
            }
        }

        public bool not_user_visible
        {
            get
            {
                return this.not_user_visibleField;
            }
            set
            {
                this.not_user_visibleField = value;
            }
        }

        public NewsFeedParameterDelayed[] parameters
        {
            get
            {
                return this.parametersField;
            }
            set
            {
                this.parametersField = value;
            }
        }
        #endregion
    }
}
