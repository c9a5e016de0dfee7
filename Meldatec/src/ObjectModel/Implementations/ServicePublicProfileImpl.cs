/*
 * Holds a user's public profile (names, image ID, location and version) and moves it between a
 * database row, the service's RegisteredUserPublicProfile record and notifying properties. UserID
 * is the key and sits in column 0; the other seven values sit in columns 1 to 7, as their
 * DatabaseBacking indexes state. Setters notify only on real changes. LoadFrom and the converting
 * constructor write the fields directly, so neither raises notifications, and LoadFrom ends by
 * calling OnLoad.
 */
using System;
using System.Linq;
using Meldatec.Backend;
using System.Data;
using Wrt = Meldatec.MediaService;

namespace Meldatec.ObjectModel.Implementations
{
	[System.Serializable]
	public class ServicePublicProfileImpl : ServicePublicProfile
	{
		private string _FirstName;		
		private string _LastName;		
		private Int64? _UserImageID;		
		private string _City;		
		private string _State;		
		private string _Country;		
		private int _Version;		
		private long _UserID;		

		public ServicePublicProfileImpl()
		{
		}
		public ServicePublicProfileImpl(DataCache dataCache)
		{
			this.DataCache = dataCache;
		}
		/// <summary>
		/// Each of the eight service fields maps to one property. ConvertTo copies the same eight
		/// back, so a round trip keeps all values.
		/// </summary>
		public ServicePublicProfileImpl(DataCache dataCache, Wrt.RegisteredUserPublicProfile source)
		{
			this.DataCache = dataCache;
			this._FirstName = source.first_name;
			this._LastName = source.last_name;
			this._UserImageID = source.user_image_id;
			this._City = source.city;
			this._State = source.state;
			this._Country = source.country;
			this._Version = source.version;
			this._UserID = source.uid;
		}

		[DatabaseBacking(1,typeof (string))]
		public override string FirstName
		{
			get { return _FirstName; }
			set
			{
				// String == compares content, so assigning an equal string built elsewhere raises
				// no notification, while changing null to an empty string does count as a change.
				if (_FirstName == value) return;
				string old = _FirstName;
				this._FirstName = value;
				RaisePropertyChanged("FirstName", old, value, false);
			}
		}

		[DatabaseBacking(2,typeof (string))]
		public override string LastName
		{
			get { return _LastName; }
			set
			{
				if (_LastName == value) return;
				string old = _LastName;
				this._LastName = value;
				RaisePropertyChanged("LastName", old, value, false);
			}
		}

		[DatabaseBacking(3,typeof (long))]
		public override Int64? UserImageID
		{
			get { return _UserImageID; }
			set
			{
				if (_UserImageID == value) return;
				var old = _UserImageID;
				this._UserImageID = value;
				RaisePropertyChanged("UserImageID", old, value, false);
			}
		}

		[DatabaseBacking(4,typeof (string))]
		public override string City
		{
			get { return _City; }
			set
			{
				if (_City == value) return;
				String old = _City;
				this._City = value;
				RaisePropertyChanged("City", old, value, false);
			}
		}

		[DatabaseBacking(5,typeof (string))]
		public override string State
		{
			get { return _State; }
			set
			{
				if (_State == value) return;
				string old = _State;
				this._State = value;
				RaisePropertyChanged("State", old, value, false);
			}
		}

		[DatabaseBacking(6,typeof (string))]
		public override string Country
		{
			get { return _Country; }
			set
			{
				if (_Country == value) return;
				String old = _Country;
				this._Country = value;
				RaisePropertyChanged("Country", old, value, false);
			}
		}

		/// <summary>
		/// Simple version number used to determine if updates should be pulled from service.
		/// </summary>
		[DatabaseBacking(7,typeof (int))]
		public override int Version
		{
			get { return _Version; }
			set
			{
				if (_Version == value) return;
				var old = _Version;
				this._Version = value;
				RaisePropertyChanged("Version", old, value, false);
			}
		}

		/// <summary>
		/// User ID that is the source.
		/// </summary>
		[DatabaseBacking(0,typeof (long))]
		public override long UserID
		{
			get { return _UserID; }
			set
			{
				if (_UserID == value) return;
				var old = _UserID;
				this._UserID = value;
				RaisePropertyChanged("UserID", old, value, false);
			}
		}

		/// <summary>
		/// Routes through Version rather than _Version, so setting InternalVersion still raises the
		/// change notification under the name Version.
		/// </summary>
		public override int InternalVersion { get { return Version; } set { Version = value; } }

		/// <summary>
		/// Also rebinds this object to the given DataCache before building a new record from the
		/// fields.
		/// </summary>
		public override Wrt.RegisteredUserPublicProfile ConvertTo(DataCache dataCache)
		{
			this.DataCache = dataCache;
			var v = new Wrt.RegisteredUserPublicProfile();
			v.first_name = this._FirstName;
			v.last_name = this._LastName;
			v.user_image_id = this._UserImageID;
			v.city = this._City;
			v.state = this._State;
			v.country = this._Country;
			v.version = this._Version;
			v.uid = this._UserID;
			return v;
		}

		public override bool LoadFrom(IDataReader reader)
		{
			// A DB null leaves the string null rather than empty; a non-null value is cast with
			// (string), so the column must hold text.
			_FirstName = (reader.IsDBNull(1) ? null : (string)reader.GetValue(1));
			_LastName = (reader.IsDBNull(2) ? null : (string)reader.GetValue(2));
			_UserImageID = (reader.IsDBNull(3) ? null : reader.GetInt64(3) as Int64?);
			_City = (reader.IsDBNull(4) ? null : (string)reader.GetValue(4));
			_State = (reader.IsDBNull(5) ? null : (string)reader.GetValue(5));
			_Country = (reader.IsDBNull(6) ? null : (string)reader.GetValue(6));
			// Version and UserID are read without a null check, so these two are the only columns
			// treated as required.
			_Version = (reader.GetInt32(7));
			_UserID = (reader.GetInt64(0));
			OnLoad();
			return true;
		}

		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			// Depth zero or below skips OnReadRelations but still returns true.
			if (maxDepth <= 0) return true;
			OnReadRelations(dc);
			return true;
		}
	}
}
