/*
 * Shows a bool value as a toggle switch whose secondary label is OnText or OffText. Sequence
 * actions "Set On" and "Set Off", named from the Id, route to handleValue, which is the same path
 * a direct value change takes. Navigation and its parameters appear in the UI markup only when a
 * navigation is set.
 */
using Crestron.DeviceDrivers.SDK.Standard;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUIToggleSwitch : CPLLCSDKExtensionUIValue<bool>
  {
    #region Fields
    private string _onText;
    private string _offText;
    private string _navigation;
    private string _navigationParameters;
    #endregion
    #region Constructor
    public CPLLCSDKExtensionUIToggleSwitch(ICPLLCOwner owner, string type, int id, string onText = "On", string offText = "Off")
          : base(owner, type, id, "Toggle Switch")
    {
      OnText = onText;
      OffText = offText;
      hasSequence = false;
    }
    #endregion
    #region Properties
    public string OnText
    {
      get
      {
        return _onText;
      }
      set
      {
        _onText = value;
      }
    }
    public string OffText
    {
      get
      {
        return _offText;
      }
      set
      {
        _offText = value;
      }
    }
    public string Navigation
    {
      get
      {
        return _navigation;
      }
      set
      {
        _navigation = value;
      }
    }
    public string NavigationParameters
    {
      get
      {
        return _navigationParameters;
      }
      set
      {
        _navigationParameters = value;
      }
    }
    public string prSecondary
    {
      get
      {
        return pr("Secondary");
      }
    }
    public string acSequenceOn
    {
      get
      {
        // Keyed by Id, so Id 7 gives "7 Set On".
        return Id + " Set On";
      }
    }
    public string acSequenceOff
    {
      get
      {
        return Id + " Set Off";
      }
    }
    #endregion
    #region Methods
    public override void establishProperties()
    {
      onConsole?.Invoke(Id + " " + Title + " Properties...");
      base.establishProperties();
      addProperty<string>(prSecondary);
    }
    /// <summary>
    /// Friendly names join the title with the on and off texts.
    /// </summary>
    protected override void establishSequence()
    {
      onConsole?.Invoke(Id + " " + Title + " Sequence...");
      addSequenceAction(acSequenceOn, friendlyName(Title, OnText), handleOn);
      addSequenceAction(acSequenceOff, friendlyName(Title, OffText), handleOff);
    }
    public override void establishActions()
    {
      onConsole?.Invoke(string.Format("{0} {1} Actions...({2})", Id, Title, hasSequence));

      // Any actions already registered under the two sequence names are removed before the base
      // registers actions.
      removeAction(acSequenceOn);
      removeAction(acSequenceOff);
      base.establishActions();
    }
    protected override void storeValue(bool value)
    {
      onConsole?.Invoke(string.Format("{0} {1} storeValue ({2})...", Id, Title, value));
      base.storeValue(value);
      // The label follows the stored value: true shows OnText, false shows OffText.
      setProperty<string>(prSecondary, Value ? OnText : OffText);
    }
    public override string createUI(int indent = UINestedPropertyIndent)
    {
      onConsole?.Invoke(string.Format("{0} {1} createUI({2})...", Id, Title, indent));
      // Navigation parameters are written only alongside a non-empty navigation.
      bool hasNavigation = !string.IsNullOrEmpty(Navigation);
      return CPLLCSDKUIX.uiBeginOfLine("Toggle Switch", indent)
        + CPLLCSDKUIX.uiId(Id)
        + CPLLCSDKUIX.uiLabel(prLabel)
        + CPLLCSDKUIX.uiSecondaryLabel(prSecondary)
        + CPLLCSDKUIX.uiValue(prValue)
        + (hasNavigation ? CPLLCSDKUIX.uiNavigation(Navigation) : string.Empty)
        + (hasNavigation ? CPLLCSDKUIX.uiNavigationParameters(NavigationParameters) : string.Empty)
        + uiCommon()
        + CPLLCSDKUIX.uiEndofLine(true);
    }
    public override void initializeUI()
    {
      onConsole?.Invoke(Id + " " + Title + " initializeUI...");
      base.initializeUI();
      setProperty<string>(prSecondary, Value ? OnText : OffText);
    }
    private void handleOn()
    {
      handleValue(true);
    }
    private void handleOff()
    {
      handleValue(false);
    }
    #endregion
  }
}
