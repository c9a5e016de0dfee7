using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    [Serializable]
    [XmlType(Namespace="http://dataaccessservice.meldatec.com/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    public class RegisteredUserDashboardSettings : MeldatecObject
    {
        private long uidField;
        private bool montage_my_albumsField;
        private bool montage_friends_albumsField;
        private bool montage_family_albumsField;
        private bool hide_pending_invitationsField;
        private bool news_feed_hide_2nd_genField;
        private bool news_feed_hide_group_joinField;
        private int versionField;
        private System.DateTime last_modification_timeField;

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

        public bool montage_my_albums
        {
            get
            {
                return this.montage_my_albumsField;
            }
            set
            {
                this.montage_my_albumsField = value;
            }
        }

        public bool montage_friends_albums
        {
            get
            {
                return this.montage_friends_albumsField;
            }
            set
            {
                this.montage_friends_albumsField = value;
            }
        }

        public bool montage_family_albums
        {
            get
            {
                return this.montage_family_albumsField;
            }
            set
            {
                this.montage_family_albumsField = value;
            }
        }

        public bool hide_pending_invitations
        {
            get
            {
                return this.hide_pending_invitationsField;
            }
            set
            {
                this.hide_pending_invitationsField = value;
            }
        }

        public bool news_feed_hide_2nd_gen
        {
            get
            {
                return news_feed_hide_2nd_genField;
            }

            set
            {
                news_feed_hide_2nd_genField = value;
            }
        }

        public bool news_feed_hide_group_join
        {
            get
            {
                return news_feed_hide_group_joinField;
            }

            set
            {
                news_feed_hide_group_joinField = value;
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
