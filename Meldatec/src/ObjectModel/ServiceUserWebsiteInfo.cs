using System;
using System.Linq;
using System.ComponentModel;


using Backend = Meldatec.Backend;
using Wrt = Meldatec.MediaService;

namespace Meldatec.ObjectModel
{
	#region OBJECT INTERFACE
	/// <summary>
	/// This is the interface that the object model sees for representing a user's website information.
	/// </summary>
	[System.Serializable]
	[Backend.DatabaseBacked]
	// These are all tied to the logged in account so that we can refuse connections.
	[Backend.Singleton]
	[Backend.Table("UserWebsiteInfo")]
	public abstract class ServiceUserWebsiteInfo : ServiceUserInfo
	{
		// Single value fields
		[Backend.ServiceMapping("title")]
		public abstract string Title
		{ get; set; }

		/// <summary>
		/// The user defined description.
		/// </summary>
		[Backend.ServiceMapping("descr")]
		public abstract string Description
		{ get; set; }

		/// <summary>
		/// The header added to timeless displays.
		/// </summary>
		[Backend.ServiceMapping("timeless_header")]
		public abstract String TimelessHeader
		{ get; set; }

		/// <summary>
		/// Whether display shows date only first, or timeless content first.
		/// </summary>
		[Backend.ServiceMapping("timeless_first")]
		public abstract Boolean TimelessFirst
		{ get; set; }

		/// <summary>
		/// Whether sidebar and main display show in a reverse chronologicaly manner or not.
		/// </summary>
		[Backend.ServiceMapping("reverse_chron")]
		public abstract Boolean ReverseChronological
		{ get; set; }

		/// <summary>
		/// The interaction model in use for this website.
		/// </summary>
		[Backend.ServiceMapping("interaction_model")]
		public abstract int InteractionModelID
		{ get; set; }

		/// <summary>
		/// The style being used on this website.
		/// </summary>
		[Backend.ServiceMapping("style")]
		public abstract long StyleID
		{ get; set; }

		/// <summary>
		/// The mode being used to display featured images on this website.
		/// </summary>
		[Backend.ServiceMapping("lead_image_mode")]
		public abstract Wrt::FeaturedImageMode LeadImageMode
		{ get; set; }

		/// <summary>
		/// Whether or not commenting is enabled.
		/// </summary>
		[Backend.ServiceMapping("allow_comments")]
		public abstract bool AllowComments
		{ get; set; }

		/// <summary>
		/// Whether or not GPS gathering is enabled.
		/// </summary>
		[Backend.ServiceMapping("disable_gps")]
		public abstract bool DisableGPS
		{ get; set; }

		/// <summary>
		/// Simple version number used to determine if updates should be pulled from service.
		/// </summary>
		[Backend.ServiceMapping("version")]
		public abstract int Version
		{ get; set; }

		/// <summary>
		/// Implemented per concrete type; the result is the web service shape used when this record
		/// is sent back to the service.
		/// </summary>
		public abstract Wrt::RegisteredUserWebsiteInfo ConvertTo(Backend.DataCache dataCache);

		/// <summary>
		/// Drops only this user's cached website record; keyed by UserID because the type is marked
		/// as a per-account singleton.
		/// </summary>
		public override void RemoveFromMemoryCache()
		{
			// The key is the owning user's ID, so a second instance for the same user would share
			// this cache slot.
			DataCache.RemoveFromMemoryCache<ServiceUserWebsiteInfo>(this.UserID);
		}
	}
	#endregion // OBJECT INTERFACE
}
