/*
 * Presents a cover device (shade, curtain, door, gate, garage door) as an entry entity with on,
 * entryState, entryError and available-states properties, open, close and toggle actions, and four
 * closed/closing/opening/open events. A command runs from an action handler through turn, which
 * checks the on property and the license, may send the device command, then records the target in
 * device.isOn and marks the move through setState. When a transition time applies, a timer calls
 * transitionElapsed to set the end state. Update maps isMoving and isOn onto entryState and fires
 * an event only when the state code changes. Throughout, isOn true means closed.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceCover : ICPLLCDevice
    {
        /// <summary>
        /// Backing store for onConsole; the getter hands it out only while the owner is testing.
        /// </summary>
        private Action<string> onConsole_ = null;
        public Action<string, Exception> onException = null;
        public Action<bool> onStateChanged = null;
        public Action<bool> onMoving = null;

        private SOLNOTECCoverDevice device { get; set; }
        private ICPLLCOwner owner { get; set; }
        private CPLLCSDKDeviceSettings settings { get; set; }

        /// <summary>
        /// Timer that ends a timed move; disposed at the start of every setState and on Dispose.
        /// </summary>
        private SOLNOTECTimer transitioner { get; set; }
        /// <summary>
        /// Code of the last event fired: 1 closed, 2 closing, 3 opening, 4 open. It starts at 0, so
        /// the first Update always fires one.
        /// </summary>
        private int lastEvent { get; set; }

        public CPLLCSDKDeviceCover(ICPLLCOwner owner, SOLNOTECCoverDevice device)
        {
            this.device = device;
            this.owner = owner;
            settings = owner.Settings;

            settings.hasUi = false;
            // Default label; it stays "shade" for any category the switch below does not list.
            settings.coverType = "shade";

            // The label becomes the prefix of each event description, e.g. a gate's closed event
            // reads "gate " followed by cCloseClose.
            switch (device.Category)
            {
                case SOLNOTECCoverCat.unknown:
                    settings.coverType = "cover";
                    break;
                case SOLNOTECCoverCat.shade:
                    settings.coverType = "shade";
                    break;
                case SOLNOTECCoverCat.curtain:
                    settings.coverType = "curtain";
                    break;
                case SOLNOTECCoverCat.garagedoor:
                    settings.coverType = "garage door";
                    break;
                case SOLNOTECCoverCat.door:
                    settings.coverType = "door";
                    break;
                case SOLNOTECCoverCat.gate:
                    settings.coverType = "gate";
                    break;
            }
        }

        //implements ICPLLCDevice
        public Action<string> onConsole
        {
            get
            {
                // With no owner the device is treated as testing and the delegate is returned; a
                // non-testing owner gets null, so every onConsole?.Invoke is skipped.
                var testing = owner?.isTesting ?? true;
                if (testing == false) return null;
                return (onConsole_);
            }
            set
            {
                onConsole_ = value;
            }
        }

        public void Link()
        {
            onConsole?.Invoke("CPLLCSDKDeviceCover.Link " + device.Name + " ...");
            try
            {
                // Force a definition change so that what is added on initialize is seen
                ((BaseDriverEntity)owner.Entity).RaiseDefinitionChangedEvent();
                // Publishes the current device state at once; polling then keeps it current.
                Update();
                owner.startPolling();
            }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceCover.Link " + device.Name + " error", e); }
        }

        /// <summary>
        /// The on property also gates turn, so a cover whose license goes off ignores its actions.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            ((SOLNOTECProperty<bool>)owner.Properties["on"]).Value = state;
        }

        public void RetrieveAttributes()
        {
            //Nothing
        }

        public void Dispose()
        {
            // Ends any pending transition timer before halting polling.
            transitioner?.Dispose();
            owner.stopPolling();
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.establishAttributes {0} {1} isTesting=\"{2}\" model=\"{3}\" ID=\"{4}\" owner=\"{5}\"", cLogTag, device.Name, owner.isTesting, device.Model, device.ID, owner));

                // The extension must be built in this order: begin, add the Cover step and
                // standard prompts, then end with func.
                owner.beginExtension(false, true);

                owner.Configuration.addStep("Cover");
                owner.standardPromptsExtension();

                owner.endExtension(func);
            }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceCover.establishAttributes " + device.Name + " error", e); }
        }

        public void establishProperties()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.establishProperties {0} {1} {2}", cLogTag, device.Name, owner));


            owner.Properties["on"] = new SOLNOTECProperty<bool>(owner, "on");

            owner.Properties[cIsRoot] = new SOLNOTECProperty<bool>(owner, cIsRoot) { Value = true };
            owner.Properties["entryState"] = new SOLNOTECProperty<EntryState>(owner, "entryState");
            owner.Properties["entryError"] = new SOLNOTECProperty<EntryError?>(owner, "entryError");
            owner.Properties[cAvailableStates] = new SOLNOTECProperty<ICollection<EntryState>>(owner, cAvailableStates) { Value = establishPropertyAvailableStates() };

        }

        private ICollection<EntryState> establishPropertyAvailableStates()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.establishPropertyAvailableStates {0} {1} hasTransition={2} hasMultiState={3}", cLogTag, device.Name, device.hasTransition, settings.hasMultiState));
            var states = new List<EntryState>
            {
                EntryState.Closed,
                EntryState.Open
            };

            // Opening and Closing are offered only when a move can be reported: a transition time
            // lets setState mark the move, and hasMultiState marks it without a timer.
            if (device.hasTransition || settings.hasMultiState)
            {
                states.Add(EntryState.Opening);
                states.Add(EntryState.Closing);
            }
            return (states);
        }

        public void establishActions()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.establishActions {0} {1} {2}", cLogTag, device.Name, owner));
            //text replace
            settings.textOpen = "OPEN";
            settings.textClose = "CLOSE";

            // Every action ends in turn: open passes false, close passes true, toggle passes the
            // inverse of isOn.
            SOLNOTECAction.UI(owner, cGoOpen).onExecuted += actionGoOpen;
            SOLNOTECAction.UI(owner, cGoClose).onExecuted += actionGoClose;
            SOLNOTECAction.UI(owner, cGoToggle).onExecuted += actionGoToggle;
        }

        private void turn(bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.turn {0} current=\"{1}\" stopping=\"{2}\" open=\"{3}\" licensed=\"{4}\"", device.Name, device.isOn, device.isMoving, state, owner.isLicensed));

            // No command goes out while on is false (set by Update for an unavailable device or by
            // licenseStateChanged) or the owner is unlicensed.
            if (((SOLNOTECProperty<bool>)owner.Properties["on"]).Value == false) return;
            if (owner.isLicensed == false) return;

            if (settings.isDevice)
            {
                // true means close, matching isOn true as the closed state.
                if (state == true) device.setClose(); else device.setOpen();
                // For multi-state or feedback-only devices, isOn, device.state and the entity
                // properties are not changed here.
                if (settings.hasMultiState == true || settings.useOnlyFeedback == true) return;
            }


            // When isDevice is false no command is sent and only this local state changes.
            device.isOn = state;
            setState(state);

            Update();
        }

        private void setState(bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.setState {0} {1} state={2} hasTransition={3} hasMultiState={4} useOnlyFeedback={5}", cLogTag, device.Name, state, device.hasTransition, settings.hasMultiState, settings.useOnlyFeedback));
            // Dropping the earlier timer means a reversal mid-move starts a fresh countdown
            // instead of finishing the old one.
            transitioner?.Dispose();

            if (settings.hasMultiState == false)
            {
                // Without multi-state and without a transition, the method returns before
                // device.state is touched.
                if (device.hasTransition == false) return;
                if (settings.useOnlyFeedback == false)
                {
                    // Example: closing with transitionClose 3000 starts a 3000 timer; a 0 for that
                    // direction returns without marking the cover as moving.
                    var ms = state == true ? device.transitionClose : device.transitionOpen;
                    if (ms == 0) return;
                    transitioner = new SOLNOTECTimer(transitionElapsed, ms, false, true);
                }
            }

            // Reached for multi-state devices, for feedback-only devices with a transition, and
            // for timed moves; transitionElapsed later sets the end state.
            device.state = state == true ? SOLNOTECMoveState.closing : SOLNOTECMoveState.opening;
        }

        private void transitionElapsed()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.transitionElapsed {0} {1} current=\"{2}\"", cLogTag, device.Name, device.isOn));
            // isOn true ends as closed and false as opened.
            device.state = device.isOn == true ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
            Update();
        }

        public void establishEvents()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.establishEvents {0} {1} {2}", cLogTag, device.Name, owner));

            establishEventUI("closeOpen", cCloseOpen);
            establishEventUI("closeOpening", cCloseOpening);
            establishEventUI("closeClosing", cCloseClosing);
            establishEventUI("closeClose", cCloseClose);
        }

        private void establishEventUI(string name, string description)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.establishEventsUI {0} {1} name=\"{2}\" desc=\"{3}\" hasEvents={4}", cLogTag, device.Name, name, description, settings.hasEvents));
            // The old event is removed first, so with hasEvents false none of the four is left
            // registered.
            SOLNOTECEvent.Remove(owner, name);
            if (settings.hasEvents == true) owner.Events[name] = new SOLNOTECEvent(owner, name, settings.coverType + " " + description, true);
        }

        private void trigger(int value, string name)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.trigger {0} {1} value={2} name={3} lastValue={4}", cLogTag, device.Name, value, name, lastEvent));
            // Firing only on a change stops repeated Update calls from re-firing the same event;
            // lastEvent advances even when the named event is not registered.
            if (lastEvent != value)
            {
                if (owner.Events.ContainsKey(name) == true) owner.Events[name].Trigger();
                //update
                lastEvent = value;
            }
        }

        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceCover.handleInitialization " + device.Name + " ...");
                owner.startPolling();
            }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceCover.handleInitialization " + device.Name + " error", e); }
        }

        /// <summary>
        /// Only logs; the state work is done by Update.
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.Update {0} {1} currently=\"{2}\"", cLogTag, device.Name, device.isOn));

            }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceCover.update " + device.Name + " error", e); }
        }

        public void Update()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceCover.Update {0} {1} category=\"{2}\" licensed=\"{3}\" currently=\"{4}\" moving={5} available={6}", cLogTag, device.Name, device.Category, owner.isLicensed, device.isOn, device.isMoving, device.isAvailable));

            // While unlicensed, properties and events keep their current values.
            if (owner.isLicensed == false) return;

            try
            {
                ((SOLNOTECProperty<bool>)owner.Properties["on"]).Value = device.isAvailable;
                // An unavailable cover sets on to false, which also blocks turn, and keeps its
                // last entryState.
                if (device.isAvailable == false) return;

                ((SOLNOTECProperty<EntryError?>)owner.Properties["entryError"]).Value = null;

                // Four cases: moving and isOn gives Closing (2), moving and not isOn gives Opening
                // (3), idle and isOn gives Closed (1), idle and not isOn gives Open (4).
                if (device.isMoving == true)
                {
                    if (device.isOn == true)
                    {
                        ((SOLNOTECProperty<EntryState>)owner.Properties["entryState"]).Value = EntryState.Closing;
                        trigger(2, "closeClosing");
                    }
                    else
                    {
                        ((SOLNOTECProperty<EntryState>)owner.Properties["entryState"]).Value = EntryState.Opening;
                        trigger(3, "closeOpening");
                    }
                }
                else
                {
                    if (device.isOn == true)
                    {
                        ((SOLNOTECProperty<EntryState>)owner.Properties["entryState"]).Value = EntryState.Closed;
                        trigger(1, "closeClose");
                    }
                    else
                    {
                        ((SOLNOTECProperty<EntryState>)owner.Properties["entryState"]).Value = EntryState.Open;
                        trigger(4, "closeOpen");
                    }
                }
            }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceCover.Update " + device.Name + " error", e); }
        }

        //handlers
        private void actionGoOpen(string path, IDictionary<string, DriverEntityValue> parameters)
        {
            turn(false);
        }

        private void actionGoClose(string path, IDictionary<string, DriverEntityValue> parameters)
        {
            turn(true);
        }

        private void actionGoToggle(string path, IDictionary<string, DriverEntityValue> parameters)
        {
            // Toggle reverses the last target held in isOn, not a measured position.
            turn(!device.isOn);
        }
    }
}
