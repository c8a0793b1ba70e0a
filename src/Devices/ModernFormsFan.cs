/*
 * Keeps the fan half of a networked fan controller in the base fan device fields. Each command
 * updates the local fields first and then hands a small JSON dictionary to the owning controller
 * to send. The controller parses each reply or poll into an MFJSONState and passes it to
 * _jsonProcessState, which overwrites only the fields the device reported. Polling also runs
 * through the owner.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class ModernFormsFan : SOLNOTECFanDevice
	{
		#region Variable
		private SOLNOTECModernForms _owner;
		#endregion

		#region Constructor
		/// <summary>
		/// owner must be non-null and already hold its MAC, name, address, wind support and polling
		/// interval, because they are copied once here; later changes to the owner's hasWind or
		/// pollingSeconds are not seen.
		/// </summary>
		public ModernFormsFan(SOLNOTECModernForms owner)
		{
			_ownerSet(owner);
			ID = owner.MAC + "_F";
			Name = owner.Name;
			Address = owner.Address;
			Manufacturer = "ModernForms";
			Model = "Fan";
			SerialNumber = owner.MAC;
			hasSetSpeed = true;
			speed.min = 1;
			speed.max = 6;
			speed.step = 1;
			hasDirection = true;
			hasBreeze = owner.hasWind;
			hasBreezeSpeed = owner.hasWind;
			breezeSpeed.min = 1;
			breezeSpeed.max = 3;
			breezeSpeed.step = 1;
			hasSleepTimer = true;
			hasPolling = true;
			pollingSeconds = owner.pollingSeconds;
			pollingMin = 1;
			pollingMax = 300;
			isInitialized = true;
		}
		#endregion

		#region Properties
		public SOLNOTECModernForms Owner => _owner;
		private void _ownerSet(SOLNOTECModernForms owner) => _owner = owner;
		#endregion

		#region Methods
		internal void _jsonProcessState(MFJSONState doc)
		{
			onConsole?.Invoke("Starting _jsonProcessState for " + ID);
			if (doc.fanOn.HasValue)
			{
				isOn = (bool)doc.fanOn;
				// Fan on maps to the closed state and off to opened, matching setClose turning the
				// fan on and setOpen turning it off.
				state = (isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened);
			}

			if (doc.fanSpeed.HasValue) speed.value = (long)doc.fanSpeed;
			if (doc.fanDirection != null) isReverse = doc.fanDirection == "reverse";
			if (doc.wind.HasValue) breeze = (bool)doc.wind;
			if (doc.windSpeed.HasValue) breezeSpeed.value = (long)doc.windSpeed;
			// fanTimer is read as relative seconds left; otherwise fanSleepTimer is an absolute
			// Unix time, e.g. 1000100 with now at 1000000 gives 100, and a zero or past target
			// gives 0.
			if (doc.fanTimer.HasValue) sleepTimer = Math.Max(0, (long)doc.fanTimer);
			else if (doc.fanSleepTimer.HasValue) sleepTimer = (long)doc.fanSleepTimer <= 0 ? 0 : Math.Max(0, (long)doc.fanSleepTimer - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		}

		public override string ToString()
		{
			// The owner compares this text between updates to decide whether to raise onUpdate, so
			// only the fields listed here count as changes; the timer shows whole minutes, e.g.
			// 150 seconds prints 2.
			return string.Format("Fan IsAvailable: {0} IsOn {1} Speed: {2} IsReverse: {3} Breeze: {4} Breeze Speed: {5} Sleep Timer: {6}", new object[]
			{
				isAvailable,
				isOn,
				speed.value,
				isReverse,
				breeze,
				breezeSpeed.value,
				sleepTimer / 60
			});
		}
		#endregion

		#region Device methods
		public override void pollingUpdate()
		{
			base.pollingUpdate();
			Owner._pollNow();
		}

		public override void setClose()
		{
			onConsole?.Invoke("Starting setClose for " + ID);
			isOn = true;
			Owner._postJSONState(new Dictionary<string, object> { { "fanOn", true } });
		}

		public override void setOpen()
		{
			onConsole?.Invoke("Starting setOpen for " + ID);
			isOn = false;
			Owner._postJSONState(new Dictionary<string, object> { { "fanOn", false } });
		}

		public void setToggle()
		{
			onConsole?.Invoke("Starting setToggle for " + ID);
			if (isOn) setOpen();
			else setClose();
		}

		public override void setFanSpeed(long value)
		{
			onConsole?.Invoke($"Starting setFanSpeed for {ID} to {value}");
			// Zero or less turns the fan off without sending a speed; above 6 is capped, e.g. 9
			// sends 6, and fanOn is sent too, so setting a speed also switches the fan on.
			if (value <= 0) { setOpen(); return; }
			speed.value = Math.Min(value, 6);
			isOn = true;
			Owner._postJSONState(new Dictionary<string, object>
			{
				{ "fanOn", true },
				{ "fanSpeed", (int)speed.value }
			});
		}

		public void incrementFanSpeed()
		{
			onConsole?.Invoke("Starting incrementFanSpeed for " + ID);
			// At top speed this resends the maximum rather than wrapping; likewise
			// decrementFanSpeed at speed 1 resends 1 instead of turning the fan off.
			setFanSpeed((long)Math.Min(speed.value + 1, speed.max));
		}

		public void decrementFanSpeed()
		{
			onConsole?.Invoke("Starting decrementFanSpeed for " + ID);
			setFanSpeed((long)Math.Max(speed.value - 1, speed.min));
		}

		public override void setFanDirection(bool reverse)
		{
			onConsole?.Invoke($"Starting setFanDirection for {ID} to {reverse}");
			isReverse = reverse;
			Owner._postJSONState(new Dictionary<string, object> { { "fanDirection", (reverse ? "reverse" : "forward") } });
		}

		public override void setFanBreeze(bool on)
		{
			onConsole?.Invoke($"Starting setFanBreeze for {ID} to {on}");
			if (!hasBreeze) return;
			breeze = on;
			Owner._postJSONState(new Dictionary<string, object> { { "wind", on } });
		}

		public override void setFanBreezeSpeed(long value)
		{
			onConsole?.Invoke($"Starting setFanBreezeSpeed for {ID} to {value}");
			if (!hasBreeze) return;
			// Clamped to 1..3, e.g. 5 becomes 3 and 0 becomes 1; wind is switched on with it.
			breezeSpeed.value = Math.Min(Math.Max(value, 1), 3);
			breeze = true;
			Owner._postJSONState(new Dictionary<string, object>
			{
				{ "wind", true },
				{ "windSpeed", (int)breezeSpeed.value }
			});
		}

		public override void setFanSleepTimer(long seconds)
		{
			onConsole?.Invoke($"Starting setFanSleepTimer for {ID} to {seconds}");
			// Clamped to 0..86400 seconds; the owner turns this into relative or absolute form to
			// suit the device.
			sleepTimer = Math.Min(Math.Max(0, seconds), 86400);
			Owner._postJSONTimer(true, (int)sleepTimer);
		}
		#endregion
	}
}
