using System;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// A property of the owner's entity (SOLNOTECProperty, SOLNOTECPropertyList).
	/// </summary>
	public interface ICPLLCProperty
	{
		string Name { get; set; }
		/// <summary>
		/// Binds this property to the owner under the given name. Every argument after the name is
		/// optional.
		/// </summary>
		void Link(ICPLLCOwner owner, string name, string range = null, string avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false, string itemTypeRef = null);
		void Remove();
	}

	/// <summary>
	/// A single value property.
	/// </summary>
	public interface ICPLLCProperty<T> : ICPLLCProperty
	{
		/// <summary>
		/// The typed value of a single-value property.
		/// </summary>
		T Value { get; set; }
	}
}
