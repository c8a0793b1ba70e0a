// Stand-in for Crestron's SDK (Crestron.DeviceDrivers.SDK): what the host hands to a driver it creates,
// the [EntityProperty] attribute, and the namespaces the driver imports without using a type from them.
using System;

namespace Crestron.DeviceDrivers.SDK
{
	public class DriverControllerCreationArgs
	{
		public DriverControllerCreationArgs(string driverDataDirectoryPath)
		{
			DriverDataDirectoryPath = driverDataDirectoryPath;
		}

		public string DriverDataDirectoryPath { get; private set; }
	}

	public class DriverImplementationResources
	{
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
	// exposes a public property of a ReflectedAttributeDriverEntity to the host under Id
	[AttributeUsage(AttributeTargets.Property)]
	public class EntityPropertyAttribute : Attribute
	{
		public string Id { get; set; }
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Plugin.Extension
{
	internal static class NamespaceAnchor { }
}

namespace Crestron.DeviceDrivers.SDK.Standard
{
	internal static class NamespaceAnchor { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Helper
{
	internal static class NamespaceAnchor { }
}
