using System;
using System.Linq;

using Meldatec.Backend;
using Collections = Meldatec.Collections;
using Wrt = Meldatec.MediaService;

namespace Meldatec.ObjectModel
{
	#region OBJECT INTERFACE
	/// <summary>
	/// This class provides access to a user's core record from the service.
	/// </summary>
	[System.Serializable]
	[Backend.Singleton]
	[Backend.Table("UserGlobal")]
	[Backend.DatabaseBacked]
	public abstract class ServiceUserGlobal : ServiceUserInfo, ICustomConvertable<Wrt.RegisteredUserGlobal>
	{
		/// <summary>
		/// The vanity URL associated with a particular user.
		/// </summary>
		[Backend.ServiceMapping("vanity_url")]
		public abstract string VanityUrl
		{ get; set; }

		/// <summary>
		/// In what partition the user was collected.
		/// </summary>
		[Backend.ServiceMapping("partition")]
		public abstract int Partition
		{ get; set; }

		/// <summary>
		/// This field contains the string to be used at the start of the hostname for all of the urls associated with this user.
		/// </summary>
		[Backend.ServiceMapping("custom_hostname")]
		public abstract string CustomHostname
		{ get; set; }

		/// <summary>
		/// Password used for the mobile interface.
		/// </summary>
		[Backend.ServiceMapping("mobile_password")]
		public abstract string MobilePassword
		{ get; set; }

		/// <summary>
		/// The reason that a user was disabled, can be null.
		/// </summary>
		[Backend.ServiceMapping("disabled_reason")]
		public abstract Wrt::DisabledReason DisabledReason
		{ get; set; }

		/// <summary>
		/// Nullable because the service can send no value; callers must handle null rather than
		/// assume zero.
		/// </summary>
		[Backend.ServiceMapping("special_privs")]
		public abstract int? SpecialPrivledges
		{ get; set; }

		/// <summary>
		/// The ID of the family group belonging to this user.
		/// </summary>
		[Backend.ServiceMapping("group_id_family")]
		public abstract long FamilyGroupID
		{ get; set; }

		/// <summary>
		/// The ID of the friend group belonging to this user.
		/// </summary>
		[Backend.ServiceMapping("group_id_friend")]
		public abstract long FriendGroupID
		{ get; set; }

		/// <summary>
		/// The ID of the private group belonging to this user.
		/// </summary>
		[Backend.ServiceMapping("group_id_private")]
		public abstract long PrivateGroupID
		{ get; set; }

		/// <summary>
		/// The ID of the public group belonging to this user.
		/// </summary>
		[Backend.ServiceMapping("group_id_public")]
		public abstract long PublicGroupID
		{ get; set; }

		/// <summary>
		/// THe ID of the recycle bin (album) belonging to this user.
		/// </summary>
		[Backend.ServiceMapping("recycle_bin_id")]
		public abstract long RecycleBinID
		{ get; set; }

		/// <summary>
		/// The ID of the system bin belonging to this user.
		/// </summary>
		[Backend.ServiceMapping("system_bin_id")]
		public abstract long SystemBinID
		{ get; set; }

		/// <summary>
		/// The ID of the profile album for this user.
		/// </summary>
		[Backend.ServiceMapping("profile_id")]
		public abstract long ProfileAlbumID
		{ get; set; }

		/// <summary>
		/// The affinity node of this user.
		/// </summary>
		[Backend.ServiceMapping("affinity_node")]
		public abstract int AffinityNode
		{ get; set; }

		/// <summary>
		/// The status of this particular user.
		/// </summary>
		[Backend.ServiceMapping("status")]
		public abstract Wrt::UserStatus Status
		{ get; set; }

		/// <summary>
		/// The type of user that this represents.
		/// </summary>
		[Backend.ServiceMapping("type")]
		public abstract Wrt::RegisteredUserType Type
		{ get; set; }

		/// <summary>
		/// The time this user was created in the service.
		/// </summary>
		[Backend.ServiceMapping("creation_time")]
		public abstract DateTime CreationTime
		{ get; set; }

		/// <summary>
		/// The current version of this user object.
		/// </summary>
		[Backend.ServiceMapping("version")]
		public abstract int Version
		{ get; set; }

		/// <summary>
		/// Email addresses are not covered here; OnConvertTo fills target.email_addresses after
		/// this conversion.
		/// </summary>
		public abstract Wrt::RegisteredUserGlobal ConvertTo(Backend.DataCache dataCache);

		/// <summary>
		/// Filled from the child table by matching UserID; the field is not serialized, so a
		/// deserialized instance has a null collection.
		/// </summary>
		[Backend.ChildRelation("UserID")]
		public Collections.SynchronizedObservableCollection<ServiceUserEmailAddress> EmailAddresses
		{ get { return _EmailAddresses; } }
		/// <summary>
		/// NonSerialized means the initializer does not run on deserialization, which is why
		/// OnConvertTo checks for null.
		/// </summary>
		[field: NonSerialized]
		protected Collections.SynchronizedObservableCollection<ServiceUserEmailAddress> _EmailAddresses =
			new Collections.SynchronizedObservableCollection<ServiceUserEmailAddress>();

		#region Cache Handling

		/// <summary>
		/// Child addresses are evicted one by one only when they were loaded (ChildFillDepth of at
		/// least 1); the final call then clears this user's own entry either way.
		/// </summary>
		public override void RemoveFromMemoryCache()
		{
			if (ChildFillDepth >= 1)
				foreach (var email in EmailAddresses)
					email.RemoveFromMemoryCache();
			this.DataCache.RemoveFromMemoryCache<ServiceUserGlobal>(this.UserID);
		}

		/// <summary>
		/// Rebuilds the service array from the local collection, forcing each address's uid to this
		/// user so stale child IDs are not sent.
		/// </summary>
		public void OnConvertTo(Wrt::RegisteredUserGlobal target)
		{
			if (_EmailAddresses != null)
			{
				// Sized from Count before the loop; the collection must not change while this runs
				// or the index will overrun or leave nulls.
				target.email_addresses = new Wrt::RegisteredUserEmailAddress[this._EmailAddresses.Count];
				int i = 0;
				foreach (var email in _EmailAddresses)
				{
					var t = email.ConvertTo(this.DataCache);
					t.uid = this.UserID;
					target.email_addresses[i++] = t;
				}
			}
			else
				target.email_addresses = new Wrt::RegisteredUserEmailAddress[0];
		}

		/// <summary>
		/// Appends to the existing collection without clearing it, so calling this twice duplicates
		/// the addresses. A null source.email_addresses throws.
		/// </summary>
		public void OnConvertFrom(Wrt::RegisteredUserGlobal source)
		{
			foreach (Wrt::RegisteredUserEmailAddress address in source.email_addresses)
			{
				ServiceUserEmailAddress email = DataCache.ConvertFrom<ServiceUserEmailAddress, Wrt::RegisteredUserEmailAddress>(address);
				// The service record's uid is overwritten with this user's ID to keep the child
				// relation consistent.
				email.UserID = this.UserID;
				_EmailAddresses.Add(email);
			}
		}
		#endregion // Cache Handling

		/// <summary>
		/// Returns the first address flagged Default, or null when none is; if several are flagged,
		/// collection order decides.
		/// </summary>
		public ServiceUserEmailAddress DefaultAddress
		{
			get
			{
				foreach (var email in _EmailAddresses)
					if (email.Default) return email;
				return null;
			}
		}
	}
	#endregion	// OBJECT INTERFACE
}
