/*
 * Maps C# types and values onto the host's entity model. getPropertyType classifies a type, and
 * describe turns that class into the host's value type and type references, looking into list
 * element types. toValue converts a value recursively: simple values are wrapped as they are,
 * dictionaries and lists entry by entry, and other objects through their public properties and
 * fields. SOLNOTECTypeDefinition registers enum and object types by name on the owner's Base, so
 * that actions and properties can refer to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// The classification of a property's type T.
	/// </summary>
	public static class SOLNOTECGetType
	{
		public static PropertyTypes getPropertyType<T>()
		{
			return getPropertyType(typeof(T));
		}

		internal static PropertyTypes getPropertyType(Type t)
		{
			// Nullable types are classified by their underlying type, so int? counts as Int32.
			t = Nullable.GetUnderlyingType(t) ?? t;
			if (t == typeof(string)) { return PropertyTypes.String; }
			// float is reported as Double, because the host has a single floating type.
			if (t == typeof(double) || t == typeof(float)) { return PropertyTypes.Double; }
			if (t == typeof(short)) { return PropertyTypes.Int16; }
			if (t == typeof(int)) { return PropertyTypes.Int32; }
			if (t == typeof(long)) { return PropertyTypes.Int64; }
			if (t == typeof(bool)) { return PropertyTypes.Boolean; }
			if (t == typeof(DriverEntityValueRange)) { return PropertyTypes.DriverEntityValueRange; }
			if (t == typeof(DriverEntityValueRelativeRange)) { return PropertyTypes.DriverEntityValueRelativeRange; }
			// Enums are checked before the list test, so an enum is never taken for a list.
			if (t.IsEnum) { return PropertyTypes.Enum; }
			Type item = SOLNOTECEntityConvert.itemType(t);
			if (item == typeof(DriverEntityAvailableValue)) { return PropertyTypes.DriverEntityAvailableValue; }
			// Any other list type is Objects, e.g. List<string>; only lists of
			// DriverEntityAvailableValue get their own class.
			if (item != null) { return PropertyTypes.Objects; }
			return PropertyTypes.Object;
		}

		/// <summary>
		/// The value of a property as the host reads it (null for no value).
		/// </summary>
		public static DriverEntityValue? getDriverEntityValue<T>(ICPLLCOwner owner, PropertyTypes type, T value, string name, bool hadConsole)
		{
			try
			{
				// A null value produces no host value, rather than a wrapped null.
				if (value == null) { return null; }
				return SOLNOTECEntityConvert.toValue(value, SOLNOTECEntityConvert.lookupFor(owner));
			}
			catch (Exception ex)
			{
				// Conversion failures are swallowed and give null; they are printed only when the
				// caller had a console.
				if (hadConsole) { CrestronConsole.PrintLine("SOLNOTECGetType " + name + " [" + type.ToString() + "] " + ex.Message); }
				return null;
			}
		}
	}

	/// <summary>
	/// Conversion of C# values and types to the host's values and type descriptions.
	/// </summary>
	public static class SOLNOTECEntityConvert
	{
		/// <summary>
		/// The element type of a list type (null if t is not a list).
		/// </summary>
		internal static Type itemType(Type t)
		{
			// string is IEnumerable of char, so it is excluded here to keep strings from being
			// treated as lists.
			if (t == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(t)) { return null; }
			if (t.IsArray) { return t.GetElementType(); }
			Type list = (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)) ? t : t.GetInterfaces().FirstOrDefault((i) => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			// A non-generic IEnumerable has no element type to read, so object is used.
			return list?.GetGenericArguments()[0] ?? typeof(object);
		}

		public static void describe(Type t, out DriverEntityValueType valueType, out DriverEntityValueType itemType, out string typeRef, out string itemTypeRef)
		{
			t = Nullable.GetUnderlyingType(t) ?? t;
			itemType = DriverEntityValueType.Unknown;
			typeRef = null;
			itemTypeRef = null;
			Type item = SOLNOTECEntityConvert.itemType(t);
			if (item != null)
			{
				valueType = DriverEntityValueType.List;
				// Lists are described by their element: for List<int>, valueType is List, itemType
				// is Int and itemTypeRef is null. A list of lists loses the inner item details,
				// because they are discarded here.
				describe(item, out itemType, out _, out itemTypeRef, out _);
				return;
			}
			switch (SOLNOTECGetType.getPropertyType(t))
			{
				case PropertyTypes.String: valueType = DriverEntityValueType.String; break;
				case PropertyTypes.Double: valueType = DriverEntityValueType.Double; break;
				case PropertyTypes.Int16:
				case PropertyTypes.Int32:
				case PropertyTypes.Int64: valueType = DriverEntityValueType.Int; break;
				case PropertyTypes.Boolean: valueType = DriverEntityValueType.Boolean; break;
				case PropertyTypes.DriverEntityValueRange: valueType = DriverEntityValueType.Range; break;
				case PropertyTypes.DriverEntityValueRelativeRange: valueType = DriverEntityValueType.RelativeRange; break;
				case PropertyTypes.Enum:
					// Enums travel as strings, with the enum's short name as the type reference,
					// e.g. an enum named Mode gives String and "Mode".
					valueType = DriverEntityValueType.String;
					typeRef = t.Name;
					break;
				default:
					// Everything else is either the host's available value (no reference) or an
					// Object referring to its type by short name.
					valueType = (t == typeof(DriverEntityAvailableValue) ? DriverEntityValueType.AvailableValue : DriverEntityValueType.Object);
					typeRef = (t == typeof(DriverEntityAvailableValue) ? null : t.Name);
					break;
			}
		}

		/// <summary>
		/// A C# value as a host value: enums by name, lists item by item, structs and classes field by field (less the members of their own type).
		/// </summary>
		public static DriverEntityValue toValue(object value)
		{
			// Simple values and host types are wrapped directly; the null case also ends here.
			if (value == null || value is string || value is bool || value is Enum || value.GetType().IsPrimitive || value is DriverEntityValue
				|| value is DriverEntityValueRange || value is DriverEntityValueRelativeRange || value is DriverEntityAvailableValue)
			{
				return new DriverEntityValue(value);
			}
			if (value is IDictionary dictionary)
			{
				Dictionary<string, DriverEntityValue> entries = new Dictionary<string, DriverEntityValue>();
				// Keys are converted with ToString, so non-string keys become their text.
				foreach (DictionaryEntry entry in dictionary) { entries[entry.Key.ToString()] = toValue(entry.Value); }
				return new DriverEntityValue((object) entries);
			}
			if (value is IEnumerable items)
			{
				return new DriverEntityValue((object) items.Cast<object>().Select((item) => toValue(item)).ToList());
			}
			Dictionary<string, DriverEntityValue> members = new Dictionary<string, DriverEntityValue>();
			// Indexers are skipped, and so are members whose type equals the object's own type, to
			// avoid direct self-recursion. Null members are left out, so {Level = 5, Label = null}
			// becomes {"Level": 5}.
			foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where((p) => p.CanRead && p.GetIndexParameters().Length == 0 && p.PropertyType != value.GetType()))
			{
				object member = property.GetValue(value);
				if (member != null) { members[property.Name] = toValue(member); }
			}
			foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where((f) => f.FieldType != value.GetType()))
			{
				object member = field.GetValue(value);
				if (member != null) { members[field.Name] = toValue(member); }
			}
			return new DriverEntityValue((object) members);
		}

		/// <summary>
		/// A C# value as a host value; the lookup resolves type references, which toValue describes by reflection.
		/// </summary>
		public static DriverEntityValue toValue(object value, EntityTypeLookup lookup)
		{
			// The lookup is not used; the result is the same as toValue(value).
			return toValue(value);
		}

		/// <summary>
		/// The type lookup of the owner's entity.
		/// </summary>
		public static EntityTypeLookup lookupFor(ICPLLCOwner owner)
		{
			// Null when the owner or its Base is missing.
			return owner?.Base?.TypeLookup;
		}
	}

	/// <summary>
	/// Type definitions of enum and struct property types, registered on the owner's entity.
	/// </summary>
	public static class SOLNOTECTypeDefinition
	{
		public static void FromType(ICPLLCOwner owner, Type t)
		{
			t = Nullable.GetUnderlyingType(t) ?? t;
			Type item = SOLNOTECEntityConvert.itemType(t);
			// A list type registers its element type instead, so List<Mode> registers Mode.
			if (item != null) { t = item; }
			// Only enums and plain object types are registered, and only when the owner has a
			// Base; the host's available value type is excluded.
			if (owner?.Base == null || !(t.IsEnum || SOLNOTECGetType.getPropertyType(t) == PropertyTypes.Object) || t == typeof(DriverEntityAvailableValue)) { return; }
			// Types are keyed by short name and the first registration stays, so later calls with
			// a type of the same name change nothing.
			if (owner.Base.TypeDefinitions.ContainsKey(t.Name)) { return; }
			// Each enum name becomes an available value whose value and label are both the name.
			ICollection<DriverEntityAvailableValue> available = t.IsEnum ? Enum.GetNames(t).Select((name) => CPLLCIO.CreateAvailableValue(name, name)).ToList() : null;
			owner.Base.TypeDefinitions[t.Name] = new DriverEntityTypeDefinition(
				t.IsEnum ? DriverEntityValueType.String : DriverEntityValueType.Object,
				DriverEntityValueType.Unknown,
				null,
				null,
				null,
				available,
				null
			);
		}
	}
}
