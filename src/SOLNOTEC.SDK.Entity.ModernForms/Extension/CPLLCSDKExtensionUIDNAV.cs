#region Using Directives

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUIDNAV : CPLLCSDKExtensionUIBase {
        #region Constants

        public const int totalIDs = 6;
        public const long keyUp = 1L;
        public const long keyDown = 2L;
        public const long keyLeft = 3L;
        public const long keyRight = 4L;
        public const long keyOK = 5L;

        #endregion

        #region Internal Members

        public System.Action<long> onKeyPressed;
        #endregion

        #region Extended Members

        private bool mHasSequence = true;
        #endregion

        public CPLLCSDKExtensionUIDNAV(ICPLLCOwner owner, string type, int id) {
            ann(owner);
            ann(type);
            ann(id);
            Prefix = ab.et(-137953790);
        }

        public bool hasSequence {
            get => mHasSequence;
            set => mHasSequence = value;
        }

        public string caUpCommand => keyAction(keyUp);
        public string caDownCommand => keyAction(keyDown);
        public string caLeftCommand => keyAction(keyLeft);
        public string caRightCommand => keyAction(keyRight);
        public string caOKCommand => keyAction(keyOK);

        private string keyAction(long key) {
            return string.Format(ab.et(-137960036), Prefix, cba() + key);
        }

        #region Implement Base

        public override void Dispose() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137962956));
        }
        #endregion

        #region Implement UI

        public override void establishActions() {
            onConsole?.Invoke(string.Format(ab.et(-137962196), Id, cbb(), hasSequence));
            keyAction(caUpCommand, ab.et(-137953763), keyUp);
            keyAction(caDownCommand, ab.et(-137953772), keyDown);
            keyAction(caLeftCommand, ab.et(-137953759), keyLeft);
            keyAction(caRightCommand, ab.et(-137953734), keyRight);
            keyAction(caOKCommand, ab.et(-137953381), keyOK);
        }

        private void keyAction(string command, string name, long key) {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137953738) + command + ab.et(-137985616) + name);
            removeAction(CPLLCSDKExtensionUIBase.setCommand(command));
            if (hasSequence)
                addSequenceAction(CPLLCSDKExtensionUIBase.setCommand(command), cbb() + ab.et(-137983262) + name + ab.et(-137960872),
                                  () => handleKey(key));
            addUIAction(command, () => handleKey(key));
        }

        protected virtual void handleKey(long key) {
            onConsole?.Invoke(string.Format(ab.et(-137953700), Id, cbb(), key, isActive));
            if (!isActive)
                return;
            onKeyPressed?.Invoke(key);
        }

        public override string createUI(int indent = 15) {
            onConsole?.Invoke(string.Format(ab.et(-137959309), Id, cbb(), indent));
            return CPLLCSDKUIX.uiBeginOfLine(ab.et(-137953665), indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiCommand(ab.et(-137953656), caUpCommand) +
                   CPLLCSDKUIX.uiCommand(ab.et(-137953635), caDownCommand) +
                   CPLLCSDKUIX.uiCommand(ab.et(-137953632), caLeftCommand) +
                   CPLLCSDKUIX.uiCommand(ab.et(-137953609), caRightCommand) +
                   CPLLCSDKUIX.uiCommand(ab.et(-137953571), caOKCommand) +
                   uiCommon() +
                   CPLLCSDKUIX.uiEndofLine();
        }
        #endregion
    }
}
