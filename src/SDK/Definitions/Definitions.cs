using System;

namespace SOLNOTEC.SDK.Definitions
{
	/// <summary>
	/// The UX category a paired device is presented under.
	/// </summary>
	public enum DeviceUxCategory
	{
		Light,
		Fan,
		Shade,
		Outlet,
		Sensor,
		Lock,
		Door,
		Garage,
		Hvac,
		Fireplace,
		Other
	}

	// Cover (entry) values

	public enum EntryState
	{
		/// <summary>
		/// Closed is the first member, so default(EntryState) and an unset field read as Closed.
		/// </summary>
		Closed,
		Open,
		Opening,
		Closing
	}

	public enum EntryError
	{
		Obstructed,
		Jammed
	}

	// Lock values

	public enum LockState
	{
		/// <summary>
		/// Locked is the first member, so an unset LockState reads as Locked.
		/// </summary>
		Locked,
		Unlocked,
		Locking,
		Unlocking,
		Jammed
	}

	public enum LockEventType
	{
		Locked,
		Unlocked,
		LockedRemotely,
		UnlockedRemotely
	}

	public enum LockErrorCode
	{
		/// <summary>
		/// None is the first member, so a default LockErrorCode means no error.
		/// </summary>
		None,
		Failed
	}

	public class LockEvent
	{
		public LockEvent(LockEventType eventType)
		{
			this.eventType = eventType;
		}
		/// <summary>
		/// Fixed at construction; an event never changes type afterwards.
		/// </summary>
		public LockEventType eventType { get; private set; }
	}

	// Lock names

	public static class PropertyName
	{
		/// <summary>
		/// These strings are the lookup keys; the values, not the constant names, must stay stable
		/// for existing lookups to match.
		/// </summary>
		public const string kSDKIsLicensed = "sdkIsLicensed";
		public const string kSDKIsInstalled = "sdkIsInstalled";
		public const string kLockState = "lockState";
		public const string kAutolock = "autolock";
		public const string kPrivacyMode = "privacyMode";
		public const string kLockEvent = "lockEvent";
		public const string kLockEvents = "lockEvents";
		public const string kAutolockTime = "autolockTime";
		public const string kAutolockTimeSetting = "autolockTimeSetting";
		public const string kPinCodes = "pinCodes";
		public const string kPinCodesUserID = "pinCodesUserId";
		public const string kPinCodesUserIDSetting = "pinCodesUserIdSetting";
		public const string kVolume = "volume";
		public const string kVolumeSetting = "volumeSetting";
	}

	public static class ActionName
	{
		public const string kLock = "lock";
		public const string kUnlock = "unlock";
		public const string kSetAutoLock = "setAutolock";
		public const string kSetAutoLockTime = "setAutolockTime";
		public const string kSetPrivacyMode = "setPrivacyMode";
		public const string kSetPinCodesUser = "setPinCodesUser";
		public const string kSetVolume = "setVolume";
	}

	public static class EventName
	{
		public const string kDoorbell = "doorbell";
		public const string kOverride = "override";
	}

	public static class ParameterName
	{
		public const string kState = "state";
		/// <summary>
		/// The same text as PropertyName.kAutolockTime, kept in a separate class so parameter and
		/// property names can diverge.
		/// </summary>
		public const string kAutolockTime = "autolockTime";
		public const string kAutolockTimePreset = "autolockTimePreset";
		public const string kUserID = "userId";
		public const string kVolume = "volume";
	}

	public static class Debug
	{
		public const string doubleLine = "================================================================";
	}
}

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// Action parameter names of the light device (Definitions.Action.ATTR_*).
	/// A class, not a namespace, so that System.Action stays visible in SOLNOTEC.SDK.*.
	/// </summary>
	public static class Definitions
	{
		public static class Action
		{
			public const string ATTR_HUE = "hue";
			public const string ATTR_SAT = "saturation";
			public const string ATTR_INT = "intensity";
			public const string ATTR_TEMP = "temperature";
			public const string ATTR_RAMPRATE = "rampRate";
		}
	}
}

namespace SOLNOTEC.SDK.EntityModel.Data
{
	// Light values

	public enum LightTypeVariant
	{
		Dimmer,
		Color,
		Tunable
	}

	public enum LightTunableTuningMode
	{
		Color,
		White
	}

	/// <summary>
	/// A ramp in progress: the target value, the rate and the value it started from.
	/// </summary>
	public class LevelTransition
	{
		/// <summary>
		/// startingValue may be null when there is no value to start from.
		/// </summary>
		public LevelTransition(double value, long rate, double? startingValue)
		{
			this.value = value;
			this.rate = rate;
			this.startingValue = startingValue;
		}
		public double value { get; private set; }
		public long rate { get; private set; }
		public double? startingValue { get; private set; }
	}

	/// <summary>
	/// The phase of a press: the names equal CPLLCSDKBase.FB_START / FB_HELD / FB_FINISH.
	/// </summary>
	public enum CommandFunction
	{
		/// <summary>
		/// Implicit values are 0, 1 and 2; reordering changes them for any code that casts or
		/// stores the number.
		/// </summary>
		Start,
		Held,
		Finish
	}
}
