using System;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// An event of a device: kept in the owner's Events by its name; Trigger hands it to the owner,
	/// which raises it to the host (CPLLCSDKExtensionBase.onExtensionEvent).
	/// </summary>
	public class SOLNOTECEvent
	{
		private ICPLLCOwner owner;

		public SOLNOTECEvent(ICPLLCOwner owner, string name, string friendly, bool create)
		{
			this.owner = owner;
			this.Name = name;
			this.Friendly = friendly ?? name;
			// With create false, the owner does not list the event. A later event with the same
			// name replaces this one in Events.
			if (create && owner != null) { owner.Events[name] = this; }
		}

		public string Name { get; private set; }
		public string Friendly { get; private set; }

		public void Trigger()
		{
			// Raised by name; with no owner or no Base, nothing happens.
			this.owner?.Base?.raiseEvent(this.Name);
		}

		public static void Remove(ICPLLCOwner owner, string name)
		{
			owner?.Events.Remove(name);
		}
	}
}
