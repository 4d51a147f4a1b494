using System;
using System.Collections.Generic;
using System.Reflection;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	/// <summary>
	/// Cached reflection for the json serializer and the checksums.
	/// </summary>
	public static class Reflection
	{
		/// <summary>
		/// A field with the serialization attributes read once.
		/// </summary>
		public class ExFieldInfo
		{
			public readonly FieldInfo FI;
			public readonly bool Obsolete;
			public readonly bool DoNotTransmit;
			public readonly bool DoNotPersist;
			public readonly bool OmitIfDefault;
			public readonly bool OmitFromChecksum;
			public readonly bool PasswordField;
			/// <summary>
			/// The value the field has in a newly made object of its type (for OmitIfDefault).
			/// </summary>
			public object DefaultValue;

			public ExFieldInfo(FieldInfo fi)
			{
				FI = fi;
				Obsolete = fi.IsDefined(typeof(ObsoleteAttribute), true);
				DoNotTransmit = fi.IsDefined(typeof(global::DoNotTransmit), true);
				DoNotPersist = fi.IsDefined(typeof(DoNotPersistAttribute), true);
				OmitIfDefault = fi.IsDefined(typeof(global::OmitIfDefault), true);
				OmitFromChecksum = fi.IsDefined(typeof(global::OmitFromChecksum), true);
				PasswordField = fi.IsDefined(typeof(PasswordFieldAttribute), true);
			}
		}

		private static readonly Dictionary<Type, Dictionary<string, ExFieldInfo>> fieldInfoCache = new Dictionary<Type, Dictionary<string, ExFieldInfo>>();

		/// <summary>
		/// The fields json reads and writes, by name: for an enum its values; otherwise the public
		/// instance fields and those marked [SerializeToJson], of the type and its bases, less the
		/// [NonSerialized] ones not marked [SerializeToJson].
		/// </summary>
		public static Dictionary<string, ExFieldInfo> GetFieldInfo(Type type)
		{
			lock (fieldInfoCache)
			{
				Dictionary<string, ExFieldInfo> fields;
				if (fieldInfoCache.TryGetValue(type, out fields))
				{
					return fields;
				}

				fields = new Dictionary<string, ExFieldInfo>();
				if (type.IsEnum)
				{
					foreach (FieldInfo fi in type.GetFields(BindingFlags.Public | BindingFlags.Static))
					{
						fields[fi.Name] = new ExFieldInfo(fi);
					}
				}
				else
				{
					bool anyOmitIfDefault = false;
					for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
					{
						foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
						{
							bool toJson = fi.IsDefined(typeof(SerializeToJsonAttribute), true);
							if ((fi.IsNotSerialized && !toJson) || fields.ContainsKey(fi.Name))
							{
								continue;
							}
							if (!fi.IsPublic && !toJson)
							{
								continue;
							}
							var ef = new ExFieldInfo(fi);
							anyOmitIfDefault |= ef.OmitIfDefault;
							fields.Add(fi.Name, ef);
						}
					}
					// cached first, so a constructor run by setDefaultValues may use it
					fieldInfoCache[type] = fields;
					if (anyOmitIfDefault)
					{
						setDefaultValues(type, fields);
					}
				}
				fieldInfoCache[type] = fields;
				return fields;
			}
		}

		private static void setDefaultValues(Type type, Dictionary<string, ExFieldInfo> fields)
		{
			object fresh = null;
			try
			{
				fresh = CreateInstance(type);
			}
			catch (Exception)
			{
				fresh = null;
			}
			foreach (var ef in fields.Values)
			{
				if (!ef.OmitIfDefault)
				{
					continue;
				}
				if (fresh != null)
				{
					ef.DefaultValue = ef.FI.GetValue(fresh);
				}
				else if (ef.FI.FieldType.IsValueType)
				{
					ef.DefaultValue = Activator.CreateInstance(ef.FI.FieldType);
				}
			}
		}

		/// <summary>
		/// A new object of the type through its parameterless constructor, public or not; null
		/// (logged) when it has none.
		/// </summary>
		public static object CreateInstance(Type type)
		{
			if (type.IsValueType)
			{
				return Activator.CreateInstance(type);
			}
			if (type.IsAbstract || type.IsInterface)
			{
				XDebug.LogWarning("Cannot create an instance of abstract type {0}", type);
				return null;
			}
			ConstructorInfo ctor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
			if (ctor == null)
			{
				XDebug.LogWarning("No parameterless constructor for type {0}", type);
				return null;
			}
			return ctor.Invoke(null);
		}

		/// <summary>
		/// The constructed interface of the generic definition that type implements (or type
		/// itself when it is one), or null.
		/// </summary>
		public static Type HasGenericInterface(Type type, Type genericInterface)
		{
			if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == genericInterface)
			{
				return type;
			}
			foreach (Type i in type.GetInterfaces())
			{
				if (i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface)
				{
					return i;
				}
			}
			return null;
		}

		/// <summary>
		/// The type is a construction of the generic definition.
		/// </summary>
		public static bool IsGenericType(Type type, Type genericDefinition)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == genericDefinition;
		}

		/// <summary>
		/// The type itself or its nearest base that constructs the generic definition, or null.
		/// </summary>
		public static Type FindAncestorGenericType(Type type, Type genericDefinition)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				if (IsGenericType(t, genericDefinition))
				{
					return t;
				}
			}
			return null;
		}
	}
}
