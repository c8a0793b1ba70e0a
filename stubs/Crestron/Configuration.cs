// Stand-in for Crestron's SDK (Crestron.DeviceDrivers.SDK.EntityModel): data-driven configuration of a driver.
// The host applies a step's values (Validate, then Apply) and gets back the values the driver asked it to keep.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public interface IDriverConfigurationController
	{
		ConfigurationStepsDefinition Definition { get; }

		ConfigurationItemErrors ApplyConfiguration(string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	public abstract class DataDrivenConfigurationController : IDriverConfigurationController
	{
		public enum ApplyConfigurationAction
		{
			Validate,
			Apply,
			CopyValuesBeforeParse,
			CopyValuesAfterParse
		}

		private readonly object sync = new object();
		private readonly Dictionary<string, DriverEntityValue?> stored = new Dictionary<string, DriverEntityValue?>();

		protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
		{
			Definition = args.Definition;
		}

		public ConfigurationStepsDefinition Definition { get; private set; }

		// the driver hands values to the host to keep; they come back with every later apply
		public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> values)
		{
			lock (this.sync)
				foreach (KeyValuePair<string, DriverEntityValue?> value in values) this.stored[value.Key] = value.Value;
		}

		// host side: as the installer's form, the items' current values, the kept values over them and the given ones
		// over those, validated, then applied; applied values are kept
		public ConfigurationItemErrors ApplyConfiguration(string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			Dictionary<string, DriverEntityValue?> merged = new Dictionary<string, DriverEntityValue?>();
			foreach (ConfigurationItemDefinition item in Definition?.Items ?? new List<ConfigurationItemDefinition>())
				if (item.CurrentValue != null) merged[item.Id] = shown(item);
			lock (this.sync)
				foreach (KeyValuePair<string, DriverEntityValue?> value in this.stored) merged[value.Key] = value.Value;
			foreach (KeyValuePair<string, DriverEntityValue?> value in values) merged[value.Key] = value.Value;

			ConfigurationItemErrors errors = ApplyConfigurationItemValues(ApplyConfigurationAction.Validate, stepId, new Dictionary<string, DriverEntityValue?>(merged));
			if (errors != null) return errors;
			errors = ApplyConfigurationItemValues(ApplyConfigurationAction.Apply, stepId, new Dictionary<string, DriverEntityValue?>(merged));
			if (errors == null)
				lock (this.sync)
					foreach (KeyValuePair<string, DriverEntityValue?> value in values) this.stored[value.Key] = value.Value;
			return errors;
		}

		// an item's current value typed as its form field sends it (a Boolean's "ON"/"OFF" as true/false)
		private static DriverEntityValue shown(ConfigurationItemDefinition item)
		{
			if (item.ValueType == "integer" && long.TryParse(item.CurrentValue, out long number)) return new DriverEntityValue(number);
			if (item.ValueType == "Boolean" && bool.TryParse(item.CurrentValue, out bool flag)) return new DriverEntityValue(flag);
			if (item.ValueType == "Boolean" && (item.CurrentValue == "ON" || item.CurrentValue == "OFF")) return new DriverEntityValue(item.CurrentValue == "ON");
			return new DriverEntityValue(item.CurrentValue);
		}

		protected abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

		// hands the driver the host's transport: send(channel id, payload)
		public delegate void SetTransportImplementationFunc(Action<string, string> send);

		private readonly ApplyConfigurationItemValuesFunc apply;

		public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc apply, SetTransportImplementationFunc setTransport = null, Action unsetTransport = null)
			: base(args)
		{
			this.apply = apply;
		}

		protected override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return this.apply(action, stepId, values);
		}
	}

	public class DataDrivenConfigurationControllerArgs
	{
		public DataDrivenConfigurationControllerArgs(string deviceModel, string controllerId, ConfigurationStepsDefinition definition, List<ConfigurationItemDefinition> transportConfigurationItems, IDictionary<string, string> conditionLookup, IDictionary<string, string> transformationLookup, IComponentLogger logger)
		{
			DeviceModel = deviceModel;
			ControllerId = controllerId;
			Definition = definition;
			TransportConfigurationItems = transportConfigurationItems;
			ConditionLookup = conditionLookup;
			TransformationLookup = transformationLookup;
			Logger = logger;
		}

		// args for a driver the host created: an empty definition the driver fills in
		public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
		{
			ConfigurationStepsDefinition definition = new ConfigurationStepsDefinition()
			{
				Items = new List<ConfigurationItemDefinition>(),
				Steps = new List<ConfigurationStepDefinition>(),
				FirstStep = null
			};
			return new DataDrivenConfigurationControllerArgs(null, controllerId, definition, new List<ConfigurationItemDefinition>(), new Dictionary<string, string>(), new Dictionary<string, string>(), null);
		}

		public string DeviceModel { get; private set; }

		public string ControllerId { get; private set; }

		public ConfigurationStepsDefinition Definition { get; private set; }

		public List<ConfigurationItemDefinition> TransportConfigurationItems { get; private set; }

		public IDictionary<string, string> ConditionLookup { get; private set; }

		public IDictionary<string, string> TransformationLookup { get; private set; }

		public IComponentLogger Logger { get; private set; }
	}

	public class ConfigurationItemErrors
	{
		private readonly IDictionary<string, string> itemErrors;
		private readonly string message;

		public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
		{
			this.itemErrors = itemErrors;
			this.message = message;
		}

		public override string ToString()
		{
			return this.message + " [" + string.Join("; ", this.itemErrors.Select(e => e.Key + ": " + e.Value)) + "]";
		}
	}

	public class ConfigurationItemDefinition
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public bool Persistent { get; set; }
		public bool Required { get; set; }
		public bool ReadOnly { get; set; }
		public bool Masked { get; set; }
		public string DefaultValue { get; set; }
		public string CurrentValue { get; set; }
		public string CurrentValueDisplayOverride { get; set; }
		public string UsageContext { get; set; }
		// "string", "integer" or "Boolean"
		public string ValueType { get; set; }
		public string[] AvailableValues { get; set; }
		public long? MinValue { get; set; }
		public long? MaxValue { get; set; }
	}

	public class ConfigurationStepDefinition
	{
		public string StepId { get; set; }
		public string NextStep { get; set; }
		public List<string> Items { get; set; }
	}

	public class ConfigurationStepsDefinition
	{
		public string FirstStep { get; set; }
		public List<ConfigurationItemDefinition> Items { get; set; }
		public List<ConfigurationStepDefinition> Steps { get; set; }
	}
}
