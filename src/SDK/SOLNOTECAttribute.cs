using System;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// A configuration value held by CPLLCIO.
	/// </summary>
	public interface ICPLLCAttribute
	{
		bool Changed { get; set; }
		PropertyTypes Type { get; }
	}

	/// <summary>
	/// A configuration value of type T: setting the Value marks it Changed.
	/// </summary>
	public class SOLNOTECAttribute<T> : ICPLLCAttribute
	{
		private T _value;
		public SOLNOTECAttribute(string id)
		{
			this.Id = id;
		}
		public string Id { get; private set; }
		public T Value
		{
			get { return this._value; }
			set
			{
				this._value = value;
				// Every assignment marks the value Changed, even one equal to the value already
				// held. Only setting Changed to false clears it.
				this.Changed = true;
			}
		}
		public bool Changed { get; set; }
		public bool isMasked { get; set; }
		public PropertyTypes Type
		{
			get { return SOLNOTECGetType.getPropertyType<T>(); }
		}
		public override string ToString()
		{
			// A masked value never reaches this text, for example "pw [String] = ********
			// (changed)".
			return string.Format("{0} [{1}] = {2}{3}", this.Id, this.Type, (this.isMasked ? "********" : string.Format("{0}", this._value)), (this.Changed ? " (changed)" : string.Empty));
		}
	}

	/// <summary>
	/// The classification of a property or attribute type.
	/// </summary>
	public enum PropertyTypes
	{
		String,
		Double,
		Int16,
		Int32,
		Int64,
		Boolean,
		DriverEntityValueRange,
		DriverEntityValueRelativeRange,
		DriverEntityAvailableValue,
		Enum,
		Object,
		Objects
	}
}
