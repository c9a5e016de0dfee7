/*
 * Carries one group membership between three forms: a database row (LoadFrom), the service's
 * GroupUserMembership record (the converting constructor and ConvertTo), and notifying properties
 * for the rest of the object model. The fields pair as group_id/GroupID, uid/UserID, admin/IsAdmin
 * and join_date/JoinDate. Converting in and back out therefore yields a record with the same four
 * values.
 */
using System;
using Meldatec.Backend;
using System.Data;
using Wrt = Meldatec.MediaService;

namespace Meldatec.ObjectModel.Implementations
{
	[System.Serializable]
	public class ServiceGroupMemberImpl : ServiceGroupMember
	{
		private long _GroupID;		
		private long _UserID;		
		private bool _IsAdmin;		
		private DateTime _JoinDate;		

		public ServiceGroupMemberImpl()
		{
		}
		public ServiceGroupMemberImpl(DataCache dataCache)
		{
			this.DataCache = dataCache;
		}
		/// <summary>
		/// Copies straight into the fields, so building from a service record raises no change
		/// notifications.
		/// </summary>
		public ServiceGroupMemberImpl(DataCache dataCache, Wrt.GroupUserMembership source)
		{
			this.DataCache = dataCache;
			this._GroupID = source.group_id;
			this._UserID = source.uid;
			this._IsAdmin = source.admin;
			this._JoinDate = source.join_date;
		}

		[DatabaseBacking(0,typeof (long))]
		public override long GroupID
		{
			get { return _GroupID; }
			set
			{
				if (_GroupID == value) return;
				long old = _GroupID;
				this._GroupID = value;
				RaisePropertyChanged("GroupID", old, value, false);
			}
		}

		[DatabaseBacking(1,typeof (long))]
		public override long UserID
		{
			get { return _UserID; }
			set
			{
				if (_UserID == value) return;
				long old = _UserID;
				this._UserID = value;
				RaisePropertyChanged("UserID", old, value, false);
			}
		}

		[DatabaseBacking(2,typeof (bool))]
		public override bool IsAdmin
		{
			get { return _IsAdmin; }
			set
			{
				if (_IsAdmin == value) return;
				bool old = _IsAdmin;
				this._IsAdmin = value;
				RaisePropertyChanged("IsAdmin", old, value, false);
			}
		}

		[DatabaseBacking(3,typeof (DateTime))]
		public override DateTime JoinDate
		{
			get { return _JoinDate; }
			set
			{
				if (_JoinDate == value) return;
				var old = _JoinDate;
				this._JoinDate = value;
				RaisePropertyChanged("JoinDate", old, value, false);
			}
		}

		/// <summary>
		/// Besides building a fresh record, this rebinds the object to the given DataCache and
		/// replaces any cache set earlier.
		/// </summary>
		public override Wrt.GroupUserMembership ConvertTo(DataCache dataCache)
		{
			this.DataCache = dataCache;
			var v = new Wrt.GroupUserMembership();
			v.group_id = this._GroupID;
			v.uid = this._UserID;
			v.admin = this._IsAdmin;
			v.join_date = this._JoinDate;
			return v;
		}

		public override bool LoadFrom(IDataReader reader)
		{
			_GroupID = (reader.GetInt64(0));
			_UserID = (reader.GetInt64(1));
			_IsAdmin = (reader.GetBoolean(2));
			_JoinDate = (reader.GetDateTime(3));
			OnLoad();
			return true;
		}

		/// <summary>
		/// A maxDepth of zero or less stops the walk here without calling OnReadRelations, yet
		/// still reports success.
		/// </summary>
		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0) return true;
			OnReadRelations(dc);
			return true;
		}
	}
}
