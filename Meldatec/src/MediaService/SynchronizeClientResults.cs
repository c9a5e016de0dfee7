namespace Meldatec.MediaService
{
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://mediaservice.service.meldatec.com/")]
    public class SynchronizeClientResults {
        
        private int totalAlbumsField;
        
        private Album[] new_albumsField;
        
        private Album[] outdated_albumsField;
        
        private long[] deleted_albumsField;
        
        private Group[] new_groupsField;
        
        private Group[] outdated_groupsField;
        
        private long[] deleted_groupsField;
        
        private Style[] stylesField;
        
        private int style_versionField;
        
        private AudioClip[] audio_clipsField;
        
        private int audio_versionField;
        
        private RegisteredUserGlobal registered_user_globalField;
        
        private RegisteredUserLocal registered_user_localField;
        
        private RegisteredUserAccountInfo registered_user_account_infoField;
        
        private RegisteredUserPublicProfile registered_user_public_profileField;
        
        private RegisteredUserWebsiteInfo registered_user_website_infoField;
        
        private RegisteredUserBillingInfo registered_user_billing_infoField;
        
        private GroupInvitation[] pending_invitationsField;
        
        private UserContact[] user_contactsField;
        
        /// <remarks/>
        public int totalAlbums {
            get {
                return this.totalAlbumsField;
            }
            set {
                this.totalAlbumsField = value;
            }
        }
        
        /// <remarks/>
        public Album[] new_albums {
            get {
                return this.new_albumsField;
            }
            set {
                this.new_albumsField = value;
            }
        }
        
        /// <remarks/>
        public Album[] outdated_albums {
            get {
                return this.outdated_albumsField;
            }
            set {
                this.outdated_albumsField = value;
            }
        }
        
        /// <remarks/>
        public long[] deleted_albums {
            get {
                return this.deleted_albumsField;
            }
            set {
                this.deleted_albumsField = value;
            }
        }
        
        /// <remarks/>
        public Group[] new_groups {
            get {
                return this.new_groupsField;
            }
            set {
                this.new_groupsField = value;
            }
        }
        
        /// <remarks/>
        public Group[] outdated_groups {
            get {
                return this.outdated_groupsField;
            }
            set {
                this.outdated_groupsField = value;
            }
        }
        
        /// <remarks/>
        public long[] deleted_groups {
            get {
                return this.deleted_groupsField;
            }
            set {
                this.deleted_groupsField = value;
            }
        }
        
        /// <remarks/>
        public Style[] styles {
            get {
                return this.stylesField;
            }
            set {
                this.stylesField = value;
            }
        }
        
        /// <remarks/>
        public int style_version {
            get {
                return this.style_versionField;
            }
            set {
                this.style_versionField = value;
            }
        }
        
        /// <remarks/>
        public AudioClip[] audio_clips {
            get {
                return this.audio_clipsField;
            }
            set {
                this.audio_clipsField = value;
            }
        }
        
        /// <remarks/>
        public int audio_version {
            get {
                return this.audio_versionField;
            }
            set {
                this.audio_versionField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserGlobal registered_user_global {
            get {
                return this.registered_user_globalField;
            }
            set {
                this.registered_user_globalField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserLocal registered_user_local {
            get {
                return this.registered_user_localField;
            }
            set {
                this.registered_user_localField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserAccountInfo registered_user_account_info {
            get {
                return this.registered_user_account_infoField;
            }
            set {
                this.registered_user_account_infoField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserPublicProfile registered_user_public_profile {
            get {
                return this.registered_user_public_profileField;
            }
            set {
                this.registered_user_public_profileField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserWebsiteInfo registered_user_website_info {
            get {
                return this.registered_user_website_infoField;
            }
            set {
                this.registered_user_website_infoField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserBillingInfo registered_user_billing_info {
            get {
                return this.registered_user_billing_infoField;
            }
            set {
                this.registered_user_billing_infoField = value;
            }
        }
        
        /// <remarks/>
        public GroupInvitation[] pending_invitations {
            get {
                return this.pending_invitationsField;
            }
            set {
                this.pending_invitationsField = value;
            }
        }
        
        /// <remarks/>
        public UserContact[] user_contacts {
            get {
                return this.user_contactsField;
            }
            set {
                this.user_contactsField = value;
            }
        }
    }
}
