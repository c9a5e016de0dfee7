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
    public class UserMessage : MeldatecObject
    {
        private long message_idField;
        private long sending_uidField;
        private long receiving_uidField;
        private long album_idField;
        private long image_idField;
        private string subjectField;
        private string message_bodyField;
        private MessageColor colorField;
        private bool include_nameField;
        private long owner_uidField;
        private long group_idField;
        private string album_nameField;
        private System.DateTime date_sentField;
        private MessageState stateField;

        #region serializable properties
        public long message_id
        {
            get
            {
                return this.message_idField;
            }
            set
            {
                this.message_idField = value;
            }
        }

        public long sending_uid
        {
            get
            {
                return this.sending_uidField;
            }
            set
            {
                this.sending_uidField = value;
            }
        }

        public long receiving_uid
        {
            get
            {
                return this.receiving_uidField;
            }
            set
            {
                this.receiving_uidField = value;
            }
        }

        public long album_id
        {
            get
            {
                return this.album_idField;
            }
            set
            {
                this.album_idField = value;
            }
        }

        public long image_id
        {
            get
            {
                return this.image_idField;
            }
            set
            {
                this.image_idField = value;
            }
        }

        public string subject
        {
            get
            {
                return this.subjectField;
            }
            set
            {
                this.subjectField = value;
            }
        }

        public string message_body
        {
            get
            {
                return this.message_bodyField;
            }
            set
            {
                this.message_bodyField = value;
            }
        }

        public MessageColor color
        {
            get
            {
                return this.colorField;
            }
            set
            {
                this.colorField = value;
            }
        }

        public bool include_name
        {
            get
            {
                return this.include_nameField;
            }
            set
            {
                this.include_nameField = value;
            }
        }

        public long owner_uid
        {
            get
            {
                return this.owner_uidField;
            }
            set
            {
                this.owner_uidField = value;
            }
        }

        public long group_id
        {
            get
            {
                return this.group_idField;
            }
            set
            {
                this.group_idField = value;
            }
        }

        public string album_name
        {
            get
            {
                return this.album_nameField;
            }
            set
            {
                this.album_nameField = value;
            }
        }

        public System.DateTime date_sent
        {
            get
            {
                return this.date_sentField;
            }
            set
            {
                this.date_sentField = value;
            }
        }

        public MessageState state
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
        #endregion
    }
}
