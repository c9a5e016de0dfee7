/*
 * Three cached database objects that map records from the media service (Group,
 * RegisteredUserGlobal, ImageExif) to rows, and rows to records. Each class keeps its data in
 * private fields behind overriding properties, whose setters raise a change event with the old and
 * new value only when the value really changes. Data comes in through the constructor that takes a
 * service record, or through LoadFrom, which reads reader columns at the same index named in each
 * property's DatabaseBacking attribute. ConvertTo builds a fresh service record from the fields.
 * ReadRelations uses the shared DataCache to load child objects, counting maxDepth down at each
 * level.
 */
#region Using

using System;
using System.Data;
using Meldatec.Backend;
using Meldatec.MediaService;

#endregion

namespace Meldatec.ObjectModel.Implementations
{
	/// <summary>
	/// Group record with eight of its nine backed columns mirrored in Group; IsAdmin (column 7)
	/// exists only on the database side.
	/// </summary>
	[Serializable]
	public class ServiceGroupImpl : ServiceGroup
	{
		public ServiceGroupImpl() { }
		/// <summary>
		/// Use this constructor, or set DataCache some other way, before ReadRelations runs,
		/// because ReadRelations queries children through DataCache.
		/// </summary>
		public ServiceGroupImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}
		/// <summary>
		/// Copies the Group fields straight into the backing fields, so no change events are
		/// raised. _IsAdmin is not assigned here and keeps its default of false.
		/// </summary>
		public ServiceGroupImpl(DataCache dataCache, Group source)
		{
			DataCache = dataCache;
			_ServiceID = source.group_id;
			_Name = source.name;
			_Description = source.descr;
			_OwnerID = source.owner_uid;
			_CanMembersInvite = source.members_invite;
			_CanMembersAddContent = source.members_add_content;
			_UserCreated = source.user_created;
			_Version = source.version;
		}

		/// <summary>
		/// Every property in this file follows this pattern. The setter returns early when the new
		/// value equals the current one, so assigning the same value raises no event. Otherwise it
		/// stores the value and then reports the property name, old value and new value, with false
		/// as the last argument.
		/// </summary>
		private string _Name;
		[DatabaseBacking(1, typeof(string))]
		public override string Name
		{
			get
			{
				return this._Name;
			}
			set
			{
				if (this._Name == value)
					return;
				string oldValue = this._Name;
				this._Name = value;
				this.RaisePropertyChanged("Name", oldValue, value, false);
			}
		}

		private string _Description;
		[DatabaseBacking(2, typeof(string))]
		public override string Description
		{
			get
			{
				return this._Description;
			}
			set
			{
				if (this._Description == value)
					return;
				string oldValue = this._Description;
				this._Description = value;
				this.RaisePropertyChanged("Description", oldValue, value, false);
			}
		}

		private long _OwnerID;
		[DatabaseBacking(3, typeof(long))]
		public override long OwnerID
		{
			get
			{
				return this._OwnerID;
			}
			set
			{
				if (this._OwnerID == value)
					return;
				long oldValue = this._OwnerID;
				this._OwnerID = value;
				this.RaisePropertyChanged("OwnerID", oldValue, value, false);
			}
		}

		private bool _CanMembersInvite;
		[DatabaseBacking(4, typeof(bool))]
		public override bool CanMembersInvite
		{
			get
			{
				return this._CanMembersInvite;
			}
			set
			{
				if (this._CanMembersInvite == value)
					return;
				bool oldValue = this._CanMembersInvite;
				this._CanMembersInvite = value;
				this.RaisePropertyChanged("CanMembersInvite", oldValue, value, false);
			}
		}

		private bool _CanMembersAddContent;
		[DatabaseBacking(5, typeof(bool))]
		public override bool CanMembersAddContent
		{
			get
			{
				return this._CanMembersAddContent;
			}
			set
			{
				if (this._CanMembersAddContent == value)
					return;
				bool oldValue = this._CanMembersAddContent;
				this._CanMembersAddContent = value;
				this.RaisePropertyChanged("CanMembersAddContent", oldValue, value, false);
			}
		}

		private bool _UserCreated;
		[DatabaseBacking(6, typeof(bool))]
		public override bool UserCreated
		{
			get
			{
				return this._UserCreated;
			}
			set
			{
				if (this._UserCreated == value)
					return;
				bool oldValue = this._UserCreated;
				this._UserCreated = value;
				this.RaisePropertyChanged("UserCreated", oldValue, value, false);
			}
		}

		/// <summary>
		/// IsAdmin is read from column 7 by LoadFrom and changed by its setter. Neither the Group
		/// constructor nor ConvertTo touches it.
		/// </summary>
		private bool _IsAdmin;
		[DatabaseBacking(7, typeof(bool))]
		public override bool IsAdmin
		{
			get
			{
				return this._IsAdmin;
			}
			set
			{
				if (this._IsAdmin == value)
					return;
				bool oldValue = this._IsAdmin;
				this._IsAdmin = value;
				this.RaisePropertyChanged("IsAdmin", oldValue, value, false);
			}
		}

		private int _Version;
		[DatabaseBacking(8, typeof(int))]
		public override int Version
		{
			get
			{
				return this._Version;
			}
			set
			{
				if (this._Version == value)
					return;
				int oldValue = this._Version;
				this._Version = value;
				this.RaisePropertyChanged("Version", oldValue, value, false);
			}
		}

		/// <summary>
		/// The key column is declared last but sits at index 0. The same value travels as group_id
		/// in Group.
		/// </summary>
		private long _ServiceID;
		[DatabaseBacking(0, typeof(long))]
		public override long ServiceID
		{
			get
			{
				return this._ServiceID;
			}
			set
			{
				if (this._ServiceID == value)
					return;
				long oldValue = this._ServiceID;
				this._ServiceID = value;
				this.RaisePropertyChanged("ServiceID", oldValue, value, false);
			}
		}

		/// <summary>
		/// An alias over Version. Writes pass through the Version setter, so the change event is
		/// named "Version" and an unchanged value raises nothing.
		/// </summary>
		public override int InternalVersion
		{
			get { return Version; }
			set { Version = value; }
		}
		/// <summary>
		/// Stores the given cache on this object as a side effect, then copies the fields into a
		/// new Group. IsAdmin is not carried over.
		/// </summary>
		public override Group ConvertTo(DataCache dataCache)
		{
			DataCache = dataCache;
			var result = new Group();
			result.group_id = _ServiceID;
			result.name = _Name;
			result.descr = _Description;
			result.owner_uid = _OwnerID;
			result.members_invite = _CanMembersInvite;
			result.members_add_content = _CanMembersAddContent;
			result.user_created = _UserCreated;
			result.version = _Version;
			return result;
		}
		/// <summary>
		/// Assigns the backing fields directly, so no change events fire while loading. The reader
		/// must supply columns 0 through 8 in the order given by the DatabaseBacking indices.
		/// </summary>
		public override bool LoadFrom(System.Data.IDataReader reader)
		{
			// Only the string columns are checked with IsDBNull. A database NULL becomes a null
			// string.
			_Name = reader.IsDBNull(1) ? null : (string)reader.GetValue(1);
			_Description = reader.IsDBNull(2) ? null : (string)reader.GetValue(2);
			// The numeric and boolean columns are read with typed getters and no IsDBNull check,
			// so these columns are expected to be non-null.
			_OwnerID = reader.GetInt64(3);
			_CanMembersInvite = reader.GetBoolean(4);
			_CanMembersAddContent = reader.GetBoolean(5);
			_UserCreated = reader.GetBoolean(6);
			_IsAdmin = reader.GetBoolean(7);
			_Version = reader.GetInt32(8);
			_ServiceID = reader.GetInt64(0);
			// OnLoad runs only after every field is filled, so an override sees the complete row.
			OnLoad();
			return true;
		}
		/// <summary>
		/// Loads albums and members that point at this group through their "GroupID" column,
		/// passing one less depth down. For example, with maxDepth 2 the children load with depth
		/// 1, and their own ReadRelations loads with 0 and returns at once.
		/// </summary>
		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			// A depth of zero or less stops recursion. The call still reports true even though no
			// children were read.
			if (maxDepth <= 0)
				return true;
			var tempChildren = DataCache.GetObjects<ServiceGroupAlbum>(dc, "GroupID", PrimaryKey, maxDepth - 1);
			// The query above runs whatever ChildFillDepth is. Its result replaces the contents of
			// _Albums only when ChildFillDepth is zero or less. The same rule applies to _Members
			// below.
			if (ChildFillDepth <= 0)
				_Albums.ClearAndAdd(tempChildren);
			var tempMembers = DataCache.GetObjects<ServiceGroupMember>(dc, "GroupID", PrimaryKey, maxDepth - 1);
			if (ChildFillDepth <= 0)
				_Members.ClearAndAdd(tempMembers);
			// The hook runs after both child collections have been handled.
			OnReadRelations(dc);
			return true;
		}
	}

	/// <summary>
	/// Global user record with nineteen columns. Several enum and int values are stored as byte
	/// columns, and PublicGroupID sits out of sequence at index 18.
	/// </summary>
	[Serializable]
	public class ServiceUserGlobalImpl : ServiceUserGlobal
	{
		public ServiceUserGlobalImpl() { }
		public ServiceUserGlobalImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}
		/// <summary>
		/// Copies every field of RegisteredUserGlobal without raising change events. OnConvertFrom
		/// is then called with the source, so an override sees the fields already set.
		/// </summary>
		public ServiceUserGlobalImpl(DataCache dataCache, RegisteredUserGlobal source)
		{
			DataCache = dataCache;
			_VanityUrl = source.vanity_url;
			_Partition = source.partition;
			_CustomHostname = source.custom_hostname;
			_MobilePassword = source.mobile_password;
			_DisabledReason = source.disabled_reason;
			_SpecialPrivledges = source.special_privs;
			_FamilyGroupID = source.group_id_family;
			_FriendGroupID = source.group_id_friend;
			_PrivateGroupID = source.group_id_private;
			_PublicGroupID = source.group_id_public;
			_RecycleBinID = source.recycle_bin_id;
			_SystemBinID = source.system_bin_id;
			_ProfileAlbumID = source.profile_id;
			_AffinityNode = source.affinity_node;
			_Status = source.status;
			_Type = source.type;
			_CreationTime = source.creation_time;
			_Version = source.version;
			_UserID = source.uid;
			OnConvertFrom(source);
		}

		private string _VanityUrl;
		[DatabaseBacking(1, typeof(string))]
		public override string VanityUrl
		{
			get
			{
				return this._VanityUrl;
			}
			set
			{
				if (this._VanityUrl == value)
					return;
				string oldValue = this._VanityUrl;
				this._VanityUrl = value;
				this.RaisePropertyChanged("VanityUrl", oldValue, value, false);
			}
		}

		private int _Partition;
		/// <summary>
		/// The column is a byte, but the property is an int. LoadFrom widens the value with
		/// GetByte, so stored values are limited to 0 to 255.
		/// </summary>
		[DatabaseBacking(2, typeof(byte))]
		public override int Partition
		{
			get
			{
				return this._Partition;
			}
			set
			{
				if (this._Partition == value)
					return;
				int oldValue = this._Partition;
				this._Partition = value;
				this.RaisePropertyChanged("Partition", oldValue, value, false);
			}
		}

		private string _CustomHostname;
		[DatabaseBacking(3, typeof(string))]
		public override string CustomHostname
		{
			get
			{
				return this._CustomHostname;
			}
			set
			{
				if (this._CustomHostname == value)
					return;
				string oldValue = this._CustomHostname;
				this._CustomHostname = value;
				this.RaisePropertyChanged("CustomHostname", oldValue, value, false);
			}
		}

		private string _MobilePassword;
		[DatabaseBacking(4, typeof(string))]
		public override string MobilePassword
		{
			get
			{
				return this._MobilePassword;
			}
			set
			{
				if (this._MobilePassword == value)
					return;
				string oldValue = this._MobilePassword;
				this._MobilePassword = value;
				this.RaisePropertyChanged("MobilePassword", oldValue, value, false);
			}
		}

		private DisabledReason _DisabledReason;
		/// <summary>
		/// Stored as a byte. LoadFrom casts that byte straight to the enum without checking that it
		/// is a defined member.
		/// </summary>
		[DatabaseBacking(5, typeof(byte))]
		public override DisabledReason DisabledReason
		{
			get
			{
				return this._DisabledReason;
			}
			set
			{
				if (this._DisabledReason == value)
					return;
				DisabledReason oldValue = this._DisabledReason;
				this._DisabledReason = value;
				this.RaisePropertyChanged("DisabledReason", oldValue, value, false);
			}
		}

		/// <summary>
		/// Nullable comparison: null against null counts as equal and raises no event, while null
		/// against 0 counts as a change.
		/// </summary>
		private int? _SpecialPrivledges;
		[DatabaseBacking(6, typeof(int))]
		public override int? SpecialPrivledges
		{
			get
			{
				return this._SpecialPrivledges;
			}
			set
			{
				if (this._SpecialPrivledges == value)
					return;
				int? oldValue = this._SpecialPrivledges;
				this._SpecialPrivledges = value;
				this.RaisePropertyChanged("SpecialPrivledges", oldValue, value, false);
			}
		}

		private long _FamilyGroupID;
		[DatabaseBacking(7, typeof(long))]
		public override long FamilyGroupID
		{
			get
			{
				return this._FamilyGroupID;
			}
			set
			{
				if (this._FamilyGroupID == value)
					return;
				long oldValue = this._FamilyGroupID;
				this._FamilyGroupID = value;
				this.RaisePropertyChanged("FamilyGroupID", oldValue, value, false);
			}
		}

		private long _FriendGroupID;
		[DatabaseBacking(8, typeof(long))]
		public override long FriendGroupID
		{
			get
			{
				return this._FriendGroupID;
			}
			set
			{
				if (this._FriendGroupID == value)
					return;
				long oldValue = this._FriendGroupID;
				this._FriendGroupID = value;
				this.RaisePropertyChanged("FriendGroupID", oldValue, value, false);
			}
		}

		private long _PrivateGroupID;
		[DatabaseBacking(9, typeof(long))]
		public override long PrivateGroupID
		{
			get
			{
				return this._PrivateGroupID;
			}
			set
			{
				if (this._PrivateGroupID == value)
					return;
				long oldValue = this._PrivateGroupID;
				this._PrivateGroupID = value;
				this.RaisePropertyChanged("PrivateGroupID", oldValue, value, false);
			}
		}

		private long _PublicGroupID;
		/// <summary>
		/// Index 18 comes after Version's 17 even though the property is declared earlier. The
		/// reader must therefore return at least 19 columns, with this one last.
		/// </summary>
		[DatabaseBacking(18, typeof(long))]
		public override long PublicGroupID
		{
			get
			{
				return this._PublicGroupID;
			}
			set
			{
				if (this._PublicGroupID == value)
					return;
				long oldValue = this._PublicGroupID;
				this._PublicGroupID = value;
				this.RaisePropertyChanged("PublicGroupID", oldValue, value, false);
			}
		}

		private long _RecycleBinID;
		[DatabaseBacking(10, typeof(long))]
		public override long RecycleBinID
		{
			get
			{
				return this._RecycleBinID;
			}
			set
			{
				if (this._RecycleBinID == value)
					return;
				long oldValue = this._RecycleBinID;
				this._RecycleBinID = value;
				this.RaisePropertyChanged("RecycleBinID", oldValue, value, false);
			}
		}

		private long _SystemBinID;
		[DatabaseBacking(11, typeof(long))]
		public override long SystemBinID
		{
			get
			{
				return this._SystemBinID;
			}
			set
			{
				if (this._SystemBinID == value)
					return;
				long oldValue = this._SystemBinID;
				this._SystemBinID = value;
				this.RaisePropertyChanged("SystemBinID", oldValue, value, false);
			}
		}

		private long _ProfileAlbumID;
		[DatabaseBacking(12, typeof(long))]
		public override long ProfileAlbumID
		{
			get
			{
				return this._ProfileAlbumID;
			}
			set
			{
				if (this._ProfileAlbumID == value)
					return;
				long oldValue = this._ProfileAlbumID;
				this._ProfileAlbumID = value;
				this.RaisePropertyChanged("ProfileAlbumID", oldValue, value, false);
			}
		}

		private int _AffinityNode;
		[DatabaseBacking(13, typeof(int))]
		public override int AffinityNode
		{
			get
			{
				return this._AffinityNode;
			}
			set
			{
				if (this._AffinityNode == value)
					return;
				int oldValue = this._AffinityNode;
				this._AffinityNode = value;
				this.RaisePropertyChanged("AffinityNode", oldValue, value, false);
			}
		}

		private UserStatus _Status;
		[DatabaseBacking(14, typeof(byte))]
		public override UserStatus Status
		{
			get
			{
				return this._Status;
			}
			set
			{
				if (this._Status == value)
					return;
				UserStatus oldValue = this._Status;
				this._Status = value;
				this.RaisePropertyChanged("Status", oldValue, value, false);
			}
		}

		private RegisteredUserType _Type;
		[DatabaseBacking(15, typeof(byte))]
		public override RegisteredUserType Type
		{
			get
			{
				return this._Type;
			}
			set
			{
				if (this._Type == value)
					return;
				RegisteredUserType oldValue = this._Type;
				this._Type = value;
				this.RaisePropertyChanged("Type", oldValue, value, false);
			}
		}

		private DateTime _CreationTime;
		/// <summary>
		/// DateTime equality compares ticks only and ignores Kind. Two values at the same instant
		/// number but with different Kind raise no event.
		/// </summary>
		[DatabaseBacking(16, typeof(DateTime))]
		public override DateTime CreationTime
		{
			get
			{
				return this._CreationTime;
			}
			set
			{
				if (this._CreationTime == value)
					return;
				DateTime oldValue = this._CreationTime;
				this._CreationTime = value;
				this.RaisePropertyChanged("CreationTime", oldValue, value, false);
			}
		}

		private int _Version;
		[DatabaseBacking(17, typeof(int))]
		public override int Version
		{
			get
			{
				return this._Version;
			}
			set
			{
				if (this._Version == value)
					return;
				int oldValue = this._Version;
				this._Version = value;
				this.RaisePropertyChanged("Version", oldValue, value, false);
			}
		}

		private long _UserID;
		[DatabaseBacking(0, typeof(long))]
		public override long UserID
		{
			get
			{
				return this._UserID;
			}
			set
			{
				if (this._UserID == value)
					return;
				long oldValue = this._UserID;
				this._UserID = value;
				this.RaisePropertyChanged("UserID", oldValue, value, false);
			}
		}

		/// <summary>
		/// Forwards to Version in the same way as in ServiceGroupImpl.
		/// </summary>
		public override int InternalVersion
		{
			get { return Version; }
			set { Version = value; }
		}
		/// <summary>
		/// Sets DataCache, copies all nineteen fields into a new RegisteredUserGlobal, and calls
		/// OnConvertTo on the filled result before returning it.
		/// </summary>
		public override RegisteredUserGlobal ConvertTo(DataCache dataCache)
		{
			DataCache = dataCache;
			var result = new RegisteredUserGlobal();
			result.vanity_url = _VanityUrl;
			result.partition = _Partition;
			result.custom_hostname = _CustomHostname;
			result.mobile_password = _MobilePassword;
			result.disabled_reason = _DisabledReason;
			result.special_privs = _SpecialPrivledges;
			result.group_id_family = _FamilyGroupID;
			result.group_id_friend = _FriendGroupID;
			result.group_id_private = _PrivateGroupID;
			result.group_id_public = _PublicGroupID;
			result.recycle_bin_id = _RecycleBinID;
			result.system_bin_id = _SystemBinID;
			result.profile_id = _ProfileAlbumID;
			result.affinity_node = _AffinityNode;
			result.status = _Status;
			result.type = _Type;
			result.creation_time = _CreationTime;
			result.version = _Version;
			result.uid = _UserID;
			OnConvertTo(result);
			return result;
		}
		public override bool LoadFrom(System.Data.IDataReader reader)
		{
			_VanityUrl = reader.IsDBNull(1) ? null : (string)reader.GetValue(1);
			// These GetByte reads match the byte type declared in the DatabaseBacking attributes
			// for Partition, DisabledReason, Status and Type.
			_Partition = reader.GetByte(2);
			_CustomHostname = reader.IsDBNull(3) ? null : (string)reader.GetValue(3);
			_MobilePassword = reader.IsDBNull(4) ? null : (string)reader.GetValue(4);
			_DisabledReason = (DisabledReason)reader.GetByte(5);
			// Only SpecialPrivledges, among the non-string columns, allows NULL. It becomes a null
			// int? instead of a default.
			_SpecialPrivledges = reader.IsDBNull(6) ? (int?)null : (System.Int32)reader.GetInt32(6);
			_FamilyGroupID = reader.GetInt64(7);
			_FriendGroupID = reader.GetInt64(8);
			_PrivateGroupID = reader.GetInt64(9);
			// Read at index 18, in line with its DatabaseBacking attribute.
			_PublicGroupID = reader.GetInt64(18);
			_RecycleBinID = reader.GetInt64(10);
			_SystemBinID = reader.GetInt64(11);
			_ProfileAlbumID = reader.GetInt64(12);
			_AffinityNode = reader.GetInt32(13);
			_Status = (UserStatus)reader.GetByte(14);
			_Type = (RegisteredUserType)reader.GetByte(15);
			_CreationTime = reader.GetDateTime(16);
			_Version = reader.GetInt32(17);
			_UserID = reader.GetInt64(0);
			OnLoad();
			return true;
		}
		/// <summary>
		/// Loads email address children whose "UserID" column equals this object's PrimaryKey, one
		/// depth lower. The collection is replaced only when ChildFillDepth is zero or less.
		/// </summary>
		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0)
				return true;
			var tempChildren = DataCache.GetObjects<ServiceUserEmailAddress>(dc, "UserID", PrimaryKey, maxDepth - 1);
			if (ChildFillDepth <= 0)
				_EmailAddresses.ClearAndAdd(tempChildren);
			OnReadRelations(dc);
			return true;
		}
	}

	/// <summary>
	/// EXIF data for one image, keyed by ImageID at column 0.
	/// </summary>
	[Serializable]
	public class LocalImageExifImpl : LocalImageExif
	{
		public LocalImageExifImpl() { }
		public LocalImageExifImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}
		/// <summary>
		/// Only the date and the text come from ImageExif. ImageID stays 0 until LoadFrom or the
		/// setter assigns it.
		/// </summary>
		public LocalImageExifImpl(DataCache dataCache, ImageExif source)
		{
			DataCache = dataCache;
			_ExifDate = source.exif_date;
			_ExifText = source.exif;
		}

		private long _ImageID;
		[DatabaseBacking(0, typeof(long))]
		public override long ImageID
		{
			get
			{
				return this._ImageID;
			}
			set
			{
				if (this._ImageID == value)
					return;
				long oldValue = this._ImageID;
				this._ImageID = value;
				this.RaisePropertyChanged("ImageID", oldValue, value, false);
			}
		}

		private DateTime? _ExifDate;
		/// <summary>
		/// Nullable date: null against null is equal and raises no event.
		/// </summary>
		[DatabaseBacking(1, typeof(DateTime))]
		public override DateTime? ExifDate
		{
			get
			{
				return this._ExifDate;
			}
			set
			{
				if (this._ExifDate == value)
					return;
				DateTime? oldValue = this._ExifDate;
				this._ExifDate = value;
				this.RaisePropertyChanged("ExifDate", oldValue, value, false);
			}
		}

		private string _ExifText;
		[DatabaseBacking(2, typeof(string))]
		public override string ExifText
		{
			get
			{
				return this._ExifText;
			}
			set
			{
				if (this._ExifText == value)
					return;
				string oldValue = this._ExifText;
				this._ExifText = value;
				this.RaisePropertyChanged("ExifText", oldValue, value, false);
			}
		}

		/// <summary>
		/// The result carries only the date and the text; ImageID is left out.
		/// </summary>
		public override ImageExif ConvertTo(DataCache dataCache)
		{
			DataCache = dataCache;
			var result = new ImageExif();
			result.exif_date = _ExifDate;
			result.exif = _ExifText;
			return result;
		}
		public override bool LoadFrom(System.Data.IDataReader reader)
		{
			_ImageID = reader.GetInt64(0);
			// NULL in column 1 becomes a null DateTime?, and NULL in column 2 becomes a null
			// string. ImageID at column 0 is read with no null check.
			_ExifDate = reader.IsDBNull(1) ? (DateTime?)null : (System.DateTime)reader.GetDateTime(1);
			_ExifText = reader.IsDBNull(2) ? null : (string)reader.GetValue(2);
			OnLoad();
			return true;
		}
		/// <summary>
		/// No child collections exist here. Past the depth check only the OnReadRelations hook
		/// runs.
		/// </summary>
		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0)
				return true;
			OnReadRelations(dc);
			return true;
		}
	}
}
