using System;
using System.Linq;

using Backend = Meldatec.Backend;
using Wrt = Meldatec.MediaService;

namespace Meldatec.ObjectModel
{
	#region OBJECT INTERFACE
	/// <summary>
	/// This is the object interface to the registered user's billing record as stored in the service
	/// </summary>
	[System.Serializable]
	[Meldatec.Backend.DatabaseBacked]
	// These are all linked to the logged in account, so that we can refuse connections.
	[Meldatec.Backend.Singleton]
	[Meldatec.Backend.Table("UserBillingInfo")]
	public abstract class ServiceUserBillingInfo : ServiceUserInfo
	{
		/// <summary>
		/// Billing fields mapped one-to-one to the service names given here.
		/// </summary>
		[Backend.ServiceMapping("billing_type")]
		public abstract Wrt::BillingType BillingType
		{ get; set; }
		[Backend.ServiceMapping("billing_rate")]
		public abstract double BillingRate
		{ get; set; }
		/// <summary>
		/// Null when the account has never been billed.
		/// </summary>
		[Backend.ServiceMapping("last_billed")]
		public abstract DateTime? LastBilled
		{ get; set; }
		/// <summary>
		/// Null when no billed period exists.
		/// </summary>
		[Backend.ServiceMapping("billed_through")]
		public abstract DateTime? BilledThrough
		{ get; set; }
		[Backend.ServiceMapping("auto_renew")]
		public abstract bool AutoRenew
		{ get; set; }
		/// <summary>
		/// Simple version number used to determine if updates should be pulled from service.
		/// </summary>
		[Backend.ServiceMapping("version")]
		public abstract int Version
		{ get; set; }

		/// <summary>
		/// Implemented per concrete type; the result is the web service shape used when this record
		/// is sent back.
		/// </summary>
		public abstract Wrt::RegisteredUserBillingInfo ConvertTo(Backend.DataCache dataCache);

		/// <summary>
		/// Keyed by UserID, matching the per-account singleton marking.
		/// </summary>
		public override void RemoveFromMemoryCache()
		{
			this.DataCache.RemoveFromMemoryCache<ServiceUserBillingInfo>(this.UserID);
		}
	}
	#endregion // OBJECT INTERFACE
}
