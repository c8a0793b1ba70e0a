/*
 * Adapts a lock device object to the owner's driver entity model by publishing properties, actions
 * and events that depend on which features the device reports (auto-lock, privacy mode, tracking,
 * pin codes, volume, doorbell, override, users). Lock and Unlock commands call the device, then
 * start a repeating timer that runs Update, which mirrors the device flags into the lock-state
 * property. When the device settles locked or unlocked, stopPolling raises a lock event if
 * tracking is on. The owner must call establishProperties before Link, because Update, the action
 * handlers and stopPolling cast entries from owner.Properties that only establishProperties
 * creates.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceLock : ICPLLCDevice
	{
		Action<string> _onConsole;
		/// <summary>
		/// The getter hands back the delegate only while the owner is testing, or when owner is
		/// null, so every onConsole?.Invoke in this class logs nothing in normal operation.
		/// </summary>
		public Action<string> onConsole { get { return (owner?.isTesting ?? true) ? _onConsole : null; } set { _onConsole = value; } }

		public Action<string, Exception> onException;
		public Action<bool> onStateChanged;
		public Action<bool> onMoving;

		internal SOLNOTECLockDevice device { get; set; }
		internal ICPLLCOwner owner { get; set; }
		internal CPLLCSDKDeviceSettings settings { get; set; }

		/// <summary>
		/// Holds the repeating timer that startPolling creates and that Dispose releases.
		/// </summary>
		SOLNOTECTimer timerPoll;
		/// <summary>
		/// True from a Lock or Unlock command until the next settled Update reaches stopPolling. It
		/// lets stopPolling tell a command's result apart from a change seen on a plain poll.
		/// </summary>
		bool isPollStable;
		/// <summary>
		/// Holds the last state reported through a lock event. It stays null until the first
		/// settled Update, so that first call always raises an event.
		/// </summary>
		bool? isLockState;

		public CPLLCSDKDeviceLock(ICPLLCOwner owner, SOLNOTECLockDevice device)
		{
			this.device = device;
			this.owner = owner;
			this.settings = owner.Settings;
			this.settings.hasUi = false;
		}

		/// <summary>
		/// Disposes any earlier timer before making the next one, so repeated commands keep a
		/// single timer. Update is passed to the timer together with 250, the figure also shown in
		/// the log line.
		/// </summary>
		private void startPolling()
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Update Poll Start {250}");
			isPollStable = true;
			timerPoll?.Dispose();
			timerPoll = new SOLNOTECTimer(Update, 250, true, true);
		}

		/// <summary>
		/// Clears the command flag but leaves the timer running. Example: after Lock, the next
		/// settled Update calls stopPolling(true) with isStopping true, so LockedRemotely is raised
		/// even if the state was already locked. Later polls then return early because isLockState
		/// is already true. If the device later reports unlocked on a plain poll, the states differ
		/// and Unlocked is raised.
		/// </summary>
		private void stopPolling(bool state)
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Update Poll Stop {state}, {isLockState}, {isPollStable}");

			var isStopping = isPollStable;
			isPollStable = false;

			// The flag is cleared before this return, so devices without tracking still leave
			// command mode. The kLockEvent property only exists when hasTracking is set.
			if (!device.hasTracking) return;
			if (!isStopping && isLockState == state) return;

            isLockState = state;
            var eventType = state ? (isStopping ? LockEventType.LockedRemotely : LockEventType.Locked) : (isStopping ? LockEventType.UnlockedRemotely : LockEventType.Unlocked);

            ((SOLNOTECProperty<LockEvent>)owner.Properties[PropertyName.kLockEvent]).Value = new LockEvent(eventType);
		}

		/// <summary>
		/// Actions and events must exist before RaiseDefinitionChangedEvent announces the
		/// definition. The closing Update then pushes the current state right away. Any failure
		/// goes to onException rather than to the caller.
		/// </summary>
		public void Link()
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} ISTESTING {settings.isTesting}");

			try
			{
				establishActions();
				establishEvents();		

				owner.Entity.RaiseDefinitionChangedEvent();

				Update();
			}
			catch (Exception e)
			{
				onException?.Invoke($"SOLNOTEC Device {device.Name} Exception While Linking to Driver Entity Model", e);
			}
		}

		/// <summary>
		/// The same property is also overwritten by Update with device.isAvailable, so the last
		/// writer wins.
		/// </summary>
		public void licenseStateChanged(bool state)
		{
			((SOLNOTECProperty<bool>)owner.Properties[PropertyName.kSDKIsLicensed]).Value = state;
		}

		public void Dispose()
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Dispose");

			timerPoll?.Dispose();
		}
		
		/// <summary>
		/// beginExtension and endExtension(func) bracket the configuration steps. The step text and
		/// the standard prompts must be added between them.
		/// </summary>
		public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			try
			{
				onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} isTesting {owner.isTesting} {device.Model} {device.ID} {owner}");

				owner.beginExtension(false, false);

				owner.Configuration.addStep("Demo Values will be shown.");
				owner.standardPromptsExtension();

				owner.endExtension(func);
			}
			catch (Exception e)
			{
				onException?.Invoke($"SOLNOTEC Device {device.Name} Exception loading Preset Device Configuration", e);
			}
		}

		public void RetrieveAttributes()
		{
		}

		/// <summary>
		/// Registers properties according to the device's feature flags. Each *Setting property is
		/// built with the name of its range property as an extra argument, and kLockEvents
		/// advertises the four event types that stopPolling can raise.
		/// </summary>
		public void establishProperties()
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} {owner}");

			owner.Properties[PropertyName.kSDKIsLicensed] = new SOLNOTECProperty<bool>(owner, PropertyName.kSDKIsLicensed, blockUpdate: true) {Value = true};
			owner.Properties[PropertyName.kSDKIsInstalled] = new SOLNOTECProperty<bool>(owner, PropertyName.kSDKIsInstalled, blockUpdate: true) {Value = true};
			owner.Properties[PropertyName.kLockState] = new SOLNOTECProperty<LockState>(owner, PropertyName.kLockState, blockUpdate: true);

			if (device.hasAutoLock) owner.Properties[PropertyName.kAutolock] = new SOLNOTECProperty<bool>(owner, PropertyName.kAutolock, blockUpdate: true);
			if (device.hasPrivacyMode) owner.Properties[PropertyName.kPrivacyMode] = new SOLNOTECProperty<bool>(owner, PropertyName.kPrivacyMode, blockUpdate: true);
			if (device.hasTracking)
			{
				owner.Properties[PropertyName.kLockEvent] = new SOLNOTECProperty<LockEvent>(owner, PropertyName.kLockEvent, blockUpdate: true);
				owner.Properties[PropertyName.kLockEvents] = new SOLNOTECProperty<ICollection<LockEventType>>(owner, PropertyName.kLockEvents, blockUpdate: true) { 
					Value = new List<LockEventType>() {
						LockEventType.Locked, LockEventType.LockedRemotely, LockEventType.Unlocked, LockEventType.UnlockedRemotely
					}};
			}

			if (device.hasAutoLock)
			{
				owner.Properties[PropertyName.kAutolockTime] = new SOLNOTECProperty<DriverEntityValueRange>(owner, PropertyName.kAutolockTime, blockUpdate: true);
				((SOLNOTECProperty <DriverEntityValueRange>)owner.Properties[PropertyName.kAutolockTime]).Value = new DriverEntityValueRange(0, 10, 1);
				owner.Properties[PropertyName.kAutolockTimeSetting] = new SOLNOTECProperty<long>(owner, PropertyName.kAutolockTimeSetting, PropertyName.kAutolockTime, blockUpdate: true);
			}

			if (device.hasPinCodes)
			{
				owner.Properties[PropertyName.kPinCodes] = new SOLNOTECProperty<bool>(owner, PropertyName.kPinCodes, blockUpdate: true) {Value = false};
				owner.Properties[PropertyName.kPinCodesUserID] = new SOLNOTECProperty<DriverEntityValueRange>(owner, PropertyName.kPinCodesUserID, blockUpdate: true);
				((SOLNOTECProperty <DriverEntityValueRange>)owner.Properties[PropertyName.kPinCodesUserID]).Value = new DriverEntityValueRange(0, 10, 1);
				owner.Properties[PropertyName.kPinCodesUserIDSetting] = new SOLNOTECProperty<long>(owner, PropertyName.kPinCodesUserIDSetting, PropertyName.kPinCodesUserID, blockUpdate: true);
			}

			if (device.hasVolume)
			{
				owner.Properties[PropertyName.kVolume] = new SOLNOTECProperty<DriverEntityValueRange>(owner, PropertyName.kVolume, blockUpdate: true);
				((SOLNOTECProperty<DriverEntityValueRange>)owner.Properties[PropertyName.kVolume]).Value = new DriverEntityValueRange(0, 100, 1);
				owner.Properties[PropertyName.kVolumeSetting] = new SOLNOTECProperty<long>(owner, PropertyName.kVolumeSetting, PropertyName.kVolume, blockUpdate: true);
			}
		}

		public void establishActions()
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Add Actions {owner}");

			// kLock serves as a marker that everything has been registered. Calling Link again
			// therefore adds no second set of actions or duplicate handlers.
			if (owner.Actions.ContainsKey(ActionName.kLock)) { return; }

			owner.Actions[ActionName.kLock] = new SOLNOTECAction(owner, ActionName.kLock);
			// Subscribes the raw delegate, not the onConsole property, so this action's logging
			// skips the testing gate. Only Lock and Unlock get console and exception hooks.
			owner.Actions[ActionName.kLock].onConsole += _onConsole;
			owner.Actions[ActionName.kLock].onException += onException;
			// Each action declares its parameters and return type before Create. The execute
			// handler is attached only after that.
			owner.Actions[ActionName.kLock].AddReturn<LockErrorCode>();
			owner.Actions[ActionName.kLock].Create();
			owner.Actions[ActionName.kLock].onExecuted += Lock;

			owner.Actions[ActionName.kUnlock] = new SOLNOTECAction(owner, ActionName.kUnlock);
			owner.Actions[ActionName.kUnlock].onConsole += _onConsole;
			owner.Actions[ActionName.kUnlock].onException += onException;
			owner.Actions[ActionName.kUnlock].AddReturn<LockErrorCode>();
			owner.Actions[ActionName.kUnlock].Create();
			owner.Actions[ActionName.kUnlock].onExecuted += Unlock;

			if (device.hasAutoLock)
			{
				owner.Actions[ActionName.kSetAutoLock] = new SOLNOTECAction(owner, ActionName.kSetAutoLock);
				owner.Actions[ActionName.kSetAutoLock].AddParameter<bool>(ParameterName.kState);
				owner.Actions[ActionName.kSetAutoLock].AddReturn<LockErrorCode>();
				owner.Actions[ActionName.kSetAutoLock].Create();
				owner.Actions[ActionName.kSetAutoLock].onExecuted += SetAutoLock;

				owner.Actions[ActionName.kSetAutoLockTime] = new SOLNOTECAction(owner, ActionName.kSetAutoLockTime);
				// Binds the parameter to the kAutolockTime range property and preloads it from
				// kAutolockTimePreset.
				owner.Actions[ActionName.kSetAutoLockTime].AddParameter<long>(ParameterName.kAutolockTime, PropertyName.kAutolockTime, preload: ParameterName.kAutolockTimePreset);
				owner.Actions[ActionName.kSetAutoLockTime].AddReturn<LockErrorCode>();
				owner.Actions[ActionName.kSetAutoLockTime].Create();
				owner.Actions[ActionName.kSetAutoLockTime].onExecuted += SetAutoLockTime;
			}

			if (device.hasPrivacyMode)
			{
				owner.Actions[ActionName.kSetPrivacyMode] = new SOLNOTECAction(owner, ActionName.kSetPrivacyMode);
				owner.Actions[ActionName.kSetPrivacyMode].AddParameter<bool>(ParameterName.kState);
				owner.Actions[ActionName.kSetPrivacyMode].AddReturn<LockErrorCode>();
				owner.Actions[ActionName.kSetPrivacyMode].Create();
				owner.Actions[ActionName.kSetPrivacyMode].onExecuted += SetPrivacyMode;
			}

			if (device.hasPinCodes)
			{
				owner.Actions[ActionName.kSetPinCodesUser] = new SOLNOTECAction(owner, ActionName.kSetPinCodesUser);
				owner.Actions[ActionName.kSetPinCodesUser].AddParameter<long>(ParameterName.kUserID, PropertyName.kPinCodesUserID);
				owner.Actions[ActionName.kSetPinCodesUser].AddReturn<LockErrorCode>();
				owner.Actions[ActionName.kSetPinCodesUser].Create();
				owner.Actions[ActionName.kSetPinCodesUser].onExecuted += SetPinCodeUser;
			}

			if (device.hasVolume)
			{
				owner.Actions[ActionName.kSetVolume] = new SOLNOTECAction(owner, ActionName.kSetVolume);
				owner.Actions[ActionName.kSetVolume].AddParameter<long>(ParameterName.kVolume, PropertyName.kVolume);
				owner.Actions[ActionName.kSetVolume].AddReturn<LockErrorCode>();
				owner.Actions[ActionName.kSetVolume].Create();
				owner.Actions[ActionName.kSetVolume].onExecuted += SetVolume;
			}
		}

		/// <summary>
		/// Writes the flag to the device first, then derives kLockState from it. It only sets
		/// Locked or Unlocked, never the transitional or jammed states.
		/// </summary>
		private void setState(bool state)
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Set State On {device.isOn} Moving {device.isMoving} State {state} Licensed {owner.isLicensed}");

			device.isOn = state;
			((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value = device.isOn ? LockState.Locked : LockState.Unlocked;

			onConsole?.Invoke($" SOLNOTEC Device On {device.isOn} Lock State {((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value}");
		}

		/// <summary>
		/// Each event is removed before it is recreated, so running this again replaces entries
		/// rather than duplicating them. User events are keyed by user.id and labelled with
		/// user.name.
		/// </summary>
		public void establishEvents()
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Add Events {owner} {device.users.Count}");

			if (device.hasDoorbell)
			{
				SOLNOTECEvent.Remove(owner, EventName.kDoorbell);
				owner.Events[EventName.kDoorbell] = new SOLNOTECEvent(owner, EventName.kDoorbell, "Doorbell", true);
			}

			if (device.hasOverride)
			{
				SOLNOTECEvent.Remove(owner, EventName.kOverride);
				owner.Events[EventName.kOverride] = new SOLNOTECEvent(owner, EventName.kOverride, "Override", true);
			}

			foreach (var user in device.users)
			{
				SOLNOTECEvent.Remove(owner, user.id);
				owner.Events[user.id] = new SOLNOTECEvent(owner, user.id, user.name, true);
			}
		}

		public void handleInitialization()
		{
			try
			{
				onConsole?.Invoke($"SOLNOTEC Device {device.Name} Handle Initialization");

				// Calls the owner's startPolling, not this class's private one, so isPollStable is
				// untouched here.
				owner.startPolling();
			}
			catch (Exception e)
			{
				onException?.Invoke($"SOLNOTEC Device {device.Name} Handle Initialization", e);
			}
		}

		/// <summary>
		/// Only logs inside its try block. It reads no device state and sets no property.
		/// </summary>
		public void update()
		{
			try
			{
				onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Poll Update {device.isOn}");
			}
			catch (Exception e)
			{
				onException?.Invoke($"SOLNOTEC Device {device.Name} Exception While Updating", e);
			}
		}

		/// <summary>
		/// Does nothing while the owner is unlicensed. Otherwise the checks run in order:
		/// availability, then jammed, then moving, then settled. Example: when moving with isOn
		/// true, the state becomes Locking and polling continues. Once isMoving clears with isOn
		/// still true, the state becomes Locked and stopPolling(true) runs.
		/// </summary>
		public void Update()
		{
			onConsole?.Invoke($"{Debug.doubleLine}\n SOLNOTEC Device {device.Name} Property Update\n Name {device.Name} Licensed {owner.isLicensed} On {device.isOn} Moving {device.isMoving} Available {device.isAvailable} Jammed {device.isJammed}");

			if (!owner.isLicensed) return;

			try
			{
				((SOLNOTECProperty<bool>)owner.Properties[PropertyName.kSDKIsLicensed]).Value = device.isAvailable;
				// kSDKIsLicensed is set from availability before this return, so an unavailable
				// device still shows up through that property.
				if (!device.isAvailable) return;

				// A jam returns before stopPolling, so the command flag stays set and polling
				// carries on.
				if (device.isJammed) { ((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value = LockState.Jammed; return; }
				if (device.isMoving) { if (device.isOn) { ((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value = LockState.Locking; } else { ((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value = LockState.Unlocking; } }
				else
				if (device.isOn) { ((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value = LockState.Locked; stopPolling(true); }
				else { ((SOLNOTECProperty<LockState>)owner.Properties[PropertyName.kLockState]).Value = LockState.Unlocked; stopPolling(false);}
			}
			catch (Exception e)
			{
				onException?.Invoke($"SOLNOTEC Device {device.Name} Exception While Updating Properties", e);
			}
		}

		/// <summary>
		/// Sets the return code to None before calling the device, then starts polling so Update
		/// can follow the lock through Locking to Locked.
		/// </summary>
		private void Lock(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Lock Executed");
			owner.Actions[ActionName.kLock].returnedValue = LockErrorCode.None;
			device.setLock();
			startPolling();
		}

		private void Unlock(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Unlock Executed");
			owner.Actions[ActionName.kUnlock].returnedValue = LockErrorCode.None;
			device.setUnlock();
			startPolling();
		}

		/// <summary>
		/// Stores the requested value on the property and returns None. The device object is not
		/// called here, and the setters below work the same way.
		/// </summary>
		private void SetAutoLock(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Set Autolock Executed");
			var param = SOLNOTECAction.getBool(parameters, ParameterName.kState);
			((SOLNOTECProperty<bool>)owner.Properties[PropertyName.kAutolock]).Value = param;
			owner.Actions[ActionName.kSetAutoLock].returnedValue = LockErrorCode.None;
		}

		private void SetAutoLockTime(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Set Autolock Time Executed");
			// The value is read as a long and stored as given. Nothing here clamps it to the (0,
			// 10, 1) range.
			var param = SOLNOTECAction.getLong(parameters, ParameterName.kAutolockTime);
			((SOLNOTECProperty<long>)owner.Properties[PropertyName.kAutolockTimeSetting]).Value = param;
			owner.Actions[ActionName.kSetAutoLockTime].returnedValue = LockErrorCode.None;
		}

		private void SetPrivacyMode(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Set Privacy Mode Executed");
			var param = SOLNOTECAction.getBool(parameters, ParameterName.kState);
			((SOLNOTECProperty<bool>)owner.Properties[PropertyName.kPrivacyMode]).Value = param;
			owner.Actions[ActionName.kSetPrivacyMode].returnedValue = LockErrorCode.None;
		}

		private void SetPinCodeUser(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Set Pin Code User Executed");
			var param = SOLNOTECAction.getLong(parameters, ParameterName.kUserID);
			((SOLNOTECProperty<long>)owner.Properties[PropertyName.kPinCodesUserIDSetting]).Value = param;
			owner.Actions[ActionName.kSetPinCodesUser].returnedValue = LockErrorCode.None;
		}

		private void SetVolume(string action, IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke($"SOLNOTEC Device {device.Name} Set Volume Executed");
			var param = SOLNOTECAction.getLong(parameters, ParameterName.kVolume);
			((SOLNOTECProperty<long>)owner.Properties[PropertyName.kVolumeSetting]).Value = param;
			owner.Actions[ActionName.kSetVolume].returnedValue = LockErrorCode.None;
		}

	}
}
