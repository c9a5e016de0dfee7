/*
 * Abstract shape of one user email address, whose UserID, Default and EmailAddress map to the
 * service's uid, default_address and email_address fields.
 */
using System;

using Backend = Meldatec.Backend;
using Wrt = Meldatec.MediaService;

namespace Meldatec.ObjectModel
{
	#region OBJECT INTERFACE
	[System.Serializable]
	[Meldatec.Backend.Table("UserEmailAddresses")]
	[Meldatec.Backend.DatabaseBacked]
	public abstract class ServiceUserEmailAddress : BaseObject
	{
		[Backend.ServiceMapping("uid")]
		public abstract long UserID
		{ get; set; }

		[Backend.ServiceMapping("default_address")]
		public abstract bool Default
		{ get; set; }

		[Backend.ServiceMapping("email_address")]
		public abstract string EmailAddress
		{ get; set; }

		public abstract Wrt.RegisteredUserEmailAddress ConvertTo(Backend.DataCache dataCache);

		/// <summary>
		/// Evicts using the owning UserID as the cache key.
		/// </summary>
		public override void RemoveFromMemoryCache()
		{
			this.DataCache.RemoveFromMemoryCache<ServiceUserEmailAddress>(this.UserID);
		}
	}
	#endregion // OBJECT INTERFACE
}
