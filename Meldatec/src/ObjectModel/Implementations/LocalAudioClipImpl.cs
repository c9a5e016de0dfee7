/*
 * Mirrors an audio clip between three forms. The first is a database row, read by ordinal in
 * LoadFrom. The second is the MediaService.AudioClip transfer object, taken in by one constructor
 * and produced by ConvertTo. The third is a change-tracking object whose setters call
 * RaisePropertyChanged only on a real change. The local UniqueID exists only in the row, while
 * ServiceID maps to audio_clip_id in both directions. Each DatabaseBacking number matches the
 * ordinal LoadFrom reads, so columns, attributes and reads must be changed together.
 */
namespace Meldatec.ObjectModel.Implementations
{
    using System;

    [Serializable]
    public class LocalAudioClipImpl : LocalAudioClip
    {
        // Fields
        private string _Title;
        private MediaService.AudioFormat _Format;
        private int _Duration;
        private string _Artist;
        private string _Album;
        private string _Copyright;
        private MediaService.AudioStatus _Converted;
        private string _Filename;
        private long _FileSize;
        private string _Hash;
        private long _UniqueID;
        private long? _ServiceID;

        // Methods
        public LocalAudioClipImpl()
        {
        }

        /// <summary>
        /// Binds the clip to a cache without setting any field; the parameterless constructor
        /// leaves DataCache unassigned.
        /// </summary>
        public LocalAudioClipImpl(Backend.DataCache dataCache)
        {
            base.DataCache = dataCache;
        }

        /// <summary>
        /// Copies every transfer field except the local key, so _UniqueID stays 0 until a load or
        /// the UniqueID setter assigns it. Fields are assigned directly, so no change notifications
        /// fire.
        /// </summary>
        public LocalAudioClipImpl(Backend.DataCache dataCache, MediaService.AudioClip source)
        {
            base.DataCache = dataCache;
            this._ServiceID = source.audio_clip_id;
            this._Title = source.title;
            this._Format = source.format;
            this._Duration = source.duration;
            this._Artist = source.artist;
            this._Album = source.album;
            this._Copyright = source.copyright;
            this._Converted = source.converted;
            this._Filename = source.filename;
            this._FileSize = source.filesize;
            this._Hash = source.hash;
        }

        /// <summary>
        /// Builds a fresh transfer object from the current fields; UniqueID is not copied out.
        /// </summary>
        public override MediaService.AudioClip ConvertTo(Backend.DataCache dataCache)
        {
            MediaService.AudioClip clip = new MediaService.AudioClip();
            // The cache is reassigned even though building the clip never uses it, so calling
            // ConvertTo changes which cache this object belongs to.
            base.DataCache = dataCache;
            // When ServiceID is null, audio_clip_id keeps whatever value the new AudioClip holds
            // by default, so a clip without a ServiceID yields no explicit id.
            if (this._ServiceID.HasValue)
            {
                clip.audio_clip_id = this._ServiceID.Value;
            }
            clip.title = this._Title;
            clip.format = this._Format;
            clip.duration = this._Duration;
            clip.artist = this._Artist;
            clip.album = this._Album;
            clip.copyright = this._Copyright;
            clip.converted = this._Converted;
            clip.filename = this._Filename;
            clip.filesize = this._FileSize;
            clip.hash = this._Hash;
            return clip;
        }

        /// <summary>
        /// Reads columns 2 to 11 before the key columns 0 and 1. The order has no effect, because
        /// all are plain field writes and OnLoad runs only after the last one. Writing fields
        /// directly raises no notifications. Always returns true.
        /// </summary>
        public override bool LoadFrom(System.Data.IDataReader reader)
        {
            // Nullable text columns are checked with IsDBNull and read through GetValue cast to
            // string, so a non-null column holding another type throws InvalidCastException.
            this._Title = reader.IsDBNull(2) ? null : ((string) reader.GetValue(2));
            // Format comes from an int column but Converted from a byte column read with GetByte,
            // matching their DatabaseBacking types. Neither enum cast checks that the value is a
            // named member.
            this._Format = (MediaService.AudioFormat) reader.GetInt32(3);
            this._Duration = reader.GetInt32(4);
            this._Artist = reader.IsDBNull(5) ? null : ((string) reader.GetValue(5));
            this._Album = reader.IsDBNull(6) ? null : ((string) reader.GetValue(6));
            this._Copyright = reader.IsDBNull(7) ? null : ((string) reader.GetValue(7));
            this._Converted = (MediaService.AudioStatus) reader.GetByte(8);
            this._Filename = reader.IsDBNull(9) ? null : ((string) reader.GetValue(9));
            this._FileSize = reader.GetInt64(10);
            this._Hash = reader.IsDBNull(11) ? null : ((string) reader.GetValue(11));
            this._UniqueID = reader.GetInt64(0);
            // ServiceID is the only nullable numeric column; Format, Duration, Converted, FileSize
            // and UniqueID are read as non-null.
            this._ServiceID = reader.IsDBNull(1) ? null : new long?(reader.GetInt64(1));
            base.OnLoad();
            return true;
        }

        /// <summary>
        /// There are no relations to load. With maxDepth of 0 or less even OnReadRelations is
        /// skipped, and true is returned either way.
        /// </summary>
        public override bool ReadRelations(Backend.DataConnection dc, int maxDepth)
        {
            if (maxDepth > 0)
            {
                base.OnReadRelations(dc);
            }
            return true;
        }

        // Properties
        [Backend.DatabaseBacking(6, typeof(string))]
        public override string Album
        {
            get
            {
                return this._Album;
            }
            set
            {
                // String setters use C# string equality, which compares content. Assigning an
                // equal string held in another instance raises nothing, while changing between
                // null and an empty string does raise.
                if (this._Album != value)
                {
                    string oldValue = this._Album;
                    this._Album = value;
                    this.RaisePropertyChanged("Album", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(5, typeof(string))]
        public override string Artist
        {
            get
            {
                return this._Artist;
            }
            set
            {
                if (this._Artist != value)
                {
                    string oldValue = this._Artist;
                    this._Artist = value;
                    this.RaisePropertyChanged("Artist", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(8, typeof(byte))]
        public override MediaService.AudioStatus Converted
        {
            get
            {
                return this._Converted;
            }
            set
            {
                if (this._Converted != value)
                {
                    MediaService.AudioStatus oldValue = this._Converted;
                    this._Converted = value;
                    this.RaisePropertyChanged("Converted", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(7, typeof(string))]
        public override string Copyright
        {
            get
            {
                return this._Copyright;
            }
            set
            {
                if (this._Copyright != value)
                {
                    string oldValue = this._Copyright;
                    this._Copyright = value;
                    this.RaisePropertyChanged("Copyright", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(4, typeof(int))]
        public override int Duration
        {
            get
            {
                return this._Duration;
            }
            set
            {
                if (this._Duration != value)
                {
                    int oldValue = this._Duration;
                    this._Duration = value;
                    this.RaisePropertyChanged("Duration", oldValue, value);
                }
            }
        }

        /// <summary>
        /// Exposed as AudioFormat but backed by an int column, matching the GetInt32 read in
        /// LoadFrom.
        /// </summary>
        [Backend.DatabaseBacking(3, typeof(int))]
        public override MediaService.AudioFormat Format
        {
            get
            {
                return this._Format;
            }
            set
            {
                if (this._Format != value)
                {
                    MediaService.AudioFormat oldValue = this._Format;
                    this._Format = value;
                    this.RaisePropertyChanged("Format", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(9, typeof(string))]
        public override string Filename
        {
            get
            {
                return this._Filename;
            }
            set
            {
                if (this._Filename != value)
                {
                    string oldValue = this._Filename;
                    this._Filename = value;
                    this.RaisePropertyChanged("Filename", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(10, typeof(long))]
        public override long FileSize
        {
            get
            {
                return this._FileSize;
            }
            set
            {
                if (this._FileSize != value)
                {
                    long oldValue = this._FileSize;
                    this._FileSize = value;
                    this.RaisePropertyChanged("FileSize", oldValue, value);
                }
            }
        }

        /// <summary>
        /// Hash is nullable text copied to and from the transfer object unchanged; this class
        /// neither computes nor checks it.
        /// </summary>
        [Backend.DatabaseBacking(11, typeof(string))]
        public override string Hash
        {
            get
            {
                return this._Hash;
            }
            set
            {
                if (this._Hash != value)
                {
                    string oldValue = this._Hash;
                    this._Hash = value;
                    this.RaisePropertyChanged("Hash", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(1, typeof(long))]
        public override long? ServiceID
        {
            get
            {
                return this._ServiceID;
            }
            set
            {
                long? newValue;
                long? oldValue = this._ServiceID;
                // A change is raised when HasValue differs or the values differ, so null to 0
                // counts as a change even though both GetValueOrDefault results are 0.
                if ((oldValue.GetValueOrDefault() != (newValue = value).GetValueOrDefault()) || (oldValue.HasValue != newValue.HasValue))
                {
                    this._ServiceID = value;
                    this.RaisePropertyChanged("ServiceID", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(2, typeof(string))]
        public override string Title
        {
            get
            {
                return this._Title;
            }
            set
            {
                if (this._Title != value)
                {
                    string oldValue = this._Title;
                    this._Title = value;
                    this.RaisePropertyChanged("Title", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(0, typeof(long))]
        public override long UniqueID
        {
            get
            {
                return this._UniqueID;
            }
            set
            {
                if (this._UniqueID != value)
                {
                    long oldValue = this._UniqueID;
                    this._UniqueID = value;
                    this.RaisePropertyChanged("UniqueID", oldValue, value);
                }
            }
        }
    }
}
