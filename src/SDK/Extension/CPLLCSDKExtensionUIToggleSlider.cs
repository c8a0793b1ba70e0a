/*
 * Shows a generic value both as a slider and as a toggle: the toggle reads true whenever the value
 * differs from default(T). Turning the toggle on or off sets the value to _max or _min through
 * handleValue. The secondary label shows the value followed by a suffix chosen from the units, and
 * is refreshed on each stored value and at initialization.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.Standard;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUIToggleSlider<T> : CPLLCSDKExtensionUIValue<T>
  {
    #region Fields
    private string _secondary;
    #endregion
    #region Constructor
    public CPLLCSDKExtensionUIToggleSlider(ICPLLCOwner owner, string type, int id, string units = "")
          : base(owner, type, id, "Toggle Slider")
    {
      Units = units;
      SequenceName = type + " Sequence";
      hasSequence = false;
      // Units "%" give the suffix "100"; any other units, or null, give an empty suffix.
      Secondary = CPLLCSDKExtensionUIToggleSlider<T>.getDefaultSecondary(units);
    }
    #endregion
    #region Properties
    public bool State
    {
      get
      {
        // For int, 0 reads as off and 40 as on.
        return (!EqualityComparer<T>.Default.Equals(Value, default(T)));
      }
    }
    public string prToggle
    {
      get
      {
        return pr("Toggle");
      }
    }
    public string prSecondary
    {
      get
      {
        return pr("Secondary");
      }
    }
    private string Secondary
    {
      get
      {
        return _secondary;
      }
      set
      {
        _secondary = value;
      }
    }
    #endregion
    #region Methods
    private static string getDefaultSecondary(string units)
    {
      // Null units count as empty, and the match ignores case.
      switch ((units ?? string.Empty).ToLower())
      {
        case "%":
          return "100";
        default:
          return string.Empty;
      }
    }
    public override void establishProperties()
    {
      onConsole?.Invoke(Id + " " + Title + " Properties...");
      base.establishProperties();
      addProperty<bool>(prToggle);
      addProperty<string>(prSecondary);
    }
    public override void establishActions()
    {
      onConsole?.Invoke(Id + " " + Title + " Actions...");
      base.establishActions();
      addSetAction<bool>(prToggle, handleToggle);
    }
    /// <summary>
    /// The base stores the value first, so State and the secondary text read the new value; value
    /// 40 with units "%" gives "40 100".
    /// </summary>
    protected override void storeValue(T value)
    {
      onConsole?.Invoke(string.Format("{0} {1} storeValue ({2})...", Id, Title, value));
      base.storeValue(value);
      setProperty<bool>(prToggle, State);
      setProperty<string>(prSecondary, string.Format("{0} {1}", Value, Secondary));
    }
    public override string createUI(int indent = UINestedPropertyIndent)
    {
      onConsole?.Invoke(string.Format("{0} {1} createUI({2})...", Id, Title, indent));
      return CPLLCSDKUIX.uiBeginOfLine("Toggle Slider", indent)
        + CPLLCSDKUIX.uiId(Id)
        + CPLLCSDKUIX.uiLabel(prLabel)
        + CPLLCSDKUIX.uiSecondaryLabel(prSecondary)
        + CPLLCSDKUIX.uiToggleValue(prToggle)
        + CPLLCSDKUIX.uiSliderValue(prValue)
        + uiCommon()
        + CPLLCSDKUIX.uiEndofLine(true);
    }
    public override void initializeUI()
    {
      onConsole?.Invoke(Id + " " + Title + " initializeUI...");
      base.initializeUI();
      setProperty<bool>(prToggle, State);
      setProperty<string>(prSecondary, string.Format("{0} {1}", Value, Secondary));
    }
    /// <summary>
    /// true maps to _max and false to _min.
    /// </summary>
    private void handleToggle(bool state)
    {
      handleValue(state ? _max : _min);
    }
    #endregion
  }
}
