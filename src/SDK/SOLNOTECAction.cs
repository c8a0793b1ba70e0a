using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// An action of a device: kept in the owner's Actions by its name; the host runs it with Execute(args),
	/// which raises onExecuted(name, args) for the handlers the device attached.
	/// </summary>
	public class SOLNOTECAction
	{
		/// <summary>
		/// A parameter of the action, as the host describes it.
		/// </summary>
		public class Parameter
		{
			public string name;
			public Type type;
		}

		public event Action<string, IDictionary<string, DriverEntityValue>> onExecuted;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		private ICPLLCOwner owner;
		private List<Parameter> parameters = new List<Parameter>();

		/// <summary>
		/// Friendly falls back to the name when no friendly text is given.
		/// </summary>
		public SOLNOTECAction(ICPLLCOwner owner, string name, string friendly = null)
		{
			this.owner = owner;
			this.Name = name;
			this.Friendly = friendly ?? name;
		}

		public string Name { get; private set; }
		public string Friendly { get; private set; }
		public bool isSequence { get; private set; }
		public bool isHidden { get; private set; }
		public IList<Parameter> Parameters { get { return this.parameters; } }
		public Type returnType { get; private set; }
		/// <summary>
		/// Set by the handler: what Execute hands back to the host.
		/// </summary>
		public object returnedValue { get; set; }

		public void AddParameter<T>(string name, string range = null, string relativeRange = null, string available = null, bool optional = false, bool hidden = false, string units = null, string preload = null, string itemTypeRef = null)
		{
			this.parameters.Add(new Parameter() { name = name, type = typeof(T) });
			// Enum and struct parameter types get a type definition on the owner's entity. Other
			// types, or an owner without a Base, register nothing.
			SOLNOTECTypeDefinition.FromType(this.owner, typeof(T));
		}

		public void AddParameter<T>(string name, Func<IEnumerable<DriverEntityAvailableValue>> availableValues, Func<string> units, string available, bool optional, bool hidden, Type itemType, string preload)
		{
			// units is evaluated once, here, and the item type is passed on by its type name.
			this.AddParameter<T>(name, null, null, available, optional, hidden, units?.Invoke(), preload, itemType?.Name);
		}

		public void AddEnumParameter<T>(string name, string friendly)
		{
			this.AddParameter<T>(name);
		}

		public void AddReturn<T>()
		{
			this.returnType = typeof(T);
			SOLNOTECTypeDefinition.FromType(this.owner, typeof(T));
		}

		/// <summary>
		/// Publish the action: it is kept in the owner's Actions by name.
		/// </summary>
		public void Create(bool sequence = false, bool hidden = false)
		{
			this.isSequence = sequence;
			this.isHidden = hidden;
			this.onConsole?.Invoke("SOLNOTECAction " + this.Name + " create (" + this.parameters.Count.ToString() + ")");
			// Keyed by name, so a later action with the same name replaces this one. Without an
			// owner the action is kept nowhere.
			if (this.owner != null) { this.owner.Actions[this.Name] = this; }
		}

		/// <summary>
		/// Called by the host to run the action with its arguments: raises onExecuted and returns the returned value.
		/// </summary>
		public object Execute(IDictionary<string, DriverEntityValue> args)
		{
			this.onConsole?.Invoke("SOLNOTECAction " + this.Name + " execute");
			// Cleared first, so a handler that sets nothing, or that throws, makes Execute return
			// null rather than the previous run's value.
			this.returnedValue = null;
			try
			{
				// Handlers always get a dictionary: an empty one when the host passes null.
				this.onExecuted?.Invoke(this.Name, args ?? new Dictionary<string, DriverEntityValue>());
			}
			catch (Exception ex)
			{
				// With no onException set, the handler's exception reaches the host unchanged.
				if (this.onException == null) { throw; }
				this.onException("SOLNOTECAction " + this.Name + " execute", ex);
			}
			return this.returnedValue;
		}

		public static void Remove(ICPLLCOwner owner, string name)
		{
			owner?.Actions.Remove(name);
		}

		/// <summary>
		/// An action without parameters, for the UI.
		/// </summary>
		public static SOLNOTECAction UI(ICPLLCOwner owner, string name)
		{
			SOLNOTECAction result = new SOLNOTECAction(owner, name);
			// Hidden and not a sequence.
			result.Create(false, true);
			return result;
		}

		/// <summary>
		/// A sequence action without parameters.
		/// </summary>
		public static SOLNOTECAction SQ(ICPLLCOwner owner, string name, string friendly)
		{
			SOLNOTECAction result = new SOLNOTECAction(owner, name, friendly);
			result.Create(true);
			return result;
		}

		/// <summary>
		/// An action that sets one "value".
		/// </summary>
		public static SOLNOTECAction set<T>(ICPLLCOwner owner, string name)
		{
			SOLNOTECAction result = new SOLNOTECAction(owner, name);
			result.AddParameter<T>("value");
			result.Create();
			return result;
		}

		/// <summary>
		/// A sequence action with one parameter.
		/// </summary>
		public static SOLNOTECAction get<T>(ICPLLCOwner owner, string name, string friendly, string parameter, string units, string range, string available)
		{
			SOLNOTECAction result = new SOLNOTECAction(owner, name, friendly);
			result.AddParameter<T>(parameter, range, null, available, false, false, units);
			result.Create(true);
			return result;
		}

		// readers of the arguments

		public static bool getBool(IDictionary<string, DriverEntityValue> args, string name)
		{
			// False when args is null, the name is missing, or the value is not a bool.
			return args != null && args.ContainsKey(name) && args[name].TryGetValue<bool>(out bool value) && value;
		}

		public static long getLong(IDictionary<string, DriverEntityValue> args, string name)
		{
			// Missing or unreadable arguments read as 0; use getLongNull to tell them apart from a
			// real 0.
			return getLongNull(args, name) ?? 0;
		}

		public static long? getLongNull(IDictionary<string, DriverEntityValue> args, string name)
		{
			if (args == null || !args.ContainsKey(name)) { return null; }
			if (args[name].TryGetValue<long>(out long value)) { return value; }
			// A double argument is rounded with Math.Round's default, to even: 2.5 gives 2, 3.5
			// gives 4.
			if (args[name].TryGetValue<double>(out double number)) { return (long) Math.Round(number); }
			return null;
		}

		public static double getDouble(IDictionary<string, DriverEntityValue> args, string name)
		{
			return getDoubleNull(args, name) ?? 0.0;
		}

		public static double? getDoubleNull(IDictionary<string, DriverEntityValue> args, string name)
		{
			if (args == null || !args.ContainsKey(name)) { return null; }
			if (args[name].TryGetValue<double>(out double value)) { return value; }
			return null;
		}

		public static string getLongDisplay(long? value)
		{
			return value.HasValue ? value.Value.ToString() : "(null)";
		}

		public static string getDoubleDisplay(double? value)
		{
			// At most three decimals with trailing zeros dropped: 2.5 shows "2.5", 1.23456 shows
			// "1.235". The decimal separator follows the current culture.
			return value.HasValue ? value.Value.ToString("0.###") : "(null)";
		}
	}
}
