// Namespaces the files import without using a type from them: each holds one anchor so the using compiles.

namespace SOLNOTEC.SDK.Prompts
{
	internal static class SOLNOTECPromptsNamespace { }
}

namespace SOLNOTEC.SDK.UI
{
	internal static class SOLNOTECUINamespace { }
}

namespace SOLNOTEC.SDK.Modern.Context
{
	internal static class SOLNOTECContextNamespace { }
}

namespace SOLNOTEC.SDK.Device.Networking
{
	internal static class SOLNOTECNetworkingNamespace { }
}

namespace SOLNOTEC.SDK.Device.ModernForms
{
	internal static class SOLNOTECModernFormsNamespace { }
}
