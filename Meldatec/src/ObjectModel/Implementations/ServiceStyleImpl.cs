/*
 * Converts a style between the service's Style object, a database row and this change-reporting
 * object. ServiceID sits in column 0 and the four other fields in columns 1 to 4, matching their
 * DatabaseBacking ordinals.
 */
using System;
using System.Data;
using Meldatec.MediaService;
using MeldatecUtilities;

namespace Meldatec.ObjectModel.Implementations
{
	[Serializable]
	public class ServiceStyleImpl : ServiceStyle
	{
		public ServiceStyleImpl()
		{
		}

		public ServiceStyleImpl(Backend.DataCache dataCache)
		{
			DataCache = dataCache;
		}

		/// <summary>
		/// Copies the service fields directly, so no change events fire. Unlike the album
		/// constructor, it calls no OnConvertFrom hook.
		/// </summary>
		public ServiceStyleImpl(Backend.DataCache dataCache, Style source)
		{
			DataCache = dataCache;
			_ServiceID = source.style_id;
			_SimpleName = source.simple_name;
			_FullName = source.full_name;
			_Category = source.category;
			_Version = source.version;
		}

		private string _SimpleName;
		[Backend.DatabaseBacking(1,typeof(string))]
		public override string SimpleName
		{
			get
			{
				return _SimpleName;
			}
			set
			{
				if (_SimpleName == value) return;
				string oldValue = _SimpleName;
				_SimpleName = value;
				this.RaisePropertyChanged("SimpleName", oldValue, value);
			}
		}

		private string _FullName;
		[Backend.DatabaseBacking(2,typeof(string))]
		public override string FullName
		{
			get
			{
				return _FullName;
			}
			set
			{
				if (_FullName == value) return;
				string oldValue = _FullName;
				_FullName = value;
				this.RaisePropertyChanged("FullName", oldValue, value);
			}
		}

		private string _Category;
		[Backend.DatabaseBacking(3,typeof(string))]
		public override string Category
		{
			get
			{
				return _Category;
			}
			set
			{
				if (_Category == value) return;
				string oldValue = _Category;
				_Category = value;
				this.RaisePropertyChanged("Category", oldValue, value);
			}
		}

		private int _Version;
		[Backend.DatabaseBacking(4,typeof(int))]
		public override int Version
		{
			get
			{
				return _Version;
			}
			set
			{
				if (_Version == value) return;
				int oldValue = _Version;
				_Version = value;
				this.RaisePropertyChanged("Version", oldValue, value);
			}
		}

		private Int64 _ServiceID;
		/// <summary>
		/// Non-nullable, unlike the album's ServiceID, so LoadFrom reads column 0 without a null
		/// check.
		/// </summary>
		[Backend.DatabaseBacking(0,typeof(long))]
		public override Int64 ServiceID
		{
			get
			{
				return _ServiceID;
			}
			set
			{
				if (_ServiceID == value) return;
				Int64 oldValue = _ServiceID;
				_ServiceID = value;
				this.RaisePropertyChanged("ServiceID", oldValue, value);
			}
		}

		public override int InternalVersion
		{
			get
			{
				return Version;
			}
			set
			{
				Version = value;
			}
		}

		/// <summary>
		/// Assigns DataCache, then narrows ServiceID to int for style_id; values outside the int
		/// range do not survive unchanged. No OnConvertTo hook runs here.
		/// </summary>
		public override Style ConvertTo(Backend.DataCache dataCache)
		{
			DataCache = dataCache;
			return new Style() { style_id = (int)_ServiceID, simple_name = _SimpleName, full_name = _FullName, category = _Category, version = _Version };
		}

		/// <summary>
		/// Writes fields directly, so no change events fire. The Version and ServiceID columns must
		/// be non-null. The method always returns true.
		/// </summary>
		public override bool LoadFrom(IDataReader reader)
		{
			_SimpleName = reader.IsDBNull(1) ? null : (string)reader.GetValue(1);
			_FullName = reader.IsDBNull(2) ? null : (string)reader.GetValue(2);
			_Category = reader.IsDBNull(3) ? null : (string)reader.GetValue(3);
			_Version = reader.GetInt32(4);
			_ServiceID = reader.GetInt64(0);
			this.OnLoad();
			return true;
		}

		/// <summary>
		/// A style has no relations to read. Above depth 0 it only calls the OnReadRelations hook.
		/// </summary>
		public override bool ReadRelations(Backend.DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0) return true;
			this.OnReadRelations(dc);
			return true;
		}
	}
}
