/*
 * Exposes a configurable list of numbered click events, slots 1 to Number, plus a status tile
 * showing the last one fired. Configuration supplies an icon and one text per slot.
 * RetrieveAttributes loads them, establishEvents registers an event only for slots with text, and
 * trigger fires a slot, keeps its text as Last, stores it under the saved key "event" and
 * refreshes the tile. An optional enable/disable extension switches the tile between an enabled
 * page and a "Disabled" page; without it the tile stays enabled. Initialization runs once through
 * updateUIInitialize, which sets owner.isInitialized so updateUI does not repeat it.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceEventList : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Default slot count when the constructor is given none.
        /// </summary>
        public const int cMaximum = 20;
        private Action<string> onConsole_ = null;
        public Action<string, Exception> onException = null;

        public Action addAttributes = null;
        public Action<int, string> onEventRaised = null;
        /// <summary>
        /// Slot count, fixed at construction; it sizes texts and bounds every loop and trigger
        /// index.
        /// </summary>
        private int number_;
        public int Number
        {
            get { return (number_); }
        }

        /// <summary>
        /// Text of the last fired event, reloaded from the saved "event" value in
        /// RetrieveAttributes.
        /// </summary>
        private string last_ = string.Empty;
        public string Last
        {
            get { return (last_); }
        }

        /// <summary>
        /// Icon shown on the tile, from configuration or settings.iconClose.
        /// </summary>
        private string icon_ = string.Empty;
        /// <summary>
        /// Per-slot texts, trimmed, with slot i held at index i-1; an empty entry means the slot
        /// gets no event.
        /// </summary>
        private string[] texts;

        private SOLNOTECBaseDevice device { get; set; }
        private ICPLLCOwner owner { get; set; }
        private CPLLCSDKDeviceSettings settings { get; set; }

        private CPLLCSDKExtensionUIScreen UIscreen { get; set; }
        private CPLLCSDKExtensionUIEnableDisable UIenableDisable { get; set; }

        public CPLLCSDKDeviceEventList(ICPLLCOwner owner, SOLNOTECBaseDevice device, int number = cMaximum)
        {
            try
            {
                this.device = device;
                this.owner = owner;
                this.settings = owner.Settings;

                // Clamps to 1..99: 0 or a negative value gives 1, 150 gives 99, and the default
                // gives 20.
                number_ = Math.Max(1, Math.Min(99, number));
                texts = new string[Number];

                // Created only when enable/disable is configured; when it is null, Link and
                // RetrieveAttributes force the tile to enabled.
                if (settings.hasEnableDisable == true) UIenableDisable = new CPLLCSDKExtensionUIEnableDisable(this.owner);

                UIscreen = new CPLLCSDKExtensionUIScreen(this.owner, this.device, settings, 10);
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + this.device?.Name + " error", e); }
        }

        //implements ICPLLCDevice
        public Action<string> onConsole
        {
            get
            {
                // With no owner the delegate is returned; a non-testing owner gets null, which
                // silences logging.
                var testing = owner?.isTesting ?? true;
                if (testing == false) return null;
                return (onConsole_);
            }
            set
            {
                onConsole_ = value;
            }
        }

        //implements IDisposable
        public void Dispose()
        {
            UIenableDisable?.Dispose();
            UIscreen?.Dispose();
        }

        //handlers
        public void Link()
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} {1} Link isTesting=\"{2}\"", cLogTag, device.Name, settings.isTesting));

                // event from UI enable disable
                if (UIenableDisable != null)
                {
                    // Hands the extension the stored delegate, not the testing-gated getter.
                    UIenableDisable.onConsole = onConsole_;
                    UIenableDisable.onException += onException;
                    UIenableDisable.onValueChanged += UIenableDisable_onValueChanged;
                }
                else
                    enableDisableUI(true);

                UIscreen.onConsole = onConsole_;
                UIscreen.onException += onException;

                // updateUIInitialize sets isInitialized, so the updateUI call that follows does
                // not run it again.
                updateUIInitialize();

                updateUI();
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + this.device.Name + " error", e); }
        }

        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} {1} licenseStateChanged {2}", cLogTag, device.Name, state));
            ((SOLNOTECProperty<bool>)owner.Properties["on"]).Value = state;
        }

        //implements ICPLLCDeviceExtension
        private static string eventKey(int eventNumber) { return (string.Format("event{0}", eventNumber)); }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} {1} establishAttributes isTesting=\"{2}\" number=\"{3}\"", cLogTag, device.Name, owner.isTesting, Number));

                // Extension order matters: begin, add every item, then end with func.
                owner.beginExtension(true, false);

                UIscreen.establishAttributes();

                // When the field is cleared, RetrieveAttributes falls back to settings.iconClose.
                owner.Configuration.addString(cIcon, "Color icon shown when controls are disable", "1", settings.iconClose, required: false, secret: false);

                for (var i = 1; i <= Number; i++)
                {
                    // One optional text per slot, keyed event1 to eventN, e.g. event3 for slot 3.
                    owner.Configuration.addString(eventKey(i), string.Format("Event {0} text", i), string.Format(@"{0} <text equal=""This is a sample"">This is a sample</text> |", i, i), string.Empty, required: false, secret: false);
                }

                // Saved value holding the last fired event text, written by trigger.
                owner.Configuration.addSaved<string>("event", string.Empty);

                UIenableDisable?.establishAttributes();

                // Lets the hosting code add its own configuration items before the extension is
                // closed.
                addAttributes?.Invoke();

                owner.endExtension(func);
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + this.device.Name + " error", e); }
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke(GetType().Name + " " + device.Name + " RetrieveAttributes");

            UIscreen?.retrieveAttributes();

            //use default close icon if cleared
            icon_ = owner.Configuration.getString(cIcon);
            // A whitespace-only value also counts as cleared.
            if (string.IsNullOrWhiteSpace(icon_)) icon_ = settings.iconClose;


            for (var i = 1; i <= Number; i++)
            {
                // Null values become empty strings, so establishEvents registers no event for that
                // slot.
                texts[i - 1] = (owner.Configuration.getString(eventKey(i)) ?? string.Empty).Trim();
            }

            last_ = owner.Configuration.getSaved<string>("event", string.Empty) ?? string.Empty;

            UIenableDisable?.retrieveAttributes();
            // Applies the stored enable state; without the extension the tile is forced to
            // enabled.
            if (UIenableDisable != null) enableDisableUI(UIenableDisable.State); else enableDisableUI(true);
        }

        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke(GetType().Name + " " + device.Name + " establishProperties");

                owner.Base.establishPropertiesUI();
                owner.Base.establishPropertiesMain();

                //extra
                owner.Properties["on"] = new SOLNOTECProperty<bool>(owner, "on") { Value = true };

                UIenableDisable?.establishProperties();
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + this.device.Name + " establishProperties", e); }
        }

        public void establishActions()
        {
            onConsole?.Invoke(GetType().Name + " " + device.Name + " establishActions");

            UIenableDisable?.establishActions();

            // The test action only logs.
            SOLNOTECAction.UI(owner, cTest).onExecuted += actionTest;
        }

        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke(GetType().Name + " " + device.Name + " establishEvents");

                //Add events
                UIenableDisable?.establishEvents();

                // Depends on RetrieveAttributes having filled texts; each slot's old event is
                // removed and added back only when its text is non-empty.
                for (var i = 1; i <= Number; i++)
                {
                    var name = eventKey(i);
                    SOLNOTECEvent.Remove(owner, name);
                    if (string.IsNullOrEmpty(texts[i - 1]) == false)
                        owner.Events[name] = new SOLNOTECEvent(owner, name, eventText(i), true);
                }
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + this.device.Name + " establishEvents", e); }
        }
        /// <summary>
        /// Example: slot 2 with the text "Lobby" gives "Click 2 Lobby".
        /// </summary>
        private string eventText(int index) { return (string.Format("Click {0} {1}", index, texts[index - 1])); }

        public bool trigger(int index)
        {
            onConsole?.Invoke(string.Format("{0} {1} trigger index=\"{2}\" licensed={3} enabled={4}", cLogTag, device.Name, index, owner.isLicensed, owner.isEnabled));

            try
            {
                // An out-of-range, unlicensed, disabled or text-less slot returns false and leaves
                // Last unchanged.
                if (index < 1 || index > Number) return (false);
                if (owner.isLicensed == false || owner.isEnabled == false) return (false);

                var name = eventKey(index);
                if (owner.Events.ContainsKey(name) == false) return (false);
                owner.Events[name].Trigger();

                last_ = eventText(index);
                // Stored so that RetrieveAttributes restores Last.
                owner.Configuration.storeSaved<string>("event", Last, null);

                updateValues();

                // Listeners get the bare slot text, not the "Click n" form kept in Last.
                onEventRaised?.Invoke(index, texts[index - 1]);
                return (true);
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + device.Name + " trigger error", e); }


            return (false);
        }

        public int trigger(string events)
        {
            onConsole?.Invoke(GetType().Name + @" " + device.Name + " trigger \"" + events + @""" ...");

            var triggered = 0;

            // A null parse result counts as no indexes and returns 0; a repeated index fires and
            // counts each time.
            foreach (var index in SOLNOTECString.toEvents(events) ?? new List<int>())
                if (trigger(index) == true) triggered++;

            return (triggered);
        }

        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke(GetType().Name + " " + device.Name + " handleInitialization");
                updateValues();
            }
            catch (Exception e) { onException?.Invoke(GetType().Name + " " + this.device.Name + " handleInitialization", e); }
        }

        private void updateValues()
        {
            // Before any event has fired, the tile shows the UI title.
            var value = string.IsNullOrEmpty(Last) ? settings.uiTitle : Last;

            onConsole?.Invoke(GetType().Name + " " + device.Name + " updateUI value=\"" + icon_ + "\" title=\"" + value);


            // The four writes are grouped in one batched update, which ends when the using block
            // disposes it.
            using (((BaseDriverEntity)owner.Base).PropertyChangeTracker.StartBatchedUpdate(startAsyncThread: false))
            {
                ((SOLNOTECProperty<string>)owner.Properties[cIcon]).Value = icon_;
                ((SOLNOTECProperty<string>)owner.Properties["value"]).Value = value;
                ((SOLNOTECProperty<string>)owner.Properties["valuelabel"]).Value = value;
                ((SOLNOTECProperty<string>)owner.Properties[cTitle]).Value = settings.uiTitle;
            }
        }

        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format("{0} {1} enableDisableUI state=\"{2}\"", cLogTag, device.Name, state));


            // Enabling clears text and icon here, then updateValues at the end restores icon_ and
            // the last value; disabling keeps "Disabled" and the disabled icon.
            var enabledUI = state == true ? TPenabled() : TPdisabled();
            var text = state == true ? string.Empty : "Disabled";
            var icons = state == true ? string.Empty : "icon_camera_nvx_disabled_alert_error";

            using (((BaseDriverEntity)owner.Base).PropertyChangeTracker.StartBatchedUpdate(startAsyncThread: false))
            {
                ((SOLNOTECProperty<string>)owner.Properties[cEnabled]).Value = enabledUI;
                ((SOLNOTECProperty<string>)owner.Properties["value"]).Value = text;
                ((SOLNOTECProperty<string>)owner.Properties["valuelabel"]).Value = text;
                ((SOLNOTECProperty<string>)owner.Properties[cIcon]).Value = icons;
            }

            if (state == true) updateValues();
        }

        private string TPenabled()
        {
            onConsole?.Invoke(string.Format("{0} {1} TPenabled hasHome={2} hasRoom={3}", cLogTag, device.Name, settings.hasHome, settings.hasRoom));

            // Builds the page from a header, an empty status page and a footer.
            return
                CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom) +
                CPLLCSDKUIX.uiPageBegin(cStatus, true) +

                CPLLCSDKUIX.uiPageEnd() +

                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string TPdisabled()
        {
            onConsole?.Invoke(GetType().Name + " " + device.Name + " TPdisabled");

            return
                CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom) +
                CPLLCSDKUIX.uiPageBegin(cStatus, true) +

                CPLLCSDKUIX.uiPageEnd() +

                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Forwards to updateUI.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke(GetType().Name + " " + device.Name + " update");

            updateUI();
        }

        public void updateUIInitialize()
        {
            onConsole?.Invoke(GetType().Name + " " + device.Name + " updateUIInitialize title=\"" + settings.uiTitle);

            using (((BaseDriverEntity)owner.Base).PropertyChangeTracker.StartBatchedUpdate(startAsyncThread: false))
            {
                ((SOLNOTECProperty<string>)owner.Properties[cTitle]).Value = settings.uiTitle;
                UIenableDisable?.initializeUI();
            }

            updateValues();

            // From here on updateUI skips the first-time setup.
            owner.isInitialized = true;
        }

        public void updateUI()
        {
            onConsole?.Invoke(string.Format("{0} {1} updateUI hadError=\"{2}\" initializing=\"{3}\" licensed={4} enabled={5}", cLogTag, device.Name, owner.Base._hasError, owner.initializing, owner.isLicensed, owner.isEnabled));


            // Does nothing while the base reports an error, during initialization or while
            // unlicensed; otherwise it only runs the first-time setup if it has not yet run.
            if (owner.Base._hasError || owner.initializing || owner.isLicensed == false)
                return;
            if (owner.isInitialized == false)
                updateUIInitialize();
        }

        //handlers
        private void UIenableDisable_onValueChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} {1} baseOnValueChange state={2}", cLogTag, device.Name, state));

            // The extension's value change switches the tile between the enabled and disabled
            // pages.
            enableDisableUI(state);
        }

        private void actionTest(string path, IDictionary<string, DriverEntityValue> parameters)
        {
            // Only logs the call.
            onConsole?.Invoke(GetType().Name + " " + device.Name + " action");
        }

    }
}
