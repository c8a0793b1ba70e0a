/*
 * Exposes a SOLNOTECLightDevice as a light entity on an ICPLLCOwner. Link registers properties and
 * actions according to the device's isDimmable, isCCT and isColor flags, raises the entity's
 * definition-changed event, pushes the current device state through Update and then starts
 * polling. Action handlers check licensing, optionally start a ramp transition, write the new
 * values to the device and then refresh the reported status properties. Ramp transitions are
 * tracked by per-property timers in _timers, while one shared _timer repeats step changes during
 * press-and-hold on devices without their own continuous ramp. _hwLevel and _hwTemp cache the last
 * values read from the device and are the base for each step and the starting point of each ramp.
 */
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceLight : ICPLLCDevice
    {
        /// <summary>
        /// Backing value for Variant; Link copies it into ATTR_LTYP once, so a later change to
        /// Variant does not reach that property unless Link runs again.
        /// </summary>
        private LightTypeVariant _variant;
        public LightTypeVariant Variant
        {
            get
            {
                return _variant;
            }
            set
            {
                _variant = value;
            }
        }

        /// <summary>
        /// Stored console callback; the getter below decides whether callers get to see it.
        /// </summary>
        private Action<string> _onConsole;
        public Action<string> onConsole
        {
            get
            {
                // When an owner exists but is not testing, this returns null, so every
                // onConsole?.Invoke in the class does nothing. With no owner, the left side is
                // null and ?? true makes the test false, so the stored callback is returned.
                if (!(_owner?.isTesting ?? true)) return null;
                return _onConsole;
            }
            set
            {
                _onConsole = value;
            }
        }

        /// <summary>
        /// Raised by updateIntensity with device.I after every intensity refresh, including
        /// refreshes made while the device is off.
        /// </summary>
        public Action<double> onIntensityChanged;
        public Action<string, Exception> onException;
        /// <summary>
        /// Raised by setState with the requested state after the device call and any intensity
        /// refresh succeed; it is not raised when a license check returns early.
        /// </summary>
        public Action<bool> onStateChanged;

        /// <summary>
        /// The driven hardware object; all values written by the action handlers go through it, and
        /// all status refreshes read from it.
        /// </summary>
        private SOLNOTECLightDevice _device;
        internal SOLNOTECLightDevice device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
            }
        }

        /// <summary>
        /// Owning driver that holds the Properties and Actions dictionaries, the license flags, the
        /// Entity and the polling control used throughout.
        /// </summary>
        private ICPLLCOwner _owner;
        internal ICPLLCOwner owner
        {
            get
            {
                return _owner;
            }
            set
            {
                _owner = value;
            }
        }

        /// <summary>
        /// Ramp timers keyed by property name, so each LevelTransition property has at most one
        /// ramp running; every access is locked because ramp callbacks run on timer threads.
        /// </summary>
        private readonly Dictionary<string, SOLNOTECTimer> _timers = new Dictionary<string, SOLNOTECTimer>();
        /// <summary>
        /// Shared press-and-hold repeat timer; all four hold handlers dispose it before replacing
        /// it, so starting a hold of any kind cancels the previous one.
        /// </summary>
        private SOLNOTECTimer _timer;

        public CPLLCSDKDeviceLight(ICPLLCOwner owner, SOLNOTECLightDevice device)
        {
            this.owner = owner;
            this.device = device;
            // Settings may be null, in which case hasUi is left alone.
            if (owner.Settings != null) owner.Settings.hasUi = false;
        }

        /// <summary>
        /// Builds the entity definition in order: base attributes, on/off, then capability-specific
        /// parts, then the definition-changed event, then the state push and polling. Any exception
        /// stops the remaining steps and goes to onException instead of propagating.
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: Link -- {device.Name} - " +
                $"isTunable: {device.isDimmable}, isColorable: {device.isColor}, isCCTtable: {device.isCCT}");
            try
            {
                // ATTR_LICENSED starts as a copy of owner.isLicensed; licenseStateChanged keeps it
                // current afterwards, and several handlers check it as well as owner.isLicensed.
                owner.Properties["ATTR_LICENSED"] = new SOLNOTECProperty<bool>(owner, "ATTR_LICENSED") { Value = owner.isLicensed };
                owner.Properties["ATTR_AVAIL"] = new SOLNOTECProperty<bool>(owner, "ATTR_AVAIL") { Value = true };
                owner.Properties["ATTR_LTYP"] = new SOLNOTECProperty<LightTypeVariant>(owner, "ATTR_LTYP") { Value = Variant };
                // Always registered, so STATUS_ON and the ON/OFF actions exist for every device,
                // even a switched-only one.
                establishOn();

                // Each establish step creates only the properties and actions for one capability;
                // a device with several flags gets the union of them.
                if (device.isDimmable) establishTune();
                if (device.isCCT) establishTemp();
                if (device.isColor) establishColor();
                // STATUS_TUNINGMODE is created here, before establishCommonTuningModes, because
                // updateHue, updateSaturation and updateTemperature write to it.
                if (device.isCCT || device.isColor) {
                    // Created without an initial value; the first hue, saturation or temperature
                    // refresh sets it to Color or White.
                    owner.Properties["STATUS_TUNINGMODE"] = new SOLNOTECProperty<LightTunableTuningMode>(owner, "STATUS_TUNINGMODE");
                    establishCommonTuningModes();
                }
                (owner.Entity as BaseDriverEntity).RaiseDefinitionChangedEvent();

                // Runs after RaiseDefinitionChangedEvent so the pushed values land on properties
                // that are already part of the published definition.
                Update();

                owner.startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} failed to complete linkage messages -- likely improper method signature to property", ex);
            }
        }

        /// <summary>
        /// Updates the cached license flag that setState, TUNE_TUNE and UPDATE_TUNECOLOR check
        /// before acting; it assumes Link has already created ATTR_LICENSED.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            (owner.Properties["ATTR_LICENSED"] as SOLNOTECProperty<bool>).Value = state;
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} Disable retrieve attributes");
        }

        /// <summary>
        /// Stops polling first so no poll-driven update starts while the timers are being torn
        /// down, then releases the hold timer and all ramp timers.
        /// </summary>
        public void Dispose()
        {
            owner.stopPolling();
            _timer?.Dispose();
            // The same lock as startRamp and endRamp, so a ramp callback cannot add or remove an
            // entry while the loop runs.
            lock (_timers)
            {
                foreach (SOLNOTECTimer timer in _timers.Values)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }
        }

        /// <summary>
        /// Publishes a LevelTransition on the given property and arms a timer that clears it after
        /// rate elapses. startingValue is passed by the callers before they overwrite the cached
        /// value, so it carries the pre-change level, hue, saturation or temperature.
        /// </summary>
        private void startRamp(string property, double value, long? rate, double? startingValue)
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: startRamp -- {device.Name} - prop: {property}, value: {value}, rate: {SOLNOTECAction.getLongDisplay(rate)}");
            // Unknown property names are ignored, so callers can pass a transition property that
            // was never registered for this device's capabilities.
            if (!owner.Properties.ContainsKey(property)) return;

            // Any earlier ramp on this property is cancelled and its transition cleared before a
            // new one starts, even when no new ramp follows.
            endRamp(property);

            // A null rate makes the lifted comparison false, so both null and rate <= 0 (for
            // example rate 0) leave the property cleared with no timer, which means the change is
            // instant.
            if (!(rate > 0)) return;

            (owner.Properties[property] as SOLNOTECProperty<LevelTransition>).Value = new LevelTransition(value, rate.Value, startingValue);

            // A new timer replaces any entry under this key; endRamp above has already disposed
            // the previous one.
            lock (_timers)
            {
                // The timer is built with rate.Value, and its callback calls endRamp, which
                // disposes the timer and sets the transition back to null.
                _timers[property] = new SOLNOTECTimer((sender, args) =>
                {
                    onConsole?.Invoke($"{device.Name} Ramp COMPLETE : prop: {property}");
                    endRamp(property);
                }, rate.Value, false, true);
            }
        }

        /// <summary>
        /// Called both to cancel a ramp before a new one starts and from the timer when a ramp
        /// completes.
        /// </summary>
        private void endRamp(string property)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} endRamp -- prop: {property}");
            lock (_timers)
            {
                SOLNOTECTimer timer;
                // The timer is disposed and removed under the lock, so a second call for the same
                // property finds nothing and only checks the property value.
                if (_timers.TryGetValue(property, out timer))
                {
                    timer.Dispose();
                    _timers.Remove(property);
                }
            }
            // No key check here; every caller reaches this point only with a property that
            // startRamp found in owner.Properties.
            var value = owner.Properties[property];
            // The value is only written when it is non-null, so repeated calls do not produce
            // repeated null writes on the property.
            if ((value as SOLNOTECProperty<LevelTransition>).Value != null) (value as SOLNOTECProperty<LevelTransition>).Value = null;
        }

        /// <summary>
        /// Builds a relative-range descriptor whose step is one device unit of the given scale.
        /// </summary>
        private static DriverEntityValueRelativeRange establishDriverEntityValueRelativeRange(SOLNOTECScale scale)
        {
            var span = scale.deviceMax - scale.deviceMin;
            // For example, deviceMin 0 and deviceMax 360 give span 360 and a step of 1/360 (about
            // 0.00278); a zero or negative span falls back to 0.01.
            return new DriverEntityValueRelativeRange(span > 0 ? 1 / span : .01);
        }

        /// <summary>
        /// Adds polling configuration only for devices that report hasPolling; otherwise nothing is
        /// added and func is never passed to endExtension.
        /// </summary>
        public void establishAttributes(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                if (!device.hasPolling) return;
                onConsole?.Invoke($"{TraceGuid.id} - LIGHT: establishAttributes -- {device.Name} - testing: {owner.isTesting}, Model: {device.Model}, ID: {device.ID}, owner: {owner}");

                // beginExtension and endExtension enclose the configuration steps; endExtension
                // receives func, so the steps added in between must come first.
                owner.beginExtension(false, false);

                // Step text passed to the owner's configuration as it stands; addPolling then adds
                // this device's polling entries.
                owner.Configuration.addStep("_x.signal = signal;");
                owner.Configuration.addPolling(device);

                owner.endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} failed to establish attributes", ex);
            }
        }

        /// <summary>
        /// No device-specific actions are added here; every action is created during Link.
        /// </summary>
        public void establishActions()
        {
        }

        public void establishEvents()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: establishEvents -- name: {device.Name}, testing: {owner}");
        }

        /// <summary>
        /// Starts owner polling again; Link also starts it, so this relies on repeated startPolling
        /// calls being accepted by the owner.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} successfully handling initialization messages");
                owner.startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} successfully handling initialization messages", ex);
            }
        }

        /// <summary>
        /// Only logs the device's isOn value; the status properties are refreshed by Update.
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke($"{TraceGuid.id} - LIGHT: update -- {device.Name} - isOn: {device.isOn}");
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} failed to update", ex);
            }
        }

        /// <summary>
        /// Copies device state into the entity properties according to LightCategory, inside one
        /// batched change so listeners receive the whole refresh together. Unlicensed owners get no
        /// refresh at all, not even availability.
        /// </summary>
        public void Update()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: Update -- {device.Name} - LightCategory: {device.LightCategory}, I: {device.I}, islicensed: {owner.isLicensed}, isOn: {device.isOn}, Mode: {device.Mode}, isAvailable: {device.isAvailable}");
            if (!owner.isLicensed) return;
            try
            {
                // Disposing the batch through using also closes it on the early return for an
                // unavailable device and when an exception is thrown.
                using ((owner.Entity as BaseDriverEntity).PropertyChangeTracker.StartBatchedUpdate())
                {
                    (owner.Properties["ATTR_AVAIL"] as SOLNOTECProperty<bool>).Value = device.isAvailable;
                    // ATTR_AVAIL is written first so that an unavailable device still reports
                    // unavailability while its other status values keep their last values.
                    if (!device.isAvailable) return;
                    // A switched light only reports STATUS_ON; the other categories report through
                    // the update helpers, which also set STATUS_ON.
                    switch (device.LightCategory)
                    {
                        case SOLNOTECLightCat.switched:
                            (owner.Properties["STATUS_ON"] as SOLNOTECProperty<bool>).Value = device.isOn;
                            break;
                        case SOLNOTECLightCat.dimmable:
                            updateIntensity();
                            break;
                        case SOLNOTECLightCat.dimmableTunable:
                            updateIntensity();
                            updateTemperature();
                            break;
                        case SOLNOTECLightCat.colorHSV:
                            updateIntensity();
                            updateHue();
                            updateSaturation();
                            break;
                        // A light that supports both color and white uses its current Mode to
                        // decide which values to refresh; a Mode other than cct or hsv leaves
                        // everything except availability unchanged.
                        case SOLNOTECLightCat.colorHSVTunable:
                            switch (device.Mode)
                            {
                                case SOLNOTECLightMode.cct:
                                    updateIntensity();
                                    updateTemperature();
                                    break;
                                case SOLNOTECLightMode.hsv:
                                    updateIntensity();
                                    updateHue();
                                    updateSaturation();
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} failed to update", ex);
            }
        }

        /// <summary>
        /// Builds the combined TUNE_COLOR_LIGHT action whose parameters depend on the capabilities;
        /// every parameter is added before Create, and the handler is attached after.
        /// </summary>
        private void establishCommonTuningModes()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} establishCommonTuningModes");
            owner.Actions["TUNE_COLOR_LIGHT"] = new SOLNOTECAction(owner,"TUNE_COLOR_LIGHT");
            // Hue and saturation parameters are bound to the ranges that establishColor registers,
            // so they are only added for color devices.
            if (device.isColor)
            {
                owner.Actions["TUNE_COLOR_LIGHT"].AddParameter<double>(Definitions.Action.ATTR_HUE, null, attr_HUE, null, true, true);
                owner.Actions["TUNE_COLOR_LIGHT"].AddParameter<double>(Definitions.Action.ATTR_SAT, null, attr_SAT, null, true, true);
            }
            // Intensity and ramp rate are always offered; UPDATE_TUNECOLOR treats every parameter
            // as optional and reads each one as nullable.
            owner.Actions["TUNE_COLOR_LIGHT"].AddParameter<double>(Definitions.Action.ATTR_INT, null, attr_INT, null, true, true);
            // Temperature is bound to the ATTR_TEMP range with kelvin units, which establishTemp
            // registers for CCT devices.
            if (device.isCCT) owner.Actions["TUNE_COLOR_LIGHT"].AddParameter<long>(Definitions.Action.ATTR_TEMP, ATTR_TEMP, null, null, true,true, UNITS_KELVIN);
            owner.Actions["TUNE_COLOR_LIGHT"].AddParameter<long>(Definitions.Action.ATTR_RAMPRATE, null, null, null, true, true, UNITS_MS);
            owner.Actions["TUNE_COLOR_LIGHT"].Create();
            // Executions go to UPDATE_TUNECOLOR.
            owner.Actions["TUNE_COLOR_LIGHT"].onExecuted += UPDATE_TUNECOLOR;
        }

        /// <summary>
        /// Registers hue and saturation ranges, their status properties and transition properties,
        /// and the single-value MIX_COLOR and TUNE_COLOR actions.
        /// </summary>
        private void establishColor()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} establishMixedColor");
            // Step sizes come from the device's HScale and SScale through
            // establishDriverEntityValueRelativeRange.
            owner.Properties[attr_HUE] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(owner, attr_HUE) { Value = establishDriverEntityValueRelativeRange(device.HScale) };
            owner.Properties[attr_SAT] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(owner, attr_SAT) { Value = establishDriverEntityValueRelativeRange(device.SScale) };
            // The status properties reference the range properties by name, so the range entries
            // must exist before these are created.
            owner.Properties["STATUS_SAT"] = new SOLNOTECProperty<double>(owner, "STATUS_SAT", null, null, null, null, false, true, false, null, attr_SAT);
            owner.Properties["STATUS_HUE"] = new SOLNOTECProperty<double>(owner, "STATUS_HUE", null, null, null, null, false, true, false, null, attr_HUE);
            owner.Properties["ATTR_LT_HUE"] = new SOLNOTECProperty<LevelTransition>(owner, "ATTR_LT_HUE");
            // Saturation ramps use ATTR_LT_COLOR (see MIX_COLOR and UPDATE_TUNECOLOR), while hue
            // ramps use ATTR_LT_HUE.
            owner.Properties["ATTR_LT_COLOR"] = new SOLNOTECProperty<LevelTransition>(owner, "ATTR_LT_COLOR");

            owner.Actions["MIX_COLOR"] = new SOLNOTECAction(owner, "MIX_COLOR");
            // MIX_COLOR's level parameter is bound to the saturation range, and its handler writes
            // to saturation.
            owner.Actions["MIX_COLOR"].AddParameter<double>(ATTR_LEVEL, null, attr_SAT, null, false, false);
            owner.Actions["MIX_COLOR"].AddParameter<long>(Definitions.Action.ATTR_RAMPRATE, null, null, null, true, true, UNITS_MS);
            owner.Actions["MIX_COLOR"].Create();
            owner.Actions["MIX_COLOR"].onExecuted += MIX_COLOR;

            owner.Actions["TUNE_COLOR"] = new SOLNOTECAction(owner, "TUNE_COLOR");
            // TUNE_COLOR's level parameter is bound to the hue range, and its handler writes to
            // hue.
            owner.Actions["TUNE_COLOR"].AddParameter<double>(ATTR_LEVEL, null, attr_HUE, null, false, false);
            owner.Actions["TUNE_COLOR"].AddParameter<long>(Definitions.Action.ATTR_RAMPRATE, null, null, null, true, true, UNITS_MS);
            owner.Actions["TUNE_COLOR"].Create();
            owner.Actions["TUNE_COLOR"].onExecuted += TUNE_COLOR;
        }

        /// <summary>
        /// Registers the intensity range, the ATTR_TUNE value that reports it, a ramp transition
        /// property and three actions: set level, step up and step down.
        /// </summary>
        private void establishTune()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} establishTune");
            // A fixed step of 0.01 matches the 0.01 increments used by RUNUPDOWN, RUNDOWNUP,
            // RAMPUP and RAMPDOWN.
            owner.Properties[attr_INT] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(owner, attr_INT) { Value = new DriverEntityValueRelativeRange(0.01) };
            // ATTR_TUNE reports intensity through updateIntensity, which writes 0 while the device
            // is off.
            owner.Properties["ATTR_TUNE"] = new SOLNOTECProperty<double>(owner, "ATTR_TUNE", null, null, null, null, false, true, false, null, attr_INT);
            owner.Properties["ATTR_LT_TUNE"] = new SOLNOTECProperty<LevelTransition>(owner, "ATTR_LT_TUNE");
            // TUNE_UP sets an absolute level with an optional ramp rate and is handled by
            // TUNE_TUNE.
            owner.Actions["TUNE_UP"] = new SOLNOTECAction(owner, "TUNE_UP");
            owner.Actions["TUNE_UP"].AddParameter<double>(ATTR_LEVEL, null, attr_INT, null, false, false);
            owner.Actions["TUNE_UP"].AddParameter<long>(Definitions.Action.ATTR_RAMPRATE, null, null, null, true, true, UNITS_MS);
            owner.Actions["TUNE_UP"].Create();
            owner.Actions["TUNE_UP"].onExecuted += TUNE_TUNE;
            // The run actions take a CommandFunction whose start, held and finish values drive
            // single steps, continuous ramping and stopping in RUNUPDOWN and RUNDOWNUP.
            owner.Actions[ACTION_RUNUPDOWN] = new SOLNOTECAction(owner, ACTION_RUNUPDOWN);
            owner.Actions[ACTION_RUNUPDOWN].AddEnumParameter<CommandFunction>(ATTR_CDFUNC, ATTR_CDFUNC);
            owner.Actions[ACTION_RUNUPDOWN].Create();
            owner.Actions[ACTION_RUNUPDOWN].onExecuted += RUNUPDOWN;
            owner.Actions[ACTION_RUNDOWNUP] = new SOLNOTECAction(owner, ACTION_RUNDOWNUP);
            owner.Actions[ACTION_RUNDOWNUP].AddEnumParameter<CommandFunction>(ATTR_CDFUNC, ATTR_CDFUNC);
            owner.Actions[ACTION_RUNDOWNUP].Create();
            owner.Actions[ACTION_RUNDOWNUP].onExecuted += RUNDOWNUP;
        }

        /// <summary>
        /// Last device.I seen by updateIntensity; it is used as the base for step changes and as
        /// the starting point of intensity ramps.
        /// </summary>
        private double _hwLevel;
        /// <summary>
        /// Publishes the device's intensity and on state, caches device.I in _hwLevel and notifies
        /// onIntensityChanged. It assumes establishTune has created ATTR_TUNE.
        /// </summary>
        public void updateIntensity()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: updateIntensity -- {device.Name} - I: {device.I}, isLicensed: {owner.isLicensed}, isOn: {device.isOn}");
            // While the device is off, ATTR_TUNE reports 0 rather than the stored device.I.
            if (device.isOn)
            {
                (owner.Properties["ATTR_TUNE"] as SOLNOTECProperty<double>).Value = device.I;
            }
            else (owner.Properties["ATTR_TUNE"] as SOLNOTECProperty<double>).Value = 0;
            (owner.Properties["STATUS_ON"] as SOLNOTECProperty<bool>).Value = device.isOn && device.I > 0;
            // Cached even while off, so a step up from an off device starts from the stored
            // device.I rather than from 0.
            _hwLevel = device.I;
            // Listeners get device.I, which can differ from the ATTR_TUNE value written above
            // while the device is off.
            onIntensityChanged?.Invoke(device.I);
        }

        /// <summary>
        /// Sends an intensity change; the order matters because startRamp must read the old
        /// _hwLevel before updateIntensity overwrites it.
        /// </summary>
        private void setIntensity(double level, long? ramprate)
        {
            try
            {
                onConsole?.Invoke($"{TraceGuid.id} - LIGHT: TUNE_UP -- {device.Name} - attr_LEVEL: {SOLNOTECAction.getDoubleDisplay(level)}, attr_RAMPRATE: {SOLNOTECAction.getLongDisplay(ramprate)}, islicensed: {owner.isLicensed}");
                // For example, going from _hwLevel 0.2 to a level of 0.8 with ramprate 2000
                // publishes a transition from 0.2 to 0.8 and clears it when the timer fires.
                startRamp("ATTR_LT_TUNE", level, ramprate, _hwLevel);
                // device.TT receives the ramp rate, or 0 when none is given, before setI runs.
                device.I = level;
                device.TT = ramprate ?? 0;
                device.setI();
                // The status is refreshed from device state after the write, which also moves
                // _hwLevel to the new level.
                updateIntensity();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLight: errored out on TUNE_UP", ex);
            }
        }

        /// <summary>
        /// Creates STATUS_ON and attaches the ON and OFF handlers to the actions returned by
        /// SOLNOTECAction.UI for the on and off subcategories.
        /// </summary>
        private void establishOn()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} establishOn");
            owner.Properties["STATUS_ON"] = new SOLNOTECProperty<bool>(owner, "STATUS_ON");
            SOLNOTECAction.UI(owner, ACTIONLIGHTSUBCAT_ON).onExecuted += ON;
            SOLNOTECAction.UI(owner, ACTIONLIGHTSUBCAT_OFF).onExecuted += OFF;
        }

        /// <summary>
        /// Switches the light on or off. STATUS_ON is set to the requested value before the device
        /// call, so an exception from setOn or setOff leaves the reported state already changed.
        /// </summary>
        private void setState(bool v)
        {
            try
            {
                onConsole?.Invoke($"{TraceGuid.id} - LIGHT: STATE -- {device.Name} - prop: STATUS_ON, isOn: {device.isOn}, v: {v}, isLicensed: {owner.isLicensed}");
                if (!(owner.Properties["ATTR_LICENSED"] as SOLNOTECProperty<bool>).Value) return; //V3.3.33 - bypass if not in license
                // Both the cached ATTR_LICENSED flag and the owner's live flag must be true.
                if (!owner.isLicensed) return;
                (owner.Properties["STATUS_ON"] as SOLNOTECProperty<bool>).Value = v;
                // Zeroing device.TT before the call, so on and off are not sent with a ramp rate
                // left from an earlier change.
                device.TT = 0;
                if (v)
                {
                    device.setOn();
                }
                else device.setOff();
                // Dimmable lights also refresh ATTR_TUNE, which drops to 0 when switched off and
                // returns to device.I when switched on.
                if (device.isDimmable) updateIntensity();
                onStateChanged?.Invoke(v);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} errored out on on", ex);
            }
        }

        /// <summary>
        /// Raise handler for press-and-hold; the CommandFunction value arrives as text and is
        /// compared with the FB_ constants of CPLLCSDKBase, and other values are ignored.
        /// </summary>
        private void RUNUPDOWN(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            if (!owner.isLicensed) return;
            // Reading response[ATTR_CDFUNC] throws if the key is missing; there is no try/catch in
            // this handler.
            switch (response[ATTR_CDFUNC].ToString())
            {
                // A press raises one 0.01 step from _hwLevel, capped at 1: 0.995 becomes 1 rather
                // than 1.005.
                case CPLLCSDKBase.FB_START:
                    setIntensity(Math.Min(1, _hwLevel + .01), null);
                    break;
                case CPLLCSDKBase.FB_HELD:
                    // Devices with native intensity ramping do the hold themselves; otherwise a
                    // repeating timer drives RAMPUP.
                    if (device.hasIntRamp) device.setIntUp();
                    else
                    { //device doesn't have continuous ramp, we need to react
                        // Any running hold timer is released first, so only one hold repeats at a
                        // time.
                        _timer?.Dispose();
                        // Built with 250 and two flags; each onTimedout raises the level by one
                        // step through RAMPUP.
                        _timer = new SOLNOTECTimer(250, true, true);
                        _timer.onTimedout += RAMPUP;
                    }
                    break;
                // Release stops the native ramp or disposes the hold timer, whichever the held
                // case started.
                case CPLLCSDKBase.FB_FINISH:
                    if (device.hasIntRamp) device.setIntStop();
                    else _timer?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// One repeat of a held raise: 0.5 becomes 0.51. At 1 or above it sends nothing, so the
        /// timer keeps firing without effect until release.
        /// </summary>
        private void RAMPUP()
        {
            if (_hwLevel >= 1)
                return; //already at max
            setIntensity(Math.Min(1, _hwLevel + .01), null);
        }

        /// <summary>
        /// Lower handler mirroring RUNUPDOWN: steps of 0.01 toward 0, native setIntDown when
        /// available, otherwise the shared hold timer with RAMPDOWN.
        /// </summary>
        private void RUNDOWNUP(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            if (!owner.isLicensed) return;
            switch (response[ATTR_CDFUNC].ToString())
            {
                // One 0.01 step down from _hwLevel, floored at 0: 0.005 becomes 0.
                case CPLLCSDKBase.FB_START:
                    setIntensity(Math.Max(0, _hwLevel - .01), null);
                    break;
                // Sharing _timer with the raise handler means a held lower replaces any held raise
                // still running.
                case CPLLCSDKBase.FB_HELD:
                    if (device.hasIntRamp) device.setIntDown();
                    else
                    { //device doesn't have continuous ramp, we need to react
                        _timer?.Dispose();
                        _timer = new SOLNOTECTimer(250, true, true);
                        _timer.onTimedout += RAMPDOWN;
                    }
                    break;
                case CPLLCSDKBase.FB_FINISH:
                    if (device.hasIntRamp) device.setIntStop();
                    else _timer?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// One repeat of a held lower; at 0 or below nothing is sent.
        /// </summary>
        private void RAMPDOWN()
        {
            if (_hwLevel <= 0)
                return; //already at 0
            setIntensity(Math.Max(0, _hwLevel - .01), null);
        }

        /// <summary>
        /// Handlers for the on and off UI actions; the response content is not read.
        /// </summary>
        private void ON(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            setState(true);
        }

        private void OFF(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            setState(false);
        }

        /// <summary>
        /// Handles TUNE_UP: reads the required level and optional ramp rate and passes them to
        /// setIntensity.
        /// </summary>
        private void TUNE_TUNE(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            try
            {
                // Both the cached ATTR_LICENSED flag and owner.isLicensed are required here as
                // well.
                if (!(owner.Properties["ATTR_LICENSED"] as SOLNOTECProperty<bool>).Value || !owner.isLicensed) return;
                // Level is read with getDouble, while the ramp rate is nullable; a null rate makes
                // the change instant in startRamp.
                double attr_LEVEL = SOLNOTECAction.getDouble(response, ATTR_LEVEL);
                long? attr_RAMPRATE = SOLNOTECAction.getLongNull(response, Definitions.Action.ATTR_RAMPRATE);
                setIntensity(attr_LEVEL, attr_RAMPRATE);
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLight: errored out on TUNE_TUNE", ex);
            }
        }

        /// <summary>
        /// Handles TUNE_COLOR_LIGHT, where any parameter may be absent. Intensity is applied when
        /// given; hue and saturation take priority over temperature, and with neither only setI is
        /// sent. All writes happen inside one batched property update.
        /// </summary>
        private void UPDATE_TUNECOLOR(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            try
            {
                // Every value is read as nullable so that an absent parameter keeps the device's
                // current value below.
                double? attr_HUE = SOLNOTECAction.getDoubleNull(response,Definitions.Action.ATTR_HUE);
                double? attr_SAT = SOLNOTECAction.getDoubleNull(response, Definitions.Action.ATTR_SAT);
                double? attr_INT = SOLNOTECAction.getDoubleNull(response, Definitions.Action.ATTR_INT);
                long? attr_TEMP = SOLNOTECAction.getLongNull(response, Definitions.Action.ATTR_TEMP);
                long? attr_RAMPRATE = SOLNOTECAction.getLongNull(response, Definitions.Action.ATTR_RAMPRATE);

                // The trace string is only built while testing, which is also the only time
                // onConsole is not null for an existing owner.
                if (owner.isTesting)
                {
                    var ctx = "{" +
                        Definitions.Action.ATTR_HUE + ": " + SOLNOTECAction.getDoubleDisplay(attr_HUE) + ", " +
                        Definitions.Action.ATTR_SAT + ": " + SOLNOTECAction.getDoubleDisplay(attr_SAT) + ", " +
                        Definitions.Action.ATTR_INT + ": " + SOLNOTECAction.getDoubleDisplay(attr_INT) + ", " +
                        Definitions.Action.ATTR_TEMP + ": " + SOLNOTECAction.getLongDisplay(attr_TEMP) + ", " +
                        Definitions.Action.ATTR_RAMPRATE + ": " + SOLNOTECAction.getLongDisplay(attr_RAMPRATE) + ", " +
                        string.Format("commissioned: {0}", owner.isLicensed);
                    onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} UPDATE_TUNECOLOR -- {ctx}" + "}");
                }

                if (!owner.isLicensed) return; //V3.3.33 - bypass if not in license
                if (!(owner.Properties["ATTR_LICENSED"] as SOLNOTECProperty<bool>).Value) return; //V3.3.33 - bypass if not in license
                // For example, a call with ramp rate 0 and intensity 0 while the device is off is
                // dropped completely; the same call while the device is on continues and sets
                // intensity 0.
                if (attr_RAMPRATE == 0 && attr_INT == 0 && !device.isOn) return; //V3.3.35 - this is a kick
                // Batching groups the status refreshes below so listeners see hue, saturation,
                // intensity and temperature change together.
                using ((owner.Entity as BaseDriverEntity).PropertyChangeTracker.StartBatchedUpdate())
                {
                    // Ramp rate is stored on device.TT before any device call in this branch; an
                    // absent rate becomes 0.
                    device.TT = attr_RAMPRATE ?? 0;
                    // When intensity is absent, device.I keeps its value, but setHSV, setTV or
                    // setI below are still sent.
                    device.I = attr_INT ?? device.I;
                    // The intensity ramp only starts when intensity was given; it runs from the
                    // old _hwLevel to the new device.I.
                    if (attr_INT != null) startRamp("ATTR_LT_TUNE", device.I, attr_RAMPRATE, _hwLevel);
                    // When hue or saturation is present, a given temperature is ignored, since the
                    // else-if branch is never reached.
                    if (attr_HUE != null || attr_SAT != null)
                    {
                        // Each ramp starts from device.H or device.S before they are overwritten,
                        // so the transitions carry the old values.
                        if (attr_HUE != null) startRamp("ATTR_LT_HUE", (double)attr_HUE, attr_RAMPRATE, device.H);
                        if (attr_SAT != null) startRamp("ATTR_LT_COLOR", (double)attr_SAT, attr_RAMPRATE, device.S);
                        // A missing hue or saturation keeps the device's current value, so
                        // changing only saturation still sends the current hue through setHSV.
                        device.H = attr_HUE ?? device.H;
                        device.S = attr_SAT ?? device.S;
                        // A single device call carries the combined values; the status refreshes
                        // follow and set the tuning mode to Color.
                        device.setHSV();
                        updateHue();
                        updateSaturation();
                        updateIntensity();
                    }
                    else if (attr_TEMP != null)
                    {
                        // Temperature ramps start from _hwTemp, the value seen by the last
                        // updateTemperature.
                        startRamp("ATTR_LT_TEMP", attr_TEMP.Value, attr_RAMPRATE, _hwTemp);
                        // The long value is narrowed to int for device.T; updateTemperature then
                        // sets the tuning mode to White.
                        device.T = (int)attr_TEMP;
                        device.setTV();
                        updateIntensity();
                        updateTemperature();
                    }
                    else
                    {
                        // Neither color nor temperature was given, so only the intensity (new or
                        // unchanged) is sent.
                        device.setI();
                        updateIntensity();
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} errored out on UPDATE_TUNECOLOR", ex);
            }
        }

        /// <summary>
        /// Handles MIX_COLOR: sets saturation from the level parameter with an optional ramp.
        /// </summary>
        private void MIX_COLOR(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            try
            {
                // Only owner.isLicensed is checked here, not the ATTR_LICENSED flag.
                if (!owner.isLicensed) return; //V3.3.33 - bypass if not in license
                double attr_S = SOLNOTECAction.getDouble(response, ATTR_LEVEL);
                long? attr_RAMPRATE = SOLNOTECAction.getLongNull(response, Definitions.Action.ATTR_RAMPRATE);
                onConsole?.Invoke($"{TraceGuid.id} - LIGHT: MIX_COLOR -- {device.Name} - ctx.attr_S: {SOLNOTECAction.getDoubleDisplay(attr_S)}, attr_RAMPRATE: {SOLNOTECAction.getLongDisplay(attr_RAMPRATE)}, islicensed: {owner.isLicensed}");
                // The saturation ramp goes on ATTR_LT_COLOR and starts from device.S before it is
                // replaced.
                startRamp("ATTR_LT_COLOR", attr_S, attr_RAMPRATE, device.S);
                device.S = attr_S;
                device.TT = attr_RAMPRATE ?? 0;
                // Status is published before setS is sent, so an exception from setS leaves
                // STATUS_SAT already showing the new value.
                updateSaturation();
                device.setS();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLight: errored out on MIX_COLOR", ex);
            }
        }

        /// <summary>
        /// Handles TUNE_COLOR: sets hue from the level parameter with an optional ramp, following
        /// the same order as MIX_COLOR.
        /// </summary>
        private void TUNE_COLOR(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            try
            {
                if (!owner.isLicensed) return;
                double attr_H = SOLNOTECAction.getDouble(response, ATTR_LEVEL);
                long? attr_RAMPRATE = SOLNOTECAction.getLongNull(response, Definitions.Action.ATTR_RAMPRATE);

                onConsole?.Invoke($"LIGHT: TUNE_COLOR -- {device.Name} - attr_H: {SOLNOTECAction.getDoubleDisplay(attr_H)}, attr_RAMPRATE: {SOLNOTECAction.getLongDisplay(attr_RAMPRATE)}, islicensed: {owner.isLicensed}");
                // The hue ramp starts from device.H before it is overwritten.
                startRamp("ATTR_LT_HUE", attr_H, attr_RAMPRATE, device.H);
                device.H = attr_H;
                device.TT = attr_RAMPRATE ?? 0;
                // STATUS_HUE and the tuning mode are updated before setH is sent to the device.
                updateHue();
                device.setH();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} errored out on TUNE_COLOR", ex);
            }
        }

        /// <summary>
        /// Reports hue only while the device is on, so an off light keeps its last hue; the tuning
        /// mode switches to Color either way.
        /// </summary>
        private void updateHue()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: updateHue -- {device.Name} - H: {device.H}, isOn: {device.isOn}, isLicensed: {owner.isLicensed}, isOn: {device.isOn}");
            if (device.isOn)
            {
                (owner.Properties["STATUS_HUE"] as SOLNOTECProperty<double>).Value = device.H;
            }
            (owner.Properties["STATUS_TUNINGMODE"] as SOLNOTECProperty<LightTunableTuningMode>).Value = LightTunableTuningMode.Color;
        }

        /// <summary>
        /// Same rule as updateHue, for saturation: STATUS_SAT changes only while on, and the tuning
        /// mode always becomes Color.
        /// </summary>
        private void updateSaturation()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: updateSaturation -- {device.Name} - S: {device.S}, isOn: {device.isOn}, isLicensed: {owner.isLicensed}, isOn: {device.isOn}");
            if (device.isOn)
            {
                (owner.Properties["STATUS_SAT"] as SOLNOTECProperty<double>).Value = device.S;
            }
            (owner.Properties["STATUS_TUNINGMODE"] as SOLNOTECProperty<LightTunableTuningMode>).Value = LightTunableTuningMode.Color;
        }

        /// <summary>
        /// Registers the kelvin range from the device's cct limits, the temperature status and
        /// transition properties, and the set, step up and step down actions.
        /// </summary>
        private void establishTemp()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceLight: {device.Name} establishTemp");
            // The third argument of 100 is the step size read back through StepSize by the step
            // handlers; min and max are cast to long.
            _attr_TEMPScale = new DriverEntityValueRange((long)device.cct.min, (long)device.cct.max, 100);
            // The range is kept in _attr_TEMPScale too, because the step handlers and
            // updateTemperature read its limits directly.
            owner.Properties[ATTR_TEMP] = new SOLNOTECProperty<DriverEntityValueRange>(owner, ATTR_TEMP, null, null, UNITS_KELVIN)
            { Value = _attr_TEMPScale };
            // STATUS_TEMP references ATTR_TEMP, so the range property must be registered first.
            owner.Properties["STATUS_TEMP"] = new SOLNOTECProperty<long>(owner, "STATUS_TEMP", ATTR_TEMP, null, UNITS_KELVIN);
            // Temperature ramps publish their transitions here.
            owner.Properties["ATTR_LT_TEMP"] = new SOLNOTECProperty<LevelTransition>(owner, "ATTR_LT_TEMP");

            // TUNE_TEMP takes an absolute kelvin level bound to ATTR_TEMP and an optional ramp
            // rate in milliseconds.
            owner.Actions["TUNE_TEMP"] = new SOLNOTECAction(owner, "TUNE_TEMP");
            owner.Actions["TUNE_TEMP"].AddParameter<long>(ATTR_LEVEL, ATTR_TEMP, null, null, false, false, UNITS_KELVIN);
            owner.Actions["TUNE_TEMP"].AddParameter<long>(Definitions.Action.ATTR_RAMPRATE, null, null, null, true, true, UNITS_MS);
            owner.Actions["TUNE_TEMP"].Create();
            owner.Actions["TUNE_TEMP"].onExecuted += TUNE_TEMP;
            // The temperature run actions use the same CommandFunction start, held and finish
            // scheme as the intensity ones.
            owner.Actions[ACTION_RUNTEMPUPDOWN] = new SOLNOTECAction(owner, ACTION_RUNTEMPUPDOWN);
            owner.Actions[ACTION_RUNTEMPUPDOWN].AddEnumParameter<CommandFunction>(ATTR_CDFUNC, ATTR_CDFUNC);
            owner.Actions[ACTION_RUNTEMPUPDOWN].Create();
            owner.Actions[ACTION_RUNTEMPUPDOWN].onExecuted += RUNTEMPUPDOWN;
            owner.Actions[ACTION_RUNTEMPDOWNUP] = new SOLNOTECAction(owner, ACTION_RUNTEMPDOWNUP);
            owner.Actions[ACTION_RUNTEMPDOWNUP].AddEnumParameter<CommandFunction>(ATTR_CDFUNC, ATTR_CDFUNC);
            owner.Actions[ACTION_RUNTEMPDOWNUP].Create();
            owner.Actions[ACTION_RUNTEMPDOWNUP].onExecuted += RUNTEMPDOWNUP;
        }

        /// <summary>
        /// Reports device.T as STATUS_TEMP only while on, caches it in _hwTemp regardless, and sets
        /// the tuning mode to White. The log line reads _attr_TEMPScale, so this depends on
        /// establishTemp having run.
        /// </summary>
        public void updateTemperature()
        {
            onConsole?.Invoke($"{TraceGuid.id} - LIGHT: updateTemperature -- {device.Name} - T: {_hwTemp}, device.T: {device.T}, isOn: {device.isOn}, stateRules.cct.min: {_attr_TEMPScale.Minimum}, stateRules.cct.max: {_attr_TEMPScale.Maximum}, isLicensed: {owner.isLicensed}, isOn: {device.isOn}");
            // An off light keeps its last reported temperature.
            if (device.isOn)
            {
                (owner.Properties["STATUS_TEMP"] as SOLNOTECProperty<long>).Value = device.T;
            }
            // Cached even while off, so temperature steps always start from the device's stored
            // value.
            _hwTemp = device.T;
            (owner.Properties["STATUS_TUNINGMODE"] as SOLNOTECProperty<LightTunableTuningMode>).Value = LightTunableTuningMode.White;
        }

        /// <summary>
        /// Sends a temperature change; the ramp is started first so that it reads the old _hwTemp
        /// before updateTemperature replaces it.
        /// </summary>
        private void setTemperature(long temperature, long? ramprate)
        {
            try
            {
                onConsole?.Invoke($"{TraceGuid.id} - LIGHT: TUNE_TEMP -- {device.Name} - prop: STATUS_TEMP, attr_RAMPRATE: {SOLNOTECAction.getLongDisplay(ramprate)}, islicensed: {owner.isLicensed}");
                // For example, from _hwTemp 3000 to 4000 with ramprate 1500, the transition runs
                // from 3000 to 4000.
                startRamp("ATTR_LT_TEMP", temperature, ramprate, _hwTemp);
                // The long value is narrowed to int for device.T.
                device.T = (int)temperature;
                device.TT = ramprate ?? 0;
                // Status is refreshed before setT is sent, so an exception from setT leaves
                // STATUS_TEMP showing the requested value.
                updateTemperature();
                device.setT();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"CPLLCSDKDeviceLight: {device.Name} errored out on TUNE_TEMP", ex);
            }
        }

        /// <summary>
        /// Raise handler for temperature hold; other CommandFunction values are ignored, and there
        /// is no try/catch.
        /// </summary>
        private void RUNTEMPUPDOWN(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            if (!owner.isLicensed) return;
            switch (response[ATTR_CDFUNC].ToString())
            {
                // A press adds one StepSize to _hwTemp when it is below the maximum: with step
                // 100, 2700 becomes 2800.
                case CPLLCSDKBase.FB_START:
                    if (_hwTemp < _attr_TEMPScale.Maximum) setTemperature(_hwTemp + (long)_attr_TEMPScale.StepSize.Value, null);
                    break;
                // Native CCT ramping is used when available; otherwise the shared hold timer
                // drives RAMPTEMPUP and replaces any hold already running.
                case CPLLCSDKBase.FB_HELD:
                    if (device.hasCCTRamp) device.setCCTUp();
                    else
                    { //device doesn't have continuous ramp, we need to react
                        _timer?.Dispose();
                        _timer = new SOLNOTECTimer(250, true, true);
                        _timer.onTimedout += RAMPTEMPUP;
                    }
                    break;
                // Release stops the native ramp or disposes the hold timer.
                case CPLLCSDKBase.FB_FINISH:
                    if (device.hasCCTRamp) device.setCCTStop();
                    else _timer?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// One repeat of a held temperature raise: one StepSize is added to _hwTemp, and nothing
        /// happens once _hwTemp reaches the range maximum.
        /// </summary>
        private void RAMPTEMPUP()
        {
            if (_hwTemp >= _attr_TEMPScale.Maximum)
                return; //already at max
            setTemperature(_hwTemp + (long)_attr_TEMPScale.StepSize.Value, null);
        }

        /// <summary>
        /// Lower handler mirroring RUNTEMPUPDOWN, with setCCTDown for native ramping and
        /// RAMPTEMPDOWN for timer-driven steps.
        /// </summary>
        private void RUNTEMPDOWNUP(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            if (!owner.isLicensed) return;
            switch (response[ATTR_CDFUNC].ToString())
            {
                // A press subtracts one StepSize when _hwTemp is above the minimum: with step 100,
                // 3000 becomes 2900.
                case CPLLCSDKBase.FB_START:
                    // StepSize is read with .Value, which relies on the step set when
                    // establishTemp built the range.
                    if (_hwTemp > _attr_TEMPScale.Minimum) setTemperature(_hwTemp - (long)_attr_TEMPScale.StepSize.Value, null);
                    break;
                case CPLLCSDKBase.FB_HELD:
                    if (device.hasCCTRamp) device.setCCTDown();
                    else
                    { //device doesn't have continuous ramp, we need to react
                        _timer?.Dispose();
                        _timer = new SOLNOTECTimer(250, true, true);
                        _timer.onTimedout += RAMPTEMPDOWN;
                    }
                    break;
                case CPLLCSDKBase.FB_FINISH:
                    if (device.hasCCTRamp) device.setCCTStop();
                    else _timer?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// One repeat of a held temperature lower; it stops sending once _hwTemp is at or below the
        /// minimum.
        /// </summary>
        private void RAMPTEMPDOWN()
        {
            if (_hwTemp <= _attr_TEMPScale.Minimum)
                return; //already at min
            setTemperature(_hwTemp - (long)_attr_TEMPScale.StepSize.Value, null);
        }

        /// <summary>
        /// Handles TUNE_TEMP; this handler has no try/catch of its own, but setTemperature catches
        /// exceptions from the ramp and device calls.
        /// </summary>
        private void TUNE_TEMP(string action, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> response)
        {
            if (!owner.isLicensed) return; //V3.3.33 - bypass if not in license
            // The level is read as a long in kelvin; a missing ramp rate stays null and makes the
            // change instant.
            long attr_T = SOLNOTECAction.getLong(response, ATTR_LEVEL);
            long? attr_RAMPRATE = SOLNOTECAction.getLongNull(response, Definitions.Action.ATTR_RAMPRATE);
            setTemperature(attr_T, attr_RAMPRATE);
        }

        /// <summary>
        /// Last device.T seen by updateTemperature; it is the base for temperature steps and ramp
        /// starting points.
        /// </summary>
        private long _hwTemp;
        /// <summary>
        /// Set only by establishTemp; until then it is null, and the temperature handlers and
        /// updateTemperature read its limits and step.
        /// </summary>
        private DriverEntityValueRange _attr_TEMPScale;
    }
}
