/*
 * Holds a nine-column row, addressed by ordinal, as a change-tracking object. LoadFrom fills the
 * fields straight from a data reader and then calls the base OnLoad hook. Each property setter
 * compares the new value with the stored one and calls RaisePropertyChanged with the old and new
 * values only when they differ. The number in each DatabaseBacking attribute equals the column
 * ordinal LoadFrom reads for that property, so the two must change together. ReadRelations fetches
 * no related objects of its own and only forwards to the base hook when depth allows.
 */
namespace Meldatec.ObjectModel.Implementations
{
    using System;

    [Serializable]
    public class FullSizeEntryImpl : FullSizeEntry
    {
        // Fields
        private long _UniqueID;
        private long _ImageID;
        private FullSizePriority _Priority;
        private bool _IsReupload;
        private long? _StateID;
        private long? _RenditionID;
        private long _Position;
        private long _Size;
        private bool _IsVideo;

        // Methods
        public FullSizeEntryImpl()
        {
        }

        /// <summary>
        /// Binds the entry to a cache without setting any field; the parameterless constructor
        /// leaves DataCache unassigned.
        /// </summary>
        public FullSizeEntryImpl(Backend.DataCache dataCache)
        {
            base.DataCache = dataCache;
        }

        /// <summary>
        /// Fields are written directly rather than through the setters, so loading raises no change
        /// notifications. OnLoad runs last, so it sees every loaded value. Always returns true.
        /// </summary>
        public override bool LoadFrom(System.Data.IDataReader reader)
        {
            this._UniqueID = reader.GetInt64(0);
            this._ImageID = reader.GetInt64(1);
            // The stored integer is cast to FullSizePriority without a range check, so a value
            // that matches no named member still loads.
            this._Priority = (FullSizePriority) reader.GetInt32(2);
            this._IsReupload = reader.GetBoolean(3);
            // Only columns 4 and 5 are checked for DBNull; every other column is read as non-null.
            this._StateID = reader.IsDBNull(4) ? null : new long?(reader.GetInt64(4));
            this._RenditionID = reader.IsDBNull(5) ? null : new long?(reader.GetInt64(5));
            this._Position = reader.GetInt64(6);
            this._Size = reader.GetInt64(7);
            this._IsVideo = reader.GetBoolean(8);
            base.OnLoad();
            return true;
        }

        /// <summary>
        /// With maxDepth of 0 or less nothing happens and OnReadRelations is skipped; the result is
        /// true either way.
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
        [Backend.DatabaseBacking(1, typeof(long))]
        public override long ImageID
        {
            get
            {
                return this._ImageID;
            }
            set
            {
                // Every setter follows this pattern: assigning the current value does nothing, and
                // otherwise the field is updated before RaisePropertyChanged is called.
                if (this._ImageID != value)
                {
                    long oldValue = this._ImageID;
                    this._ImageID = value;
                    this.RaisePropertyChanged("ImageID", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(3, typeof(bool))]
        public override bool IsReupload
        {
            get
            {
                return this._IsReupload;
            }
            set
            {
                if (this._IsReupload != value)
                {
                    bool oldValue = this._IsReupload;
                    this._IsReupload = value;
                    this.RaisePropertyChanged("IsReupload", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(8, typeof(bool))]
        public override bool IsVideo
        {
            get
            {
                return this._IsVideo;
            }
            set
            {
                if (this._IsVideo != value)
                {
                    bool oldValue = this._IsVideo;
                    this._IsVideo = value;
                    this.RaisePropertyChanged("IsVideo", oldValue, value);
                }
            }
        }

        /// <summary>
        /// Backed by an int column, which matches the GetInt32 read in LoadFrom, while the property
        /// exposes the FullSizePriority enum.
        /// </summary>
        [Backend.DatabaseBacking(2, typeof(int))]
        public override FullSizePriority Priority
        {
            get
            {
                return this._Priority;
            }
            set
            {
                if (this._Priority != value)
                {
                    FullSizePriority oldValue = this._Priority;
                    this._Priority = value;
                    this.RaisePropertyChanged("Priority", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(6, typeof(long))]
        public override long Position
        {
            get
            {
                return this._Position;
            }
            set
            {
                if (this._Position != value)
                {
                    long oldValue = this._Position;
                    this._Position = value;
                    this.RaisePropertyChanged("Position", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(5, typeof(long))]
        public override long? RenditionID
        {
            get
            {
                return this._RenditionID;
            }
            set
            {
                long? newValue;
                long? oldValue = this._RenditionID;
                // Two nullable values differ when their HasValue flags differ or their values
                // differ. Going from null to 0 gives equal GetValueOrDefault results of 0 but
                // unequal HasValue, so the change is still raised.
                if ((oldValue.GetValueOrDefault() != (newValue = value).GetValueOrDefault()) || (oldValue.HasValue != newValue.HasValue))
                {
                    this._RenditionID = value;
                    this.RaisePropertyChanged("RenditionID", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(7, typeof(long))]
        public override long Size
        {
            get
            {
                return this._Size;
            }
            set
            {
                if (this._Size != value)
                {
                    long oldValue = this._Size;
                    this._Size = value;
                    this.RaisePropertyChanged("Size", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(4, typeof(long))]
        public override long? StateID
        {
            get
            {
                return this._StateID;
            }
            set
            {
                long? newValue;
                long? oldValue = this._StateID;
                // Uses the same null-aware comparison as RenditionID; setting null when the value
                // is already null raises nothing.
                if ((oldValue.GetValueOrDefault() != (newValue = value).GetValueOrDefault()) || (oldValue.HasValue != newValue.HasValue))
                {
                    this._StateID = value;
                    this.RaisePropertyChanged("StateID", oldValue, value);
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
