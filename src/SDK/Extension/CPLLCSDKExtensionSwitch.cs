/*
 * Drives a two-state switch element. Three sequence actions (true, false, toggle) and one UI
 * action all go through handleState, which records the value and calls onValueChanged only while
 * the element is active. setValue records a value without calling anyone, and updateUI turns the
 * stored value into the icon property. ON and OFF events are raised by switchEventOn and
 * switchEventOff, which share one event-state flag so that a repeated call in the same direction
 * raises nothing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Extension.Entities;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionSwitch : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 2;

        /// <summary>
        /// Called from handleState with the new value, and only while the element is active;
        /// setValue never calls it.
        /// </summary>
        public Action<bool> onValueChanged;

        private bool _value;
        /// <summary>
        /// Holds the last event raised: 0 before any, 1 after ON, 2 after OFF; switchEventOn and
        /// switchEventOff compare against it.
        /// </summary>
        private int _eventState;

        public CPLLCSDKExtensionSwitch(ICPLLCOwner owner, string type, int id)
        {
            this.owner = owner;
            setElementType(type);
            setElementId(id);
            Prefix = CPLLCMFPSwitch.prefix;
            hasEnable = false;
        }

        // Custom Properties

        public bool Value
        {
            get { return _value; }
        }

        private void storeValue(bool value)
        {
            _value = value;
        }

        // Default Properties

        public string prIcon
        {
            get { return pr(EntitiesExtensionSwitch.prIcon); }
        }

        public string prLabel
        {
            get { return pr(EntitiesExtensionSwitch.prLabel); }
        }

        // Custom Actions

        private string atTrue
        {
            get { return string.Format(EntitiesExtensionSwitch.atTrue, Id); }
        }

        private string atFalse
        {
            get { return string.Format(EntitiesExtensionSwitch.atFalse, Id); }
        }

        private string atToggle
        {
            get { return string.Format(EntitiesExtensionSwitch.atToggle, Id); }
        }

        private string atSetValue
        {
            get { return string.Format(EntitiesExtensionSwitch.atSetValue, Id); }
        }

        private string evOn
        {
            get { return string.Format(EntitiesExtensionSwitch.evOn, Id); }
        }

        private string evOff
        {
            get { return string.Format(EntitiesExtensionSwitch.evOff, Id); }
        }

        // Custom Properties

        private int eventState
        {
            get { return _eventState; }
        }

        private void storeEventState(int value)
        {
            _eventState = value;
        }

        // Methods

        public override void Dispose()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " freeing memory...");
        }

        public override void establishProperties()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " establishing properties...");

            // Icon and label start with no value; initializeUI fills the label and updateUI fills
            // the icon.
            base.addProperty<string>(prIcon, null);
            base.addProperty<string>(prLabel, null);

            base.establishProperties();
        }

        public override void establishActions()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " establishing actions...");

            // Each action id is formatted with this element's Id, so several switches on one owner
            // get distinct action names.
            addSequenceAction(atTrue, CPLLCSDKExtensionUIBase.friendlyName(Name, "set to true"), handleTrue);
            addSequenceAction(atFalse, CPLLCSDKExtensionUIBase.friendlyName(Name, "set to false"), handleFalse);
            addSequenceAction(atToggle, CPLLCSDKExtensionUIBase.friendlyName(Name, "toggled"), handleToggle);

            // Unlike the three sequence actions, the set-value action is a UI action and has no
            // friendly name.
            addUIAction(atSetValue, handleSetValue);
        }

        protected virtual void handleState(bool state)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} timer state change {2}", Id, Name, state));

            // An inactive element ignores incoming actions entirely, so neither the stored value
            // nor onValueChanged changes.
            if (!isActive) { return; }

            storeValue(state);
            if (onValueChanged != null) onValueChanged(state);
        }

        public void setValue(bool state)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} setting value to state change {2}", Id, Name, state));

            // Only stores the value and fires no callback; the icon reflects it after the next
            // updateUI.
            storeValue(state);
        }

        public override void establishEvents()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " establishing events...");

            addEvent(evOff, Name + " is turned OFF");
            addEvent(evOn, Name + " is turned ON");
        }

        public void switchEventOn()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " event raised for turned ON...");

            // only fire event if value is different
            if (eventState != 1)
            {
                raiseEvent(evOn);
            }
            // The state is stored even when the raise was skipped, and since it starts at 0, the
            // first call in either direction always raises.
            storeEventState(1);
        }

        public void switchEventOff()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " event raised for turned OFF...");

            // only fire event if value is different
            if (eventState != 2)
            {
                raiseEvent(evOff);
            }
            storeEventState(2);
        }

        public override void initializeUI()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " initializeUI...");

            this.setProperty<string>(prLabel, Name);
        }

        public override void updateUI(bool visible = true, bool enabled = true)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} updateUI {2} {3}", Id, Name, Value, visible));

            base.updateUI(visible, enabled);

            // The base update runs first, then true maps to "MouseUp" and false to "MouseDown".
            this.setProperty<string>(prIcon, Value ? "MouseUp" : "MouseDown");
        }

        private void handleTrue()
        {
            handleState(true);
        }

        private void handleFalse()
        {
            handleState(false);
        }

        private void handleToggle()
        {
            handleState(!Value);
        }

        /// <summary>
        /// Flips the stored value, the same as handleToggle, without reading any value from the
        /// action.
        /// </summary>
        private void handleSetValue()
        {
            handleState(!Value);
        }
    }
}
