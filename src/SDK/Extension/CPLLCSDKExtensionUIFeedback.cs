/*
 * Turns a pair of configured buttons into two sequence actions that report a boolean. The
 * constructor stores the owner, device, settings and both buttons. establishActions either
 * registers the two actions or removes them, depending on settings.hasFeedbackActions. When an
 * action fires, handleFeedbackOn or handleFeedbackOff passes true or false to handleFeedback.
 * handleFeedback logs the state and hands it to onValueChanged.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIFeedback : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 0;

        private CPLLCSDKUIXButton _on;
        private CPLLCSDKUIXButton _off;

        private CPLLCSDKUIXButton on { get { return _on; } set { _on = value; } }
        private CPLLCSDKUIXButton off { get { return _off; } set { _off = value; } }

        public Action<bool> onValueChanged;

        public CPLLCSDKExtensionUIFeedback(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off)
        {
            setOwner(owner);
            setBaseDevice(device);
            setSettings(settings);
            setElementType(settings.coverType);
            setElementId(id);
            this.on = on;
            this.off = off;
            Prefix = "UIFB.";
        }

        /// <summary>
        /// action names come from the element id, so id 5 gives "5On" and "5Off"; establishActions
        /// uses these same names both to add and to remove the actions, so the two must stay in
        /// step.
        /// </summary>
        public string caOn { get { return string.Format("{0}On", getElementId()); } }
        public string caOff { get { return string.Format("{0}Off", getElementId()); } }

        public override void Dispose()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".dispose" + CPLLCSDKUIX.cEOL);
        }

        public override void establishProperties()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishProperties()" + CPLLCSDKUIX.cEOL);
        }

        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.establishActions() () hasFeedbackActions:{2}{3}", Id, getElementType(), settings.hasFeedbackActions, CPLLCSDKUIX.cEOL));
            // when feedback actions are turned off, any pair registered earlier under these names
            // is removed, and the method returns before on.text and off.text are read.
            if (!settings.hasFeedbackActions)
            {
                removeAction(caOn);
                removeAction(caOff);
                return;
            }
            // the label is built from the button text, so a button with text "Open" gives
            // "Activate Open", which friendlyName then combines with settings.coverType.
            addSequenceAction(caOn, CPLLCSDKExtensionUIBase.friendlyName(settings.coverType, "Activate " + on.text), handleFeedbackOn);
            addSequenceAction(caOff, CPLLCSDKExtensionUIBase.friendlyName(settings.coverType, "Activate " + off.text), handleFeedbackOff);
        }

        /// <summary>
        /// both action handlers funnel through this one method, so an override changes what happens
        /// for the on action and the off action alike.
        /// </summary>
        protected virtual void handleFeedback(bool state)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.handleFeedback() state:{2}{3}", Id, getElementType(), state, CPLLCSDKUIX.cEOL));
            onValueChanged?.Invoke(state);
        }

        private void handleFeedbackOn()
        {
            handleFeedback(true);
        }

        private void handleFeedbackOff()
        {
            handleFeedback(false);
        }

    }
}
