/*
 * Holds the schema version and last pack time read from one database row. Setters raise a change
 * notification only when the value really changes, while LoadFrom fills the fields from columns 0
 * and 1 without notifications and then calls OnLoad.
 */
using System;
using Meldatec.Backend;
using System.Data;

namespace Meldatec.ObjectModel.Implementations
{
	[System.Serializable]
	public class DataSystemInfoImpl : DataSystemInfo
	{
		private int _SchemaVersion;		
		private DateTime? _LastPackTime;		

		public DataSystemInfoImpl()
		{
		}
		public DataSystemInfoImpl(DataCache dataCache)
		{
			this.DataCache = dataCache;
		}

		[DatabaseBacking(0,typeof (int))]
		public override int SchemaVersion
		{
			get { return _SchemaVersion; }
			set
			{
				if (_SchemaVersion == value) return;
				int old = _SchemaVersion;
				this._SchemaVersion = value;
				RaisePropertyChanged("SchemaVersion", old, value, false);
			}
		}

		[DatabaseBacking(1,typeof (DateTime))]
		public override DateTime? LastPackTime
		{
			get { return _LastPackTime; }
			set
			{
				if (_LastPackTime == value) return;
				var old = _LastPackTime;
				this._LastPackTime = value;
				RaisePropertyChanged("LastPackTime", old, value, false);
			}
		}

		public override bool LoadFrom(IDataReader reader)
		{
			_SchemaVersion = (reader.GetInt32(0));
			// A DB null leaves LastPackTime null; the as-cast to DateTime? gives both branches of
			// the conditional the same type.
			_LastPackTime = (reader.IsDBNull(1) ? null : reader.GetDateTime(1) as DateTime?);
			OnLoad();
			return true;
		}

		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0) return true;
			OnReadRelations(dc);
			return true;
		}
	}
}
