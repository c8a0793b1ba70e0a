using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECTriStateDevice
	/// Open, close and stop, with tilt buttons
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECTriStateDevice: SOLNOTECBaseDeviceOpenCloseStop
		{
		#region Properties

		public bool hasOpenTilt { get; set; }
		public bool hasCloseTilt { get; set; }

		#endregion

		#region Methods

		// tilt is sent by the driver that sets hasOpenTilt / hasCloseTilt
		public virtual void setTiltOpen()
			{
			// The base only logs and does not check hasOpenTilt or hasCloseTilt.
			onConsole?.Invoke( "Starting setTiltOpen for " + ID );
			}

		public virtual void setTiltClose()
			{
			onConsole?.Invoke( "Starting setTiltClose for " + ID );
			}

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECCoverDevice
	/// A shade, curtain, door, garage door or gate
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECCoverDevice: SOLNOTECTriStateDevice
		{
		#region Properties

		/// <summary>
		/// Category stays unknown until a driver sets it.
		/// </summary>
		public SOLNOTECCoverCat Category { get; set; } = SOLNOTECCoverCat.unknown;
		public bool hasTransition { get; set; }

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.CPLLCSDKShadeCoverType
	/// The cover type names of a shade
	/// </summary>
	///////////////////////////////////////////////

	public static class CPLLCSDKShadeCoverType
		{
		/// <summary>
		/// A const string is copied into the code that uses it at compile time.
		/// </summary>
		public const string Shade = "Shade";
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECLockUser
	/// A user known to a lock
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECLockUser
		{
		#region Properties

		public string id { get; set; } = string.Empty;
		public string name { get; set; } = string.Empty;

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECLockDevice
	/// A lock: locked is closed is on
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECLockDevice: SOLNOTECBaseDeviceOpenCloseStop
		{
		#region Properties

		public bool hasAutoLock { get; set; }
		public bool hasPrivacyMode { get; set; }
		public bool hasTracking { get; set; }
		public bool hasPinCodes { get; set; }
		public bool hasVolume { get; set; }
		public bool hasDoorbell { get; set; }
		public bool hasOverride { get; set; }
		/// <summary>
		/// setLock and setUnlock never touch isJammed.
		/// </summary>
		public bool isJammed { get; set; }

		/// <summary>
		/// The users list is get-only, so fill it in place.
		/// </summary>
		public List<SOLNOTECLockUser> users { get; } = new List<SOLNOTECLockUser>();

		#endregion

		#region Methods

		public virtual void setLock()
			{
			// Locked goes through setClose, so it gives isOn true and state closed. Unlock gives
			// isOn false and state opened.
			setClose();
			}

		public virtual void setUnlock()
			{
			setOpen();
			}

		#endregion
		}
	}
