/*
 * Collects property changes made to an object while it is being edited and delivers them on commit
 * and on dispose. The constructor registers the context with the target through BeginEdit, and
 * AddChange appends to the Changes list. UpdateContext's Commit hands that list, as an array, to
 * DataCache.UpdateObject. Dispose then gives the list to Target.EndEdit, so Commit has to be
 * called before Dispose.
 */
using System;
using System.Collections.Generic;
using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
	public class ObjectChange
	{
		public readonly string Property;
		public readonly bool IsSerializedObject;
		public readonly object NewValue;

		public ObjectChange(string property, object newValue)
		{
			Property = property;
			NewValue = newValue;
		}

		public ObjectChange(string property, object newValue, bool isSerializedObject)
			: this(property, newValue)
		{
			IsSerializedObject = isSerializedObject;
		}

		public override string ToString()
		{
			return string.Format("{0} = {1}", Property, NewValue);
		}
	}

	public abstract class EditContext : IDisposable
	{
		public readonly BaseObject Target;
		public List<ObjectChange> Changes;
		public bool IsDisposed;

		public EditContext(BaseObject target)
		{
			if (target == null) {
				throw new ArgumentNullException("target");
			}

			Target = target;
			Changes = new List<ObjectChange>(10);
			// Runs last, so Target and Changes are already set when the target sees this context.
			Target.BeginEdit(this);
		}

		public abstract bool Commit<T>(DataConnection dc) where T : BaseObject;

		internal void AddChange(string propertyName, object value, bool isSerializedObject)
		{
			Changes.Add(new ObjectChange(propertyName, value, isSerializedObject));
		}

		public void Dispose()
		{
			// Changes is detached before the IsDisposed check, so a second Dispose still leaves it
			// null, but only the first call passes the list to EndEdit.
			List<ObjectChange> temp = Changes;
			Changes = null;

			if (IsDisposed) {
				return;
			}

			IsDisposed = true;
			Target.EndEdit(this, temp);
		}
	}

	public class UpdateContext : EditContext
	{
		public UpdateContext(BaseObject target)
			: base(target)
		{
		}

		/// <summary>
		/// Dispose sets Changes to null, so calling this after Dispose throws; the cast throws if
		/// Target is not a T.
		/// </summary>
		public override bool Commit<T>(DataConnection dc)
		{
			return dc.DataCache.UpdateObject<T>(dc, (T)Target, Changes.ToArray());
		}
	}
}
