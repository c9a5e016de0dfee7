/*
 * Makes reflection-based copiers for objects: a shallow clone through object.MemberwiseClone, and
 * copiers that move only the named fields or named properties from a source to a target. The
 * selective factories look members up once, into a name-keyed dictionary that the returned
 * delegate captures. Each call then only does name lookups and value reads and writes, and names
 * that match no member are skipped without error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MeldatecUtilities
{
    /// <summary>Returns a shallow copy of source.</summary>
    public delegate object CloneDelegate(object source);

    /// <summary>Copies the named members of source onto target; members not named are left alone.</summary>
    public delegate void SelectiveCopyDelegate(object source, object target, string[] memberNames);

    public static class TypeUtils
    {
        /// <summary>
        /// MemberwiseClone is protected on object, so it is found with NonPublic and called through
        /// Invoke.
        /// </summary>
        private static readonly MethodInfo MemberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        public static CloneDelegate CreateClone(Type type)
        {
            // The copy has the runtime type of source and shares every object that source refers
            // to.
            return source => MemberwiseClone.Invoke(source, null);
        }

        /// <summary>A copier of instance fields (of any visibility, base classes included) by field name.</summary>
        public static SelectiveCopyDelegate CreateSelectiveFieldCopy(Type type)
        {
            Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
            // Each class in the chain is read with DeclaredOnly because a plain GetFields call
            // leaves out the private fields of base classes.
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Readonly fields are left out. When a derived class already took a name, its
                    // field is kept, so a hidden base field is never copied.
                    if (!field.IsInitOnly && !fields.ContainsKey(field.Name))
                        fields.Add(field.Name, field);
                }
            }

            return (source, target, names) =>
            {
                foreach (string name in names)
                {
                    FieldInfo field;
                    if (fields.TryGetValue(name, out field))
                        field.SetValue(target, field.GetValue(source));
                }
            };
        }

        /// <summary>A copier of public read/write instance properties by property name.</summary>
        public static SelectiveCopyDelegate CreateSelectivePropertyCopy(Type type)
        {
            Dictionary<string, PropertyInfo> properties = new Dictionary<string, PropertyInfo>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are left out because they need index arguments. The ContainsKey check
                // keeps the first of two same-named properties instead of letting Add throw.
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0 && !properties.ContainsKey(property.Name))
                    properties.Add(property.Name, property);
            }

            return (source, target, names) =>
            {
                foreach (string name in names)
                {
                    PropertyInfo property;
                    if (properties.TryGetValue(name, out property))
                        property.SetValue(target, property.GetValue(source, null), null);
                }
            };
        }
    }
}
