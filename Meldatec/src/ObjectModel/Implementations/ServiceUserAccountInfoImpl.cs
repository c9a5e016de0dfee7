/*
 * Holds a user's account preferences and moves them between three forms: a
 * RegisteredUserAccountInfo record, a database row, and this change-tracking object. The
 * preferences cover search visibility, news-feed publishing, email notifications, auto-dating and
 * captioning, and slideshow playback. The constructor that takes a record copies each field
 * straight from it and then calls OnConvertFrom. ConvertTo does the reverse and calls OnConvertTo,
 * and LoadFrom fills the fields from a data reader by column ordinal and calls OnLoad. All three
 * write the private fields directly, so none of them raises property-changed notifications; only
 * the public setters do, and only when the value actually differs. The ordinal in each
 * DatabaseBacking attribute is the column LoadFrom reads for that property, with UserID at column
 * 0.
 */
using System;
using Meldatec.Backend;
using Meldatec.MediaService;

namespace Meldatec.ObjectModel.Implementations
{
    //SERVICE_USER_ACCOUNT_INFO

    [Serializable]
    public class ServiceUserAccountInfoImpl : ServiceUserAccountInfo
    {
        // property storage
        private bool _Searchable;
        private bool _SearchShowName;
        private bool _SearchShowHometown;
        private bool _RelationshipsSeeGroups;
        private bool _NewsFeedRelationshipChangePublished;
        private bool _NewsFeedGroupChangePublished;
        private bool _EmailOnUserAction;
        private bool _EmailOnNewContent;
        private bool _EmailOnVisitors;
        private bool _EmailOnHelpTips;
        private bool _AutoDate;
        private bool _AutoCaption;
        /// <summary>
        /// Nullable so that a DBNull in column 13 or a null clip ID in the record is kept as null
        /// through every conversion path.
        /// </summary>
        private Nullable<long> _SlideshowAudioClipID;
        private bool _SlideshowEffects;
        private bool _SlideshowIncludeVideo;
        private bool _SlideshowLoop;
        private double _SlideshowTimePerImage;
        /// <summary>
        /// May be null: LoadFrom stores null when column 18 is DBNull, and both conversions pass
        /// null through unchanged.
        /// </summary>
        private string _BannedAutoCaptionStrings;
        /// <summary>
        /// Also reached through InternalVersion, which reads and writes it via the Version property
        /// rather than directly.
        /// </summary>
        private int _Version;
        private bool _NewsFeedHideNewAlbumPublished;
        private bool _AutoCaptionFromFilename;
        private long _UserID;


        /// <summary>
        /// Leaves every field at its default (false, 0 or null) and DataCache unassigned; LoadFrom
        /// or the setters can fill the values afterwards.
        /// </summary>
        public ServiceUserAccountInfoImpl() : base() { }

        /// <summary>
        /// Stores the cache only; the fields keep their defaults until LoadFrom or the setters
        /// assign them.
        /// </summary>
        public ServiceUserAccountInfoImpl(DataCache dataCache)
        {
            DataCache = dataCache;
        }

        /// <summary>
        /// Fills the backing fields directly from the record, so no change notifications fire while
        /// the object is being built.
        /// </summary>
        public ServiceUserAccountInfoImpl(DataCache dataCache, RegisteredUserAccountInfo source)
        {
            DataCache = dataCache;

            // If a record value cannot convert to the field's type, the cast throws and the
            // constructor fails before OnConvertFrom runs; no default is substituted.
            this._Searchable = (bool)source.searchable;
            this._SearchShowName = (bool)source.search_show_name;
            this._SearchShowHometown = (bool)source.search_show_hometown;
            this._RelationshipsSeeGroups = (bool)source.relationships_see_groups;
            this._NewsFeedRelationshipChangePublished = (bool)source.news_feed_relationship_change_published;
            this._NewsFeedGroupChangePublished = (bool)source.news_feed_group_change_published;
            this._EmailOnUserAction = (bool)source.email_on_user_action;
            this._EmailOnNewContent = (bool)source.email_on_new_content;
            this._EmailOnVisitors = (bool)source.email_on_visitors;
            this._EmailOnHelpTips = (bool)source.email_on_help_tips;
            this._AutoDate = (bool)source.auto_date;
            this._AutoCaption = (bool)source.autocaption;
            // Copied without a cast so a null clip ID stays null; banned_auto_caption_strings
            // below is copied the same way.
            this._SlideshowAudioClipID = source.audio_clip_id;
            this._SlideshowEffects = (bool)source.slideshow_effects;
            this._SlideshowIncludeVideo = (bool)source.slideshow_include_video;
            this._SlideshowLoop = (bool)source.slideshow_loop;
            this._SlideshowTimePerImage = (double)source.slideshow_time_per_image;
            this._BannedAutoCaptionStrings = source.banned_auto_caption_strings;
            this._Version = (int)source.version;
            this._NewsFeedHideNewAlbumPublished = (bool)source.news_feed_hide_new_album_published;
            this._AutoCaptionFromFilename = (bool)source.autocaption_from_filename;
            this._UserID = (long)source.uid;

            // The hook runs only after every field has been assigned, so it always sees a fully
            // populated object.
            OnConvertFrom(source); // in case we need to do something when the fields are first set (not triggered by other setters).
        }

        /// <summary>
        /// The first argument is the column ordinal LoadFrom reads for this property, here 1, and
        /// the second is the column's type. Keep the attribute and LoadFrom in step when adding or
        /// reordering columns.
        /// </summary>
        [DatabaseBacking(1, typeof(bool))]
        public override bool Searchable
        {
            get { return _Searchable; }
            // Every setter in this class follows the same pattern: return early on an equal value,
            // keep the old value, store the new one, then report the name and both values.
            // Assigning the same value twice therefore raises at most one notification.
            set {
                if (_Searchable == value) return; // bail if there's no change
                bool oldValue = _Searchable;
                _Searchable = value;
                // Raised after the field is updated, so a handler that reads the property back
                // sees the new value.
                RaisePropertyChanged("Searchable", oldValue, value, false);
            }
        }

        [DatabaseBacking(2, typeof(bool))]
        public override bool SearchShowName
        {
            get { return _SearchShowName; }
            set {
                if (_SearchShowName == value) return; // bail if there's no change
                bool oldValue = _SearchShowName;
                _SearchShowName = value;
                RaisePropertyChanged("SearchShowName", oldValue, value, false);
            }
        }

        [DatabaseBacking(3, typeof(bool))]
        public override bool SearchShowHometown
        {
            get { return _SearchShowHometown; }
            set {
                if (_SearchShowHometown == value) return; // bail if there's no change
                bool oldValue = _SearchShowHometown;
                _SearchShowHometown = value;
                RaisePropertyChanged("SearchShowHometown", oldValue, value, false);
            }
        }
  
        [DatabaseBacking(4, typeof(bool))]
        public override bool RelationshipsSeeGroups
        {
            get { return _RelationshipsSeeGroups; }
            set {
                if (_RelationshipsSeeGroups == value) return; // bail if there's no change
                bool oldValue = _RelationshipsSeeGroups;
                _RelationshipsSeeGroups = value;
                RaisePropertyChanged("RelationshipsSeeGroups", oldValue, value, false);
            }
        }

        [DatabaseBacking(5, typeof(bool))]
        public override bool NewsFeedRelationshipChangePublished
        {
            get { return _NewsFeedRelationshipChangePublished; }
            set {
                if (_NewsFeedRelationshipChangePublished == value) return; // bail if there's no change
                bool oldValue = _NewsFeedRelationshipChangePublished;
                _NewsFeedRelationshipChangePublished = value;
                RaisePropertyChanged("NewsFeedRelationshipChangePublished", oldValue, value, false);
            }
        }

        [DatabaseBacking(6, typeof(bool))]
        public override bool NewsFeedGroupChangePublished
        {
            get { return _NewsFeedGroupChangePublished; }
            set {
                if (_NewsFeedGroupChangePublished == value) return; // bail if there's no change
                bool oldValue = _NewsFeedGroupChangePublished;
                _NewsFeedGroupChangePublished = value;
                RaisePropertyChanged("NewsFeedGroupChangePublished", oldValue, value, false);
            }
        }

        [DatabaseBacking(7, typeof(bool))]
        public override bool EmailOnUserAction
        {
            get { return _EmailOnUserAction; }
            set {
                if (_EmailOnUserAction == value) return; // bail if there's no change
                bool oldValue = _EmailOnUserAction;
                _EmailOnUserAction = value;
                RaisePropertyChanged("EmailOnUserAction", oldValue, value, false);
            }
        }

        [DatabaseBacking(8, typeof(bool))]
        public override bool EmailOnNewContent
        {
            get { return _EmailOnNewContent; }
            set {
                if (_EmailOnNewContent == value) return; // bail if there's no change
                bool oldValue = _EmailOnNewContent;
                _EmailOnNewContent = value;
                RaisePropertyChanged("EmailOnNewContent", oldValue, value, false);
            }
        }

        [DatabaseBacking(9, typeof(bool))]
        public override bool EmailOnVisitors
        {
            get { return _EmailOnVisitors; }
            set {
                if (_EmailOnVisitors == value) return; // bail if there's no change
                bool oldValue = _EmailOnVisitors;
                _EmailOnVisitors = value;
                RaisePropertyChanged("EmailOnVisitors", oldValue, value, false);
            }
        }

        [DatabaseBacking(10, typeof(bool))]
        public override bool EmailOnHelpTips
        {
            get { return _EmailOnHelpTips; }
            set {
                if (_EmailOnHelpTips == value) return; // bail if there's no change
                bool oldValue = _EmailOnHelpTips;
                _EmailOnHelpTips = value;
                RaisePropertyChanged("EmailOnHelpTips", oldValue, value, false);
            }
        }

        [DatabaseBacking(11, typeof(bool))]
        public override bool AutoDate
        {
            get { return _AutoDate; }
            set {
                if (_AutoDate == value) return; // bail if there's no change
                bool oldValue = _AutoDate;
                _AutoDate = value;
                RaisePropertyChanged("AutoDate", oldValue, value, false);
            }
        }

        [DatabaseBacking(12, typeof(bool))]
        public override bool AutoCaption
        {
            get { return _AutoCaption; }
            set {
                if (_AutoCaption == value) return; // bail if there's no change
                bool oldValue = _AutoCaption;
                _AutoCaption = value;
                RaisePropertyChanged("AutoCaption", oldValue, value, false);
            }
        }

        /// <summary>
        /// The attribute declares long although the property is Nullable&lt;long&gt;; null is
        /// handled by the DBNull check on column 13 in LoadFrom.
        /// </summary>
        [DatabaseBacking(13, typeof(long))]
        public override Nullable<long> SlideshowAudioClipID
        {
            get { return _SlideshowAudioClipID; }
            set {
                // Nullable comparison: null against null counts as equal and is skipped, while
                // null against any number, including 0, counts as a change and raises a
                // notification.
                if (_SlideshowAudioClipID == value) return; // bail if there's no change
                Nullable<long> oldValue = _SlideshowAudioClipID;
                _SlideshowAudioClipID = value;
                RaisePropertyChanged("SlideshowAudioClipID", oldValue, value, false);
            }
        }

        [DatabaseBacking(14, typeof(bool))]
        public override bool SlideshowEffects
        {
            get { return _SlideshowEffects; }
            set {
                if (_SlideshowEffects == value) return; // bail if there's no change
                bool oldValue = _SlideshowEffects;
                _SlideshowEffects = value;
                RaisePropertyChanged("SlideshowEffects", oldValue, value, false);
            }
        }

        [DatabaseBacking(15, typeof(bool))]
        public override bool SlideshowIncludeVideo
        {
            get { return _SlideshowIncludeVideo; }
            set {
                if (_SlideshowIncludeVideo == value) return; // bail if there's no change
                bool oldValue = _SlideshowIncludeVideo;
                _SlideshowIncludeVideo = value;
                RaisePropertyChanged("SlideshowIncludeVideo", oldValue, value, false);
            }
        }

        [DatabaseBacking(16, typeof(bool))]
        public override bool SlideshowLoop
        {
            get { return _SlideshowLoop; }
            set {
                if (_SlideshowLoop == value) return; // bail if there's no change
                bool oldValue = _SlideshowLoop;
                _SlideshowLoop = value;
                RaisePropertyChanged("SlideshowLoop", oldValue, value, false);
            }
        }

        [DatabaseBacking(17, typeof(double))]
        public override double SlideshowTimePerImage
        {
            get { return _SlideshowTimePerImage; }
            set {
                // Exact double comparison: setting 2.0 over 2.0 is skipped, but 2.0 against
                // 2.0000001 counts as a change.
                if (_SlideshowTimePerImage == value) return; // bail if there's no change
                double oldValue = _SlideshowTimePerImage;
                _SlideshowTimePerImage = value;
                RaisePropertyChanged("SlideshowTimePerImage", oldValue, value, false);
            }
        }

        [DatabaseBacking(18, typeof(string))]
        public override string BannedAutoCaptionStrings
        {
            get { return _BannedAutoCaptionStrings; }
            set {
                // String == compares contents, so assigning an equal string from another instance
                // raises nothing; null against an empty string counts as a change.
                if (_BannedAutoCaptionStrings == value) return; // bail if there's no change
                string oldValue = _BannedAutoCaptionStrings;
                _BannedAutoCaptionStrings = value;
                RaisePropertyChanged("BannedAutoCaptionStrings", oldValue, value, false);
            }
        }

        [DatabaseBacking(19, typeof(int))]
        public override int Version
        {
            get { return _Version; }
            set {
                if (_Version == value) return; // bail if there's no change
                int oldValue = _Version;
                _Version = value;
                RaisePropertyChanged("Version", oldValue, value, false);
            }
        }

        [DatabaseBacking(20, typeof(bool))]
        public override bool NewsFeedHideNewAlbumPublished
        {
            get { return _NewsFeedHideNewAlbumPublished; }
            set {
                if (_NewsFeedHideNewAlbumPublished == value) return; // bail if there's no change
                bool oldValue = _NewsFeedHideNewAlbumPublished;
                _NewsFeedHideNewAlbumPublished = value;
                RaisePropertyChanged("NewsFeedHideNewAlbumPublished", oldValue, value, false);
            }
        }

        [DatabaseBacking(21, typeof(bool))]
        public override bool AutoCaptionFromFilename
        {
            get { return _AutoCaptionFromFilename; }
            set {
                if (_AutoCaptionFromFilename == value) return; // bail if there's no change
                bool oldValue = _AutoCaptionFromFilename;
                _AutoCaptionFromFilename = value;
                RaisePropertyChanged("AutoCaptionFromFilename", oldValue, value, false);
            }
        }

        /// <summary>
        /// Column 0, the first column of the row, even though UserID is the last field handled in
        /// each conversion path.
        /// </summary>
        [DatabaseBacking(0, typeof(long))]
        public override long UserID
        {
            get { return _UserID; }
            set {
                if (_UserID == value) return; // bail if there's no change
                long oldValue = _UserID;
                _UserID = value;
                RaisePropertyChanged("UserID", oldValue, value, false);
            }
        }

        // overrides

        public override int InternalVersion
        {
            // Goes through the Version property, so writing InternalVersion raises a change named
            // "Version" and skips it when the value is unchanged.
            get { return Version; }
            set { Version = value; }
        }

        // public overrides

        public override RegisteredUserAccountInfo ConvertTo(DataCache dataCache)
        {
            // Replaces this object's DataCache with the one passed in before building the record,
            // as a side effect of converting.
            DataCache = dataCache;
            RegisteredUserAccountInfo target = new RegisteredUserAccountInfo();

            target.searchable = _Searchable;
            target.search_show_name = _SearchShowName;
            target.search_show_hometown = _SearchShowHometown;
            target.relationships_see_groups = _RelationshipsSeeGroups;
            target.news_feed_relationship_change_published = _NewsFeedRelationshipChangePublished;
            target.news_feed_group_change_published = _NewsFeedGroupChangePublished;
            target.email_on_user_action = _EmailOnUserAction;
            target.email_on_new_content = _EmailOnNewContent;
            target.email_on_visitors = _EmailOnVisitors;
            target.email_on_help_tips = _EmailOnHelpTips;
            target.auto_date = _AutoDate;
            target.autocaption = _AutoCaption;
            target.audio_clip_id = _SlideshowAudioClipID;
            target.slideshow_effects = _SlideshowEffects;
            target.slideshow_include_video = _SlideshowIncludeVideo;
            target.slideshow_loop = _SlideshowLoop;
            target.slideshow_time_per_image = (double)_SlideshowTimePerImage;
            target.banned_auto_caption_strings = _BannedAutoCaptionStrings;
            target.version = _Version;
            target.news_feed_hide_new_album_published = _NewsFeedHideNewAlbumPublished;
            target.autocaption_from_filename = _AutoCaptionFromFilename;
            target.uid = _UserID;

            // Runs after every target field is set, so the hook can read or adjust the finished
            // record before it is returned.
            OnConvertTo(target); // in case we need to do something when converting (not triggered by other getters).
            return target;
        }

        public override bool LoadFrom(System.Data.IDataReader reader)
        {
#pragma warning disable 0168
            // Reads by ordinal, so the query must return columns in the order given by the
            // DatabaseBacking attributes. Fields are overwritten directly without comparison or
            // notification.
            _Searchable = reader.GetBoolean(1);
            _SearchShowName = reader.GetBoolean(2);
            _SearchShowHometown = reader.GetBoolean(3);
            _RelationshipsSeeGroups = reader.GetBoolean(4);
            _NewsFeedRelationshipChangePublished = reader.GetBoolean(5);
            _NewsFeedGroupChangePublished = reader.GetBoolean(6);
            _EmailOnUserAction = reader.GetBoolean(7);
            _EmailOnNewContent = reader.GetBoolean(8);
            _EmailOnVisitors = reader.GetBoolean(9);
            _EmailOnHelpTips = reader.GetBoolean(10);
            _AutoDate = reader.GetBoolean(11);
            _AutoCaption = reader.GetBoolean(12);
            // Only columns 13 and 18 are checked for DBNull. The other columns are read with typed
            // getters, so they are expected to hold non-null values.
            _SlideshowAudioClipID = reader.IsDBNull(13) ? (Nullable<long>)null : (Nullable<long>)reader.GetInt64(13);
            _SlideshowEffects = reader.GetBoolean(14);
            _SlideshowIncludeVideo = reader.GetBoolean(15);
            _SlideshowLoop = reader.GetBoolean(16);
            _SlideshowTimePerImage = reader.GetDouble(17);
            _BannedAutoCaptionStrings = reader.IsDBNull(18) ? (string)null : (string)reader.GetValue(18);
            _Version = reader.GetInt32(19);
            _NewsFeedHideNewAlbumPublished = reader.GetBoolean(20);
            _AutoCaptionFromFilename = reader.GetBoolean(21);
            // Read last although it is column 0; access by ordinal means the order of these calls
            // does not change which values are read.
            _UserID = reader.GetInt64(0);
#pragma warning restore 0168
            // OnLoad runs once every field holds the row's values; the method returns true
            // whenever none of the reads throws.
            OnLoad();
            return true;
        }

        /// <summary>
        /// With maxDepth zero or negative it returns true without calling the hook. Otherwise it
        /// calls OnReadRelations once and also returns true, so maxDepth only decides whether the
        /// hook runs.
        /// </summary>
        public override bool ReadRelations(DataConnection dc, int maxDepth)
        { if (maxDepth <= 0) return true; // bail if we've gone too far

            OnReadRelations(dc);
            return true;
        }
    }
}
