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
    public class MigrationInfo : MeldatecObject
    {
        private string email_addressField;
        private System.DateTime date_enqueuedField;
        private MigrationStatus statusField;
        private System.DateTime migrate_afterField;
        private System.Nullable<long> resulting_uidField;
        private string held_invitationsField;
        private System.Nullable<System.DateTime> date_packedField;
        private System.Nullable<System.DateTime> date_unpackedField;
        private int node_idField;
        private int versionField;
        private System.Nullable<long> error_event_idField;
        private bool holdField;
        private string hold_reasonField;
        private string merged_usernamesField;
        private System.DateTime last_modification_timeField;

        #region serializable properties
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

        public System.DateTime date_enqueued
        {
            get
            {
                return this.date_enqueuedField;
            }
            set
            {
                this.date_enqueuedField = value;
            }
        }

        public MigrationStatus status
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

        public System.DateTime migrate_after
        {
            get
            {
                return this.migrate_afterField;
            }
            set
            {
                this.migrate_afterField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> resulting_uid
        {
            get
            {
                return this.resulting_uidField;
            }
            set
            {
                this.resulting_uidField = value;
            }
        }

        public string held_invitations
        {
            get
            {
                return this.held_invitationsField;
            }
            set
            {
                this.held_invitationsField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<System.DateTime> date_packed
        {
            get
            {
                return this.date_packedField;
            }
            set
            {
                this.date_packedField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<System.DateTime> date_unpacked
        {
            get
            {
                return this.date_unpackedField;
            }
            set
            {
                this.date_unpackedField = value;
            }
        }

        public int node_id
        {
            get
            {
                return this.node_idField;
            }
            set
            {
                this.node_idField = value;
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

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public System.Nullable<long> error_event_id
        {
            get
            {
                return this.error_event_idField;
            }
            set
            {
                this.error_event_idField = value;
            }
        }

        public bool hold
        {
            get
            {
                return this.holdField;
            }
            set
            {
                this.holdField = value;
            }
        }

        public string hold_reason
        {
            get
            {
                return this.hold_reasonField;
            }
            set
            {
                this.hold_reasonField = value;
            }
        }

        public string merged_usernames
        {
            get
            {
                return this.merged_usernamesField;
            }
            set
            {
                this.merged_usernamesField = value;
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
