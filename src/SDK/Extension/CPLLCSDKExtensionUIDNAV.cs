/*
 * Directional pad with Up, Down, Left, Right and OK keys, each with its own command name built
 * from the prefix, the element id and a key code. Each key is registered as a UI action and, when
 * hasSequence is set, also as a sequence action. Both routes go to handleKey, which forwards the
 * key code to onKeyPressed only while the element is active.
 */
#region Using Directives

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUIDNAV : CPLLCSDKExtensionUIBase {
        #region Constants

        /// <summary>
        /// Matches the element id plus the five key offsets 1..5 used by keyAction.
        /// </summary>
        public const int totalIDs = 6;
        /// <summary>
        /// Key codes double as offsets added to the element id in command names and are passed
        /// as-is to onKeyPressed.
        /// </summary>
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
            setOwner(owner);
            setElementType(type);
            setElementId(id);
            Prefix = "DN";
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

        /// <summary>
        /// For example, element id 100 with keyUp gives "DN_id_p101". The prefix set in the
        /// constructor is part of every command name.
        /// </summary>
        private string keyAction(long key) {
            return string.Format("{0}_id_p{1}", Prefix, getElementId() + key);
        }

        #region Implement Base

        public override void Dispose() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [Dispose]");
        }
        #endregion

        #region Implement UI

        public override void establishActions() {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [establishActions] {2}", Id, getElementType(), hasSequence));
            keyAction(caUpCommand, "Up", keyUp);
            keyAction(caDownCommand, "Down", keyDown);
            keyAction(caLeftCommand, "Left", keyLeft);
            keyAction(caRightCommand, "Right", keyRight);
            keyAction(caOKCommand, "OK", keyOK);
        }

        /// <summary>
        /// The sequence action is removed first so repeated calls do not leave a duplicate or stale
        /// entry, and it is re-added only when hasSequence is set. The UI action is added in every
        /// case.
        /// </summary>
        private void keyAction(string command, string name, long key) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [keyAction] " + command + "/" + name);
            removeAction(CPLLCSDKExtensionUIBase.setCommand(command));
            if (hasSequence)
                addSequenceAction(CPLLCSDKExtensionUIBase.setCommand(command), getElementType() + " " + name + " Press",
                                  () => handleKey(key));
            addUIAction(command, () => handleKey(key));
        }

        protected virtual void handleKey(long key) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [handleKey] key = {2} isActive = {3}", Id, getElementType(), key, isActive));
            if (!isActive)
                return;
            onKeyPressed?.Invoke(key);
        }

        /// <summary>
        /// Each direction slot of the pad is bound to the command name that establishActions
        /// registered for it.
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [createUI] indent {2}", Id, getElementType(), indent));
            return CPLLCSDKUIX.uiBeginOfLine("dpad", indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiCommand("\\$onUpAction", caUpCommand) +
                   CPLLCSDKUIX.uiCommand("\\$onDownAction", caDownCommand) +
                   CPLLCSDKUIX.uiCommand("\\$onLeftAction", caLeftCommand) +
                   CPLLCSDKUIX.uiCommand("\\$onRightAction", caRightCommand) +
                   CPLLCSDKUIX.uiCommand("\\$onSelectAction", caOKCommand) +
                   uiCommon() +
                   CPLLCSDKUIX.uiEndofLine();
        }
        #endregion
    }
}
