using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 0;

        public Action<bool> onValueChanged;

        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string type = "Extension", int id = 0)
        {
            setOwner(owner);
            setType(type); ;
            setId(id);
            Prefix = "UIED.";
        }

        public bool State
        {
            get { return (this.device.isEnabled); }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".dispose" + CRLF);
        }

        public override void establishAttributes()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".establishAttributes()" + CRLF);
            establishAttributes(CPLLCSDKDevice.enabled);
        }

        public void establishAttributes(string value)
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".establishAttributes() - " + value);
            this.addSaved<string>(CPLLCSDKAttribute.anyState, value);
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".retrieveAttributes()" + CRLF);
            this.device.isEnabled = (this.getSaved<string>(CPLLCSDKAttribute.anyState, CPLLCSDKDevice.enabled) == CPLLCSDKDevice.enabled);
            raiseEvent(this.device.isEnabled ? CPLLCSDKDevice.enable : CPLLCSDKDevice.disable);
        }

        public override void establishProperties()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".establishProperties()" + CRLF);
        }

        public override void establishActions()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".establishActions()" + CRLF);
            addSequenceAction(CPLLCSDKDevice.enabled, this.cbb() + " enable", () => handleState(true));
            addSequenceAction(CPLLCSDKDevice.disabled, this.cbb() + " disable", () => handleState(false));
        }

        protected virtual void handleState(bool enabled)
        {
            onConsole?.Invoke($"{Id}.{cbb()}.handleState() - {enabled} isLicensed:{device.isLicensed} isEnabled:{device.isEnabled}{CRLF}");
            if (!device.isLicensed || (device.isEnabled == enabled))
            {
                return;
            }
            device.isEnabled = enabled;
            this.storeSaved<string>(CPLLCSDKAttribute.anyState, enabled ? CPLLCSDKDevice.enabled : CPLLCSDKDevice.disabled);
            raiseEvent(enabled ? CPLLCSDKDevice.enable : CPLLCSDKDevice.disable);
            onValueChanged?.Invoke(enabled);
        }

        public override void establishEvents()
        {
            onConsole?.Invoke(this.Id + "." + this.cbb() + ".establishEvents()" + CRLF);
            addEvent(CPLLCSDKDevice.enable, this.cbb() + " is enabled.");
            addEvent(CPLLCSDKDevice.disable, this.cbb() + " is disabled.");
        }
    }
}
