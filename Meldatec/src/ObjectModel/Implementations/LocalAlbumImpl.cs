/*
 * Converts one album between three forms: the service's Album object, a database row read through
 * IDataReader, and this object, which reports its own changes. The Album constructor and ConvertTo
 * copy the shared fields in each direction, and each ends by calling OnConvertFrom or OnConvertTo.
 * LoadFrom fills every database-backed field straight from the reader, and the ordinal in each
 * DatabaseBacking attribute is the column index it reads for that property. ReadRelations then
 * loads group IDs and child sections through a DataConnection. Property setters skip unchanged
 * values and otherwise pass the name, old value and new value to RaisePropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Meldatec.MediaService;
using MeldatecUtilities;

namespace Meldatec.ObjectModel.Implementations
{
    [Serializable]
    public class LocalAlbumImpl : LocalAlbum
    {
        /// <summary>
        /// Leaves DataCache unset. ReadRelations calls DataCache.GetObjects for sections, so a
        /// cache must be assigned first, for example through the other constructors or ConvertTo.
        /// </summary>
        public LocalAlbumImpl()
        {
        }

        public LocalAlbumImpl(Backend.DataCache dataCache)
        {
            DataCache = dataCache;
        }

        /// <summary>
        /// Copies each Album field that has a local counterpart. LocalOrder, the three group flags,
        /// Groups, IsPresent and UniqueID have none, so they keep their defaults (null, false or 0)
        /// until LoadFrom or a setter fills them. Fields are written directly, so construction
        /// raises no change events.
        /// </summary>
        public LocalAlbumImpl(Backend.DataCache dataCache, Album source)
        {
            DataCache = dataCache;
            _ServiceID = source.album_id;
            _Name = source.name;
            _Description = source.descr;
            _AlbumType = source.album_type;
            _StartDate = source.start_date;
            _EndDate = source.end_date;
            _CreationDate = source.creation_date;
            _SectionOrder = source.section_order;
            _InteractionModelID = source.interaction_model;
            _StyleID = source.style;
            _AutoDate = source.auto_date;
            _SlideshowAudioClipID = source.slideshow_audio_clip_id;
            _SlideshowEffects = source.slideshow_effects;
            _SlideshowIncludeVideo = source.slideshow_include_video;
            _SlideshowLoop = source.slideshow_loop;
            _SlideshowTimePerImage = source.slideshow_time_per_image;
            // Without a lead image id, _LeadImage stays null. With one, only the service ID is
            // known, so the reference is built from that ID alone.
            if (source.lead_image_id.HasValue)
            {
                _LeadImage = Backend.ServiceReference.FromServiceID<LocalImage>(source.lead_image_id.Value);
            }
            _SystemPassword = source.system_password;
            _ShmotificationList = source.shmodifications_list;
            _HideDownloadFullSize = source.hide_dl_fullsize;
            _HideOrderPrints = source.hide_order_prints;
            _DeletedDate = source.deleted_date;
            _DisableGPS = source.disable_gps;
            _Version = source.version;
            // Runs after every field is assigned, so the hook sees the finished object.
            this.OnConvertFrom(source);
        }

        private string _Name;
        /// <summary>
        /// Every property here follows the same setter pattern. It returns early on an equal value,
        /// otherwise it stores the value and raises a change with the old and new value. Setting
        /// the same value twice therefore raises only one notification.
        /// </summary>
        [Backend.DatabaseBacking(2,typeof(string))]
        public override string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                if (_Name == value) return;
                string oldValue = _Name;
                _Name = value;
                this.RaisePropertyChanged("Name", oldValue, value);
            }
        }

        private string _Description;
        [Backend.DatabaseBacking(3,typeof(string))]
        public override string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                if (_Description == value) return;
                string oldValue = _Description;
                _Description = value;
                this.RaisePropertyChanged("Description", oldValue, value);
            }
        }

        private AlbumType _AlbumType;
        /// <summary>
        /// Stored as a byte column. LoadFrom reads it with GetByte and casts it back to AlbumType.
        /// </summary>
        [Backend.DatabaseBacking(4,typeof(byte))]
        public override AlbumType AlbumType
        {
            get
            {
                return _AlbumType;
            }
            set
            {
                if (_AlbumType == value) return;
                AlbumType oldValue = _AlbumType;
                _AlbumType = value;
                this.RaisePropertyChanged("AlbumType", oldValue, value);
            }
        }

        private DateTime _StartDate;
        [Backend.DatabaseBacking(5,typeof(DateTime))]
        public override DateTime StartDate
        {
            get
            {
                return _StartDate;
            }
            set
            {
                if (_StartDate == value) return;
                DateTime oldValue = _StartDate;
                _StartDate = value;
                this.RaisePropertyChanged("StartDate", oldValue, value);
            }
        }

        private DateTime _EndDate;
        [Backend.DatabaseBacking(6,typeof(DateTime))]
        public override DateTime EndDate
        {
            get
            {
                return _EndDate;
            }
            set
            {
                if (_EndDate == value) return;
                DateTime oldValue = _EndDate;
                _EndDate = value;
                this.RaisePropertyChanged("EndDate", oldValue, value);
            }
        }

        private DateTime _CreationDate;
        [Backend.DatabaseBacking(7,typeof(DateTime))]
        public override DateTime CreationDate
        {
            get
            {
                return _CreationDate;
            }
            set
            {
                if (_CreationDate == value) return;
                DateTime oldValue = _CreationDate;
                _CreationDate = value;
                this.RaisePropertyChanged("CreationDate", oldValue, value);
            }
        }

        private string _SectionOrder;
        [Backend.DatabaseBacking(8,typeof(string))]
        public override string SectionOrder
        {
            get
            {
                return _SectionOrder;
            }
            set
            {
                if (_SectionOrder == value) return;
                string oldValue = _SectionOrder;
                _SectionOrder = value;
                this.RaisePropertyChanged("SectionOrder", oldValue, value);
            }
        }

        private string _LocalOrder;
        /// <summary>
        /// Has no Album counterpart, so it is never sent to or taken from the service.
        /// ReadRelations passes it to OrderRelation to order the loaded sections by UniqueID.
        /// </summary>
        [Backend.DatabaseBacking(9,typeof(string))]
        public override string LocalOrder
        {
            get
            {
                return _LocalOrder;
            }
            set
            {
                if (_LocalOrder == value) return;
                string oldValue = _LocalOrder;
                _LocalOrder = value;
                this.RaisePropertyChanged("LocalOrder", oldValue, value);
            }
        }

        private int _InteractionModelID;
        [Backend.DatabaseBacking(10,typeof(int))]
        public override int InteractionModelID
        {
            get
            {
                return _InteractionModelID;
            }
            set
            {
                if (_InteractionModelID == value) return;
                int oldValue = _InteractionModelID;
                _InteractionModelID = value;
                this.RaisePropertyChanged("InteractionModelID", oldValue, value);
            }
        }

        private long? _StyleID;
        /// <summary>
        /// A nullable value needs both checks. Null and 0 share a GetValueOrDefault of 0 but differ
        /// in HasValue, so changing null to 0 still raises a change.
        /// </summary>
        [Backend.DatabaseBacking(11,typeof(long))]
        public override long? StyleID
        {
            get
            {
                return _StyleID;
            }
            set
            {
                if ((_StyleID.GetValueOrDefault() == value.GetValueOrDefault()) && (_StyleID.HasValue == value.HasValue)) return;
                long? oldValue = _StyleID;
                _StyleID = value;
                this.RaisePropertyChanged("StyleID", oldValue, value);
            }
        }

        private bool _AutoDate;
        [Backend.DatabaseBacking(12,typeof(bool))]
        public override bool AutoDate
        {
            get
            {
                return _AutoDate;
            }
            set
            {
                if (_AutoDate == value) return;
                bool oldValue = _AutoDate;
                _AutoDate = value;
                this.RaisePropertyChanged("AutoDate", oldValue, value);
            }
        }

        private long? _SlideshowAudioClipID;
        [Backend.DatabaseBacking(13,typeof(long))]
        public override long? SlideshowAudioClipID
        {
            get
            {
                return _SlideshowAudioClipID;
            }
            set
            {
                if ((_SlideshowAudioClipID.GetValueOrDefault() == value.GetValueOrDefault()) && (_SlideshowAudioClipID.HasValue == value.HasValue)) return;
                long? oldValue = _SlideshowAudioClipID;
                _SlideshowAudioClipID = value;
                this.RaisePropertyChanged("SlideshowAudioClipID", oldValue, value);
            }
        }

        private bool _SlideshowEffects;
        [Backend.DatabaseBacking(14, typeof(bool))]
        public override bool SlideshowEffects
        {
            get
            {
                return _SlideshowEffects;
            }
            set
            {
                if (_SlideshowEffects == value) return;
                bool oldValue = _SlideshowEffects;
                _SlideshowEffects = value;
                this.RaisePropertyChanged("SlideshowEffects", oldValue, value);
            }
        }

        private bool _SlideshowIncludeVideo;
        [Backend.DatabaseBacking(15, typeof(bool))]
        public override bool SlideshowIncludeVideo
        {
            get
            {
                return _SlideshowIncludeVideo;
            }
            set
            {
                if (_SlideshowIncludeVideo == value) return;
                bool oldValue = _SlideshowIncludeVideo;
                _SlideshowIncludeVideo = value;
                this.RaisePropertyChanged("SlideshowIncludeVideo", oldValue, value);
            }
        }

        private bool _SlideshowLoop;
        [Backend.DatabaseBacking(16, typeof(bool))]
        public override bool SlideshowLoop
        {
            get
            {
                return _SlideshowLoop;
            }
            set
            {
                if (_SlideshowLoop == value) return;
                bool oldValue = _SlideshowLoop;
                _SlideshowLoop = value;
                this.RaisePropertyChanged("SlideshowLoop", oldValue, value);
            }
        }

        private double _SlideshowTimePerImage;
        [Backend.DatabaseBacking(17,typeof(double))]
        public override double SlideshowTimePerImage
        {
            get
            {
                return _SlideshowTimePerImage;
            }
            set
            {
                if (_SlideshowTimePerImage == value) return;
                double oldValue = _SlideshowTimePerImage;
                _SlideshowTimePerImage = value;
                this.RaisePropertyChanged("SlideshowTimePerImage", oldValue, value);
            }
        }

        private Backend.ServiceReference _LeadImage;
        /// <summary>
        /// The only property backed by two columns. LoadFrom reads both 18 and 19 to build this
        /// reference.
        /// </summary>
        [Backend.DatabaseBacking(18,typeof(long))]
        public override Backend.ServiceReference LeadImage
        {
            get
            {
                return _LeadImage;
            }
            set
            {
                // Compares references, not contents. Assigning a new ServiceReference that points
                // at the same image still counts as a change.
                if ((object)_LeadImage == (object)value) return;
                Backend.ServiceReference oldValue = _LeadImage;
                _LeadImage = value;
                this.RaisePropertyChanged("LeadImage", oldValue, value);
            }
        }

        private string _SystemPassword;
        [Backend.DatabaseBacking(20,typeof(string))]
        public override string SystemPassword
        {
            get
            {
                return _SystemPassword;
            }
            set
            {
                if (_SystemPassword == value) return;
                string oldValue = _SystemPassword;
                _SystemPassword = value;
                this.RaisePropertyChanged("SystemPassword", oldValue, value);
            }
        }

        private string _ShmotificationList;
        [Backend.DatabaseBacking(26,typeof(string))]
        public override string ShmotificationList
        {
            get
            {
                return _ShmotificationList;
            }
            set
            {
                if (_ShmotificationList == value) return;
                string oldValue = _ShmotificationList;
                _ShmotificationList = value;
                this.RaisePropertyChanged("ShmotificationList", oldValue, value);
            }
        }

        private bool _HideDownloadFullSize;
        [Backend.DatabaseBacking(27,typeof(bool))]
        public override bool HideDownloadFullSize
        {
            get
            {
                return _HideDownloadFullSize;
            }
            set
            {
                if (_HideDownloadFullSize == value) return;
                bool oldValue = _HideDownloadFullSize;
                _HideDownloadFullSize = value;
                this.RaisePropertyChanged("HideDownloadFullSize", oldValue, value);
            }
        }

        private bool _HideOrderPrints;
        [Backend.DatabaseBacking(28,typeof(bool))]
        public override bool HideOrderPrints
        {
            get
            {
                return _HideOrderPrints;
            }
            set
            {
                if (_HideOrderPrints == value) return;
                bool oldValue = _HideOrderPrints;
                _HideOrderPrints = value;
                this.RaisePropertyChanged("HideOrderPrints", oldValue, value);
            }
        }

        private DateTime? _DeletedDate;
        /// <summary>
        /// Column 21 sits out of order relative to the neighbouring properties, but LoadFrom reads
        /// it by this number, so the attribute and the reader must agree.
        /// </summary>
        [Backend.DatabaseBacking(21,typeof(DateTime))]
        public override DateTime? DeletedDate
        {
            get
            {
                return _DeletedDate;
            }
            set
            {
                // Treats two values as equal when both are null, or when both hold the same
                // DateTime. Going from null to a date, or back, always raises a change.
                if ((_DeletedDate.HasValue == value.HasValue) && (!_DeletedDate.HasValue || (_DeletedDate.GetValueOrDefault() == value.GetValueOrDefault()))) return;
                DateTime? oldValue = _DeletedDate;
                _DeletedDate = value;
                this.RaisePropertyChanged("DeletedDate", oldValue, value);
            }
        }

        private bool _DisableGPS;
        [Backend.DatabaseBacking(30, typeof(bool))]
        public override bool DisableGPS
        {
            get
            {
                return _DisableGPS;
            }
            set
            {
                if (_DisableGPS == value) return;
                bool oldValue = _DisableGPS;
                _DisableGPS = value;
                this.RaisePropertyChanged("DisableGPS", oldValue, value);
            }
        }

        private int _Version;
        /// <summary>
        /// InternalVersion reads and writes through this property, so its change check applies to
        /// both.
        /// </summary>
        [Backend.DatabaseBacking(22,typeof(int))]
        public override int Version
        {
            get
            {
                return _Version;
            }
            set
            {
                if (_Version == value) return;
                int oldValue = _Version;
                _Version = value;
                this.RaisePropertyChanged("Version", oldValue, value);
            }
        }

        private bool _InFamilyGroup;
        /// <summary>
        /// The three group flags come only from columns 23, 24 and 29. Album conversion neither
        /// reads nor writes them.
        /// </summary>
        [Backend.DatabaseBacking(23, typeof(bool))]
        public override bool InFamilyGroup
        {
            get
            {
                return _InFamilyGroup;
            }
            set
            {
                if (_InFamilyGroup == value) return;
                bool oldValue = _InFamilyGroup;
                _InFamilyGroup = value;
                this.RaisePropertyChanged("InFamilyGroup", oldValue, value);
            }
        }

        private bool _InFriendsGroup;
        [Backend.DatabaseBacking(24, typeof(bool))]
        public override bool InFriendsGroup
        {
            get
            {
                return _InFriendsGroup;
            }
            set
            {
                if (_InFriendsGroup == value) return;
                bool oldValue = _InFriendsGroup;
                _InFriendsGroup = value;
                this.RaisePropertyChanged("InFriendsGroup", oldValue, value);
            }
        }

        private bool _InPublicGroup;
        [Backend.DatabaseBacking(29, typeof(bool))]
        public override bool InPublicGroup
        {
            get
            {
                return _InPublicGroup;
            }
            set
            {
                if (_InPublicGroup == value) return;
                bool oldValue = _InPublicGroup;
                _InPublicGroup = value;
                this.RaisePropertyChanged("InPublicGroup", oldValue, value);
            }
        }

        private Int64[] _Groups;
        /// <summary>
        /// Has no DatabaseBacking, so LoadFrom does not touch it. ReadRelations fills it from the
        /// AlbumGroups table.
        /// </summary>
        public override Int64[] Groups
        {
            get
            {
                return _Groups;
            }
            set
            {
                // Returns early when CompareArrays reports the old and new arrays as matching, so
                // reloading an identical list raises no change.
                if (BaseObject.CompareArrays(_Groups, value, true)) return;
                Int64[] oldValue = _Groups;
                _Groups = value;
                this.RaisePropertyChanged("Groups", oldValue, value);
            }
        }

        private bool _IsPresent;
        [Backend.DatabaseBacking(25, typeof(bool))]
        public override bool IsPresent
        {
            get
            {
                return _IsPresent;
            }
            set
            {
                if (_IsPresent == value) return;
                bool oldValue = _IsPresent;
                _IsPresent = value;
                this.RaisePropertyChanged("IsPresent", oldValue, value);
            }
        }

        private Int64 _UniqueID;
        /// <summary>
        /// The local key in column 0. It is not exchanged with Album in either direction.
        /// </summary>
        [Backend.DatabaseBacking(0,typeof(Int64))]
        public override Int64 UniqueID
        {
            get
            {
                return _UniqueID;
            }
            set
            {
                if (_UniqueID == value) return;
                Int64 oldValue = _UniqueID;
                _UniqueID = value;
                this.RaisePropertyChanged("UniqueID", oldValue, value);
            }
        }

        private Int64? _ServiceID;
        /// <summary>
        /// Null until the album has a service ID. ConvertTo writes album_id only when this holds a
        /// value.
        /// </summary>
        [Backend.DatabaseBacking(1,typeof(Int64))]
        public override Int64? ServiceID
        {
            get
            {
                return _ServiceID;
            }
            set
            {
                if ((_ServiceID.GetValueOrDefault() == value.GetValueOrDefault()) && (_ServiceID.HasValue == value.HasValue)) return;
                Int64? oldValue = _ServiceID;
                _ServiceID = value;
                this.RaisePropertyChanged("ServiceID", oldValue, value);
            }
        }

        /// <summary>
        /// Forwards to Version, so writes go through Version's equality check and change
        /// notification.
        /// </summary>
        public override int InternalVersion
        {
            get
            {
                return Version;
            }
            set
            {
                Version = value;
            }
        }

        /// <summary>
        /// Assigns DataCache as a side effect, then builds a new Album from the fields. LocalOrder,
        /// the group flags, Groups, IsPresent and UniqueID are not sent.
        /// </summary>
        public override Album ConvertTo(Backend.DataCache dataCache)
        {
            DataCache = dataCache;
            Album x = new Album();
            // With no service ID, album_id keeps the default of a new Album.
            if (_ServiceID.HasValue) x.album_id = _ServiceID.Value;
            x.name = _Name;
            x.descr = _Description;
            x.album_type = _AlbumType;
            x.start_date = _StartDate;
            x.end_date = _EndDate;
            x.creation_date = _CreationDate;
            x.section_order = _SectionOrder;
            x.interaction_model = _InteractionModelID;
            // Album.style is an int?, so the long? is narrowed. Null stays null, but values
            // outside the int range do not survive the cast unchanged.
            x.style = (int?)_StyleID;
            x.auto_date = _AutoDate;
            x.slideshow_audio_clip_id = _SlideshowAudioClipID;
            x.slideshow_effects = _SlideshowEffects;
            x.slideshow_include_video = _SlideshowIncludeVideo;
            x.slideshow_loop = _SlideshowLoop;
            x.slideshow_time_per_image = _SlideshowTimePerImage;
            // With no lead image, lead_image_id keeps the Album default. Otherwise it takes the
            // reference's ServiceID, which may itself be null.
            if (_LeadImage != null)
            {
                x.lead_image_id = _LeadImage.ServiceID;
            }
            x.system_password = _SystemPassword;
            x.shmodifications_list = _ShmotificationList;
            x.hide_dl_fullsize = _HideDownloadFullSize;
            x.hide_order_prints = _HideOrderPrints;
            x.deleted_date = _DeletedDate;
            x.disable_gps = _DisableGPS;
            x.version = _Version;
            // The hook sees the filled Album before it is returned.
            this.OnConvertTo(x);
            return x;
        }

        /// <summary>
        /// Writes fields directly and bypasses the setters, so loading raises no change events.
        /// Columns read without an IsDBNull check (type, dates, flags, numeric fields, UniqueID)
        /// must hold a value in every row. The method always returns true.
        /// </summary>
        public override bool LoadFrom(IDataReader reader)
        {
            // Nullable text columns map DBNull to null.
            _Name = reader.IsDBNull(2) ? null : (string)reader.GetValue(2);
            _Description = reader.IsDBNull(3) ? null : (string)reader.GetValue(3);
            _AlbumType = (AlbumType)reader.GetByte(4);
            _StartDate = reader.GetDateTime(5);
            _EndDate = reader.GetDateTime(6);
            _CreationDate = reader.GetDateTime(7);
            _SectionOrder = reader.IsDBNull(8) ? null : (string)reader.GetValue(8);
            _LocalOrder = reader.IsDBNull(9) ? null : (string)reader.GetValue(9);
            _InteractionModelID = reader.GetInt32(10);
            _StyleID = reader.IsDBNull(11) ? null : new Int64?(reader.GetInt64(11));
            _AutoDate = reader.GetBoolean(12);
            _SlideshowAudioClipID = reader.IsDBNull(13) ? null : new Int64?(reader.GetInt64(13));
            _SlideshowEffects = reader.GetBoolean(14);
            _SlideshowIncludeVideo = reader.GetBoolean(15);
            _SlideshowLoop = reader.GetBoolean(16);
            _SlideshowTimePerImage = reader.GetDouble(17);
            // Columns 18 and 19 both describe the lead image. A reference is built if either is
            // non-null, and the constructor receives column 19's value before column 18's. If both
            // are null, _LeadImage is left as it was.
            Int64? gb = reader.IsDBNull(18) ? null : new Int64?(reader.GetInt64(18));
            Int64? gc = reader.IsDBNull(19) ? null : new Int64?(reader.GetInt64(19));
            if (gb.HasValue || gc.HasValue)
            {
                _LeadImage = new Backend.ServiceReference(typeof(LocalImage), gc, gb);
            }
            _SystemPassword = reader.IsDBNull(20) ? null : (string)reader.GetValue(20);
            _ShmotificationList = reader.IsDBNull(26) ? null : (string)reader.GetValue(26);
            _HideDownloadFullSize = reader.GetBoolean(27);
            _HideOrderPrints = reader.GetBoolean(28);
            _DeletedDate = reader.IsDBNull(21) ? null : new DateTime?(reader.GetDateTime(21));
            _DisableGPS = reader.GetBoolean(30);
            _Version = reader.GetInt32(22);
            _InFamilyGroup = reader.GetBoolean(23);
            _InFriendsGroup = reader.GetBoolean(24);
            _InPublicGroup = reader.GetBoolean(29);
            _IsPresent = reader.GetBoolean(25);
            _UniqueID = reader.GetInt64(0);
            _ServiceID = reader.IsDBNull(1) ? null : new Int64?(reader.GetInt64(1));
            // Runs only after every column has been copied.
            this.OnLoad();
            return true;
        }

        /// <summary>
        /// Group IDs are read on every call, even at depth 0; only section loading depends on
        /// maxDepth. The method always returns true.
        /// </summary>
        public override bool ReadRelations(Backend.DataConnection dc, int maxDepth)
        {
            // PrimaryKey is formatted straight into the SQL text. The result is assigned through
            // the Groups property, so a changed list raises a notification.
            dc.Command.CommandText = string.Format("SELECT * FROM AlbumGroups WHERE AlbumID={0}", this.PrimaryKey);
            this.Groups = BaseObject.ReadListInt64(dc.Command, 1);
            // At maxDepth 0 or below, the method stops here, skipping both sections and
            // OnReadRelations. Otherwise sections are requested one level shallower: maxDepth 2
            // fetches them with depth 1.
            if (maxDepth <= 0) return true;
            List<LocalSection> Sections = DataCache.GetObjects<LocalSection>(dc, "AlbumID", PrimaryKey, maxDepth - 1);
            // Only when ChildFillDepth is 0 or less are the fetched sections ordered and stored in
            // _Sections. Otherwise the fetched list is dropped.
            if (ChildFillDepth <= 0)
            {
                // A false result from OrderRelation calls RequestValidate, but the sections are
                // still stored afterward.
                if (!BaseObject.OrderRelation(Sections, _LocalOrder, "UniqueID"))
                {
                    this.RequestValidate();
                }
                // Replaces the existing contents of _Sections rather than appending to them.
                _Sections.ClearAndAdd(Sections);
            }
            this.OnReadRelations(dc);
            return true;
        }
    }
}
