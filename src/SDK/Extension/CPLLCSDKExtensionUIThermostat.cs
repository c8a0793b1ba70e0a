/*
 * Connects an HVAC device to a thermostat UI element: it registers value-range, setpoint,
 * visibility, icon and label properties, setpoint actions and four events, and keeps them in step
 * with the device. The setpoint type T is either long or double; isLong picks long casts and the
 * °F unit group, and any other T takes the double path and °C. Setpoints live in
 * _heatSp/_coolSp/_autoSp, which the handlers, retrieveAttributes, updateDeviceValues and setMode
 * write back to the device and the saved store. establishProperties must run before
 * establishActions, because establishBounds sets the _actionGroup the actions use.
 * updateDeviceValues pulls the device state, reapplies the mode through setMode and then runs
 * monitorTemp, while updateUI pushes the cached state out.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Plugin.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIThermostat<T> : CPLLCSDKExtensionUIBase, IThermostat
    {
        /// <summary>
        /// Invoked inside the setpoint handlers' batched update; onSetpointChanged always fires
        /// before the heat, cool or auto specific callback.
        /// </summary>
        public Action onHeatSetpointChanged { get; set; }
        public Action onCoolSetpointChanged { get; set; }
        public Action onAutoSetpointChanged { get; set; }
        public Action onSetpointChanged { get; set; }
        /// <summary>
        /// Receives the lowercased mode, and only when setMode is called with trigger true, so
        /// restores from retrieveAttributes and updateDeviceValues do not fire it.
        /// </summary>
        public Action<string> onModeChanged { get; set; }

        public T Min { get; set; }
        public T Max { get; set; }
        public T Step { get; set; }
        /// <summary>
        /// Holds the setpoint of the active mode; setMode picks it, the handlers overwrite it, and
        /// getDouble/getLong convert it for the device and UI.
        /// </summary>
        public T Value { get; set; }
        /// <summary>
        /// Set by updateDeviceValues or setCurrentTemp; monitorTemp compares it with the active
        /// setpoint, and updateUI shows it only when the device reports a current temperature.
        /// </summary>
        public T currentTemp { get; set; }

        private int _totalIDs = 1;
        public int totalIDs
        {
            get { return _totalIDs; }
            set { _totalIDs = value; }
        }

        #region Private Members

        /// <summary>
        /// Cached setpoints in T that mirror _device.heat/cool/auto.value; every path that changes
        /// one also writes the device value.
        /// </summary>
        private T _heatSp, _coolSp, _autoSp;
        private CPLLCHVACDevice _device;
        /// <summary>
        /// Unit label chosen in establishBounds; it serves as the action group for the sequence
        /// actions and is shown in the info properties by initializeUI.
        /// </summary>
        private string _actionGroup;
        private string _icon, _label;
        /// <summary>
        /// Lowercased mode from setMode; monitorTemp switches on it to pick the setpoint to compare
        /// against.
        /// </summary>
        private string _stateMode;
        /// <summary>
        /// _modeFlag is 2 after triggerOn and 3 after triggerOff, starting at 0 so the first call
        /// of either raises its event; _currentFlag is the last nonzero result of monitorTemp's
        /// comparison (1 above, -1 below).
        /// </summary>
        private int _modeFlag, _currentFlag;
        /// <summary>
        /// Mode seen by the previous monitorTemp call; when _stateMode differs, _currentFlag is
        /// cleared so the first comparison in the new mode raises an event again.
        /// </summary>
        private string _currentMode = string.Empty;
        /// <summary>
        /// Set only by establishEvents; until then triggerOn, triggerOff and monitorTemp update
        /// their flags but raise nothing.
        /// </summary>
        private bool monitorEvents;
        /// <summary>
        /// Lets updateUI call initializeUI once, on its first run.
        /// </summary>
        private bool uiInitialized;

        #endregion

        #region Constants

        // device modes (keys of CPLLCHVACDevice.modes)
        private const string modeHvacHeat = "heat";
        /// <summary>
        /// These must stay lowercase because setMode lowercases the mode before matching;
        /// establishActions also passes them to ContainsKey on _device.modes exactly as written.
        /// </summary>
        private const string modeHvacCool = "cool";
        private const string modeHvacAuto = "auto";
        private const string modeAltHeat = "aux heat";
        private const string modeFan = "fan";

        // units of the set point actions
        private const string actionGroupLong = "\u00B0F";
        /// <summary>
        /// Unit text used when T is not long.
        /// </summary>
        private const string actionGroupDouble = "\u00B0C";

        // saved values
        private const string appendHeatSetpointSaveKey = "heatSetpointSaved";
        /// <summary>
        /// Each key is prefixed by the element Prefix, e.g. "thermo.heatSetpointSaved".
        /// </summary>
        private const string appendCoolSetpointSaveKey = "coolSetpointSaved";
        private const string appendAutoSetpointSaveKey = "autoSetpointSaved";
        private const string appendModeSaveKey = "modeSaved";

        // properties
        private const string uiInfo = "info";
        private const string uiIcon = "icon";
        /// <summary>
        /// Property names are likewise prefixed, e.g. "thermo.heatSetpoint"; createUI binds the UI
        /// to these full names.
        /// </summary>
        private const string appendCurrentState = "currentState";
        private const string appendHeatIcon = "heatIcon";
        private const string appendHeatSetpoint = "heatSetpoint";
        private const string appendCoolSetpoint = "coolSetpoint";
        private const string appendAutoSetpoint = "autoSetpoint";
        private const string appendIndoorBounds = "indoorBounds";
        private const string appendOutdoorBounds = "outdoorBounds";
        private const string appendHeatActiveVisible = "heatActive";
        private const string appendCoolActiveVisible = "coolActive";
        private const string appendAutoActiveVisible = "autoActive";
        private const string appendCurrentTemp = "currentTemp";
        private const string appendCurrentTempSticky = "currentTempSticky";

        // sequence actions and their names
        private const string appendHeatSetpointCmd = "heatSetpointCommand";
        private const string appendCoolSetpointCmd = "coolSetpointCommand";
        private const string appendAutoSetpointCmd = "autoSetpointCommand";
        private const string appendHeatCmdName = "Heat Setpoint";
        private const string appendCoolCmdName = "Cool Setpoint";
        private const string appendAutoCmdName = "Auto Setpoint";
        private const string appendSingleCmdName = "Setpoint";

        // events and their names
        private const string appendHeatMonitorEvent = "heatMonitor";
        private const string appendCoolMonitorEvent = "coolMonitor";
        private const string appendOffMonitorEvent = "offMonitor";
        private const string appendCurrentTempEvent = "currentTempMonitor";
        /// <summary>
        /// heatMonitor carries the description "Thermostat On" and is raised by triggerOn;
        /// coolMonitor carries "Thermostat Off" and is raised by triggerOff.
        /// </summary>
        private const string appendHeatMonitorDesc = "Thermostat On";
        private const string appendCoolMonitorDesc = "Thermostat Off";
        /// <summary>
        /// currentTempMonitor is raised by monitorTemp when the temperature rises above the
        /// setpoint, and offMonitor when it falls below.
        /// </summary>
        private const string appendMonitorCurrentDesc = "Temperature Above Setpoint";
        private const string appendOffMonitorDesc = "Temperature Below Setpoint";

        // state icons and labels
        private const string iconDefault = "fad fa-temperature-half";
        /// <summary>
        /// setMode assigns one of these to _icon/_label, and updateUI publishes them through
        /// getIcon/getLabel.
        /// </summary>
        private const string iconThermoOff = "fad fa-power-off";
        private const string iconThermoHeat = "fad fa-fire";
        private const string iconThermoCool = "fad fa-snowflake";
        private const string iconThermoFan = "fad fa-fan";
        private const string iconAltHeat = "fad fa-fire-flame-curved";
        private const string labelThermoOff = "Off";
        private const string labelThermoHeating = "Heating";
        private const string labelThermoCooling = "Cooling";
        private const string labelThermoFan = "Fan";
        private const string labelThermoAuto = "Auto";
        private const string labelAltHeat = "Aux Heat";
        private const string labelIceHeat = "Ice Heat";

        #endregion

        #region Constructors 

        /// <summary>
        /// Prefix is assigned after the base setters; every ui* name is rebuilt from Prefix on each
        /// read, so all keys follow it. The element type comes from settings.coverType.
        /// </summary>
        public CPLLCSDKExtensionUIThermostat(ICPLLCOwner owner, CPLLCHVACDevice device, CPLLCSDKDeviceSettings settings, int id)
        {
            setOwner(owner);
            setBaseDevice(device);
            setSettings(settings);
            setElementType(settings.coverType);
            setElementId(id);

            Prefix = "thermo";
            _device = device;
        }

        #endregion

        #region Property Setters and Getters

        public string getIcon()
        {
            return _icon;
        }

        public string getLabel()
        {
            return _label;
        }

        /// <summary>
        /// Value is default(T), i.e. 0, until setMode or a handler assigns it.
        /// </summary>
        public double getDouble()
        {
            return Convert.ToDouble(Value);
        }

        public long getLong()
        {
            return Convert.ToInt64(Value);
        }

        /// <summary>
        /// convert relies on Convert.ChangeType, so T must be convertible from double and long.
        /// </summary>
        private bool isLong => typeof(T) == typeof(long);

        #endregion

        #region UI Properties

        /// <summary>
        /// Expression-bodied, so each read formats the name again from the current Prefix.
        /// </summary>
        private string uiHeatSpSaveKey => string.Format("{0}.{1}", Prefix, appendHeatSetpointSaveKey);
        private string uiCoolSpSaveKey => string.Format("{0}.{1}", Prefix, appendCoolSetpointSaveKey);
        private string uiAutoSpSaveKey => string.Format("{0}.{1}", Prefix, appendAutoSetpointSaveKey);
        private string uiGetSaveKey => string.Format("{0}.{1}", Prefix, appendModeSaveKey);

        private string uiInfoState => string.Format("{0}.{1}", Prefix, uiInfo);
        private string uiIconState => string.Format("{0}.{1}", Prefix, uiIcon);
        private string uiInfoCurrentState => string.Format("{0}.{1}", Prefix, appendCurrentState);
        private string uiHeatIcon => string.Format("{0}.{1}", Prefix, appendHeatIcon);

        private string uiHeatSp => string.Format("{0}.{1}", Prefix, appendHeatSetpoint);
        private string uiCoolSp => string.Format("{0}.{1}", Prefix, appendCoolSetpoint);
        private string uiAutoSp => string.Format("{0}.{1}", Prefix, appendAutoSetpoint);
        private string uiBoundIndoor => string.Format("{0}.{1}", Prefix, appendIndoorBounds);
        private string uiBoundOutdoor => string.Format("{0}.{1}", Prefix, appendOutdoorBounds);
        private string uiHeatActiveVisible => string.Format("{0}.{1}", Prefix, appendHeatActiveVisible);
        private string uiCoolActiveVisible => string.Format("{0}.{1}", Prefix, appendCoolActiveVisible);
        private string uiAutoActiveVisible => string.Format("{0}.{1}", Prefix, appendAutoActiveVisible);
        private string uiCurrentTemp => string.Format("{0}.{1}", Prefix, appendCurrentTemp);
        private string uiCurrentTempSticky => string.Format("{0}.{1}", Prefix, appendCurrentTempSticky);

        private string uiHeatSpCmd => string.Format("{0}.{1}", Prefix, appendHeatSetpointCmd);
        private string uiCoolSpCmd => string.Format("{0}.{1}", Prefix, appendCoolSetpointCmd);
        private string uiAutoSpCmd => string.Format("{0}.{1}", Prefix, appendAutoSetpointCmd);

        private string uiHeatEventMonitor => string.Format("{0}.{1}", Prefix, appendHeatMonitorEvent);
        private string uiCoolEventMonitor => string.Format("{0}.{1}", Prefix, appendCoolMonitorEvent);
        private string uiOffEventMonitor => string.Format("{0}.{1}", Prefix, appendOffMonitorEvent);
        private string uiCurrentTempEvent => string.Format("{0}.{1}", Prefix, appendCurrentTempEvent);

        #endregion

        #region Public Methods

        /// <summary>
        /// Only logs; it releases nothing.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(Id + " " + getElementType() + " Destroyed!");
        }

        /// <summary>
        /// Seeds the saved store with the device's current values. For long T the double values are
        /// cast, which truncates: 71.8 is saved as 71. The mode is saved as the device reports it,
        /// without lowercasing.
        /// </summary>
        public override void establishAttributes()
        {
            var heat = _device.heat.value;
            var cool = _device.cool.value;
            var auto = _device.auto.value;
            var mode = _device.currentMode;

            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) Sticky States-> Heat: {heat}, Cool: {cool}, Auto: {auto}, Mode: {mode}");

            if (isLong)
            {
                addSaved(uiHeatSpSaveKey, (long)heat);
                addSaved(uiCoolSpSaveKey, (long)cool);
                addSaved(uiAutoSpSaveKey, (long)auto);
            }
            else
            {
                addSaved(uiHeatSpSaveKey, heat);
                addSaved(uiCoolSpSaveKey, cool);
                addSaved(uiAutoSpSaveKey, auto);
            }
            addSaved(uiGetSaveKey, mode);
        }

        /// <summary>
        /// Loads setpoints and mode either from the saved store (useSaveState) or from the device.
        /// Missing saves fall back to 0 and to an empty mode, and an empty mode makes setMode
        /// return without changing icon, label or bars. In saved mode the loaded values are written
        /// back to the device. setMode is called with trigger false, so onModeChanged is not fired
        /// on restore.
        /// </summary>
        public override void retrieveAttributes()
        {
            var useSaved = settings.useSaveState;
            var desiredState = useSaved ? getSaved(uiGetSaveKey, string.Empty) : _device.currentMode;

            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) Use Sticky States = {useSaved}, Desired State = {desiredState}");

            if (isLong)
            {
                _heatSp = convert(useSaved ? getSaved(uiHeatSpSaveKey, 0L) : (long)_device.heat.value);
                _coolSp = convert(useSaved ? getSaved(uiCoolSpSaveKey, 0L) : (long)_device.cool.value);
                _autoSp = convert(useSaved ? getSaved(uiAutoSpSaveKey, 0L) : (long)_device.auto.value);
            }
            else
            {
                _heatSp = convert(useSaved ? getSaved(uiHeatSpSaveKey, 0.0d) : _device.heat.value);
                _coolSp = convert(useSaved ? getSaved(uiCoolSpSaveKey, 0.0d) : _device.cool.value);
                _autoSp = convert(useSaved ? getSaved(uiAutoSpSaveKey, 0.0d) : _device.auto.value);
            }

            if (useSaved)
            {
                _device.heat.value = Convert.ToDouble(_heatSp);
                _device.cool.value = Convert.ToDouble(_coolSp);
                _device.auto.value = Convert.ToDouble(_autoSp);

                // Case-insensitive match, so a saved "Heat" selects the key "heat"; with no match
                // the device mode stays unchanged, but setMode is still applied with the saved
                // text.
                var stateMode = _device.modes.Keys.FirstOrDefault(key => string.Equals(key, desiredState, StringComparison.OrdinalIgnoreCase));
                if (stateMode != null)
                {
                    _device.currentMode = stateMode;
                }
            }

            setMode(desiredState, false);
        }

        /// <summary>
        /// ChangeType from double to long rounds to the nearest integer, with halves going to even:
        /// 71.5 becomes 72 and 72.5 becomes 72. The casts in establishAttributes and
        /// retrieveAttributes truncate instead.
        /// </summary>
        private static T convert(object value)
        {
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// The two range properties are registered first because the setpoint and
        /// current-temperature properties name them as their bounds: heat, auto and current
        /// temperature use the outdoor range, and cool uses the indoor one. establishBounds then
        /// fills the ranges and sets _actionGroup.
        /// </summary>
        public void establishProperties(SOLNOTECRange heat, SOLNOTECRange cool)
        {
            onConsole?.Invoke(Id + " " + getElementType() + " \r\nHeater: " + heat.ToString() + "\r\nCooler:" + cool.ToString());

            addProperty<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValueRange>(uiBoundOutdoor);
            addProperty<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValueRange>(uiBoundIndoor);

            establishBounds(heat, cool);

            addProperty<string>(uiIconState);
            addProperty<string>(uiHeatIcon);
            addProperty<string>(uiInfoCurrentState);

            addProperty<T>(uiHeatSp, uiBoundOutdoor);
            addProperty<T>(uiCoolSp, uiBoundIndoor);
            addProperty<T>(uiAutoSp, uiBoundOutdoor);

            addProperty<bool>(uiHeatActiveVisible);
            addProperty<bool>(uiCoolActiveVisible);
            addProperty<bool>(uiAutoActiveVisible);

            addProperty<T>(uiCurrentTemp, uiBoundOutdoor);
            addProperty<string>(uiCurrentTempSticky);

            base.establishProperties();
            
            addProperty<string>(uiInfoState);
        }

        /// <summary>
        /// With separate setpoints, the heat maximum is kept below the cool maximum and the cool
        /// minimum above the heat minimum. Example: heat 60–90 and cool 65–85, both with step 1,
        /// give heatMax 84 and coolMin 65; a cool minimum of 55 would become 61. With a single
        /// setpoint the ranges pass through unchanged.
        /// </summary>
        private void establishBounds(SOLNOTECRange heat, SOLNOTECRange cool)
        {
            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) establishBounds, Heat: {heat}, Cool: {cool}");

            var heatMax = heat.max;
            var coolMin = cool.min;
            if (!_device.useSingleSetPoint)
            {
                if (heatMax >= cool.max)
                    heatMax = cool.max - heat.step;
                if (coolMin <= heat.min)
                    coolMin = heat.min + cool.step;
            }

            if (isLong)
            {
                // The long branch truncates range values, and it returns early so the °C group
                // below is not applied.
                setProperty(uiBoundOutdoor, new DriverEntityValueRange((long)heat.min, (long)heatMax, (long)heat.step));
                setProperty(uiBoundIndoor, new DriverEntityValueRange((long)coolMin, (long)cool.max, (long)cool.step));
                _actionGroup = actionGroupLong;
                return;
            }

            setProperty(uiBoundOutdoor, new DriverEntityValueRange(heat.min, heatMax, heat.step));
            setProperty(uiBoundIndoor, new DriverEntityValueRange(coolMin, cool.max, cool.step));
            _actionGroup = actionGroupDouble;
        }

        /// <summary>
        /// Needs _actionGroup, so establishProperties must have run first. Each sequence action is
        /// removed before it is conditionally re-added, so a rerun follows the current modes and
        /// single-setpoint flag. With a single setpoint only the auto action is offered, named
        /// "Setpoint". The three set actions are added whatever the modes.
        /// </summary>
        public override void establishActions()
        {
            onConsole?.Invoke($"({Id} {getElementType()}) Setting Actions!\r\nUse Single = {_device.useSingleSetPoint}");

            var useSingle = _device.useSingleSetPoint;

            removeAction(uiHeatSpCmd);
            if (_device.modes.ContainsKey(modeHvacHeat) && !useSingle)
                addSequenceAction(uiHeatSpCmd, appendHeatCmdName, appendHeatCmdName, (Action<T>)handleHeatSetpoint, _actionGroup, uiBoundOutdoor, null);

            removeAction(uiCoolSpCmd);
            if (_device.modes.ContainsKey(modeHvacCool) && !useSingle)
                addSequenceAction(uiCoolSpCmd, appendCoolCmdName, appendCoolCmdName, (Action<T>)handleCoolSetpoint, _actionGroup, uiBoundIndoor, null);

            removeAction(uiAutoSpCmd);
            if (_device.modes.ContainsKey(modeHvacAuto) || useSingle)
                addSequenceAction(uiAutoSpCmd, useSingle ? appendSingleCmdName : appendAutoCmdName, appendAutoCmdName, (Action<T>)handleAutoSetpoint, _actionGroup, uiBoundOutdoor, null);

            addSetAction(uiHeatSp, (Action<T>)handleHeatSetpoint);
            addSetAction(uiCoolSp, (Action<T>)handleCoolSetpoint);
            addSetAction(uiAutoSp, (Action<T>)handleAutoSetpoint);
        }

        /// <summary>
        /// Ignored unless the element is active. The order is: cache, Value, device value, saved
        /// store, and then the UI property and callbacks together in one batched update.
        /// </summary>
        protected virtual void handleHeatSetpoint(T value)
        {
            onConsole?.Invoke($"({Id} {getElementType()}) Heat SP Change {value}. Corresponding Link Active = {isActive}");
            if (!isActive)
                return;

            _heatSp = value;
            Value = value;
            _device.heat.value = getDouble();

            storeSaved(uiHeatSpSaveKey, _heatSp);

            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                setProperty(uiHeatSp, _heatSp);

                onSetpointChanged?.Invoke();
                onHeatSetpointChanged?.Invoke();
            }
        }

        /// <summary>
        /// Same sequence as the heat handler, for the cool setpoint and the indoor range.
        /// </summary>
        protected virtual void handleCoolSetpoint(T value)
        {
            onConsole?.Invoke($"({Id} {getElementType()}) Cool SP Change {value}. Corresponding Link Active = {isActive}");
            if (!isActive)
                return;

            _coolSp = value;
            Value = value;
            _device.cool.value = getDouble();

            storeSaved(uiCoolSpSaveKey, _coolSp);

            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                setProperty(uiCoolSp, _coolSp);

                onSetpointChanged?.Invoke();
                onCoolSetpointChanged?.Invoke();
            }
        }

        /// <summary>
        /// Same sequence for the auto setpoint, which is also the single setpoint when the device
        /// uses one.
        /// </summary>
        protected virtual void handleAutoSetpoint(T value)
        {
            onConsole?.Invoke($"({Id} {getElementType()}) Auto SP Change {value}. Corresponding Link Active = {isActive}");

            if (!isActive)
                return;

            _autoSp = value;
            Value = value;
            _device.auto.value = getDouble();

            storeSaved(uiAutoSpSaveKey, _autoSp);

            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                setProperty(uiAutoSp, _autoSp);

                onSetpointChanged?.Invoke();
                onAutoSetpointChanged?.Invoke();
            }
        }

        /// <summary>
        /// Registers all four events, then turns on event raising for triggerOn, triggerOff and
        /// monitorTemp.
        /// </summary>
        public override void establishEvents()
        {
            onConsole?.Invoke(Id + " " + getElementType() + " Setting Events!");

            addEvent(uiHeatEventMonitor, appendHeatMonitorDesc);
            addEvent(uiCoolEventMonitor, appendCoolMonitorDesc);
            addEvent(uiCurrentTempEvent, appendMonitorCurrentDesc);

            addEvent(uiOffEventMonitor, appendOffMonitorDesc);
            monitorEvents = true;
        }

        /// <summary>
        /// Raises an event only when the temperature crosses the active setpoint. Example in heat
        /// mode with heat setpoint 70: current 72 gives flag 1 and raises currentTempMonitor; 71
        /// repeats flag 1 and raises nothing; exactly 70 returns and keeps the flag; 68 gives -1
        /// and raises offMonitor.
        /// </summary>
        private void monitorTemp()
        {
            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) monitorTemp: {_stateMode}, {currentTemp}, {_currentFlag}, Has current temp: {_device.hasCurrentTemp}");

            if (!_device.hasCurrentTemp)
                return;

            // Runs before the switch, so even a change to off or fan clears the flag.
            if (_stateMode != _currentMode)
            {
                _currentMode = _stateMode;
                _currentFlag = 0;
            }

            var setpoint = 0.0;
            var useSingle = _device.useSingleSetPoint;
            switch (_stateMode)
            {
                case modeHvacHeat:
                case modeAltHeat:
                    setpoint = Convert.ToDouble(useSingle ? _autoSp : _heatSp);
                    break;
                case modeHvacCool:
                    setpoint = Convert.ToDouble(useSingle ? _autoSp : _coolSp);
                    break;
                case modeHvacAuto:
                    setpoint = Convert.ToDouble(_autoSp);
                    break;
                // Off, fan, ice heat and any other mode have no setpoint to compare against, so
                // the check stops here.
                default:
                    return;
            }

            var flag = 0;
            var current = Convert.ToDouble(currentTemp);
            if (current > setpoint)
                flag = 1;
            else if (current < setpoint)
                flag = -1;
            // Equality gives flag 0 and never changes _currentFlag, so a later reading on the same
            // side does not raise again.
            if (flag == 0 || flag == _currentFlag)
                return;

            _currentFlag = flag;
            if (monitorEvents)
                raiseEvent(flag > 0 ? uiCurrentTempEvent : uiOffEventMonitor);
        }

        /// <summary>
        /// Raises the heat monitor event only when moving from a state other than on. The flag is
        /// updated even while events are disabled, so a transition that happens before
        /// establishEvents is never raised later.
        /// </summary>
        public void triggerOn()
        {
            onConsole?.Invoke(Id + " " + getElementType() + " On!");

            if (_modeFlag != 2)
            {
                if (monitorEvents)
                    raiseEvent(uiHeatEventMonitor);
            }

            _modeFlag = 2;
        }

        /// <summary>
        /// Mirror of triggerOn: raises the cool monitor event only when entering the off state.
        /// </summary>
        public void triggerOff()
        {
            onConsole?.Invoke(Id + " " + getElementType() + " Off!");

            if (_modeFlag != 3)
            {
                if (monitorEvents)
                    raiseEvent(uiCoolEventMonitor);
            }
            _modeFlag = 3;
        }

        /// <summary>
        /// Builds the element markup from CPLLCSDKUIX pieces. The first row is tagged "thermo" and
        /// binds icon and label, the following rows are indented by tabIndent, and only the last
        /// row appends uiCommon and closes with uiEndofLine(true).
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"createUI for Thermo ( {Id} {getElementType()} ), Indent = {indent}, Action Group = {_actionGroup}");

            return 
                CPLLCSDKUIX.uiBeginOfLine("thermo",indent) +
                    CPLLCSDKUIX.uiId(Id) +
                    CPLLCSDKUIX.uiBound("iconState", uiIconState) +
                    CPLLCSDKUIX.uiBound("labelState", uiInfoCurrentState) +
                CPLLCSDKUIX.uiEndofLine(false) +
                CPLLCSDKUIX.uiBeginOfLine(indent + CPLLCSDKUIX.tabIndent) +
                    CPLLCSDKUIX.uiBound("heatSp", uiHeatSp) +
                    CPLLCSDKUIX.uiBound("heatActive", uiHeatActiveVisible) +
                CPLLCSDKUIX.uiEndofLine(false) +
                CPLLCSDKUIX.uiBeginOfLine(indent + CPLLCSDKUIX.tabIndent) +
                    CPLLCSDKUIX.uiBound("coolSp", uiCoolSp) +
                    CPLLCSDKUIX.uiBound("coolActive", uiCoolActiveVisible) +
                CPLLCSDKUIX.uiEndofLine(false) +
                CPLLCSDKUIX.uiBeginOfLine(indent + CPLLCSDKUIX.tabIndent) +
                    CPLLCSDKUIX.uiBound("autoSp", uiAutoSp) +
                    CPLLCSDKUIX.uiBound("autoActive", uiAutoActiveVisible) +
                CPLLCSDKUIX.uiEndofLine(false) +
                CPLLCSDKUIX.uiBeginOfLine(indent + CPLLCSDKUIX.tabIndent) +
                    CPLLCSDKUIX.uiBound("cmd1", uiCurrentTemp) +
                    CPLLCSDKUIX.uiBound("cmd2", uiInfoState) +
                    CPLLCSDKUIX.uiBound("cmd3", uiCurrentTempSticky) +
                CPLLCSDKUIX.uiEndofLine(false) +
                CPLLCSDKUIX.uiBeginOfLine(indent + CPLLCSDKUIX.tabIndent) +
                    CPLLCSDKUIX.uiBound("currentValue", uiHeatIcon) + 
                    uiCommon() +
                CPLLCSDKUIX.uiEndofLine(true);
        }

        /// <summary>
        /// Null or empty input returns before anything changes. Otherwise the lowercased mode sets
        /// icon, label, Value and bar visibility, is saved, optionally fires onModeChanged, and
        /// then calls triggerOff for "off" or triggerOn for any other mode. An unknown mode shows
        /// the caller's original text as its label.
        /// </summary>
        public void setMode(string mode, bool trigger = true)
        {
            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) setMode, Mode = {mode}, Trigger = {trigger}");

            if (string.IsNullOrEmpty(mode))
                return;

            var useSingle = _device.useSingleSetPoint;

            _stateMode = mode.ToLower();
            switch (_stateMode)
            {
                case "off":
                    _icon = iconThermoOff;
                    _label = labelThermoOff;

                    setBarVisible(false, false, false);
                    break;
                case modeHvacHeat:
                    // If it's single, then the value of the control needs to change, too
                    _icon = iconThermoHeat;
                    _label = labelThermoHeating;
                    Value = useSingle ? _autoSp : _heatSp;

                    setBarVisible(true, false, false);
                    break;
                case modeHvacCool:
                    // If it's single, then the value of the control needs to change, too
                    _icon = iconThermoCool;
                    _label = labelThermoCooling;
                    Value = useSingle ? _autoSp : _coolSp;

                    setBarVisible(false, true, false);
                    break;
                case modeFan:
                    _icon = iconThermoFan;
                    _label = labelThermoFan;

                    setBarVisible(false, false, false);
                    break;
                case modeAltHeat:
                    _icon = iconAltHeat;
                    _label = labelAltHeat;
                    Value = useSingle ? _autoSp : _heatSp;

                    setBarVisible(true, false, false);
                    break;
                case modeHvacAuto:
                    _icon = iconDefault;
                    _label = labelThermoAuto;
                    Value = _autoSp;

                    setBarVisible(false, false, true);
                    break;
                // Keeps the cool setpoint above the heat setpoint: heat 70 with cool 68 makes cool
                // 71. This is written to the device, the saved store and the UI property. Value is
                // not changed here.
                case "ice heat":
                    if (Convert.ToDouble(_heatSp) >= Convert.ToDouble(_coolSp))
                    {
                        _coolSp = convert(Convert.ToDouble(_heatSp) + 1);
                        _device.cool.value = Convert.ToDouble(_coolSp);
                        storeSaved(uiCoolSpSaveKey, _coolSp);
                        setProperty(uiCoolSp, _coolSp);
                    }

                    _icon = iconDefault;
                    _label = labelIceHeat;
                    setBarVisible(true, true, false);
                    break;
                // Any mode text outside the cases above falls back to the default icon with all
                // bars hidden.
                default:
                    _icon = iconDefault;
                    _label = mode;

                    setBarVisible(false, false, false);
                    break;
            }

            storeSaved(uiGetSaveKey, _stateMode);

            if (trigger)
                onModeChanged?.Invoke(_stateMode);

            if (_stateMode == "off")
                triggerOff();
            else
                triggerOn();
        }

        /// <summary>
        /// heat and cool bars show only with separate setpoints, and the auto bar shows for auto
        /// mode or, with a single setpoint, for any heating or cooling mode. Example: single
        /// setpoint in heat mode gives heat false, cool false, auto true; off gives all false.
        /// </summary>
        private void setBarVisible(bool heat, bool cool, bool auto)
        {
            onConsole?.Invoke($"({Id} {getElementType()}) setBarVisible called, Heat = {heat}, Cool = {cool}, Auto = {auto}");
            var useSingle = _device.useSingleSetPoint;

            var autoToggle = (heat || cool || auto) && (auto || useSingle);

            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                setProperty(uiHeatActiveVisible, heat && !useSingle);
                setProperty(uiCoolActiveVisible, cool && !useSingle);
                setProperty(uiAutoActiveVisible, autoToggle);
            }
        }

        /// <summary>
        /// Both info properties start with the unit label, and the current temperature starts at
        /// Value; updateUI overwrites these on each call.
        /// </summary>
        public override void initializeUI()
        {
            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) initializeUI, Action Group = {_actionGroup}, Value = {Value}");

            setProperty(uiInfoState, _actionGroup);
            setProperty(uiCurrentTempSticky, _actionGroup);
            setProperty(uiCurrentTemp, Value);
            setProperty(uiHeatSp, _heatSp);
            setProperty(uiCoolSp, _coolSp);
            setProperty(uiAutoSp, _autoSp);

            uiInitialized = true;
        }

        /// <summary>
        /// Pulls temperature and setpoints from the device, so for long T the values are rounded by
        /// convert. Calling setMode without trigger also runs triggerOn or triggerOff, and
        /// monitorTemp then compares against the refreshed _stateMode.
        /// </summary>
        public override void updateDeviceValues()
        {
            onConsole?.Invoke(Id + " " + getElementType() + " \r\nUpdating Device Values!");

            currentTemp = convert(_device.currentTemp);

            _autoSp = convert(_device.auto.value);
            _heatSp = convert(_device.heat.value);
            _coolSp = convert(_device.cool.value);

            setMode(_device.currentMode, false);
            monitorTemp();
        }

        /// <summary>
        /// Only stores the value; it is published by updateUI and compared by monitorTemp at the
        /// next updateDeviceValues.
        /// </summary>
        public void setCurrentTemp(T value)
        {
            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ) Setting Current Temp = {value}");
            currentTemp = value;
        }

        /// <summary>
        /// Runs initializeUI on the first call. When the device has no current temperature, the
        /// temperature property shows Value and the info property shows "--".
        /// </summary>
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            onConsole?.Invoke($"Thermo ( {Id} {getElementType()} ), \r\nUpdating UI Values: Value = {Value}, Visible = {visible}");

            if (!uiInitialized)
                initializeUI();
            base.updateUI(visible, enabled);

            setProperty(uiCurrentTemp, _device.hasCurrentTemp ? currentTemp : Value);
            setProperty(uiHeatSp, _heatSp);
            setProperty(uiCoolSp, _coolSp);
            setProperty(uiAutoSp, _autoSp);


            var icon = getIcon();
            var label = getLabel();

            setProperty(uiHeatIcon, icon);
            setProperty(uiIconState, icon);

            setProperty(uiInfoState, _device.hasCurrentTemp ? label : "--");
            setProperty(uiInfoCurrentState, label);
            // These three property names are literal paths without Prefix, unlike every other
            // property set here.
            setProperty("currentState.state.label", label);
            setProperty("currentState.state.label.icon.value.icon", icon);
            setProperty("currentState.state.label.icon.value.label", label);
        }


        #endregion
    }
}
