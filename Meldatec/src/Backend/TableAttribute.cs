/*
 * Attaches a table name to a class and reads it back by reflection, yielding null for types
 * without the attribute.
 */
using System;

namespace Meldatec.Backend
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class TableAttribute : Attribute
	{
		public readonly string Name;
		public TableAttribute(string name)
		{
			this.Name = name;
		}
		public static string GetName(Type type)
		{
			// Subclasses inherit a base class's name unless they declare their own.
			TableAttribute attribute = (TableAttribute)Attribute.GetCustomAttribute(type, typeof(TableAttribute));
			if (attribute != null)
			{
				return attribute.Name;
			}
			return null;
		}
	}
}
