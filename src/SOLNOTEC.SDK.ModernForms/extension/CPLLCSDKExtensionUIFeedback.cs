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
            setDevice(device);
            setSettings(settings);
            setType(settings.coverType);
            setId(id);
            this.on = on;
            this.off = off;
            Prefix = "UIFB.";
        }

        public string caOn { get { return string.Format("{0}On", cba()); } }
        public string caOff { get { return string.Format("{0}Off", cba()); } }

        public override void Dispose()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".dispose" + CRLF);
        }

        public override void establishProperties()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".establishProperties()" + CRLF);
        }

        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("{0}.{1}.establishActions() () hasFeedbackActions:{2}{3}", Id, cbb(), settings.hasFeedbackActions, CRLF));
            if (!settings.hasFeedbackActions)
            {
                removeAction(caOn);
                removeAction(caOff);
                return;
            }
            addSequenceAction(caOn, CPLLCSDKExtensionUIBase.friendlyName(settings.coverType, "Activate " + on.text), handleFeedbackOn);
            addSequenceAction(caOff, CPLLCSDKExtensionUIBase.friendlyName(settings.coverType, "Activate " + off.text), handleFeedbackOff);
        }

        protected virtual void handleFeedback(bool state)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.handleFeedback() state:{2}{3}", Id, cbb(), state, CRLF));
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
