using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
	public static class DataUtilities
	{
		/// <summary>
		/// Simple assembly names let data read back across assembly versions; full type names are
		/// always written.
		/// </summary>
		public static BinaryFormatter CreateFormatter()
		{
			return new BinaryFormatter() {
					AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
					TypeFormat = System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesAlways
			};
		}

		public static byte[] Serialize(object value)
		{
			BinaryFormatter formatter = CreateFormatter();

			using (MemoryStream ms = new MemoryStream()) {
				formatter.Serialize(ms, value);
				return ms.ToArray();
			}
		}

		// Generates an anonymous function which directly accesses the properties
		// of an object, copying them between instances of the same strong type,
		// which is much faster than boxing into object and going through reflection.
		public static CopyPropertiesDelegate CreateCopyProperties(Type type)
		{
			// The true argument skips visibility checks so the emitted code can call non-public
			// accessors of the type.
			DynamicMethod method = new DynamicMethod(String.Format("{0}Copier", type.Name), null, new Type[] { typeof(object), typeof(object) }, type.Module, true);
			ILGenerator gen = method.GetILGenerator();

			gen.DeclareLocal(type);
			gen.Emit(OpCodes.Ldarg_0);
			// Both arguments are cast to the exact type, so passing any other type throws
			// InvalidCastException when the copier runs.
			gen.Emit(OpCodes.Castclass, type);
			gen.Emit(OpCodes.Stloc_0);

			gen.DeclareLocal(type);
			gen.Emit(OpCodes.Ldarg_1);
			gen.Emit(OpCodes.Castclass, type);
			gen.Emit(OpCodes.Stloc_1);

			foreach (PropertyInfo pi in type.GetProperties()) {
				// Skip anything that we can't read and write
				if (!pi.CanRead || !pi.CanWrite) {
					continue;
				}

				MethodInfo getMethod = pi.GetGetMethod();
				MethodInfo setMethod = pi.GetSetMethod();

				// Only value types, strings and ServiceReference are copied, by assigning the same
				// value; other reference properties are left untouched on the target.
				if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(string)) {
					// Direct copy for value types and strings
					gen.Emit(OpCodes.Ldloc_1);
					gen.Emit(OpCodes.Ldloc_0);
					gen.Emit(OpCodes.Callvirt, getMethod);
					gen.Emit(OpCodes.Callvirt, setMethod);
				} else if (pi.PropertyType == typeof(ServiceReference)) {
					gen.Emit(OpCodes.Ldloc_1);
					gen.Emit(OpCodes.Ldloc_0);
					gen.Emit(OpCodes.Callvirt, getMethod);
					gen.Emit(OpCodes.Callvirt, setMethod);
				}
			}

			// Return from this function
			gen.Emit(OpCodes.Ret);

			return (CopyPropertiesDelegate)method.CreateDelegate(typeof(CopyPropertiesDelegate));
		}

		// Generates an anonymous function which invokes an object's constructor taking the DataCache.
		// These are invoked many times when loading data, so we use a DynamicMethod, which is
		// much faster than reflection's ConstructorInfo.Invoke().
		public static CreateObjectDelegate GenerateCreateObject(Type implType)
		{
			// The type must have a public constructor taking a DataCache, otherwise ci is null and
			// emitting the call fails.
			ConstructorInfo ci = implType.GetConstructor(new Type[] { typeof(DataCache) });
			DynamicMethod method = new DynamicMethod(String.Format("CreateObject_{0}", implType.Name), implType, new Type[] { typeof(DataCache) }, implType.Module);

			ILGenerator gen = method.GetILGenerator();
			gen.Emit(OpCodes.Ldarg_0);
			gen.Emit(OpCodes.Newobj, ci);
			gen.Emit(OpCodes.Ret);

			return (CreateObjectDelegate)method.CreateDelegate(typeof(CreateObjectDelegate));
		}

		// Generates an anonymous function which constructs an instance of a class that has a
		// ConvertTo() method, passing the DataCache and an object of the type that ConvertTo()
		// returns. Returns null if the class has no ConvertTo() method.
		public static ConvertFromDelegate GenerateConvertFrom(Type implType)
		{
			// The constructor looked up takes the DataCache and the ConvertTo return type, and
			// must exist for the emit to work.
			MethodInfo conversionMethod = implType.GetMethod("ConvertTo");
			if (conversionMethod == null) {
				return null;
			}

			Type convertedType = conversionMethod.ReturnType;
			ConstructorInfo ci = implType.GetConstructor(new Type[] { typeof(DataCache), convertedType });
			DynamicMethod method = new DynamicMethod(String.Format("ConvertFrom_{0}", implType.Name), implType, new Type[] { typeof(DataCache), typeof(object) }, implType.Module);

			ILGenerator gen = method.GetILGenerator();
			gen.Emit(OpCodes.Ldarg_0);
			gen.Emit(OpCodes.Ldarg_1);
			gen.Emit(OpCodes.Castclass, convertedType);
			gen.Emit(OpCodes.Newobj, ci);
			gen.Emit(OpCodes.Ret);

			return (ConvertFromDelegate)method.CreateDelegate(typeof(ConvertFromDelegate));
		}
	}
}
