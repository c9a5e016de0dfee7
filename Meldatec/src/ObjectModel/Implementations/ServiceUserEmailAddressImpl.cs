/*
 * Holds one e-mail address of a user. It is built from the service's RegisteredUserEmailAddress,
 * turned back into one by ConvertTo, or read from a database row by LoadFrom. The setters raise a
 * change only when the value differs, while the constructors and LoadFrom fill the fields without
 * raising any changes.
 */
using System;
using Meldatec.Backend;
using Meldatec.MediaService;

namespace Meldatec.ObjectModel.Implementations
{
	/// <summary>
	/// One e-mail address of a user, a row of UserEmailAddresses read by ordinal.
	/// </summary>
	[Serializable]
	public class ServiceUserEmailAddressImpl : ServiceUserEmailAddress
	{
		public ServiceUserEmailAddressImpl() { }
		public ServiceUserEmailAddressImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}
		public ServiceUserEmailAddressImpl(DataCache dataCache, RegisteredUserEmailAddress source)
		{
			DataCache = dataCache;
			_UserID = source.uid;
			// The service's default_address maps to Default, and ConvertTo maps it back in the
			// same way.
			_Default = source.default_address;
			_EmailAddress = source.email_address;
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

		private bool _Default;
		[DatabaseBacking(1, typeof(bool))]
		public override bool Default
		{
			get
			{
				return this._Default;
			}
			set
			{
				if (this._Default == value)
					return;
				bool oldValue = this._Default;
				this._Default = value;
				this.RaisePropertyChanged("Default", oldValue, value, false);
			}
		}

		private string _EmailAddress;
		[DatabaseBacking(2, typeof(string))]
		public override string EmailAddress
		{
			get
			{
				return this._EmailAddress;
			}
			set
			{
				if (this._EmailAddress == value)
					return;
				string oldValue = this._EmailAddress;
				this._EmailAddress = value;
				this.RaisePropertyChanged("EmailAddress", oldValue, value, false);
			}
		}

		public override RegisteredUserEmailAddress ConvertTo(DataCache dataCache)
		{
			DataCache = dataCache;
			var result = new RegisteredUserEmailAddress();
			result.uid = _UserID;
			result.default_address = _Default;
			result.email_address = _EmailAddress;
			return result;
		}
		public override bool LoadFrom(System.Data.IDataReader reader)
		{
			// Columns 0 to 2 are read by position. Only the address column is checked for NULL,
			// which becomes a null EmailAddress.
			_UserID = reader.GetInt64(0);
			_Default = reader.GetBoolean(1);
			_EmailAddress = reader.IsDBNull(2) ? null : (string)reader.GetValue(2);
			OnLoad();
			return true;
		}
		/// <summary>
		/// There are no child objects. With a depth above zero, only OnReadRelations is called; the
		/// method always returns true.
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
