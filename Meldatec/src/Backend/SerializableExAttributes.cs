using System;
using System.Reflection;
using System.Security.Permissions;

using Meldatec.Utilities;

namespace Meldatec.Backend
{
	#region string value marking attributes
	/// <summary>
	/// Specifies the database operation opcode for a class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class OperationOpcodeAttribute : Attribute
	{
		public readonly OperationOpcode Opcode;
		public bool IsWrite;
		public bool IsInternal;

		/// <summary>
		/// This constructor marks the operation as a write and not internal.
		/// </summary>
		public OperationOpcodeAttribute(OperationOpcode opcode)
		{
			Opcode = opcode;
			IsWrite = true;
			IsInternal = false;
		}

		/// <summary>
		/// IsInternal is left false by default here.
		/// </summary>
		public OperationOpcodeAttribute(OperationOpcode opcode, bool isWrite)
		{
			Opcode = opcode;
			IsWrite = isWrite;
		}
	}

	/// <summary>
	/// Specifies the position and, optionally datatype, of a property as
	/// it will appear in database stores.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class DatabaseBackingAttribute : Attribute
	{
		public readonly Type Type;
		public readonly int Ordinal;

		/// <summary>
		/// Type stays null when not given.
		/// </summary>
		public DatabaseBackingAttribute(int ordinal) { Ordinal = ordinal; }
		public DatabaseBackingAttribute(int ordinal, Type type) { Ordinal = ordinal; Type = type; }
	}

	/// <summary>
	/// Specifies the foreign key and, optionally, the ordering used when
	/// loading child objects from the database.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ChildRelationAttribute : Attribute
	{
		public readonly string ForeignKey;
		public readonly string OrderBy;

		/// <summary>
		/// With no arguments, ForeignKey and OrderBy are both null.
		/// </summary>
		public ChildRelationAttribute() { }
		public ChildRelationAttribute(string foreignKey) { ForeignKey = foreignKey; }
		public ChildRelationAttribute(string foreignKey, string orderBy) { ForeignKey = foreignKey; OrderBy = orderBy; }
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class AggregateAttribute : Attribute
	{
		public readonly AggregateType Type;

		public readonly string ForeignKey;

		public AggregateAttribute(AggregateType type) { Type = type; }
		public AggregateAttribute(AggregateType type, string foreignKey) { Type = type; ForeignKey = foreignKey; }
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ArrayRelationAttribute : Attribute
	{
		public readonly string TableName;
		public readonly string ForeignKey;

		public ArrayRelationAttribute(string tableName, string foreignKey)
		{
			TableName = tableName;
			ForeignKey = foreignKey;
		}
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ServiceMappingAttribute : Attribute
	{
		public readonly string ForeignName;
		public readonly Type ServiceReferenceType;
		public bool DerivedValue;

		/// <summary>
		/// A null ServiceReferenceType means the property maps directly to the named service field.
		/// </summary>
		public ServiceMappingAttribute(string foreignName) : this(foreignName, null) { }
		public ServiceMappingAttribute(string foreignName, Type serviceReferenceType)
		{
			ForeignName = foreignName;
			ServiceReferenceType = serviceReferenceType;
		}
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class SerializedObjectAttribute : Attribute
	{
		public SerializedObjectAttribute() { }
	}

	/// <summary>
	/// Multiple attributes are allowed on one property, and none are inherited by overriding
	/// properties.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	public sealed class QueryOptimizationAttribute : Attribute
	{
		public readonly QueryOptimizationType Type;
		public string InnerName;

		public QueryOptimizationAttribute(QueryOptimizationType type) { Type = type; }
	}

	public sealed class ServiceReferenceMappingAttribute : Attribute
	{
		public readonly string ForeignName;

		public ServiceReferenceMappingAttribute(string foreignName)
		{
			ForeignName = foreignName;
		}
	}
	#endregion

	#region class marking attributes
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class SingletonAttribute : Attribute
	{
		public SingletonAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class PrimaryKeyAttribute : Attribute
	{
		public readonly string PropertyName;
		public bool IsIdentity;

		public PrimaryKeyAttribute(string propertyName) { PropertyName = propertyName; }
		public PrimaryKeyAttribute(string propertyName, bool isIdentity) { PropertyName = propertyName; IsIdentity = isIdentity; }

		/// <summary>
		/// Gets the name of the property associated with this primary key, or null
		/// if this class has no primary key.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static string GetName(Type type)
		{
			PrimaryKeyAttribute attribute = (PrimaryKeyAttribute)Attribute.GetCustomAttribute(type, typeof(PrimaryKeyAttribute));
			if (attribute != null)
				return attribute.PropertyName;

			return null;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class DatabaseBackedAttribute : Attribute
	{
		// having this attribute indicates that there is a database table
		// with the same name as the classname and with columns corresponding
		// to the class members for this type.  The class must have an empty 
		// default constructor 
		public DatabaseBackedAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class DoNotCacheAttribute : Attribute
	{
		// for things like Recentlyaccessed that need to be re-requested every time
		public DoNotCacheAttribute() { }
	}
	#endregion

	#region staging flags for commitment
	public sealed class ValidateVisibleAttribute : Attribute
	{
		public ValidateVisibleAttribute() { }
	}

	public sealed class IgnoreAttribute : Attribute
	{
		public IgnoreAttribute() { }
	}

	public sealed class OrderingAttribute : Attribute
	{
		public readonly string OrderPropertyName;
		public OrderingAttribute(string orderPropertyName) { OrderPropertyName = orderPropertyName; }
	}
	#endregion
}
