using System;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECBaseActions
	/// The callbacks of a hub that finds and owns its devices
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECBaseActions: IDisposable
		{
		#region Events

		public Action<string> onConsole;
		public Action<string> onError;
		public Action<string, Exception> onException;
		public Action<SOLNOTECBaseDevice> onAdd;          // a device was created
		public Action<SOLNOTECBaseDevice> onUpdate;       // a device changed

		#endregion

		#region Methods

		public virtual void Dispose()
			{
			// Only onAdd and onUpdate are dropped. onConsole, onError and onException stay wired,
			// so this log line and any later messages still arrive.
			onConsole?.Invoke( "Disposing " + GetType().Name );
			onAdd = null;
			onUpdate = null;
			}

		#endregion
		}
	}
