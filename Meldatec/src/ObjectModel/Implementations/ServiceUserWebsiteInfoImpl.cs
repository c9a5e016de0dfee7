/*
 * Holds a user's website settings and converts them between a RegisteredUserWebsiteInfo record, a
 * database row and this change-tracking object. The settings are title, description, header text,
 * ordering flags, interaction model, style, lead image mode, and comment and GPS flags. The
 * record-taking constructor and LoadFrom write the private fields directly, without notifications.
 * Each public setter raises a property change only when the new value differs. LoadFrom reads each
 * field from the ordinal in its DatabaseBacking attribute, where DisableGPS sits at 11 and Version
 * at 10, and ConvertTo copies the fields back into a new record, narrowing StyleID from long to
 * int.
 */
using System;
using Meldatec.Backend;
using Meldatec.MediaService;

namespace Meldatec.ObjectModel.Implementations
{
    //SERVICE_USER_WEBSITE_INFO

    [Serializable]
    public class ServiceUserWebsiteInfoImpl : ServiceUserWebsiteInfo
    {
        // property storage
        private string _Title;
        private string _Description;
        private string _TimelessHeader;
        private bool _TimelessFirst;
        private bool _ReverseChronological;
        private int _InteractionModelID;
        private long _StyleID;
        private FeaturedImageMode _LeadImageMode;
        private bool _AllowComments;
        private bool _DisableGPS;
        private int _Version;
        private long _UserID;


        /// <summary>
        /// Leaves every field at its default (null, false or 0) and DataCache unassigned until
        /// LoadFrom or the setters fill them.
        /// </summary>
        public ServiceUserWebsiteInfoImpl() : base() { }

        /// <summary>
        /// Stores the cache only; the fields keep their defaults.
        /// </summary>
        public ServiceUserWebsiteInfoImpl(DataCache dataCache)
        {
            DataCache = dataCache;
        }

        /// <summary>
        /// Copies the record straight into the backing fields, so no property-changed notifications
        /// fire during construction, and no hook runs afterwards.
        /// </summary>
        public ServiceUserWebsiteInfoImpl(DataCache dataCache, RegisteredUserWebsiteInfo source)
        {
            DataCache = dataCache;

            this._Title = source.title;
            this._Description = source.descr;
            this._TimelessHeader = source.timeless_header;
            this._TimelessFirst = (bool)source.timeless_first;
            this._ReverseChronological = (bool)source.reverse_chron;
            this._InteractionModelID = (int)source.interaction_model;
            this._StyleID = (long)source.style;
            // A plain enum cast performs no range check, so a numeric value with no named
            // FeaturedImageMode member is stored as it is.
            this._LeadImageMode = (FeaturedImageMode)source.lead_image_mode;
            this._AllowComments = (bool)source.allow_comments;
            this._DisableGPS = (bool)source.disable_gps;
            this._Version = (int)source.version;
            this._UserID = (long)source.uid;
        }

        [DatabaseBacking(1, typeof(string))]
        public override string Title
        {
            get { return _Title; }
            set {
                // String == compares contents, so an equal title held in a different string
                // instance raises no change; null against an empty string does.
                if (_Title == value) return; // bail if there's no change
                string oldValue = _Title;
                _Title = value;
                RaisePropertyChanged("Title", oldValue, value, false);
            }
        }

        [DatabaseBacking(2, typeof(string))]
        public override string Description
        {
            get { return _Description; }
            set {
                if (_Description == value) return; // bail if there's no change
                string oldValue = _Description;
                _Description = value;
                RaisePropertyChanged("Description", oldValue, value, false);
            }
        }

        [DatabaseBacking(3, typeof(string))]
        public override string TimelessHeader
        {
            get { return _TimelessHeader; }
            set {
                if (_TimelessHeader == value) return; // bail if there's no change
                string oldValue = _TimelessHeader;
                _TimelessHeader = value;
                RaisePropertyChanged("TimelessHeader", oldValue, value, false);
            }
        }

        [DatabaseBacking(4, typeof(bool))]
        public override bool TimelessFirst
        {
            get { return _TimelessFirst; }
            set {
                if (_TimelessFirst == value) return; // bail if there's no change
                bool oldValue = _TimelessFirst;
                _TimelessFirst = value;
                RaisePropertyChanged("TimelessFirst", oldValue, value, false);
            }
        }

        [DatabaseBacking(5, typeof(bool))]
        public override bool ReverseChronological
        {
            get { return _ReverseChronological; }
            set {
                if (_ReverseChronological == value) return; // bail if there's no change
                bool oldValue = _ReverseChronological;
                _ReverseChronological = value;
                RaisePropertyChanged("ReverseChronological", oldValue, value, false);
            }
        }

        [DatabaseBacking(6, typeof(int))]
        public override int InteractionModelID
        {
            get { return _InteractionModelID; }
            set {
                if (_InteractionModelID == value) return; // bail if there's no change
                int oldValue = _InteractionModelID;
                _InteractionModelID = value;
                RaisePropertyChanged("InteractionModelID", oldValue, value, false);
            }
        }

        [DatabaseBacking(7, typeof(long))]
        public override long StyleID
        {
            get { return _StyleID; }
            set {
                if (_StyleID == value) return; // bail if there's no change
                long oldValue = _StyleID;
                _StyleID = value;
                RaisePropertyChanged("StyleID", oldValue, value, false);
            }
        }

        /// <summary>
        /// The column is a byte: LoadFrom reads it with GetByte and casts it to FeaturedImageMode,
        /// so stored values must fall within 0 to 255.
        /// </summary>
        [DatabaseBacking(8, typeof(byte))]
        public override FeaturedImageMode LeadImageMode
        {
            get { return _LeadImageMode; }
            set {
                if (_LeadImageMode == value) return; // bail if there's no change
                FeaturedImageMode oldValue = _LeadImageMode;
                _LeadImageMode = value;
                RaisePropertyChanged("LeadImageMode", oldValue, value, false);
            }
        }

        [DatabaseBacking(9, typeof(bool))]
        public override bool AllowComments
        {
            get { return _AllowComments; }
            set {
                if (_AllowComments == value) return; // bail if there's no change
                bool oldValue = _AllowComments;
                _AllowComments = value;
                RaisePropertyChanged("AllowComments", oldValue, value, false);
            }
        }

        /// <summary>
        /// Column 11 although DisableGPS is declared before Version, which is column 10; the
        /// ordinal, not the declaration order, decides which column LoadFrom reads.
        /// </summary>
        [DatabaseBacking(11, typeof(bool))]
        public override bool DisableGPS
        {
            get { return _DisableGPS; }
            set
            {
                if (_DisableGPS == value) return; // bail if there's no change
                bool oldValue = _DisableGPS;
                _DisableGPS = value;
                RaisePropertyChanged("DisableGPS", oldValue, value, false);
            }
        }

        [DatabaseBacking(10, typeof(int))]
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
            // "Version" and skips equal values.
            get { return Version; }
            set { Version = value; }
        }


        // public overrides

        public override RegisteredUserWebsiteInfo ConvertTo(DataCache dataCache)
        {
            // Replaces this object's DataCache with the one passed in before building the record.
            DataCache = dataCache;
            RegisteredUserWebsiteInfo target = new RegisteredUserWebsiteInfo();

            target.title = _Title;
            target.descr = _Description;
            target.timeless_header = _TimelessHeader;
            target.timeless_first = _TimelessFirst;
            target.reverse_chron = _ReverseChronological;
            target.interaction_model = _InteractionModelID;
            // Narrowed from long to int. In an unchecked context a value above Int32.MaxValue
            // wraps, for example 2147483648 becomes -2147483648, so only IDs within int range come
            // back unchanged.
            target.style = (int)_StyleID;
            target.lead_image_mode = _LeadImageMode;
            target.allow_comments = _AllowComments;
            target.disable_gps = _DisableGPS;
            target.version = _Version;
            target.uid = _UserID;

            return target;
        }

        public override bool LoadFrom(System.Data.IDataReader reader)
        {
#pragma warning disable 0168
            // Text columns 1 to 3 become null on DBNull. The remaining columns are read with typed
            // getters and are expected to be non-null.
            _Title = reader.IsDBNull(1) ? (string)null : (string)reader.GetValue(1);
            _Description = reader.IsDBNull(2) ? (string)null : (string)reader.GetValue(2);
            _TimelessHeader = reader.IsDBNull(3) ? (string)null : (string)reader.GetValue(3);
            _TimelessFirst = reader.GetBoolean(4);
            _ReverseChronological = reader.GetBoolean(5);
            _InteractionModelID = reader.GetInt32(6);
            _StyleID = reader.GetInt64(7);
            // The byte is cast to the enum without validation, matching the byte column type
            // declared on LeadImageMode.
            _LeadImageMode = (FeaturedImageMode)reader.GetByte(8);
            _AllowComments = reader.GetBoolean(9);
            // Reads column 11 here and column 10 on the next line, following the attribute
            // ordinals of DisableGPS and Version rather than ascending order.
            _DisableGPS = reader.GetBoolean(11);
            _Version = reader.GetInt32(10);
            _UserID = reader.GetInt64(0);
#pragma warning restore 0168
            // OnLoad runs after all fields hold the row's values; the method returns true whenever
            // none of the reads throws.
            OnLoad();
            return true;
        }

        /// <summary>
        /// With maxDepth zero or negative it returns true at once. Otherwise it calls
        /// OnReadRelations once and returns true; maxDepth is not passed to the hook.
        /// </summary>
        public override bool ReadRelations(DataConnection dc, int maxDepth)
        { if (maxDepth <= 0) return true; // bail if we've gone too far

            OnReadRelations(dc);
            return true;
        }
    }
}
