/*
 * Builds a toggle control from a hidden navigation button plus prompts, relay, auto-close and
 * feedback sub-controls, each given element IDs counted up from the toggle's own id. Link connects
 * the sub-controls' callbacks to private handlers, so relay presses, relay state, feedback and
 * timer events come back here and are raised again through onStateChanged, onValueChanged and
 * onButtonPressed. Those handlers start or cancel the auto-close timer based on settings.hasAuto,
 * forceFeedback and useOnlyFeedback, whether the relay is waiting, and the Pressed and _isConst
 * flags. The establish, retrieve, initialize and update methods pass through to the sub-controls
 * in a fixed order, and the button takes part only when settings.hasUi is true.
 */
using System;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Standard;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUIToggle : CPLLCSDKExtensionUIBase
  {
    #region Constants
    public const int totalIDs = 5;
    #endregion
    #region Events
    /// <summary>
    /// Receives the icon and feedback text, either from a relay state change or from resetUi.
    /// </summary>
    public Action<string, string> onStateChanged;
    public Action<bool> onValueChanged;
    /// <summary>
    /// Raised on a relay press, on a slider press, and when the auto-close value changes.
    /// </summary>
    public Action onButtonPressed;
    #endregion
    #region Fields
    private CPLLCSDKExtensionUIButton _button;
    private CPLLCSDKUIXButton _on;
    private CPLLCSDKUIXButton _off;
    private CPLLCSDKUIXButton _navigate;
    private CPLLCSDKExtensionUIPrompts _prompts;
    private CPLLCSDKExtensionUIRelay _relay;
    private CPLLCSDKExtensionUIAutoClose _autoClose;
    private CPLLCSDKExtensionUIFeedback _feedback;
    /// <summary>
    /// Property name taken from the uiPage subtitle; handleTimer writes the countdown there when
    /// IsDevice is set.
    /// </summary>
    private string _label;
    private bool _isDevice;
    /// <summary>
    /// Set by a relay press and cleared by handleSlider; while it is true, relay state and feedback
    /// changes do not start the auto-close timer.
    /// </summary>
    private bool _pressed;
    /// <summary>
    /// Set when the slider turned the relay on while the relay was still waiting, so the timer
    /// start is put off until positive feedback arrives.
    /// </summary>
    private bool _isConst = false;
    private const string PopupNavigation = "Popup";
    #endregion
    #region Constructor
    public CPLLCSDKExtensionUIToggle(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off, bool isList = false)
    {
      this.owner = owner;
      this.device = device;
      this.settings = settings;
      setElementType(settings.coverType);
      setElementId(id);
      setIsList(isList);
      Prefix = "Toggle";
      this._on = on;
      this._off = off;
      // The button defaults to popup navigation and is built without visible or enable handling.
      this._navigate = new CPLLCSDKUIXButton() { active = false, navigation = PopupNavigation };
      Button = new CPLLCSDKExtensionUIButton(owner, null, id, _navigate) { hasVisible = false, hasEnable = false };
      // For id = 10: button 10, prompts and relay 11 (relay spans 11–12), auto-close 13–14,
      // feedback 15.
      id++;
      Prompts = new CPLLCSDKExtensionUIPrompts(this.owner, this.device, this.settings, id, false);
      Relay = new CPLLCSDKExtensionUIRelay(this.owner, this.device, this.settings, id, On, Off, false, false);
      id += 2; // relay uses 2
      AutoClose = new CPLLCSDKExtensionUIAutoClose(this.owner, this.device, this.settings, id, On, Off, false); // On is the close slot, as the tri-state passes it: the prompt reads "<name> is Off if On"
      id += 2; // autoclose uses 2
      Feedback = new CPLLCSDKExtensionUIFeedback(this.owner, this.device, this.settings, id, On, Off);
    }
    #endregion
    #region Properties
    public CPLLCSDKExtensionUIButton Button
    {
      get
      {
        return _button;
      }
      private set
      {
        _button = value;
      }
    }
    private CPLLCSDKUIXButton On
    {
      get
      {
        return _on;
      }
      set
      {
        _on = value;
      }
    }
    private CPLLCSDKUIXButton Off
    {
      get
      {
        return _off;
      }
      set
      {
        _off = value;
      }
    }
    private CPLLCSDKUIXButton Navigate
    {
      get
      {
        return _navigate;
      }
      set
      {
        _navigate = value;
      }
    }
    private CPLLCSDKExtensionUIPrompts Prompts
    {
      get
      {
        return _prompts;
      }
      set
      {
        _prompts = value;
      }
    }
    private CPLLCSDKExtensionUIRelay Relay
    {
      get
      {
        return _relay;
      }
      set
      {
        _relay = value;
      }
    }
    private CPLLCSDKExtensionUIAutoClose AutoClose
    {
      get
      {
        return _autoClose;
      }
      set
      {
        _autoClose = value;
      }
    }
    private CPLLCSDKExtensionUIFeedback Feedback
    {
      get
      {
        return _feedback;
      }
      set
      {
        _feedback = value;
      }
    }
    private string Label
    {
      get
      {
        return _label;
      }
      set
      {
        _label = value;
      }
    }
    private bool IsDevice
    {
      get
      {
        return _isDevice;
      }
      set
      {
        _isDevice = value;
      }
    }
    private bool Pressed
    {
      get
      {
        return _pressed;
      }
      set
      {
        _pressed = value;
      }
    }
    private bool IsConst
    {
      get
      {
        return _isConst;
      }
      set
      {
        _isConst = value;
      }
    }
    /// <summary>
    /// Read from settings on every access rather than cached.
    /// </summary>
    private bool hasUI
    {
      get
      {
        return settings.hasUi;
      }
    }
    /// <summary>
    /// No copy is kept here; reads and writes go straight to the relay.
    /// </summary>
    public bool Value
    {
      get
      {
        return Relay.Value;
      }
      set
      {
        Relay.Value = value;
      }
    }
    /// <summary>
    /// A new name is copied to the relay, auto-close and feedback, so their prompts and labels stay
    /// in step with the title.
    /// </summary>
    public override string Name
    {
      get
      {
        return Title;
      }
      set
      {
        Title = value;
        Relay.Name = value;
        AutoClose.Name = value;
        Feedback.Name = value;
      }
    }
    /// <summary>
    /// Write-only: stores the page subtitle as the countdown property name, switches to device
    /// mode, and passes the page on to the relay.
    /// </summary>
    public string uiPage 
    { 
      set
      {
        Label = CPLLCSDKUIX.uiPageSubTitle(value);
        IsDevice = true;
        Relay.uiPage = value;
      }
    }
    #endregion
    #region Methods
    public string getLabel()
    {
      return Relay.getLabel();
    }
    public string getFB()
    {
      return Relay.getFB();
    }
    public string getIcon()
    {
      return Relay.getIcon();
    }
    public override void Dispose()
    {
      onConsole?.Invoke(Id + " " + Title + " Dispose...");
      Button?.Dispose();
      Prompts?.Dispose();
      Relay?.Dispose();
      AutoClose?.Dispose();
      Feedback?.Dispose();
    }
    /// <summary>
    /// Each sub-control gets its handlers before its own Link call, so callbacks are in place while
    /// it links; the button and prompts get callbacks only and are not linked here.
    /// </summary>
    public override void Link(bool isTesting = false)
    {
      onConsole?.Invoke(string.Format("{0} {1} Link...({2})", Id, Title, isTesting));
      base.Link(isTesting);
      if (hasUI)
      {
        Button.onConsole = onConsole;
        Button.onException = onException;
        Button.onButtonPressed = handleButtonPress;
      }
      Prompts.onConsole = onConsole;
      Prompts.onException = onException;
      Relay.onConsole = onConsole;
      Relay.onException = onException;
      Relay.onButtonPressed = handleOn;
      Relay.onStateChanged = handleRelayState;
      Relay.onValueChanged = handleValueChanged;
      Relay.Link(isTesting);
      AutoClose.onConsole = onConsole;
      AutoClose.onException = onException;
      AutoClose.onButtonPressed = handleSlider;
      AutoClose.onValueChanged = handleAutoClose;
      AutoClose.onTimerExpiration = handleOff;
      AutoClose.onCountDown = handleTimer;
      AutoClose.Link(isTesting);
      Feedback.onConsole = onConsole;
      Feedback.onException = onException;
      Feedback.onValueChanged = handleFeedback;
      Feedback.Link(isTesting);
    }
    /// <summary>
    /// A manual relay press cancels any running countdown and marks Pressed, so later state or
    /// feedback changes will not restart it.
    /// </summary>
    private void handleOn()
    {
      onConsole?.Invoke(Id + " " + Title + " Pause HandleClick...");
      Pressed = true;
      _isConst = false;
      AutoClose.cancelTimer();
      onButtonPressed?.Invoke();
    }
    /// <summary>
    /// Only when auto-close is on, the relay reports on, no press is pending, the relay is not
    /// waiting, and forceFeedback is off does this start the timer; with forceFeedback the start is
    /// left to handleFeedback.
    /// </summary>
    private void handleRelayState(string icon, string fb)
    {
      onConsole?.Invoke(string.Format("{0} {1} stateChanged({2},{3}) busy({4})", new object[] { Id, Title, settings.hasAuto, Relay.Value, Pressed, Relay.isWaiting }));
      onStateChanged?.Invoke(icon, fb);
      AutoClose.updateUI(settings.hasAuto, !Relay.Value);
      if (settings.hasAuto)
      {
        if (Relay.Value)
        {
          // on
          if (!Pressed && !Relay.isWaiting && !settings.forceFeedback)
          {
            // nothing else pending
            AutoClose.startTimer();
          }
        }
      }
    }
    /// <summary>
    /// Called when the auto-close timer expires; it turns the relay off.
    /// </summary>
    private void handleOff()
    {
      Relay.command(false);
    }
    /// <summary>
    /// Commands the relay on; if the relay is still waiting, the timer start moves to
    /// handleFeedback through _isConst, otherwise it starts now. Clearing Pressed lets later state
    /// changes start the timer again.
    /// </summary>
    private void handleSlider()
    {
      onConsole?.Invoke(Id + " " + Title + " Pause HandleSlider...");
      onButtonPressed?.Invoke();
      Relay.command(true);
      _isConst = Relay.isWaiting;
      if (!_isConst)
      {
        AutoClose.startTimer();
      }
      Pressed = false;
    }
    /// <summary>
    /// All property writes share one batched update. With a UI, the countdown is added to the
    /// button label (uiText "Fan", countdown "5" gives "Fan 5"); device mode also writes it to the
    /// Label property. Without a UI it goes to the Countdown and Secondary properties instead.
    /// </summary>
    private void handleTimer(string countDown)
    {
      using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        if (hasUI)
        {
          Button.setLabel(Button.Value.uiText + " " + countDown);
          if (IsDevice)
          {
            setProperty<string>(Label, countDown);
            return;
          }
        }
        else
        {
          setProperty<string>("Countdown", countDown);
          setProperty<string>("Secondary", countDown);
        }
      }
    }
    private void handleButtonPress()
    {
      Relay.toggle();
    }
    private void handleValueChanged(bool value)
    {
      onValueChanged?.Invoke(value);
    }
    /// <summary>
    /// The auto-close value is not used; any change counts as a press.
    /// </summary>
    private void handleAutoClose(long value)
    {
      onButtonPressed?.Invoke();
    }
    /// <summary>
    /// Order matters: off feedback always cancels; a deferred slider start then runs even when
    /// hasAuto is false; useOnlyFeedback stops here; otherwise the timer starts only with hasAuto
    /// and no pending press.
    /// </summary>
    private void handleFeedback(bool state)
    {
      onConsole?.Invoke(string.Format("{0} {1} Feedback...({2})", Id, Title, state));
      Relay.setFeedback(state);
      if (!state)
      {
        _isConst = false;
        AutoClose.cancelTimer();
        return;
      }
      if (_isConst)
      {
        _isConst = false;
        AutoClose.startTimer();
        return;
      }

      if (settings.useOnlyFeedback) return;
      
      if (settings.hasAuto)
      {
        if (!Pressed)
        {
          AutoClose.startTimer();
        }
      }
    }
    public override void establishAttributes()
    {
      onConsole?.Invoke(string.Format("{0} {1} Attributes...({2})", Id, Title, settings.hasUi));
      if (hasUI)
      {
        Button.establishAttributes(Title + " Toggle", "Toggle Button/Navigation", string.Empty, false);
      }
      Prompts.establishAttributes();
      Relay.establishAttributes();
      AutoClose.establishAttributes();
    }
    /// <summary>
    /// After the sub-controls read their attributes, the button is set to act on click or else
    /// navigate, and takes the relay's icon. With a UI, the button's text, which may have been
    /// edited, then becomes the name of the relay, auto-close and feedback.
    /// </summary>
    public override void retrieveAttributes()
    {
      onConsole?.Invoke(string.Format("{0} {1} Attributes...({2})", Id, Title, hasUI));
      if (hasUI)
      {
        Button.retrieveAttributes();
      }
      Prompts.retrieveAttributes();
      Relay.retrieveAttributes();
      AutoClose.retrieveAttributes();

      // update the new ui text with prompts
      Button.Value.hasAction = settings.hasClick;
      Button.Value.hasNavigation = !Button.Value.hasAction;
      Button.Value.icon = Relay.getIcon();
      if (!hasUI) return;

      // grab any changes made
      Button.initializeUI();
      Relay.Name = Button.Value.uiText;
      AutoClose.Name = Button.Value.uiText;
      Feedback.Name = Button.Value.uiText;
    }
    public override void establishProperties()
    {
      onConsole?.Invoke(Id + " " + Title + " Properties...");
      // Registered whether or not there is a UI; the name is the subtitle of the button's
      // navigation, which is "Popup" unless changed.
      addProperty<string>(CPLLCSDKUIX.uiPageSubTitle(Button.Value.navigation));  // page navigation
      if (hasUI)
      {
        Button.establishProperties();
      }
      Relay.establishProperties();
      AutoClose.establishProperties();
      Feedback.establishProperties();
    }
    public override void establishActions()
    {
      onConsole?.Invoke(string.Format("{0} {1} Actions...({2})", Id, Title, hasUI));
      if (hasUI)
      {
        // Press and sequence handling are turned off before the button registers its actions.
        Button.usePress = false;
        Button.hasSequence = false;
        Button.establishActions();
      }
      Relay.establishActions();
      AutoClose.establishActions();
      Feedback.establishActions();
    }
    /// <summary>
    /// Turning off cancels the countdown; turning on does not start it.
    /// </summary>
    public void setValue(bool state)
    {
      onConsole?.Invoke(string.Format("{0} {1} setValue:{2} Actions...",Id, Title, state));
      Relay.setValue(state);
      if (!state)
      {
        AutoClose.cancelTimer();
      }
    }
    public override void establishEvents()
    {
      onConsole?.Invoke(Id + " " + Title + " Events...");
      Relay.establishEvents();
    }
    public override string createUI(int indent = UINestedPropertyIndent)
    {
      onConsole?.Invoke(string.Format("{0} {1} createUI({2})...(AutoClose:{3})", Id, Title, indent, settings.hasAuto));
      return Relay.createUI(indent) + AutoClose.createUI(indent, false); // don't support secondary label button press
    }
    /// <summary>
    /// Sets the button text to its label and the relay feedback, then marks the control initialized
    /// so updateUI does not do this again.
    /// </summary>
    public override void initializeUI()
    {
      onConsole?.Invoke(Id + " " + Title + " initializeUI..." + On.text + "/" + Off.text);
      if (hasUI)
      {
        Button.setButton(Button.Value.uiText + " " + Relay.getFB(), Relay.getIcon());
      }
      Relay.initializeUI();
      AutoClose.initializeUI();
      Feedback.initializeUI();
      setInitialized(true);
    }
    /// <summary>
    /// Initializes on first use, then refreshes the relay and auto-close.
    /// </summary>
    public override void updateUI(bool visible = true, bool enabled = true)
    {
      onConsole?.Invoke(string.Format("{0} {1} updateUI()... ({2})", Id, Title, Value));
      if (!getInitialized())
      {
        initializeUI();
      }
      Relay.updateUI();
      AutoClose.updateUI(settings.hasAuto);
      if (isActive) resetUi(); // the device's state reaches the tile as a press does
    }
    /// <summary>
    /// Raises the relay's current icon and feedback again so subscribers match the present state.
    /// </summary>
    public void resetUi()
    {
      onConsole?.Invoke(Id + " " + Title + " resetUI...");
      onStateChanged?.Invoke(Relay.getIcon(), Relay.getFB());  // force a feedback match
    }
    #endregion
  }
}
