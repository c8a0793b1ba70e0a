// Stand-in for Crestron's SDK (Crestron.DeviceDrivers.EntityModel.Data): the values and type descriptions
// a driver entity exchanges with the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	public enum DriverEntityValueType
	{
		Unknown,
		String,
		Double,
		Int,
		Boolean,
		Range,
		RelativeRange,
		List,
		AvailableValue,
		Object
	}

	// A tagged value: a string, long, double, bool, a list of values, a dictionary of values, or an object
	// (range, available value, managed device) kept as it is.
	public struct DriverEntityValue
	{
		private readonly object value;

		public DriverEntityValue(string value) { this.value = value; }

		public DriverEntityValue(long value) { this.value = value; }

		public DriverEntityValue(double value) { this.value = value; }

		public DriverEntityValue(bool value) { this.value = value; }

		public DriverEntityValue(object value) { this.value = wrap(value); }

		private static object wrap(object value)
		{
			if (value == null || value is string || value is long || value is double || value is bool) return value;
			if (value is DriverEntityValue inner) return inner.value;
			if (value is Enum) return value.ToString();
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
				case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.UInt64:
					return Convert.ToInt64(value, CultureInfo.InvariantCulture);
				case TypeCode.Single: case TypeCode.Decimal:
					return Convert.ToDouble(value, CultureInfo.InvariantCulture);
			}
			if (value is IDictionary dictionary)
			{
				Dictionary<string, DriverEntityValue> entries = new Dictionary<string, DriverEntityValue>();
				foreach (DictionaryEntry entry in dictionary) entries[entry.Key.ToString()] = new DriverEntityValue(entry.Value);
				return entries;
			}
			if (value is IEnumerable items) return items.Cast<object>().Select(item => new DriverEntityValue(item)).ToList();
			return value;
		}

		internal List<DriverEntityValue> items()
		{
			return this.value as List<DriverEntityValue>;
		}

		private static bool convert(object source, Type type, out object result)
		{
			result = source;
			Type target = Nullable.GetUnderlyingType(type) ?? type;
			if (source == null) return !type.IsValueType || target != type;
			if (target.IsInstanceOfType(source)) return true;
			if (target.IsEnum && source is string name) return Enum.TryParse(target, name, true, out result);
			if (target.IsEnum && source is long number)
			{
				result = Enum.ToObject(target, number);
				return true;
			}
			if ((source is long || source is double) && target.IsPrimitive && target != typeof(bool) && target != typeof(char))
			{
				try
				{
					result = Convert.ChangeType(source, target, CultureInfo.InvariantCulture);
					return Convert.ToDouble(result, CultureInfo.InvariantCulture) == Convert.ToDouble(source, CultureInfo.InvariantCulture);
				}
				catch (OverflowException) { return false; }
			}
			return false;
		}

		public bool TryGetValue<T>(out T value)
		{
			value = default(T);
			if (!convert(this.value, typeof(T), out object result)) return false;
			value = (T) result;
			return true;
		}

		public T GetValue<T>()
		{
			if (TryGetValue<T>(out T value)) return value;
			throw new InvalidCastException(string.Format("{0} is not a {1}", this, typeof(T).Name));
		}

		// like the 'as' operator: the value as T, or default(T) when it is not one
		public T GetValueAs<T>()
		{
			return TryGetValue<T>(out T value) ? value : default(T);
		}

		public bool TryGetValueAsList<T>(out List<T> value)
		{
			value = null;
			List<DriverEntityValue> list = items();
			if (list == null) return false;
			List<T> result = new List<T>();
			foreach (DriverEntityValue item in list)
			{
				if (!item.TryGetValue<T>(out T element)) return false;
				result.Add(element);
			}
			value = result;
			return true;
		}

		public List<T> GetValueAsList<T>()
		{
			if (TryGetValueAsList<T>(out List<T> value)) return value;
			throw new InvalidCastException(string.Format("{0} is not a list of {1}", this, typeof(T).Name));
		}

		public override string ToString()
		{
			if (this.value == null) return "null";
			if (this.value is bool flag) return flag ? "true" : "false";
			if (this.value is double number) return number.ToString(CultureInfo.InvariantCulture);
			if (this.value is List<DriverEntityValue> list) return "[" + string.Join(", ", list) + "]";
			if (this.value is Dictionary<string, DriverEntityValue> entries) return "{" + string.Join(", ", entries.Select(e => e.Key + ": " + e.Value)) + "}";
			return this.value.ToString();
		}
	}

	// a change to a list value: insert, delete or replace an item, or several of those in order
	public class DriverEntityValueUpdate
	{
		private enum Kind { Insert, Delete, Replace, Batch }

		private readonly Kind kind;
		private readonly int index;
		private readonly DriverEntityValue item;
		private readonly DriverEntityValueUpdate[] updates;

		private DriverEntityValueUpdate(Kind kind, int index, DriverEntityValue item, DriverEntityValueUpdate[] updates)
		{
			this.kind = kind;
			this.index = index;
			this.item = item;
			this.updates = updates;
		}

		public static DriverEntityValueUpdate CreateListInsertion(int index, DriverEntityValue item)
		{
			return new DriverEntityValueUpdate(Kind.Insert, index, item, null);
		}

		public static DriverEntityValueUpdate CreateDeletion(int index)
		{
			return new DriverEntityValueUpdate(Kind.Delete, index, default(DriverEntityValue), null);
		}

		public static DriverEntityValueUpdate Create(int index, DriverEntityValue item)
		{
			return new DriverEntityValueUpdate(Kind.Replace, index, item, null);
		}

		public static DriverEntityValueUpdate Create(DriverEntityValueUpdate[] updates)
		{
			return new DriverEntityValueUpdate(Kind.Batch, 0, default(DriverEntityValue), updates);
		}

		internal DriverEntityValue ApplyTo(DriverEntityValue? current)
		{
			List<DriverEntityValue> list = new List<DriverEntityValue>(current?.items() ?? new List<DriverEntityValue>());
			apply(list);
			return new DriverEntityValue((object) list);
		}

		private void apply(List<DriverEntityValue> list)
		{
			switch (this.kind)
			{
				case Kind.Insert: list.Insert(this.index, this.item); break;
				case Kind.Delete: list.RemoveAt(this.index); break;
				case Kind.Replace: list[this.index] = this.item; break;
				case Kind.Batch: foreach (DriverEntityValueUpdate update in this.updates) update.apply(list); break;
			}
		}
	}

	public class DriverEntityValueRange
	{
		public DriverEntityValueRange(double? minimum, double? maximum, double? stepSize)
		{
			Minimum = minimum;
			Maximum = maximum;
			StepSize = stepSize;
		}

		public double? Minimum { get; private set; }

		public double? Maximum { get; private set; }

		public double? StepSize { get; private set; }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}..{1} step {2}", Minimum, Maximum, StepSize);
		}
	}

	public class DriverEntityValueRelativeRange
	{
		private readonly double stepSize;

		public DriverEntityValueRelativeRange(double stepSize)
		{
			this.stepSize = stepSize;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "relative step {0}", this.stepSize);
		}
	}

	public class DriverEntityLocalizedString
	{
		private readonly string id;
		private readonly string text;

		public DriverEntityLocalizedString() { }

		public DriverEntityLocalizedString(string id, string text)
		{
			this.id = id;
			this.text = text;
		}

		public override string ToString()
		{
			return this.text ?? this.id ?? string.Empty;
		}
	}

	public class DriverEntityAvailableValue
	{
		private readonly string key;
		private readonly DriverEntityLocalizedString label;
		private readonly bool disabled;

		public DriverEntityAvailableValue(string key, DriverEntityLocalizedString label, bool disabled)
		{
			this.key = key;
			this.label = label;
			this.disabled = disabled;
		}

		public override string ToString()
		{
			return this.key + " (" + this.label + ")" + (this.disabled ? " disabled" : string.Empty);
		}
	}

	public class DriverEntityTypeDefinition
	{
		private readonly DriverEntityValueType valueType;
		private readonly DriverEntityValueType itemType;
		private readonly string itemTypeRef;
		private readonly DriverEntityValueRange range;
		private readonly string units;
		private readonly ICollection<DriverEntityAvailableValue> availableValues;
		private readonly DriverEntityValueRelativeRange relativeRange;

		public DriverEntityTypeDefinition(DriverEntityValueType valueType, DriverEntityValueType itemType, string itemTypeRef, DriverEntityValueRange range, string units, ICollection<DriverEntityAvailableValue> availableValues, DriverEntityValueRelativeRange relativeRange)
		{
			this.valueType = valueType;
			this.itemType = itemType;
			this.itemTypeRef = itemTypeRef;
			this.range = range;
			this.units = units;
			this.availableValues = availableValues;
			this.relativeRange = relativeRange;
		}
	}

	public class DriverEntityPropertyDefinition
	{
		private readonly DriverEntityLocalizedString metadata;
		private readonly string typeRef;
		private readonly DriverEntityTypeDefinition valueTypeDefinition;
		private readonly string rangeRef;
		private readonly string relativeRangeRef;
		private readonly string unitsRef;
		private readonly string availableValuesRef;

		public DriverEntityPropertyDefinition(DriverEntityLocalizedString metadata, string typeRef, DriverEntityTypeDefinition valueTypeDefinition, string rangeRef, string relativeRangeRef, string unitsRef, string availableValuesRef)
		{
			this.metadata = metadata;
			this.typeRef = typeRef;
			this.valueTypeDefinition = valueTypeDefinition;
			this.rangeRef = rangeRef;
			this.relativeRangeRef = relativeRangeRef;
			this.unitsRef = unitsRef;
			this.availableValuesRef = availableValuesRef;
		}
	}

	public class DriverEntityPropertyMetadata
	{
		private readonly bool programmerOnly;
		private readonly bool hiddenInUI;
		private readonly bool refreshOnly;

		public DriverEntityPropertyMetadata(bool programmerOnly, bool hiddenInUI, bool refreshOnly)
		{
			this.programmerOnly = programmerOnly;
			this.hiddenInUI = hiddenInUI;
			this.refreshOnly = refreshOnly;
		}
	}

	// handed to property getters by the host; this host registers no type definitions
	public class EntityTypeLookup
	{
	}
}
