/*
 * Mirrors billing settings between three forms. The first is a database row read by ordinal in
 * LoadFrom. The second is the MediaService.RegisteredUserBillingInfo transfer object. The third is
 * a change-tracking object whose setters call RaisePropertyChanged only on a real change. All
 * seven fields, including the user id, are copied in both directions, so building from a transfer
 * object and then calling ConvertTo reproduces every field. Each DatabaseBacking number equals the
 * ordinal LoadFrom reads for that property, and InternalVersion is a second name for Version.
 */
namespace Meldatec.ObjectModel.Implementations
{
    using System;

    [Serializable]
    public class ServiceUserBillingInfoImpl : ServiceUserBillingInfo
    {
        // Fields
        private MediaService.BillingType _BillingType;
        private double _BillingRate;
        private DateTime? _LastBilled;
        private DateTime? _BilledThrough;
        private bool _AutoRenew;
        private int _Version;
        private long _UserID;

        // Methods
        public ServiceUserBillingInfoImpl()
        {
        }

        /// <summary>
        /// Binds to a cache without setting any field; the parameterless constructor leaves
        /// DataCache unassigned.
        /// </summary>
        public ServiceUserBillingInfoImpl(Backend.DataCache dataCache)
        {
            base.DataCache = dataCache;
        }

        /// <summary>
        /// Copies all seven transfer fields, with uid becoming the UserID key. Fields are assigned
        /// directly, so no change notifications fire.
        /// </summary>
        public ServiceUserBillingInfoImpl(Backend.DataCache dataCache, MediaService.RegisteredUserBillingInfo source)
        {
            base.DataCache = dataCache;
            this._BillingType = source.billing_type;
            this._BillingRate = source.billing_rate;
            this._LastBilled = source.last_billed;
            this._BilledThrough = source.billed_through;
            this._AutoRenew = source.auto_renew;
            this._Version = source.version;
            this._UserID = source.uid;
        }

        /// <summary>
        /// Builds a new transfer object from the current fields.
        /// </summary>
        public override MediaService.RegisteredUserBillingInfo ConvertTo(Backend.DataCache dataCache)
        {
            MediaService.RegisteredUserBillingInfo billingInfo = new MediaService.RegisteredUserBillingInfo();
            // Rebinds this object to the given cache even though the conversion does not use it,
            // so ConvertTo changes which cache the object belongs to.
            base.DataCache = dataCache;
            billingInfo.billing_type = this._BillingType;
            billingInfo.billing_rate = this._BillingRate;
            billingInfo.last_billed = this._LastBilled;
            billingInfo.billed_through = this._BilledThrough;
            billingInfo.auto_renew = this._AutoRenew;
            billingInfo.version = this._Version;
            billingInfo.uid = this._UserID;
            return billingInfo;
        }

        /// <summary>
        /// Only the two date columns are checked for DBNull; the rest are read as non-null. Fields
        /// are written directly, so loading raises no notifications, and OnLoad runs after the last
        /// one. Always returns true.
        /// </summary>
        public override bool LoadFrom(System.Data.IDataReader reader)
        {
            // The int column is cast to BillingType without checking that the value is a named
            // member.
            this._BillingType = (MediaService.BillingType) reader.GetInt32(1);
            this._BillingRate = reader.GetDouble(2);
            this._LastBilled = reader.IsDBNull(3) ? null : new DateTime?(reader.GetDateTime(3));
            this._BilledThrough = reader.IsDBNull(4) ? null : new DateTime?(reader.GetDateTime(4));
            this._AutoRenew = reader.GetBoolean(5);
            this._Version = reader.GetInt32(6);
            this._UserID = reader.GetInt64(0);
            base.OnLoad();
            return true;
        }

        /// <summary>
        /// There are no relations to load. With maxDepth 0 or less even OnReadRelations is skipped,
        /// and true is returned either way.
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
        [Backend.DatabaseBacking(5, typeof(bool))]
        public override bool AutoRenew
        {
            get
            {
                return this._AutoRenew;
            }
            set
            {
                if (this._AutoRenew != value)
                {
                    bool oldValue = this._AutoRenew;
                    this._AutoRenew = value;
                    this.RaisePropertyChanged("AutoRenew", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(4, typeof(DateTime))]
        public override DateTime? BilledThrough
        {
            get
            {
                return this._BilledThrough;
            }
            set
            {
                DateTime? oldValue = this._BilledThrough;
                // A change is raised when exactly one side is null, or when both have values that
                // differ; null to null is no change. DateTime equality compares ticks only, so the
                // same tick count with a different Kind counts as unchanged.
                if (((oldValue.HasValue != value.HasValue) || (oldValue.HasValue && (oldValue.GetValueOrDefault() != value.GetValueOrDefault()))))
                {
                    this._BilledThrough = value;
                    this.RaisePropertyChanged("BilledThrough", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(2, typeof(double))]
        public override double BillingRate
        {
            get
            {
                return this._BillingRate;
            }
            set
            {
                // This is a plain double comparison. Setting -0.0 over 0.0 raises nothing, while
                // NaN never equals itself, so assigning NaN raises a change every time.
                if (this._BillingRate != value)
                {
                    double oldValue = this._BillingRate;
                    this._BillingRate = value;
                    this.RaisePropertyChanged("BillingRate", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(1, typeof(int))]
        public override MediaService.BillingType BillingType
        {
            get
            {
                return this._BillingType;
            }
            set
            {
                if (this._BillingType != value)
                {
                    MediaService.BillingType oldValue = this._BillingType;
                    this._BillingType = value;
                    this.RaisePropertyChanged("BillingType", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(3, typeof(DateTime))]
        public override DateTime? LastBilled
        {
            get
            {
                return this._LastBilled;
            }
            set
            {
                DateTime? oldValue = this._LastBilled;
                if (((oldValue.HasValue != value.HasValue) || (oldValue.HasValue && (oldValue.GetValueOrDefault() != value.GetValueOrDefault()))))
                {
                    this._LastBilled = value;
                    this.RaisePropertyChanged("LastBilled", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(0, typeof(long))]
        public override long UserID
        {
            get
            {
                return this._UserID;
            }
            set
            {
                if (this._UserID != value)
                {
                    long oldValue = this._UserID;
                    this._UserID = value;
                    this.RaisePropertyChanged("UserID", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(6, typeof(int))]
        public override int Version
        {
            get
            {
                return this._Version;
            }
            set
            {
                if (this._Version != value)
                {
                    int oldValue = this._Version;
                    this._Version = value;
                    this.RaisePropertyChanged("Version", oldValue, value);
                }
            }
        }

        /// <summary>
        /// Forwards to Version in both directions, so a write goes through Version's setter and
        /// raises a "Version" notification only when the value changes.
        /// </summary>
        public override int InternalVersion
        {
            get { return Version; }
            set { Version = value; }
        }
    }
}
