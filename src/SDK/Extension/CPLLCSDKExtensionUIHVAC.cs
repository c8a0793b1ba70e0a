/*
 * Combines a thermostat, a humidity display, up to four drop-down lists and a sync button into one
 * HVAC control; each part is built only when the device reports that capability. The constructor
 * hands out consecutive ids to the parts it creates. Lifecycle calls such as Link, the establish
 * methods, initializeUI, updateUI, updateDeviceValues, createUI and Dispose are forwarded to
 * whichever parts exist. Changes made by the user come back through callbacks wired in Link. Each
 * device change goes through DeviceCheck, which raises onButtonPressed and forwards to the device
 * only when settings.isDevice is set. Mode changes also raise a per-mode event through OnDevMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIHVAC : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 7;

        /// <summary>
        /// hides the base device with the HVAC-typed instance; the constructor sets both this and
        /// the base device to the same object.
        /// </summary>
        private new CPLLCHVACDevice device { get; set; }
        /// <summary>
        /// created unconditionally, unlike the other parts, so Link wires it without a null check.
        /// </summary>
        private CPLLCSDKExtensionUIPrompts prompts;
        private IThermostat thermostat;
        private CPLLCSDKExtensionUITextDisplay humidity;
        private CPLLCSDKExtensionUIDropDown lstMode;
        private CPLLCSDKExtensionUIDropDown lstFan;
        private CPLLCSDKExtensionUIDropDown lstSwing;
        private CPLLCSDKExtensionUIDropDown lstSmart;
        private CPLLCSDKExtensionUIButton sync;
        /// <summary>
        /// the mode for which OnDevMode last ran; it starts null, so the first non-empty mode
        /// always gets through the repeat check.
        /// </summary>
        private string lastMode;

        public Action<string, string> onStateChanged;
        public Action onButtonPressed;


        public CPLLCSDKExtensionUIHVAC(ICPLLCOwner owner, CPLLCHVACDevice device, CPLLCSDKDeviceSettings settings, int id, bool isList = false)
        {
            setOwner(owner);
            setBaseDevice(device);
            setSettings(settings);
            setElementType(settings.coverType);
            setElementId(id);
            setIsList(isList);
            Prefix = "UIH.";
            this.device = device;
            // prompts takes the starting id without advancing the counter, so the next part
            // created receives the same id.
            prompts = new CPLLCSDKExtensionUIPrompts(this.owner, getBaseDevice(), settings, id, false);
            if (this.device.hasThermostat)
            {
                // the thermostat's value type follows device.isCentigrade: double when centigrade,
                // long otherwise. DeviceUiOp reads the value with the getter that matches this
                // choice.
                if (this.device.isCentigrade)
                {
                    thermostat = new CPLLCSDKExtensionUIThermostat<double>(owner, this.device, settings, id);
                }
                else
                {
                    thermostat = new CPLLCSDKExtensionUIThermostat<long>(owner, this.device, settings, id);
                }
                // the counter advances by the thermostat's own id count. For example, starting at
                // 10 with a thermostat that takes 3 ids, and with only humidity and modes present,
                // humidity gets 13 and the mode list gets 14.
                id += thermostat.totalIDs;
            }
            if (this.device.hasHumidity)
            {
                humidity = new CPLLCSDKExtensionUITextDisplay(owner, "HVAC Humidity", id, 1);
                id++;
            }
            if (this.device.hasModes)
            {
                lstMode = new CPLLCSDKExtensionUIDropDown(owner, "HVAC Mode", id, settings) { SequenceName = "HVAC Mode" };
                id++;
            }
            if (this.device.hasFan)
            {
                lstFan = new CPLLCSDKExtensionUIDropDown(owner, "HVAC Fan", id, settings) { SequenceName = "HVAC Fan" };
                id++;
            }
            if (this.device.hasSwing)
            {
                lstSwing = new CPLLCSDKExtensionUIDropDown(owner, "HVAC Swing", id, settings) { SequenceName = "HVAC Swing" };
                id++;
            }
            if (this.device.hasSmart)
            {
                lstSmart = new CPLLCSDKExtensionUIDropDown(owner, "HVAC Smart", id, settings) { SequenceName = "HVAC Smart" };
                id++;
            }
            if (this.device.hasSync)
            {
                CPLLCSDKUIXButton btnSync = new CPLLCSDKUIXButton { active = true, icon = "fad fa-sync", text = "Sync Temps", uiFeedback = "fad fa-sync", uiText = "Sync Temps", noAttributes = true };
                // press handling for this button comes from onButtonPressed, which Link sets to
                // DoSync.
                sync = new CPLLCSDKExtensionUIButton(owner, null, id, btnSync) { usePress = false, usePressed = false, ignoreType = true, hasEvent = false };
                id++;
            }
        }

        public string getLabel()
        {
            // returns an empty string when there is no thermostat, and getFB returns the same
            // text.
            return thermostat?.getLabel() ?? string.Empty;
        }


        public string getFB()
        {
            return getLabel();
        }

        public string getIcon()
        {
            return thermostat?.getIcon() ?? string.Empty;
        }

        public override void Dispose()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".dispose" + CPLLCSDKUIX.cEOL);
            prompts?.Dispose();
            thermostat?.Dispose();
            humidity?.Dispose();
            lstMode?.Dispose();
            lstFan?.Dispose();
            lstSwing?.Dispose();
            lstSmart?.Dispose();
            sync?.Dispose();
        }

        public override void Link(bool isTesting = false)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.Link() isTesting:{2}{3}", Id, getElementType(), isTesting, CPLLCSDKUIX.cEOL));
            // the base class links first; after that, every part that exists reports its console
            // output and exceptions through this control.
            base.Link(isTesting);

            prompts.onConsole = consoleAction;
            prompts.onException = onException;

            if (thermostat != null)
            {
                thermostat.onConsole = consoleAction;
                thermostat.onException = onException;
                // each setpoint change on the thermostat turns into a device call through
                // DeviceUiOp.
                thermostat.onHeatSetpointChanged = UiHeatSetpoint;
                thermostat.onCoolSetpointChanged = UiCoolSetpoint;
                thermostat.onAutoSetpointChanged = UiAutoSetpoint;
            }
            if (humidity != null)
            {
                humidity.onConsole = consoleAction;
                humidity.onException = onException;
            }
            link(lstMode, OnUiMode);
            link(lstFan, OnUiFan);
            link(lstSwing, OnUiSwing);
            link(lstSmart, OnUiSmart);
            if (sync != null)
            {
                sync.onConsole = consoleAction;
                sync.onException = onException;
                sync.onButtonPressed = DoSync;
            }
        }

        /// <summary>
        /// drop-down lists the device doesn't support are null and are simply skipped.
        /// </summary>
        private void link(CPLLCSDKExtensionUIDropDown element, Action<string> onChange)
        {
            if (element == null)
            {
                return;
            }
            element.onConsole = consoleAction;
            element.onException = onException;
            element.onValueChanged = onChange;
        }

        private void DeviceUiOp(Action<double> deviceOp)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.DeviceUiOp() isDevice:{2}{3}", Id, getElementType(), settings.isDevice, CPLLCSDKUIX.cEOL));
            // this is reached only through the thermostat callbacks set in Link, so thermostat is
            // non-null here. A long value is widened to double before it reaches deviceOp.
            double value = device.isCentigrade ? thermostat.getDouble() : thermostat.getLong();
            // the value is read before DeviceCheck runs, so the device receives the setpoint as it
            // stood when the callback fired.
            DeviceCheck(() => deviceOp(value));
        }

        private void OnUiMode(string mode)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}.{1}.OnUiMode() s:{2} isDevice:{3}{4}", Id, getElementType(), mode, settings.isDevice, CPLLCSDKUIX.cEOL));
                // the thermostat's mode is updated and redrawn straight away; after the device has
                // changed its mode, the thermostat is redrawn again.
                thermostat?.setMode(mode, false);
                thermostat?.updateUI();
                DeviceCheck(() =>
                {
                    device.changeMode(mode);
                    thermostat?.updateUI();
                });
                // the mode event is raised even when settings.isDevice is false and the device was
                // never called.
                OnDevMode(mode);
                onStateChanged?.Invoke(getIcon(), getLabel());
            }
            catch (Exception ex)
            {
                onException?.Invoke(this.Id + "." + this.getElementType() + ".OnUiMode() for " + mode + " failed.", ex);
            }
        }

        private void DeviceCheck(Action deviceOp)
        {
            // onButtonPressed fires for every UI change, whether or not the device is called.
            onButtonPressed?.Invoke();
            if (settings.isDevice)
            {
                deviceOp();
            }
        }

        public override void establishAttributes()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.establishAttributes() hasUi:{2}{3}", Id, getElementType(), settings.hasUi, CPLLCSDKUIX.cEOL));
            thermostat?.establishAttributes();
            lstMode?.establishAttributes();
            lstFan?.establishAttributes();
            lstSwing?.establishAttributes();
            lstSmart?.establishAttributes();
            sync?.establishAttributes();
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.retrieveAttributes() hasUi:{2}{3}", Id, getElementType(), settings.hasUi, CPLLCSDKUIX.cEOL));
            thermostat?.retrieveAttributes();
            lstMode?.retrieveAttributes(device.currentMode);
            // the mode event for the stored mode is raised here too, and lastMode then keeps
            // updateDeviceValues from raising it a second time.
            OnDevMode(device.currentMode);
            lstFan?.retrieveAttributes(device.currentFanMode);
            lstSwing?.retrieveAttributes(device.currentSwing);
            lstSmart?.retrieveAttributes(device.currentSmart);
            sync?.retrieveAttributes();
        }

        public override void establishProperties()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishProperties()" + CPLLCSDKUIX.cEOL);
            thermostat?.establishProperties(device.heat, device.cool);
            humidity?.establishProperties();
            // the options come from the device's dictionary keys; the position of each key in this
            // list is also the index that EstablishModeEvents and OnDevMode use.
            lstMode?.setAvailable(device.modes.Keys.ToList());
            lstMode?.establishProperties();
            lstFan?.setAvailable(device.fanModes.Keys.ToList());
            lstFan?.establishProperties();
            lstSwing?.setAvailable(device.swingModes.Keys.ToList());
            lstSwing?.establishProperties();
            lstSmart?.setAvailable(device.smartModes.Keys.ToList());
            lstSmart?.establishProperties();
            sync?.establishProperties();
        }

        public void updateModes()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".updateModes()" + CPLLCSDKUIX.cEOL);
            // only the list's options are refreshed; mode events are not added for modes that
            // appear later.
            lstMode?.updateAvailable(device.modes.Keys.ToList());
        }

        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.establishActions() hasUi:{2}{3}", Id, getElementType(), settings.hasUi, CPLLCSDKUIX.cEOL));
            thermostat?.establishActions();
            lstMode?.establishActions();
            lstFan?.establishActions();
            lstSwing?.establishActions();
            lstSmart?.establishActions();
            sync?.establishActions();
        }

        public override void establishEvents()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishEvents()" + CPLLCSDKUIX.cEOL);
            thermostat?.establishEvents();
            lstMode?.establishEvents();
            lstFan?.establishEvents();
            lstSwing?.establishEvents();
            lstSmart?.establishEvents();
            sync?.establishEvents();
            // mode events are added before AbleUi runs, and AbleUi is the last step of setup.
            EstablishModeEvents();
            AbleUi();
        }

        // the sub-controls follow whether the device is enabled
        private void AbleUi()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.AbleUi() enabled:{2}{3}", Id, getElementType(), owner.isEnabled, CPLLCSDKUIX.cEOL));
            // the enable changes for all parts are grouped into one batched property update.
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                thermostat?.updateUI(true, owner.isEnabled);
                lstMode?.updateUI(true, owner.isEnabled);
                lstFan?.updateUI(true, owner.isEnabled);
                lstSwing?.updateUI(true, owner.isEnabled);
                lstSmart?.updateUI(true, owner.isEnabled);
                sync?.updateUI(true, owner.isEnabled);
            }
        }

        private string getModeEvent(int value)
        {
            // for example, index 2 gives the name "<Id>.2.modeActivity".
            return string.Format("{0}.{1}.modeActivity", Id, value);
        }

        private void EstablishModeEvents()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.EstablishModeEvents() count:{2}{3}", Id, getElementType(), device.modes.Count, CPLLCSDKUIX.cEOL));
            var list = device.modes.Keys.ToList();
            // one event is added per mode, in key order; for modes Heat, Cool and Auto, index 1 is
            // described as "HVAC Changed To Cool".
            for (int x = 0; x < list.Count; x++)
            {
                addEvent(getModeEvent(x), "HVAC Changed To " + list[x]);
            }

        }

        private void OnDevMode(string value)
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".OnDevMode() value:" + value + " lastMode:" + lastMode + CPLLCSDKUIX.cEOL);
            // an empty mode, or the same mode twice in a row, raises no event.
            if (string.IsNullOrEmpty(value) || (value == lastMode))
            {
                return;
            }
            lastMode = value;
            var list = device.modes.Keys.ToList();
            // a mode that is not among the keys still becomes lastMode but raises no event.
            var index = list.IndexOf(value);
            if (index >= 0)
            {
                raiseEvent(getModeEvent(index));
            }
        }

        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.createUI() indent:{2}{3}", Id, getElementType(), indent, CPLLCSDKUIX.cEOL));
            // the plain overload always includes the sync button.
            return createUI(indent, true);
        }

        public string createUI(int indent, bool includeSync)
        {
            onConsole?.Invoke(string.Format(
                "{0}.{1}.createUI() indent:{2} includeSync:{3}{4}", Id, getElementType(), indent, includeSync, CPLLCSDKUIX.cEOL));
            // a missing thermostat or humidity part yields null, which string concatenation treats
            // as empty.
            return thermostat?.createUI(indent) +
                    humidity?.createUI(indent) +
                    createListUI(indent) +
                    (includeSync ? createSyncUI(indent) : string.Empty);
        }

        public string createSyncUI(int indent)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.createSyncUI() indent:{2}{3}", Id, getElementType(), indent, CPLLCSDKUIX.cEOL));
            if (sync == null)
            {
                return string.Empty;
            }
            return createUIXButtonGroup(new CPLLCSDKExtensionUIBase[] { sync }, indent);
        }

        private string createListUI(int indent)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.createListUI() indent:{2}{3}", Id, getElementType(), indent, CPLLCSDKUIX.cEOL));
            // the lists that exist are placed two to a button group, so mode, fan and swing give
            // the groups [mode, fan] and [swing].
            var list = (new CPLLCSDKExtensionUIBase[] { lstMode, lstFan, lstSwing, lstSmart }).Where(x => x != null).ToList();
            var result = string.Empty;
            for (int x = 0; x < list.Count; x += 2)
            {
                result += createUIXButtonGroup(list.Skip(x).Take(2), indent);
            }
            return result;
        }

        private string createUIXButtonGroup(IEnumerable<CPLLCSDKExtensionUIBase> cmds, int indent)
        {
            onConsole?.Invoke(string.Format(
                "{0}.{1}.createUIXButtonGroup() indent:{2}{3}", Id, getElementType(), indent, CPLLCSDKUIX.cEOL));
            var list = cmds.ToList();
            // an empty set of controls produces no group markup at all.
            if (list.Count == 0)
            {
                return string.Empty;
            }
            else
            {
                return CPLLCSDKUIX.uiButtonGroupBegin(indent) +
                    string.Concat(list.Select(x => x.createUI(indent + CPLLCSDKUIX.tabIndent))) +
                    CPLLCSDKUIX.uiButtonGroupEnd(indent);
            }
        }

        public override void initializeUI()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".initializeUI()" + CPLLCSDKUIX.cEOL);
            thermostat?.initializeUI();
            humidity?.setText("HVAC Humidity Data", humidityText(), string.Empty, string.Empty);
            lstMode?.initializeUI();
            lstFan?.initializeUI();
            lstSwing?.initializeUI();
            lstSmart?.initializeUI();
            sync?.setButton("fad fa-sync", "fad fa-sync");
            // this flag lets updateUI skip initialisation on later calls.
            setInitialized(true);
        }

        public override void updateDeviceValues()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".updateDeviceValues()" + CPLLCSDKUIX.cEOL);
            thermostat?.updateDeviceValues();
            humidity?.setLine(1, humidityText());
            lstMode?.setValue(device.currentMode);
            OnDevMode(device.currentMode);
            lstFan?.setValue(device.currentFanMode);
            lstSwing?.setValue(device.currentSwing);
            lstSmart?.setValue(device.currentSmart);
        }

        public override void updateUI(bool visible = true, bool enabled = true)
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".updateUI()" + CPLLCSDKUIX.cEOL);
            // the UI is initialised lazily on the first update.
            if (!getInitialized())
            {
                initializeUI();
            }
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                thermostat?.updateUI(visible, enabled);
                lstMode?.updateUI(visible, enabled);
                lstFan?.updateUI(visible, enabled);
                lstSwing?.updateUI(visible, enabled);
                lstSmart?.updateUI(visible, enabled);
                sync?.updateUI(visible, enabled);
            }
            // listeners get the current icon and label after each update.
            onStateChanged?.Invoke(getIcon(), getLabel());
        }

        private string humidityText()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.humidityText() humidity:{2}%{3}", Id, getElementType(), device.humidity, CPLLCSDKUIX.cEOL));
            // Math.Round with its default midpoint rule rounds halves to even, so 44.5 gives "44%"
            // and 44.6 gives "45%".
            return string.Format("{0}%", Math.Round(device.humidity));
        }

        private void UiHeatSetpoint()
        {
            DeviceUiOp(d => device.setHeatTemp(d));
        }

        private void UiCoolSetpoint()
        {
            DeviceUiOp(d => device.setCoolTemp(d));
        }

        private void UiAutoSetpoint()
        {
            DeviceUiOp(d => device.setAutoTemp(d));
        }

        private void OnUiFan(string mode)
        {
            // the fan, swing and smart lists go straight to the device, without the local redraw
            // or events that OnUiMode adds.
            DeviceCheck(() => device.changeFanMode(mode));
        }

        private void OnUiSwing(string mode)
        {
            DeviceCheck(() => device.changeSwingMode(mode));
        }

        private void OnUiSmart(string mode)
        {
            DeviceCheck(() => device.changeSmartMode(mode));
        }

        private void DoSync()
        {
            DeviceCheck(() => device.sync());
        }

    }
}
