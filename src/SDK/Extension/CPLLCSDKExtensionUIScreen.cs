/*
 * Adds two optional yes/no prompts to a device's settings, one for adding it to the home screen
 * and one for adding it to the room screen, and copies the answers back into those settings.
 * establishAttributes registers both boolean fields on the owner's UI definition only when hasUi
 * and promptScreen are both set. retrieveAttributes checks the same condition: it reads the fields
 * when they were registered and otherwise falls back to defHome and defRoom, so hasHome and
 * hasRoom are assigned either way.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.UIX;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
    {
        #region Constants
        public const int totalIDs = 1;
        /// <summary>
        /// The {0} in these keys is filled with settings.coverType, so a coverType of "FAN" gives
        /// the key "FAN.ADD_HOME".
        /// </summary>
        private const string kHome = "{0}.ADD_HOME";
        private const string kRoom = "{0}.ADD_ROOM";
        private const string kHomeScreen = "SCREENS.ADD_TO_HOME_SCREEN";
        private const string kbHomeScreen = "SCREENS.ADD_TO_HOME_SCREEN_DESCRIPTION";
        private const string kRoomScreen = "SCREENS.ADD_TO_ROOM_SCREEN";
        private const string kbRoomScreen = "SCREENS.ADD_TO_ROOM_SCREEN_DESCRIPTION";
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id)
               : base()
        {
            setOwner(owner);
            setBaseDevice(device);
            setSettings(settings);
            setElementType(settings.coverType);
            setElementId(id);

            Prefix = "UI";
        }
        #endregion

        #region Properties
        private string hasHomeKey()
        {
            return string.Format(kHome, settings.coverType);
        }

        private string hasRoomKey()
        {
            return string.Format(kRoom, settings.coverType);
        }
        #endregion

        #region System Methods
        public override void Dispose()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.Dispose()");
        }

        public override void establishAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishAttributes() PROMPT {settings.promptScreen} HASUI {settings.hasUi}");
            // Both flags must be true; if either is false nothing is registered, and
            // retrieveAttributes then uses the defaults.
            if ((!settings.hasUi) || (!settings.promptScreen)) return;

            owner.UIDef.addBoolean(hasHomeKey(), kHomeScreen, kbHomeScreen, settings.defHome, true, false);
            owner.UIDef.addBoolean(hasRoomKey(), kRoomScreen, kbRoomScreen, settings.defRoom, true, false);
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.retrieveAttributes()");
            // Same condition as in establishAttributes, so getBool is only called for keys that
            // were actually added.
            var prompt = settings.hasUi && settings.promptScreen;
            settings.hasHome = (prompt) ? owner.UIDef.getBool(hasHomeKey()) : settings.defHome;
            settings.hasRoom = (prompt) ? owner.UIDef.getBool(hasRoomKey()) : settings.defRoom;
        }

        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishProperties()");
        }
        #endregion
    }
}
