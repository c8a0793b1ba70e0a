/*
 * Exposes a cover device's open and close transition times as numeric configuration entries in
 * seconds, converting to and from the device's millisecond fields. It acts only when the device is
 * a SOLNOTECBaseDeviceOpenCloseStop and settings.promptTransition is set. It uses no element IDs
 * and adds no properties.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.Standard;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUITransitions : CPLLCSDKExtensionUIBase
  {
    #region Constants
    public const int totalIDs = 0;
    #endregion
    #region Constructor
    public CPLLCSDKExtensionUITransitions(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, bool isList = false)
    {
      this.owner = owner;
      this.device = device;
      this.settings = settings;
      setElementType(settings.coverType);
      setElementId(id);
      setIsList(isList);
      Prefix = "Transition";
    }
    #endregion
    #region Busyness
    private string TransitionOpen
    {
      get
      {
        // The key includes the device ID, so each device gets its own entry; device ID "3" gives
        // "3 Transition Open".
        return string.Format("{0} Transition Open", device.ID);
      }
    }
    private string TransitionClose
    {
      get
      {
        return string.Format("{0} Transition Close", device.ID);
      }
    }
    #endregion
    #region Methods
    public override void Dispose()
    {
      onConsole?.Invoke(Id + " " + Title + " Dispose...");
    }
    public override void establishAttributes()
    {
      onConsole?.Invoke(string.Format("{0} {1} Attributes...({2})", Id, Title, settings.promptTransition));
      SOLNOTECBaseDeviceOpenCloseStop cover = device as SOLNOTECBaseDeviceOpenCloseStop;
      if (cover == null || !settings.promptTransition) return;

      // Integer division drops the fraction: 2500 ms is offered as 2 seconds.
      owner.Configuration.addNumber(TransitionClose, "C4 Transition Close Time", "Transition (seconds) to fully close windows", (int)(cover.transitionClose / 1000));
      owner.Configuration.addNumber(TransitionOpen, "C4 Transition Open Time", "Transition (seconds) to fully open windows", (int)(cover.transitionOpen / 1000));
    }
    public override void retrieveAttributes()
    {
      onConsole?.Invoke(string.Format("{0} {1} Attributes...({2})", Id, Title, settings.promptTransition));
      SOLNOTECBaseDeviceOpenCloseStop cover = device as SOLNOTECBaseDeviceOpenCloseStop;
      if (cover == null || !settings.promptTransition) return;

      // Seconds are scaled back to milliseconds, so 2 becomes 2000 and a sub-second part lost when
      // the entry was offered is not restored.
      cover.transitionOpen = owner.Configuration.getLong(TransitionOpen) * 1000;
      cover.transitionClose = owner.Configuration.getLong(TransitionClose) * 1000;
    }
    public override void establishProperties()
    {
      onConsole?.Invoke(Id + " " + Title + " Properties...");
    }
    #endregion
  }
}
