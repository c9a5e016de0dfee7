#pragma warning disable 1591

namespace Meldatec.MediaService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class UserContact : MeldatecObject {
        
        private long contact_idField;
        
        private long uidField;
        
        private string first_nameField;
        
        private string last_nameField;
        
        private string email_addressField;

        /// <remarks/>
        public long contact_id {
            get {
                return this.contact_idField;
            }
            set {
                this.contact_idField = value;
            }
        }
        
        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public string first_name {
            get {
                return this.first_nameField;
            }
            set {
                this.first_nameField = value;
            }
        }
        
        /// <remarks/>
        public string last_name {
            get {
                return this.last_nameField;
            }
            set {
                this.last_nameField = value;
            }
        }
        
        /// <remarks/>
        public string email_address {
            get {
                return this.email_addressField;
            }
            set {
                this.email_addressField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class GroupInvitation : MeldatecObject {
        
        private long invitation_idField;
        
        private long uid_invitingField;
        
        private long uid_invitedField;
        
        private System.Nullable<long> group_idField;
        
        private System.Nullable<long> recip_group_idField;
        
        private string accept_codeField;
        
        private System.DateTime invitation_dateField;
        
        private InviteStatus statusField;
        
        private System.DateTime status_change_dateField;
        
        private InvitationType invite_typeField;
        
        private string group_nameField;
        
        private string messageField;
        
        private string subjectField;
        
        private bool knew_emailField;

        /// <remarks/>
        public long invitation_id {
            get {
                return this.invitation_idField;
            }
            set {
                this.invitation_idField = value;
            }
        }
        
        /// <remarks/>
        public long uid_inviting {
            get {
                return this.uid_invitingField;
            }
            set {
                this.uid_invitingField = value;
            }
        }
        
        /// <remarks/>
        public long uid_invited {
            get {
                return this.uid_invitedField;
            }
            set {
                this.uid_invitedField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> group_id {
            get {
                return this.group_idField;
            }
            set {
                this.group_idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> recip_group_id {
            get {
                return this.recip_group_idField;
            }
            set {
                this.recip_group_idField = value;
            }
        }
        
        /// <remarks/>
        public string accept_code {
            get {
                return this.accept_codeField;
            }
            set {
                this.accept_codeField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime invitation_date {
            get {
                return this.invitation_dateField;
            }
            set {
                this.invitation_dateField = value;
            }
        }
        
        /// <remarks/>
        public InviteStatus status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime status_change_date {
            get {
                return this.status_change_dateField;
            }
            set {
                this.status_change_dateField = value;
            }
        }
        
        /// <remarks/>
        public InvitationType invite_type {
            get {
                return this.invite_typeField;
            }
            set {
                this.invite_typeField = value;
            }
        }
        
        /// <remarks/>
        public string group_name {
            get {
                return this.group_nameField;
            }
            set {
                this.group_nameField = value;
            }
        }
        
        /// <remarks/>
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
        
        /// <remarks/>
        public string subject {
            get {
                return this.subjectField;
            }
            set {
                this.subjectField = value;
            }
        }
        
        /// <remarks/>
        public bool knew_email {
            get {
                return this.knew_emailField;
            }
            set {
                this.knew_emailField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserAccountTransaction : MeldatecObject {
        
        private long acct_transaction_idField;
        
        private long uidField;
        
        private System.Nullable<System.DateTime> bill_through_dateField;
        
        private System.DateTime bill_byField;
        
        private AccountTransactionType typeField;

        /// <remarks/>
        public long acct_transaction_id {
            get {
                return this.acct_transaction_idField;
            }
            set {
                this.acct_transaction_idField = value;
            }
        }
        
        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> bill_through_date {
            get {
                return this.bill_through_dateField;
            }
            set {
                this.bill_through_dateField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime bill_by {
            get {
                return this.bill_byField;
            }
            set {
                this.bill_byField = value;
            }
        }
        
        /// <remarks/>
        public AccountTransactionType type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class StoredCreditCard : MeldatecObject {
        
        private long credit_card_idField;
        
        private string home_phoneField;
        
        private string cell_phoneField;
        
        private string address1Field;
        
        private string address2Field;
        
        private string cityField;
        
        private string state_or_regionField;
        
        private string postal_codeField;
        
        private string countryField;
        
        private bool default_cardField;
        
        private long uidField;
        
        private string name_on_cardField;
        
        private string card_numberField;
        
        private string card_typeField;
        
        private System.DateTime expirationField;
        
        private string security_codeField;
        
        private string last_four_digitsField;

        /// <remarks/>
        public long credit_card_id {
            get {
                return this.credit_card_idField;
            }
            set {
                this.credit_card_idField = value;
            }
        }
        
        /// <remarks/>
        public string home_phone {
            get {
                return this.home_phoneField;
            }
            set {
                this.home_phoneField = value;
            }
        }
        
        /// <remarks/>
        public string cell_phone {
            get {
                return this.cell_phoneField;
            }
            set {
                this.cell_phoneField = value;
            }
        }
        
        /// <remarks/>
        public string address1 {
            get {
                return this.address1Field;
            }
            set {
                this.address1Field = value;
            }
        }
        
        /// <remarks/>
        public string address2 {
            get {
                return this.address2Field;
            }
            set {
                this.address2Field = value;
            }
        }
        
        /// <remarks/>
        public string city {
            get {
                return this.cityField;
            }
            set {
                this.cityField = value;
            }
        }
        
        /// <remarks/>
        public string state_or_region {
            get {
                return this.state_or_regionField;
            }
            set {
                this.state_or_regionField = value;
            }
        }
        
        /// <remarks/>
        public string postal_code {
            get {
                return this.postal_codeField;
            }
            set {
                this.postal_codeField = value;
            }
        }
        
        /// <remarks/>
        public string country {
            get {
                return this.countryField;
            }
            set {
                this.countryField = value;
            }
        }
        
        /// <remarks/>
        public bool default_card {
            get {
                return this.default_cardField;
            }
            set {
                this.default_cardField = value;
            }
        }
        
        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public string name_on_card {
            get {
                return this.name_on_cardField;
            }
            set {
                this.name_on_cardField = value;
            }
        }
        
        /// <remarks/>
        public string card_number {
            get {
                return this.card_numberField;
            }
            set {
                this.card_numberField = value;
            }
        }
        
        /// <remarks/>
        public string card_type {
            get {
                return this.card_typeField;
            }
            set {
                this.card_typeField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime expiration {
            get {
                return this.expirationField;
            }
            set {
                this.expirationField = value;
            }
        }
        
        /// <remarks/>
        public string security_code {
            get {
                return this.security_codeField;
            }
            set {
                this.security_codeField = value;
            }
        }
        
        /// <remarks/>
        public string last_four_digits {
            get {
                return this.last_four_digitsField;
            }
            set {
                this.last_four_digitsField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserBillingInfo : MeldatecObject {
        
        private long uidField;
        
        private BillingType billing_typeField;
        
        private double billing_rateField;
        
        private System.Nullable<System.DateTime> last_billedField;
        
        private System.Nullable<System.DateTime> billed_throughField;
        
        private bool auto_renewField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;
        
        private StoredCreditCard[] credit_cardsField;
        
        private RegisteredUserAccountTransaction[] transactionsField;

        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public BillingType billing_type {
            get {
                return this.billing_typeField;
            }
            set {
                this.billing_typeField = value;
            }
        }
        
        /// <remarks/>
        public double billing_rate {
            get {
                return this.billing_rateField;
            }
            set {
                this.billing_rateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> last_billed {
            get {
                return this.last_billedField;
            }
            set {
                this.last_billedField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> billed_through {
            get {
                return this.billed_throughField;
            }
            set {
                this.billed_throughField = value;
            }
        }
        
        /// <remarks/>
        public bool auto_renew {
            get {
                return this.auto_renewField;
            }
            set {
                this.auto_renewField = value;
            }
        }
        
        /// <remarks/>
        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime last_modification_time {
            get {
                return this.last_modification_timeField;
            }
            set {
                this.last_modification_timeField = value;
            }
        }
        
        /// <remarks/>
        public StoredCreditCard[] credit_cards {
            get {
                return this.credit_cardsField;
            }
            set {
                this.credit_cardsField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserAccountTransaction[] transactions {
            get {
                return this.transactionsField;
            }
            set {
                this.transactionsField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserAccountInfo : MeldatecObject {
        
        private long uidField;
        
        private bool searchableField;
        
        private bool search_show_nameField;
        
        private bool search_show_hometownField;
        
        private bool relationships_see_groupsField;
        
        private bool news_feed_relationship_change_publishedField;
        
        private bool news_feed_group_change_publishedField;
        
        private bool news_feed_hide_new_content_publishedField;
        
        private bool news_feed_hide_new_album_publishedField;
        
        private bool email_on_user_actionField;
        
        private bool email_on_new_contentField;
        
        private bool email_on_visitorsField;
        
        private bool email_on_help_tipsField;
        
        private bool email_on_messagesField;
        
        private bool email_required_for_inviteField;
        
        private bool montage_hide_my_albums_sharedField;
        
        private bool autocaptionField;
        
        private bool autocaption_from_filenameField;
        
        private System.Nullable<long> audio_clip_idField;
        
        private bool slideshow_effectsField;
        
        private bool slideshow_include_videoField;
        
        private bool slideshow_loopField;
        
        private double slideshow_time_per_imageField;
        
        private bool mobile_shared_with_friendsField;
        
        private bool mobile_shared_with_familyField;
        
        private bool mobile_shared_with_publicField;
        
        private bool auto_dateField;
        
        private string banned_auto_caption_stringsField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;

        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public bool searchable {
            get {
                return this.searchableField;
            }
            set {
                this.searchableField = value;
            }
        }
        
        /// <remarks/>
        public bool search_show_name {
            get {
                return this.search_show_nameField;
            }
            set {
                this.search_show_nameField = value;
            }
        }
        
        /// <remarks/>
        public bool search_show_hometown {
            get {
                return this.search_show_hometownField;
            }
            set {
                this.search_show_hometownField = value;
            }
        }
        
        /// <remarks/>
        public bool relationships_see_groups {
            get {
                return this.relationships_see_groupsField;
            }
            set {
                this.relationships_see_groupsField = value;
            }
        }
        
        /// <remarks/>
        public bool news_feed_relationship_change_published {
            get {
                return this.news_feed_relationship_change_publishedField;
            }
            set {
                this.news_feed_relationship_change_publishedField = value;
            }
        }
        
        /// <remarks/>
        public bool news_feed_group_change_published {
            get {
                return this.news_feed_group_change_publishedField;
            }
            set {
                this.news_feed_group_change_publishedField = value;
            }
        }
        
        /// <remarks/>
        public bool news_feed_hide_new_content_published {
            get {
                return this.news_feed_hide_new_content_publishedField;
            }
            set {
                this.news_feed_hide_new_content_publishedField = value;
            }
        }
        
        /// <remarks/>
        public bool news_feed_hide_new_album_published {
            get {
                return this.news_feed_hide_new_album_publishedField;
            }
            set {
                this.news_feed_hide_new_album_publishedField = value;
            }
        }
        
        /// <remarks/>
        public bool email_on_user_action {
            get {
                return this.email_on_user_actionField;
            }
            set {
                this.email_on_user_actionField = value;
            }
        }
        
        /// <remarks/>
        public bool email_on_new_content {
            get {
                return this.email_on_new_contentField;
            }
            set {
                this.email_on_new_contentField = value;
            }
        }
        
        /// <remarks/>
        public bool email_on_visitors {
            get {
                return this.email_on_visitorsField;
            }
            set {
                this.email_on_visitorsField = value;
            }
        }
        
        /// <remarks/>
        public bool email_on_help_tips {
            get {
                return this.email_on_help_tipsField;
            }
            set {
                this.email_on_help_tipsField = value;
            }
        }

        /// <remarks/>
        public bool email_on_messages {
            get {
                return this.email_on_messagesField;
            }
            set {
                this.email_on_messagesField = value;
            }
        }
        
        /// <remarks/>
        public bool email_required_for_invite {
            get {
                return this.email_required_for_inviteField;
            }
            set {
                this.email_required_for_inviteField = value;
            }
        }
        
        /// <remarks/>
        public bool montage_hide_my_albums_shared {
            get {
                return this.montage_hide_my_albums_sharedField;
            }
            set {
                this.montage_hide_my_albums_sharedField = value;
            }
        }
        
        /// <remarks/>
        public bool autocaption {
            get {
                return this.autocaptionField;
            }
            set {
                this.autocaptionField = value;
            }
        }
        
        /// <remarks/>
        public bool autocaption_from_filename {
            get {
                return this.autocaption_from_filenameField;
            }
            set {
                this.autocaption_from_filenameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> audio_clip_id {
            get {
                return this.audio_clip_idField;
            }
            set {
                this.audio_clip_idField = value;
            }
        }

        /// <remarks/>
        public bool slideshow_effects {
            get {
                return this.slideshow_effectsField;
            }
            set {
                this.slideshow_effectsField = value;
            }
        }
        
        /// <remarks/>
        public bool slideshow_include_video {
            get {
                return this.slideshow_include_videoField;
            }
            set {
                this.slideshow_include_videoField = value;
            }
        }
        
        /// <remarks/>
        public bool slideshow_loop {
            get {
                return this.slideshow_loopField;
            }
            set {
                this.slideshow_loopField = value;
            }
        }
        
        /// <remarks/>
        public double slideshow_time_per_image {
            get {
                return this.slideshow_time_per_imageField;
            }
            set {
                this.slideshow_time_per_imageField = value;
            }
        }
        
        /// <remarks/>
        public bool mobile_shared_with_friends {
            get {
                return this.mobile_shared_with_friendsField;
            }
            set {
                this.mobile_shared_with_friendsField = value;
            }
        }
        
        /// <remarks/>
        public bool mobile_shared_with_family {
            get {
                return this.mobile_shared_with_familyField;
            }
            set {
                this.mobile_shared_with_familyField = value;
            }
        }
        
        /// <remarks/>
        public bool mobile_shared_with_public {
            get {
                return this.mobile_shared_with_publicField;
            }
            set {
                this.mobile_shared_with_publicField = value;
            }
        }
        
        /// <remarks/>
        public bool auto_date {
            get {
                return this.auto_dateField;
            }
            set {
                this.auto_dateField = value;
            }
        }
        
        /// <remarks/>
        public string banned_auto_caption_strings {
            get {
                return this.banned_auto_caption_stringsField;
            }
            set {
                this.banned_auto_caption_stringsField = value;
            }
        }
        
        /// <remarks/>
        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime last_modification_time {
            get {
                return this.last_modification_timeField;
            }
            set {
                this.last_modification_timeField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserLocal : MeldatecObject {
        
        private long uidField;
        
        private long space_usedField;
        
        private System.DateTime creation_timeField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;

        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public long space_used {
            get {
                return this.space_usedField;
            }
            set {
                this.space_usedField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime creation_time {
            get {
                return this.creation_timeField;
            }
            set {
                this.creation_timeField = value;
            }
        }
        
        /// <remarks/>
        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime last_modification_time {
            get {
                return this.last_modification_timeField;
            }
            set {
                this.last_modification_timeField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserEmailAddress : MeldatecObject {
        
        private long uidField;
        
        private string email_addressField;
        
        private bool default_addressField;

        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public string email_address {
            get {
                return this.email_addressField;
            }
            set {
                this.email_addressField = value;
            }
        }
        
        /// <remarks/>
        public bool default_address {
            get {
                return this.default_addressField;
            }
            set {
                this.default_addressField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class RegisteredUserGlobal : MeldatecObject {
        
        private long uidField;
        
        private string passwordField;
        
        private string private_passwordField;
        
        private string temp_passwordField;
        
        private string mobile_passwordField;
        
        private string vanity_urlField;
        
        private int partitionField;
        
        private string custom_hostnameField;
        
        private DisabledReason disabled_reasonField;
        
        private System.Nullable<int> special_privsField;
        
        private System.DateTime creation_timeField;
        
        private long group_id_familyField;
        
        private long group_id_friendField;
        
        private long group_id_privateField;
        
        private long group_id_publicField;
        
        private long profile_idField;
        
        private long recycle_bin_idField;
        
        private long system_bin_idField;
        
        private int versionField;
        
        private RegisteredUserType typeField;
        
        private int affinity_nodeField;
        
        private bool need_update_wizardField;
        
        private bool need_password_resetField;
        
        private UserStatus statusField;
        
        private System.DateTime last_modification_timeField;
        
        private RegisteredUserEmailAddress[] email_addressesField;

        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public string password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        /// <remarks/>
        public string private_password {
            get {
                return this.private_passwordField;
            }
            set {
                this.private_passwordField = value;
            }
        }
        
        /// <remarks/>
        public string temp_password {
            get {
                return this.temp_passwordField;
            }
            set {
                this.temp_passwordField = value;
            }
        }
        
        /// <remarks/>
        public string mobile_password {
            get {
                return this.mobile_passwordField;
            }
            set {
                this.mobile_passwordField = value;
            }
        }
        
        /// <remarks/>
        public string vanity_url {
            get {
                return this.vanity_urlField;
            }
            set {
                this.vanity_urlField = value;
            }
        }
        
        /// <remarks/>
        public int partition {
            get {
                return this.partitionField;
            }
            set {
                this.partitionField = value;
            }
        }
        
        /// <remarks/>
        public string custom_hostname {
            get {
                return this.custom_hostnameField;
            }
            set {
                this.custom_hostnameField = value;
            }
        }
        
        /// <remarks/>
        public DisabledReason disabled_reason {
            get {
                return this.disabled_reasonField;
            }
            set {
                this.disabled_reasonField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> special_privs {
            get {
                return this.special_privsField;
            }
            set {
                this.special_privsField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime creation_time {
            get {
                return this.creation_timeField;
            }
            set {
                this.creation_timeField = value;
            }
        }
        
        /// <remarks/>
        public long group_id_family {
            get {
                return this.group_id_familyField;
            }
            set {
                this.group_id_familyField = value;
            }
        }
        
        /// <remarks/>
        public long group_id_friend {
            get {
                return this.group_id_friendField;
            }
            set {
                this.group_id_friendField = value;
            }
        }
        
        /// <remarks/>
        public long group_id_private {
            get {
                return this.group_id_privateField;
            }
            set {
                this.group_id_privateField = value;
            }
        }
        
        /// <remarks/>
        public long group_id_public {
            get {
                return this.group_id_publicField;
            }
            set {
                this.group_id_publicField = value;
            }
        }
        
        /// <remarks/>
        public long profile_id {
            get {
                return this.profile_idField;
            }
            set {
                this.profile_idField = value;
            }
        }
        
        /// <remarks/>
        public long recycle_bin_id {
            get {
                return this.recycle_bin_idField;
            }
            set {
                this.recycle_bin_idField = value;
            }
        }
        
        /// <remarks/>
        public long system_bin_id {
            get {
                return this.system_bin_idField;
            }
            set {
                this.system_bin_idField = value;
            }
        }
        
        /// <remarks/>
        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserType type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        /// <remarks/>
        public int affinity_node {
            get {
                return this.affinity_nodeField;
            }
            set {
                this.affinity_nodeField = value;
            }
        }
        
        /// <remarks/>
        public bool need_update_wizard {
            get {
                return this.need_update_wizardField;
            }
            set {
                this.need_update_wizardField = value;
            }
        }
        
        /// <remarks/>
        public bool need_password_reset {
            get {
                return this.need_password_resetField;
            }
            set {
                this.need_password_resetField = value;
            }
        }
        
        /// <remarks/>
        public UserStatus status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime last_modification_time {
            get {
                return this.last_modification_timeField;
            }
            set {
                this.last_modification_timeField = value;
            }
        }
        
        /// <remarks/>
        public RegisteredUserEmailAddress[] email_addresses {
            get {
                return this.email_addressesField;
            }
            set {
                this.email_addressesField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class AudioClip : MeldatecObject {
        
        private long audio_clip_idField;
        
        private string titleField;
        
        private AudioFormat formatField;
        
        private int durationField;
        
        private long uidField;
        
        private string filenameField;
        
        private string artistField;
        
        private string albumField;
        
        private string copyrightField;
        
        private AudioStatus convertedField;
        
        private long filesizeField;
        
        private string hashField;

        /// <remarks/>
        public long audio_clip_id {
            get {
                return this.audio_clip_idField;
            }
            set {
                this.audio_clip_idField = value;
            }
        }
        
        /// <remarks/>
        public string title {
            get {
                return this.titleField;
            }
            set {
                this.titleField = value;
            }
        }
        
        /// <remarks/>
        public AudioFormat format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        /// <remarks/>
        public int duration {
            get {
                return this.durationField;
            }
            set {
                this.durationField = value;
            }
        }
        
        /// <remarks/>
        public long uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
        
        /// <remarks/>
        public string filename {
            get {
                return this.filenameField;
            }
            set {
                this.filenameField = value;
            }
        }
        
        /// <remarks/>
        public string artist {
            get {
                return this.artistField;
            }
            set {
                this.artistField = value;
            }
        }
        
        /// <remarks/>
        public string album {
            get {
                return this.albumField;
            }
            set {
                this.albumField = value;
            }
        }
        
        /// <remarks/>
        public string copyright {
            get {
                return this.copyrightField;
            }
            set {
                this.copyrightField = value;
            }
        }
        
        /// <remarks/>
        public AudioStatus converted {
            get {
                return this.convertedField;
            }
            set {
                this.convertedField = value;
            }
        }
        
        /// <remarks/>
        public long filesize {
            get {
                return this.filesizeField;
            }
            set {
                this.filesizeField = value;
            }
        }
        
        /// <remarks/>
        public string hash {
            get {
                return this.hashField;
            }
            set {
                this.hashField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class StyleAttribute : MeldatecObject {
        
        private long attr_idField;
        
        private int style_idField;
        
        private int attr_keyField;
        
        private StyleAttributeType attr_typeField;
        
        private string string_valueField;
        
        private int int_valueField;

        /// <remarks/>
        public long attr_id {
            get {
                return this.attr_idField;
            }
            set {
                this.attr_idField = value;
            }
        }
        
        /// <remarks/>
        public int style_id {
            get {
                return this.style_idField;
            }
            set {
                this.style_idField = value;
            }
        }
        
        /// <remarks/>
        public int attr_key {
            get {
                return this.attr_keyField;
            }
            set {
                this.attr_keyField = value;
            }
        }
        
        /// <remarks/>
        public StyleAttributeType attr_type {
            get {
                return this.attr_typeField;
            }
            set {
                this.attr_typeField = value;
            }
        }
        
        /// <remarks/>
        public string string_value {
            get {
                return this.string_valueField;
            }
            set {
                this.string_valueField = value;
            }
        }
        
        /// <remarks/>
        public int int_value {
            get {
                return this.int_valueField;
            }
            set {
                this.int_valueField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class Style : MeldatecObject {
        
        private FontAccessor fontsField;
        
        private ColorAccessor colorsField;
        
        private SizeAccessor sizesField;
        
        private WeightAccessor weightsField;
        
        private ImageAccessor imagesField;
        
        private BoolAccessor boolsField;
        
        private StringAccessor stringsField;
        
        private int style_idField;
        
        private string simple_nameField;
        
        private string full_nameField;
        
        private string categoryField;
        
        private bool enabledField;
        
        private System.DateTime style_resources_serialized_timeField;
        
        private int versionField;
        
        private System.DateTime last_modification_timeField;
        
        private StyleAttribute[] attributesField;

        /// <remarks/>
        public FontAccessor Fonts {
            get {
                return this.fontsField;
            }
            set {
                this.fontsField = value;
            }
        }
        
        /// <remarks/>
        public ColorAccessor Colors {
            get {
                return this.colorsField;
            }
            set {
                this.colorsField = value;
            }
        }
        
        /// <remarks/>
        public SizeAccessor Sizes {
            get {
                return this.sizesField;
            }
            set {
                this.sizesField = value;
            }
        }
        
        /// <remarks/>
        public WeightAccessor Weights {
            get {
                return this.weightsField;
            }
            set {
                this.weightsField = value;
            }
        }
        
        /// <remarks/>
        public ImageAccessor Images {
            get {
                return this.imagesField;
            }
            set {
                this.imagesField = value;
            }
        }
        
        /// <remarks/>
        public BoolAccessor Bools {
            get {
                return this.boolsField;
            }
            set {
                this.boolsField = value;
            }
        }
        
        /// <remarks/>
        public StringAccessor Strings {
            get {
                return this.stringsField;
            }
            set {
                this.stringsField = value;
            }
        }
        
        /// <remarks/>
        public int style_id {
            get {
                return this.style_idField;
            }
            set {
                this.style_idField = value;
            }
        }
        
        /// <remarks/>
        public string simple_name {
            get {
                return this.simple_nameField;
            }
            set {
                this.simple_nameField = value;
            }
        }
        
        /// <remarks/>
        public string full_name {
            get {
                return this.full_nameField;
            }
            set {
                this.full_nameField = value;
            }
        }
        
        /// <remarks/>
        public string category {
            get {
                return this.categoryField;
            }
            set {
                this.categoryField = value;
            }
        }
        
        /// <remarks/>
        public bool enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime style_resources_serialized_time {
            get {
                return this.style_resources_serialized_timeField;
            }
            set {
                this.style_resources_serialized_timeField = value;
            }
        }
        
        /// <remarks/>
        public int version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime last_modification_time {
            get {
                return this.last_modification_timeField;
            }
            set {
                this.last_modification_timeField = value;
            }
        }
        
        /// <remarks/>
        public StyleAttribute[] attributes {
            get {
                return this.attributesField;
            }
            set {
                this.attributesField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3053")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dataaccessservice.meldatec.com/")]
    public partial class FontAccessor {
        /// <remarks/>
        public FontAccessor(){
        }
    }
}

#pragma warning restore 1591
