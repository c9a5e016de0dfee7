/*
 * Database object for a queued operation, filled only from a data reader; there is no service
 * record to convert from or to. Scalar columns (id, type, opcode, priority, space delta) are read
 * directly. The ID lists, pending changes and parameters are stored as byte[] columns and turned
 * back into objects through ReadSerializedObject. Setters raise change events only on a real
 * change, comparing arrays with CompareArrays and Parameters by reference.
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
	/// Unlike the other implementations, this class has no source constructor and no ConvertTo, so
	/// instances come from LoadFrom or are filled through the setters.
	/// </summary>
	[Serializable]
	public class OperationImpl : Operation
	{
		public OperationImpl() { }
		public OperationImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}

		private long _UniqueID;
		[DatabaseBacking(0, typeof(long))]
		public override long UniqueID
		{
			get
			{
				return this._UniqueID;
			}
			set
			{
				if (this._UniqueID == value)
					return;
				long oldValue = this._UniqueID;
				this._UniqueID = value;
				this.RaisePropertyChanged("UniqueID", oldValue, value, false);
			}
		}

		private string _Type;
		[DatabaseBacking(1, typeof(string))]
		public override string Type
		{
			get
			{
				return this._Type;
			}
			set
			{
				if (this._Type == value)
					return;
				string oldValue = this._Type;
				this._Type = value;
				this.RaisePropertyChanged("Type", oldValue, value, false);
			}
		}

		private OperationOpcode _Opcode;
		/// <summary>
		/// Opcode and Priority are enums stored as int columns. LoadFrom casts the int straight to
		/// the enum.
		/// </summary>
		[DatabaseBacking(2, typeof(int))]
		public override OperationOpcode Opcode
		{
			get
			{
				return this._Opcode;
			}
			set
			{
				if (this._Opcode == value)
					return;
				OperationOpcode oldValue = this._Opcode;
				this._Opcode = value;
				this.RaisePropertyChanged("Opcode", oldValue, value, false);
			}
		}

		private OperationPriority _Priority;
		[DatabaseBacking(3, typeof(int))]
		public override OperationPriority Priority
		{
			get
			{
				return this._Priority;
			}
			set
			{
				if (this._Priority == value)
					return;
				OperationPriority oldValue = this._Priority;
				this._Priority = value;
				this.RaisePropertyChanged("Priority", oldValue, value, false);
			}
		}

		private long _SpaceDelta;
		[DatabaseBacking(4, typeof(long))]
		public override long SpaceDelta
		{
			get
			{
				return this._SpaceDelta;
			}
			set
			{
				if (this._SpaceDelta == value)
					return;
				long oldValue = this._SpaceDelta;
				this._SpaceDelta = value;
				this.RaisePropertyChanged("SpaceDelta", oldValue, value, false);
			}
		}

		private OperationChange[] _PendingChanges;
		/// <summary>
		/// Arrays are compared through CompareArrays instead of ==, so a new array judged equal by
		/// that call raises no event. The serialized members pass true as the last
		/// RaisePropertyChanged argument, where the scalar ones pass false.
		/// </summary>
		[DatabaseBacking(5, typeof(byte[]))]
		public override OperationChange[] PendingChanges
		{
			get
			{
				return this._PendingChanges;
			}
			set
			{
				if (CompareArrays(this._PendingChanges, value, true))
					return;
				OperationChange[] oldValue = this._PendingChanges;
				this._PendingChanges = value;
				this.RaisePropertyChanged("PendingChanges", oldValue, value, true);
			}
		}

		private long[] _AlbumIDs;
		/// <summary>
		/// Each of the five ID lists uses the same byte[] column and CompareArrays pattern, at
		/// indices 6 to 10.
		/// </summary>
		[DatabaseBacking(6, typeof(byte[]))]
		public override long[] AlbumIDs
		{
			get
			{
				return this._AlbumIDs;
			}
			set
			{
				if (CompareArrays(this._AlbumIDs, value, true))
					return;
				long[] oldValue = this._AlbumIDs;
				this._AlbumIDs = value;
				this.RaisePropertyChanged("AlbumIDs", oldValue, value, true);
			}
		}

		private long[] _SectionIDs;
		[DatabaseBacking(7, typeof(byte[]))]
		public override long[] SectionIDs
		{
			get
			{
				return this._SectionIDs;
			}
			set
			{
				if (CompareArrays(this._SectionIDs, value, true))
					return;
				long[] oldValue = this._SectionIDs;
				this._SectionIDs = value;
				this.RaisePropertyChanged("SectionIDs", oldValue, value, true);
			}
		}

		private long[] _ImageIDs;
		[DatabaseBacking(8, typeof(byte[]))]
		public override long[] ImageIDs
		{
			get
			{
				return this._ImageIDs;
			}
			set
			{
				if (CompareArrays(this._ImageIDs, value, true))
					return;
				long[] oldValue = this._ImageIDs;
				this._ImageIDs = value;
				this.RaisePropertyChanged("ImageIDs", oldValue, value, true);
			}
		}

		private long[] _RenditionIDs;
		[DatabaseBacking(9, typeof(byte[]))]
		public override long[] RenditionIDs
		{
			get
			{
				return this._RenditionIDs;
			}
			set
			{
				if (CompareArrays(this._RenditionIDs, value, true))
					return;
				long[] oldValue = this._RenditionIDs;
				this._RenditionIDs = value;
				this.RaisePropertyChanged("RenditionIDs", oldValue, value, true);
			}
		}

		private long[] _AudioClipIDs;
		[DatabaseBacking(10, typeof(byte[]))]
		public override long[] AudioClipIDs
		{
			get
			{
				return this._AudioClipIDs;
			}
			set
			{
				if (CompareArrays(this._AudioClipIDs, value, true))
					return;
				long[] oldValue = this._AudioClipIDs;
				this._AudioClipIDs = value;
				this.RaisePropertyChanged("AudioClipIDs", oldValue, value, true);
			}
		}

		private OperationParameters _Parameters;
		[DatabaseBacking(11, typeof(byte[]))]
		public override OperationParameters Parameters
		{
			get
			{
				return this._Parameters;
			}
			set
			{
				// The casts to object force a reference comparison. A different instance holding
				// the same data still counts as a change and raises the event.
				if ((object)this._Parameters == (object)value)
					return;
				OperationParameters oldValue = this._Parameters;
				this._Parameters = value;
				this.RaisePropertyChanged("Parameters", oldValue, value, true);
			}
		}

		/// <summary>
		/// Fills the fields directly, without events, from columns 0 to 11 and then calls OnLoad.
		/// Only Type, among the scalar columns, is checked for NULL.
		/// </summary>
		public override bool LoadFrom(IDataReader reader)
		{
			_UniqueID = reader.GetInt64(0);
			_Type = reader.IsDBNull(1) ? null : (string)reader.GetValue(1);
			_Opcode = (OperationOpcode)reader.GetInt32(2);
			_Priority = (OperationPriority)reader.GetInt32(3);
			_SpaceDelta = reader.GetInt64(4);
			// A DBNull value fails the "as byte[]" cast and reaches ReadSerializedObject as null.
			// If the deserialized object is of some other type, the outer "as" turns it into null
			// instead of throwing.
			_PendingChanges = ReadSerializedObject(reader.GetValue(5) as byte[]) as OperationChange[];
			_AlbumIDs = ReadSerializedObject(reader.GetValue(6) as byte[]) as long[];
			_SectionIDs = ReadSerializedObject(reader.GetValue(7) as byte[]) as long[];
			_ImageIDs = ReadSerializedObject(reader.GetValue(8) as byte[]) as long[];
			_RenditionIDs = ReadSerializedObject(reader.GetValue(9) as byte[]) as long[];
			_AudioClipIDs = ReadSerializedObject(reader.GetValue(10) as byte[]) as long[];
			_Parameters = ReadSerializedObject(reader.GetValue(11) as byte[]) as OperationParameters;
			OnLoad();
			return true;
		}
		/// <summary>
		/// Operations have no child relations, so past the depth check only the hook runs.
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
