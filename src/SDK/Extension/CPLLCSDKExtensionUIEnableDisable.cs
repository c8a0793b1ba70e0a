using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Holds the owner's enabled state, saves it as a string attribute, and raises enable or
    /// disable events.
    /// </summary>
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 0;

        public Action<bool> onValueChanged;

        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string type = "Extension", int id = 0)
        {
            setOwner(owner);
            setElementType(type);
            setElementId(id);
            Prefix = "UIED.";
        }

        public bool State
        {
            // Reads straight from the owner. No copy is kept here.
            get { return (owner.isEnabled); }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".dispose" + CPLLCSDKUIX.cEOL);
        }

        public override void establishAttributes()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishAttributes()" + CPLLCSDKUIX.cEOL);
            establishAttributes(CPLLCSDKDevice.enabled);
        }

        public void establishAttributes(string value)
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishAttributes() - " + value);
            this.addSaved<string>(CPLLCSDKAttribute.anyState, value);
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".retrieveAttributes()" + CPLLCSDKUIX.cEOL);
            // A missing saved value defaults to enabled. Any stored string other than
            // CPLLCSDKDevice.enabled counts as disabled.
            owner.isEnabled = (this.getSaved<string>(CPLLCSDKAttribute.anyState, CPLLCSDKDevice.enabled) == CPLLCSDKDevice.enabled);
            // Raised on every retrieval, even when the state did not change.
            raiseEvent(owner.isEnabled ? CPLLCSDKDevice.enable : CPLLCSDKDevice.disable);
        }

        public override void establishProperties()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishProperties()" + CPLLCSDKUIX.cEOL);
        }

        public override void establishActions()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishActions()" + CPLLCSDKUIX.cEOL);
            // Actions are keyed by the enabled and disabled strings, while events use the separate
            // enable and disable names.
            addSequenceAction(CPLLCSDKDevice.enabled, this.getElementType() + " enable", () => handleState(true));
            addSequenceAction(CPLLCSDKDevice.disabled, this.getElementType() + " disable", () => handleState(false));
        }

        protected virtual void handleState(bool enabled)
        {
            onConsole?.Invoke($"{Id}.{getElementType()}.handleState() - {enabled} isLicensed:{owner.isLicensed} isEnabled:{owner.isEnabled}{CPLLCSDKUIX.cEOL}");
            // An unlicensed owner ignores requests. A request for the current state is a no-op, so
            // it does not store, raise an event or call back.
            if (!owner.isLicensed || (owner.isEnabled == enabled))
            {
                return;
            }
            // Order: owner state, then the stored attribute, then the event, then the callback.
            owner.isEnabled = enabled;
            this.storeSaved<string>(CPLLCSDKAttribute.anyState, enabled ? CPLLCSDKDevice.enabled : CPLLCSDKDevice.disabled);
            raiseEvent(enabled ? CPLLCSDKDevice.enable : CPLLCSDKDevice.disable);
            onValueChanged?.Invoke(enabled);
        }

        public override void establishEvents()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishEvents()" + CPLLCSDKUIX.cEOL);
            addEvent(CPLLCSDKDevice.enable, this.getElementType() + " is enabled.");
            addEvent(CPLLCSDKDevice.disable, this.getElementType() + " is disabled.");
        }
    }
}
