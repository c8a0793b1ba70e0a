/*
 * Resolves an extension class by name and constructs it for a platform and device.
 * CreatePairedObject prefixes the domain with "SOLNOTEC.SDK.Platform.", tries Type.GetType first,
 * then searches every loaded assembly. It calls the constructor taking owner, device and testing,
 * and returns null if no type is found.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Platform
{
	public class PlatformPair 
	{
		public PlatformPair(string key, string objectName) 
		{
			this.Key = key;
			this.Object = objectName;
		}
		public string Key { get; set; }
		public string Object { get; set; }
		/// <summary>
		/// For example, domain "X" resolves "SOLNOTEC.SDK.Platform.X". Activator throws if that
		/// type has no matching three-argument constructor.
		/// </summary>
		public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing=false) 
		{
			string name = "SOLNOTEC.SDK.Platform." + domain;
			Type type = Type.GetType(name);
			if (type != null) 
			{
				return Activator.CreateInstance(type, owner, device, testing);
			}
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) 
			{
				type = assembly.GetType(name);
				if (type != null) 
				{
					break;
				}
			}
			if (type != null) 
			{
				return Activator.CreateInstance(type, owner, device, testing);
			}
			return null;
		}
	}
}
