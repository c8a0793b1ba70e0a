// Stand-in for Crestron Home: creates the driver's Platform with a data directory, prints what the driver
// notifies, and reads typed commands (one a line) to configure it and look at its devices:
//   apply <device|platform> <stepId> key=value ...   Validate, then Apply, a configuration step (step ids may hold spaces)
//   devices                                          the managed devices and the paired sub-controllers
//   show <device|platform>                           the properties and their current values, the actions, and the
//                                                    configuration steps with their items' ids, value types and values
//   invoke <device> <action> key=value ...           run an action of a device with arguments (names may hold spaces)
//   quit                                             Dispose the platform and exit
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.ModernForms.Platform;

namespace Host
{
	public static class Program
	{
		private const string PlatformId = "platform";

		private static Platform platform;
		private static readonly Dictionary<string, ConfigurableDriverEntity> paired = new Dictionary<string, ConfigurableDriverEntity>(StringComparer.OrdinalIgnoreCase);

		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Host <data directory>");
				return 1;
			}

			string directory = Path.GetFullPath(args[0]);
			Directory.CreateDirectory(directory);
			Directory.SetCurrentDirectory(directory);	// the driver's relative files (debug and test markers) land in its data folder

			platform = new Platform(new DriverControllerCreationArgs(directory), new DriverImplementationResources());
			watch(platform);
			platform.SubControllersUpdated += onSubControllersUpdated;
			Console.WriteLine("host: platform " + platform.ControllerId + " created, data directory " + directory);

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				if (words[0] == "quit") break;
				try
				{
					run(words);
				}
				catch (Exception ex)
				{
					Console.WriteLine("host: " + words[0] + " failed: " + ex.Message);
				}
			}

			platform.Dispose();
			Console.WriteLine("host: platform disposed");
			return 0;
		}

		private static void run(string[] words)
		{
			switch (words[0])
			{
				case "apply":
					if (words.Length < 3) break;
					apply(words[1], string.Join(" ", words.Skip(2)));
					return;
				case "devices":
					devices();
					return;
				case "show":
					if (words.Length < 2) break;
					show(words[1]);
					return;
				case "invoke":
					if (words.Length < 3) break;
					invoke(words[1], string.Join(" ", words.Skip(2)));
					return;
			}
			Console.WriteLine("host: commands: apply <device|platform> <stepId> key=value ... | devices | show <device|platform> | invoke <device> <action> key=value ... | quit");
		}

		private static void watch(BaseDriverEntity entity)
		{
			entity.PropertyChanged += (id, name, value) => Console.WriteLine(string.Format("notify: {0} {1} = {2}", id, name, value.HasValue ? value.Value.ToString() : "(none)"));
			entity.DefinitionChanged += id => Console.WriteLine("notify: " + id + " definition changed");
		}

		private static void onSubControllersUpdated(List<ConfigurableDriverEntity> added, List<string> removedIds)
		{
			foreach (string id in removedIds)
			{
				paired.Remove(id);
				Console.WriteLine("notify: sub-controller removed " + id);
			}
			foreach (ConfigurableDriverEntity sub in added)
			{
				paired[sub.ControllerId] = sub;
				watch(sub.Entity);
				if (sub.Entity is CPLLCSDKExtensionBase extension) extension.onExtensionEvent += name => Console.WriteLine("event: " + sub.ControllerId + " " + name);
				Console.WriteLine("notify: sub-controller added " + sub.ControllerId + " (" + sub.Entity.GetType().Name + ")");
			}
		}

		private static BaseDriverEntity entity(string id)
		{
			if (string.Equals(id, PlatformId, StringComparison.OrdinalIgnoreCase)) return platform;
			if (paired.TryGetValue(id, out ConfigurableDriverEntity sub)) return sub.Entity;
			throw new ArgumentException("no device " + id);
		}

		private static IDriverConfigurationController configuration(string id)
		{
			if (string.Equals(id, PlatformId, StringComparison.OrdinalIgnoreCase)) return platform.ConfigurationController;
			if (paired.TryGetValue(id, out ConfigurableDriverEntity sub)) return sub.Controller;
			throw new ArgumentException("no device " + id);
		}

		// as Crestron Home: the step (from the controller's Definition, the longest id the text starts with, else the first
		// word) and the values typed by the step's item definitions, Validate then Apply
		private static void apply(string id, string text)
		{
			IDriverConfigurationController controller = configuration(id);
			if (controller == null) throw new InvalidOperationException(id + " has no configuration controller");
			string stepId = controller.Definition?.Steps?.Select(s => s.StepId).Where(s => text == s || text.StartsWith(s + " ")).OrderByDescending(s => s.Length).FirstOrDefault() ?? text.Split(' ')[0];
			IEnumerable<string> assignments = Regex.Matches(text.Substring(stepId.Length), @"[^\s=][^=]*=\S*").Select(m => m.Value);

			Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
			foreach (KeyValuePair<string, string> assignment in split(assignments))
			{
				ConfigurationItemDefinition item = controller.Definition?.Items?.Find(i => i.Id == assignment.Key);
				values[assignment.Key] = typed(assignment.Value, item?.ValueType == "integer" ? typeof(long) : item?.ValueType == "Boolean" ? typeof(bool) : typeof(string));
			}

			ConfigurationItemErrors errors = controller.ApplyConfiguration(stepId, values);
			Console.WriteLine(errors == null ? "host: " + id + " " + stepId + " applied" : "host: " + id + " " + stepId + " errors: " + errors);
		}

		// the device's action (from its owner's Actions, the longest name the text starts with) run with the arguments typed by its parameters
		private static void invoke(string id, string text)
		{
			ICPLLCOwner owner = entity(id) as ICPLLCOwner;
			SOLNOTECAction action = owner?.Actions?.Values.Where(a => text == a.Name || text.StartsWith(a.Name + " ")).OrderByDescending(a => a.Name.Length).FirstOrDefault();
			if (action == null) throw new ArgumentException(id + " has no action " + text);
			string name = action.Name;
			IEnumerable<string> assignments = Regex.Matches(text.Substring(name.Length), @"[^\s=][^=]*=\S*").Select(m => m.Value);

			Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
			foreach (KeyValuePair<string, string> assignment in split(assignments))
			{
				SOLNOTECAction.Parameter parameter = action.Parameters.FirstOrDefault(p => p.name == assignment.Key);
				args[assignment.Key] = typed(assignment.Value, parameter?.type);
			}

			object returned = action.Execute(args);
			Console.WriteLine("host: " + id + " " + name + " done" + (returned == null ? string.Empty : ": " + new DriverEntityValue(returned)));
		}

		private static IEnumerable<KeyValuePair<string, string>> split(IEnumerable<string> assignments)
		{
			foreach (string assignment in assignments)
			{
				int at = assignment.IndexOf('=');
				if (at <= 0) throw new ArgumentException("expected key=value: " + assignment);
				yield return new KeyValuePair<string, string>(assignment.Substring(0, at), assignment.Substring(at + 1));
			}
		}

		// text typed as the host would send it for a value of type: long, double, bool, a list (comma separated) or a string
		private static DriverEntityValue typed(string text, Type type)
		{
			type = type == null ? typeof(string) : Nullable.GetUnderlyingType(type) ?? type;
			Type item = type.IsArray ? type.GetElementType() : type.IsGenericType && type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments()[0] : null;
			if (item != null) return new DriverEntityValue((object) text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => typed(t, item)).ToList());
			if (type == typeof(bool)) return new DriverEntityValue(bool.Parse(text));
			if (type.IsEnum || type == typeof(string)) return new DriverEntityValue(text);
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
				case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
					return new DriverEntityValue(long.Parse(text, CultureInfo.InvariantCulture));
				case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
					return new DriverEntityValue(double.Parse(text, CultureInfo.InvariantCulture));
			}
			return new DriverEntityValue(text);
		}

		private static void devices()
		{
			foreach (KeyValuePair<string, PlatformManagedDevice> device in platform.ManagedDevices)
				Console.WriteLine("managed: " + device.Key + " " + device.Value);
			foreach (ConfigurableDriverEntity sub in paired.Values)
				Console.WriteLine("paired: " + sub.ControllerId + " (" + sub.Entity.GetType().Name + ")");
		}

		private static void show(string id)
		{
			BaseDriverEntity shown = entity(id);
			foreach (KeyValuePair<string, DriverEntityValue> property in shown.GetState().PropertyValues.OrderBy(p => p.Key, StringComparer.Ordinal))
				Console.WriteLine(property.Key + " = " + property.Value);
			if (shown is ICPLLCOwner owner && owner.Actions != null)
			{
				foreach (SOLNOTECAction action in owner.Actions.Values)
					Console.WriteLine("action " + action.Name + "(" + string.Join(", ", action.Parameters.Select(p => p.name + ": " + p.type.Name)) + ")" + (action.returnType != null ? " : " + action.returnType.Name : string.Empty) + (action.Friendly != action.Name ? " \"" + action.Friendly + "\"" : string.Empty) + (action.isSequence ? " sequence" : string.Empty) + (action.isHidden ? " hidden" : string.Empty));
				foreach (SOLNOTECEvent raised in owner.Events.Values)
					Console.WriteLine("event " + raised.Name + " \"" + raised.Friendly + "\"");
			}
			ConfigurationStepsDefinition definition = configuration(id)?.Definition;
			foreach (ConfigurationStepDefinition step in definition?.Steps ?? new List<ConfigurationStepDefinition>())
			{
				Console.WriteLine("step " + step.StepId);
				foreach (ConfigurationItemDefinition item in step.Items.Select(i => definition.Items.Find(d => d.Id == i)).Where(d => d != null))
					Console.WriteLine("  item " + item.Id + ": " + item.ValueType + " = " + item.CurrentValue);
			}
		}
	}
}
