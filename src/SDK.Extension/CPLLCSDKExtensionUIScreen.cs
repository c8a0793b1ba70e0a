using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.UIX;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
    {
        #region Constants
        public const int totalIDs = 1;
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id)
               : base()
        {
            Owner = owner;
            Device = device;
            Settings = settings;
            coverType = Settings.coverType;
            Id = id;

            Prefix = "UI";
        }
        #endregion

        #region Properties
        private string hasHomeKey()
        {
            return string.Format(kHome, coverType);
        }

        private string hasRoomKey()
        {
            return string.Format(kRoom, coverType);
        }
        #endregion

        #region System Methods
        public override void Dispose()
        {
            onConsole?.Invoke($"{Id}: {name}.Dispose()");
        }

        public override void establishAttributes()
        {
            onConsole?.Invoke($"{Id}: {name}.establishAttributes() PROMPT {CoverDefinition.promptScreen} HASUI {CoverDefinition.hasUi}");
            if ((!CoverDefinition.hasUi) || (!CoverDefinition.promptScreen)) return;

            Owner.UIDef.addBoolean(hasHomeKey(), kFeedback, kbFeedback, CoverDefinition.defHome, true, false);
            Owner.UIDef.addBoolean(hasRoomKey(), kNotifications, kbNotifications, CoverDefinition.defRoom, true, false);
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke($"{Id}: {name}.retrieveAttributes()");
            var prompt = CoverDefinition.hasUi && CoverDefinition.promptScreen;
            CoverDefinition.hasHome = (prompt) ? Owner.UIDef.getBool(hasHomeKey()) : CoverDefinition.defHome;
            CoverDefinition.hasRoom = (prompt) ? Owner.UIDef.getBool(hasRoomKey()) : CoverDefinition.defRoom;
        }

        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id}: {name}.establishProperties()");
        }
        #endregion
    }
}
