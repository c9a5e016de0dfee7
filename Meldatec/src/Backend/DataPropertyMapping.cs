/*
 * Describes how one member of a data object maps to storage: as a plain column, a child relation,
 * an array relation or a serialized-object column. Each public constructor fixes the mapping kind
 * through the private constructor and fills only the fields that kind uses, so the other attribute
 * fields stay null and ColumnIndex stays 0. PropertyName and MemberType read from Property, so
 * they need Property to be non-null even though Field is stored too.
 */
using System;
using System.Reflection;
using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
	public class DataPropertyMapping
	{
		public readonly DataPropertyMappingType MappingType;
		public readonly Type DataType;
		public readonly int ColumnIndex;
		public readonly PropertyInfo Property;
		public readonly FieldInfo Field;

		public readonly ChildRelationAttribute ChildRelation;
		public readonly ArrayRelationAttribute ArrayRelation;
		public readonly QueryOptimizationAttribute[] Optimizations;
		public readonly SerializedObjectAttribute SerializedObject;
		public readonly OrderingAttribute Ordering;

		private DataPropertyMapping(DataPropertyMappingType mappingType, Type dataType, PropertyInfo property, FieldInfo field)
		{
			MappingType = mappingType;
			DataType = dataType;
			Property = property;
			Field = field;
		}

		/// <summary>
		/// ColumnIndex is set only by this constructor and the serialized-object one; child and
		/// array mappings leave it at 0, the same as a real first column, so check MappingType
		/// before reading it.
		/// </summary>
		public DataPropertyMapping(Type dataType, int columnIndex, PropertyInfo property, FieldInfo field)
			: this(DataPropertyMappingType.Field, dataType, property, field)
		{
			ColumnIndex = columnIndex;
		}

		public DataPropertyMapping(Type dataType, ChildRelationAttribute childRelation, PropertyInfo property, FieldInfo field, OrderingAttribute ordering, QueryOptimizationAttribute[] optimizations)
			: this(DataPropertyMappingType.Child, dataType, property, field)
		{
			ChildRelation = childRelation;
			Ordering = ordering;
			Optimizations = optimizations;
		}

		public DataPropertyMapping(Type dataType, ArrayRelationAttribute arrayRelation, PropertyInfo property, FieldInfo field)
			: this(DataPropertyMappingType.Array, dataType, property, field)
		{
			ArrayRelation = arrayRelation;
		}

		public DataPropertyMapping(Type dataType, int columnIndex, SerializedObjectAttribute serializedObject, PropertyInfo property, FieldInfo field)
			: this(DataPropertyMappingType.SerializedObject, dataType, property, field)
		{
			ColumnIndex = columnIndex;
			SerializedObject = serializedObject;
		}

		public string PropertyName
		{
			get { return Property.Name; }
		}

		/// <summary>
		/// Comes from the property's declared type, which can differ from the DataType the caller
		/// passes in.
		/// </summary>
		public Type MemberType
		{
			get { return Property.PropertyType; }
		}
	}
}
