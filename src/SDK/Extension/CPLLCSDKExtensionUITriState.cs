/*
 * Builds and runs the UI for a cover with open, close and stop buttons. It combines child UI parts
 * (prompts, transitions, an open/close/stop control, an auto-close timer, feedback and optional
 * tilt buttons) and passes each lifecycle call on to them. The constructor creates every part, and
 * creates the tilt buttons only when the device reports them; Link then connects each child's
 * callbacks to this class's handlers and links the child. Presses on the control set a
 * manual-override flag and cancel the auto-close countdown, while the auto button arms a pending
 * flag that the stopped-opening handler consumes to start the countdown; when the countdown
 * expires, the control is commanded with true.
 */
using System;
using System.Text;

using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUITriState : CPLLCSDKExtensionUIBase
    {
        #region Constants
        public const int totalIDs = 3;
        #endregion
        #region Events
        /// <summary>
        /// Raised with the control's icon and feedback text when its state changes, and again from
        /// resetUi.
        /// </summary>
        public Action<String, String> onStateChanged;
        public Action<Boolean> onValueChanged;
        public Action onStopPressed;
        /// <summary>
        /// Receives true from the open-tilt button and false from the close-tilt button.
        /// </summary>
        public Action<Boolean> onTiltPressed;
        /// <summary>
        /// Raised for control presses, auto presses, auto value changes and either tilt press, so
        /// listeners hear of any user interaction.
        /// </summary>
        public Action onButtonPressed;
        #endregion
        #region Constructors
        /// <summary>
        /// The parameter order is close, open, stop. Prompts, transitions and the control all get
        /// the incoming id; the id then advances by 2 before auto-close and by 2 more before
        /// feedback, so with id 10 auto-close gets 12 and feedback gets 14. The tilt buttons are
        /// numbered from that same running id, which advances by one for each button created.
        /// </summary>
        public CPLLCSDKExtensionUITriState(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, Int32 id, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open ,CPLLCSDKUIXButton stop)
        {
            setOwner(owner);
            this.setBaseDevice(device);
            this.setSettings(settings);
            this.setElementType(getSettings().coverType);
            this.setElementId(id);
            #region Build UI
            this.Prefix = "TS";
            this.setOpenButton(open);
            this.setCloseButton(close);
            this.setStopButton(stop);
            // Fixed for the life of the instance; establishActions publishes auto-close actions
            // only when auto is enabled or prompted.
            this.setShowAuto(getSettings().hasAuto || getSettings().promptAuto);
            #region Prompts
            this.setPrompts(new CPLLCSDKExtensionUIPrompts(getOwner(), this.getBaseDevice(), this.getSettings(), id, false));
            #endregion
            #region Transitions
            this.setTransitions(new CPLLCSDKExtensionUITransitions(getOwner(), this.getBaseDevice(), this.getSettings(), id, false));
            #endregion
            #region OCS
            this.setOCS(new CPLLCSDKExtensionUIOCS(getOwner(), this.getBaseDevice(), this.getSettings(), id, this.getCloseButton(), (this.getOpenButton()), this.getStopButton(), false, false)); id += 2;
            #endregion
            #region AutoClose
            this.setAutoClose(new CPLLCSDKExtensionUIAutoClose(getOwner(), this.getBaseDevice(), this.getSettings(), id, this.getCloseButton(), this.getOpenButton(), false)); id += 2;
            #endregion
            #region Feedback
            this.setFeedbackUI(new CPLLCSDKExtensionUIFeedback(getOwner(), this.getBaseDevice(), this.getSettings(), id, this.getCloseButton(), (this.getOpenButton())));
            #endregion
            #region Additional Buttons
            // The base device must be a SOLNOTECTriStateDevice; otherwise this cast throws
            // InvalidCastException and construction fails.
            SOLNOTECTriStateDevice triStateDevice = (SOLNOTECTriStateDevice)this.getBaseDevice();
            // The tilt parts exist only when the device reports them, so every later use goes
            // through a null check or the ?. operator.
            if (triStateDevice.hasOpenTilt)
            {
                this.setOpenTilt(new CPLLCSDKExtensionUIButton(getOwner(), getElementType(), id, CPLLCSDKExtensionUITriState.createTiltButton("blinds_open_01-3", "Tilt Open", "Open Tilt")) { useText = true });
                id++;
            }
            if (triStateDevice.hasCloseTilt)
            {
                this.setCloseTilt(new CPLLCSDKExtensionUIButton(getOwner(), getElementType(), id, CPLLCSDKExtensionUITriState.createTiltButton("blinds_close_01-3", "Tilt Close", "Close Tilt")) { useText = true });
                id++;
            }
            #endregion
            #endregion
        }
        #endregion
        #region Properties
        /// <summary>
        /// Reads straight from the control and keeps no copy here, so it reflects the control's
        /// latest value.
        /// </summary>
        public Boolean Value
        {
            get
            {
                return this.getOCS().Value;
            }
        }
        public Boolean isMoving
        {
            get
            {
                return this.getOCS().isMoving;
            }
        }
        #endregion
        #region Private Properties
        /// <summary>
        /// Read only by handleCountDown in list mode, which returns early when this is null.
        /// </summary>
        public CPLLCSDKExtensionUIButton Button
        {
            get
            {
                return this.mButton;
            }
        }
        private CPLLCSDKExtensionUIButton mButton;
        private CPLLCSDKUIXButton getOpenButton()
        {
            return this.mOpenButton;
        }

        private CPLLCSDKUIXButton mOpenButton;
        private void setOpenButton(CPLLCSDKUIXButton button)
        {
            this.mOpenButton = button;
        }
        private CPLLCSDKUIXButton getCloseButton()
        {
            return this.mCloseButton;
        }

        private CPLLCSDKUIXButton mCloseButton;
        private void setCloseButton(CPLLCSDKUIXButton button)
        {
            this.mCloseButton = button;
        }
        private CPLLCSDKUIXButton getStopButton()
        {
            return this.mStopButton;
        }

        private CPLLCSDKUIXButton mStopButton;
        private void setStopButton(CPLLCSDKUIXButton button)
        {
            this.mStopButton = button;
        }

        private CPLLCSDKExtensionUIPrompts getPrompts()
        {
            return this.mPrompts;
        }

        private CPLLCSDKExtensionUIPrompts mPrompts;
        private void setPrompts(CPLLCSDKExtensionUIPrompts prompts)
        {
            this.mPrompts = prompts;
        }
        private CPLLCSDKExtensionUITransitions getTransitions()
        {
            return this.mTransitions;
        }

        private CPLLCSDKExtensionUITransitions mTransitions;
        private void setTransitions(CPLLCSDKExtensionUITransitions transitions)
        {
            this.mTransitions = transitions;
        }
        private CPLLCSDKExtensionUIOCS getOCS()
        {
            return this.mOCS;
        }

        private CPLLCSDKExtensionUIOCS mOCS;
        private void setOCS(CPLLCSDKExtensionUIOCS ocs)
        {
            this.mOCS = ocs;
        }
        private CPLLCSDKExtensionUIAutoClose getAutoClose()
        {
            return this.mAutoClose;
        }

        private CPLLCSDKExtensionUIAutoClose mAutoClose;
        private void setAutoClose(CPLLCSDKExtensionUIAutoClose autoClose)
        {
            this.mAutoClose = autoClose;
        }
        private CPLLCSDKExtensionUIFeedback getFeedbackUI()
        {
            return this.mFeedback;
        }

        private CPLLCSDKExtensionUIFeedback mFeedback;
        private void setFeedbackUI(CPLLCSDKExtensionUIFeedback feedback)
        {
            this.mFeedback = feedback;
        }
        private CPLLCSDKExtensionUIButton getOpenTilt()
        {
            return this.mOpenTilt;
        }

        private CPLLCSDKExtensionUIButton mOpenTilt;
        private void setOpenTilt(CPLLCSDKExtensionUIButton button)
        {
            this.mOpenTilt = button;
        }
        private CPLLCSDKExtensionUIButton getCloseTilt()
        {
            return this.mCloseTilt;
        }

        private CPLLCSDKExtensionUIButton mCloseTilt;
        private void setCloseTilt(CPLLCSDKExtensionUIButton button)
        {
            this.mCloseTilt = button;
        }

        private Boolean getManualOverride()
        {
            return this.mManualOverride;
        }

        /// <summary>
        /// Set by control or stop presses and cleared by the auto button; while it is set, a
        /// finished opening transition starts no countdown unless an auto request is pending.
        /// </summary>
        private Boolean mManualOverride;
        private void setManualOverride(Boolean value)
        {
            this.mManualOverride = value;
        }
        private Boolean getAutoPending()
        {
            return this.mAutoPending;
        }

        /// <summary>
        /// Set by the auto button; cleared by control presses, stop, a finished closing transition,
        /// or when handleTransitionStoppedOpening consumes it.
        /// </summary>
        private Boolean mAutoPending;
        private void setAutoPending(Boolean value)
        {
            this.mAutoPending = value;
        }
        private Boolean getShowAuto()
        {
            return this.mShowAuto;
        }

        /// <summary>
        /// Set once in the constructor from hasAuto or promptAuto and read by establishActions.
        /// </summary>
        private Boolean mShowAuto;
        private void setShowAuto(Boolean value)
        {
            this.mShowAuto = value;
        }

        #endregion
        #region Public Method
        /// <summary>
        /// These accessors delegate to the control part, so they report its current label, icon,
        /// feedback and move state.
        /// </summary>
        public String getLabel()
        {
            return getOCS().getLabel();
        }
        public String getIcon()
        {
            return getOCS().getIcon();
        }
        public String getFB()
        {
            return getOCS().getFB();
        }
        public SOLNOTECMoveState getType()
        {
            return getOCS().getType();
        }
        #endregion
        #region Static
        /// <summary>
        /// Builds a tilt button definition that is active, has attributes suppressed, uses the same
        /// text for text and uiText, and carries a separate feedback string.
        /// </summary>
        private static CPLLCSDKUIXButton createTiltButton(String icon, String text, String feedback)
        {
            return new CPLLCSDKUIXButton()
            {
                active = true,
                icon = icon,
                text = text,
                uiText = text,
                uiFeedback = feedback,
                noAttributes = true
            };
        }
        #endregion
        #region Base Method
        /// <summary>
        /// Each child is disposed through ?., which matters for the tilt parts because they exist
        /// only when the device has them.
        /// </summary>
        public override void Dispose()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [Dispose]");
            this.getPrompts()?.Dispose();
            this.getTransitions()?.Dispose();
            this.getOCS()?.Dispose();
            this.getAutoClose()?.Dispose();
            this.getFeedbackUI()?.Dispose();
            this.getOpenTilt()?.Dispose();
            this.getCloseTilt()?.Dispose();
        }
        /// <summary>
        /// Each child's callbacks are assigned before that child's own Link, so events raised while
        /// it links already reach these handlers. An exception is reported through onException and
        /// stops the wiring, leaving any later children unlinked.
        /// </summary>
        public override void Link(Boolean isTesting = false)
        {
            try
            {
                this.onConsole?.Invoke(String.Format("{0} --> [{1}] [Link] isTesting = {2}", this.Id, this.getElementType(), isTesting));
                base.Link(isTesting);
                this.getPrompts().onConsole = this.consoleAction;
                this.getPrompts().onException = this.onException;
                this.getTransitions().onConsole = this.consoleAction;
                this.getTransitions().onException = this.onException;
                this.getOCS().onConsole = this.consoleAction;
                this.getOCS().onException = this.onException;
                this.getOCS().onButtonPressed = this.handleOCSButtonPressed;
                this.getOCS().onStopPressed = this.handleStopPressed;
                this.getOCS().onStateChanged = this.handleStateChanged;
                this.getOCS().onValueChanged = this.handleValueChanged;
                this.getOCS().onTransitionStarted = this.handleTransitionStarted;
                this.getOCS().onTransitionStoppedOpening = this.handleTransitionStoppedOpening;
                this.getOCS().onTransitionStoppedClosing = this.handleTransitionStoppedClosing;
                this.getOCS().Link(isTesting);
                // The control is seeded from the device's isOn only after it has linked, so its
                // starting value matches the device.
                this.getOCS().setValue(this.getBaseDevice().isOn);
                this.getAutoClose().onConsole = this.consoleAction;
                this.getAutoClose().onException = this.onException;
                this.getAutoClose().onButtonPressed = this.handleAutoButtonPressed;
                this.getAutoClose().onValueChanged = this.handleAutoValueChanged;
                this.getAutoClose().onTimerExpiration = this.handleTimerExpiration;
                this.getAutoClose().onCountDown = this.handleCountDown;
                this.getAutoClose().Link(isTesting);
                this.getFeedbackUI().onConsole = this.consoleAction;
                this.getFeedbackUI().onException = this.onException;
                this.getFeedbackUI().onValueChanged = this.handleFeedbackChanged;
                this.getFeedbackUI().Link(isTesting);
                if (this.getOpenTilt() != null)
                {
                    this.getOpenTilt().onConsole = this.consoleAction;
                    this.getOpenTilt().onException = this.onException;
                    this.getOpenTilt().onButtonPressed = this.handleOpenTilt;
                    this.getOpenTilt().Link(isTesting);
                }
                if (this.getCloseTilt() != null)
                {
                    this.getCloseTilt().onConsole = this.consoleAction;
                    this.getCloseTilt().onException = this.onException;
                    this.getCloseTilt().onButtonPressed = this.handleCloseTilt;
                    this.getCloseTilt().Link(isTesting);
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(this.Id + " --> [" + this.getElementType() + "] [Link]", ex);
            }
        }
        #region Operation
        /// <summary>
        /// A manual press overrides auto: the override is set, any pending auto request is dropped
        /// and the countdown is cancelled before listeners are told.
        /// </summary>
        private void handleOCSButtonPressed()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [handleOCSButtonPressed]");
            this.setManualOverride(true);
            this.setAutoPending(false);
            this.getAutoClose().cancelTimer();
            this.onButtonPressed?.Invoke();
        }
        /// <summary>
        /// Stop counts as manual input in the same way as a control press, but raises onStopPressed
        /// instead of onButtonPressed.
        /// </summary>
        private void handleStopPressed()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [handleStopPressed]");
            this.setManualOverride(true);
            this.setAutoPending(false);
            this.getAutoClose().cancelTimer();
            this.onStopPressed?.Invoke();
        }
        /// <summary>
        /// Decides whether the auto-close countdown starts when an opening transition ends. While
        /// the control is still waiting, nothing happens and a pending auto request stays armed for
        /// the next call. A pending request always starts the timer and is consumed, even when
        /// hasAuto is off or forceFeedback is on. Without one, the timer starts only when hasAuto
        /// is on, no manual override is set and forceFeedback is off; for example, after a stop
        /// press with hasAuto on, no countdown starts.
        /// </summary>
        private void handleTransitionStoppedOpening()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [handleTransitionStoppedOpening] hasAuto = {2} manualOverride = {3} autoPending = {4} isWaiting = {5}", this.Id, this.getElementType(), this.getSettings().hasAuto, this.getManualOverride(), this.getAutoPending(), this.getOCS().isWaiting));
            if (this.getOCS().isWaiting)
            {
                return;
            }
            if (this.getAutoPending())
            {
                this.setAutoPending(false);
                this.getAutoClose().startTimer();
                return;
            }
            if (this.getSettings().hasAuto && !this.getManualOverride() && !this.getSettings().forceFeedback)
            {
                this.getAutoClose().startTimer();
            }
        }
        #endregion
        #region OCS
        /// <summary>
        /// A finished closing transition drops any pending auto request and cancels the countdown,
        /// so a later opening stop cannot start a timer from a stale request.
        /// </summary>
        private void handleTransitionStoppedClosing()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [handleTransitionStoppedClosing]");
            this.setAutoPending(false);
            this.getAutoClose().cancelTimer();
        }
        /// <summary>
        /// The auto-close part is refreshed from hasAuto and the control's State() before the icon
        /// and feedback are passed on to listeners.
        /// </summary>
        private void handleStateChanged(String icon, String feedback)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [handleStateChanged] isMoving = {2} value = {3}", this.Id, this.getElementType(), this.getOCS().isMoving, this.getOCS().Value));
            this.getAutoClose().updateUI(this.getSettings().hasAuto, this.getOCS().State());
            this.onStateChanged?.Invoke(icon, feedback);
        }
        #endregion
        #region Auto-Open-Close
        /// <summary>
        /// Clears the manual override, arms the pending flag and commands the control with false.
        /// If the control is then idle (not moving, not waiting) with Value already false, the
        /// stopped-opening handler is called directly instead of waiting for a transition end,
        /// which consumes the request and starts the countdown.
        /// </summary>
        private void handleAutoButtonPressed()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [handleAutoButtonPressed]");
            this.onButtonPressed?.Invoke();
            this.setManualOverride(false);
            this.setAutoPending(true);
            this.getOCS().command(false);
            if (this.getAutoPending() && !this.getOCS().isMoving && !this.getOCS().isWaiting && !this.getOCS().Value)
            {
                this.handleTransitionStoppedOpening();
            }
        }
        #endregion
        #region Clock
        /// <summary>
        /// Shows the remaining countdown inside one batched property update. In list mode it is
        /// appended to the Button's uiText, so uiText "Auto" with countDown "30" gives "Auto (30)",
        /// and nothing happens when Button is null. Otherwise the string replaces both the fb and
        /// header properties.
        /// </summary>
        private void handleCountDown(String countDown)
        {
            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                if (this.getIsList())
                {
                    CPLLCSDKExtensionUIButton button = Button;
                    if (button == null)
                    {
                        return;
                    }
                    button.setLabel(Button.Value.uiText + " (" + countDown + ")");
                    return;
                }
                this.setProperty<string>("fb", countDown);
                this.setProperty<string>("header", countDown);
            }
        }
        #endregion
        #region Tilt
        /// <summary>
        /// Virtual, so a subclass can change tilt handling; raises onButtonPressed first, then
        /// onTiltPressed with true for open and false for close.
        /// </summary>
        protected virtual void handleTilt(Boolean open)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [handleTilt] open = {2}", this.Id, this.getElementType(), open));
            this.onButtonPressed?.Invoke();
            this.onTiltPressed?.Invoke(open);
        }
        #endregion
        #region Establish Methods
        /// <summary>
        /// The establish and retrieve methods call the children in a fixed order and skip any tilt
        /// part that is absent.
        /// </summary>
        public override void establishAttributes()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [establishAttributes]");
            this.getPrompts().establishAttributes();
            this.getTransitions().establishAttributes();
            this.getOCS().establishAttributes();
            this.getAutoClose().establishAttributes();
            this.getFeedbackUI().establishAttributes();
            this.getOpenTilt()?.establishAttributes();
            this.getCloseTilt()?.establishAttributes();
        }
        public override void retrieveAttributes()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [retrieveAttributes] {2}", this.Id, this.getElementType(), this.Value));
            this.getPrompts().retrieveAttributes();
            this.getTransitions().retrieveAttributes();
            this.getOCS().retrieveAttributes();
            this.getAutoClose().retrieveAttributes();
            this.getFeedbackUI().retrieveAttributes();
            this.getOpenTilt()?.retrieveAttributes();
            this.getCloseTilt()?.retrieveAttributes();
        }
        public override void establishProperties()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [establishProperties]");
            this.getPrompts().establishProperties();
            this.getTransitions().establishProperties();
            this.getOCS().establishProperties();
            this.getAutoClose().establishProperties();
            this.getFeedbackUI().establishProperties();
            this.getOpenTilt()?.establishProperties();
            this.getCloseTilt()?.establishProperties();
        }
        /// <summary>
        /// Unlike the other establish methods, prompts and transitions add no actions here, and
        /// auto-close actions are added only when showAuto is set.
        /// </summary>
        public override void establishActions()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [establishActions] {2}", this.Id, this.getElementType(), this.getShowAuto()));
            this.getOCS().establishActions();
            if (this.getShowAuto())
            {
                this.getAutoClose().establishActions();
            }
            this.getFeedbackUI().establishActions();
            this.getOpenTilt()?.establishActions();
            this.getCloseTilt()?.establishActions();
        }
        #endregion
        #region State
        /// <summary>
        /// Pushes an externally known state into the control; listeners hear of it only through
        /// whatever the control raises in turn.
        /// </summary>
        public void setValue(Boolean closed)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [setValue] {2}", this.Id, this.getElementType(), closed));
            this.getOCS().setValue(closed);
        }

        #endregion
        #region IO
        /// <summary>
        /// Only the control and the tilt parts register events; an exception is reported through
        /// onException rather than thrown.
        /// </summary>
        public override void establishEvents()
        {
            try
            {
                this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [establishEvents]");
                this.getOCS().establishEvents();
                this.getOpenTilt()?.establishEvents();
                this.getCloseTilt()?.establishEvents();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(this.Id + " --> [" + this.getElementType() + "] [establishEvents]", ex);
            }
        }
        #endregion
        #region UI
        /// <summary>
        /// Joins the markup from the control and auto-close parts, then wraps whichever tilt
        /// buttons exist in a button group indented one tab deeper. The group is written only when
        /// at least one tilt exists, and StringBuilder.Append adds nothing for the null that an
        /// absent tilt yields.
        /// </summary>
        public override String createUI(Int32 indent = UINestedPropertyIndent)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [createUI] indent {2} hasAuto = {3}", this.Id, this.getElementType(), indent, this.getSettings().hasAuto));
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(this.getOCS().createUI(indent));
            stringBuilder.Append(this.getAutoClose().createUI(indent, false));
            if (this.getOpenTilt() != null || this.getCloseTilt() != null)
            {
                stringBuilder.Append(CPLLCSDKUIX.uiButtonGroupBegin(indent));
                stringBuilder.Append(getOpenTilt()?.createUI(indent + CPLLCSDKUIX.tabIndent));
                stringBuilder.Append(getCloseTilt()?.createUI(indent + CPLLCSDKUIX.tabIndent));
                stringBuilder.Append(CPLLCSDKUIX.uiButtonGroupEnd(indent));
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// The instance is marked initialized after all children, so updateUI does not repeat this
        /// work.
        /// </summary>
        public override void initializeUI()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [initializeUI]");
            this.getOCS().initializeUI();
            this.getAutoClose().initializeUI();
            this.getFeedbackUI().initializeUI();
            this.getOpenTilt()?.initializeUI();
            this.getCloseTilt()?.initializeUI();
            this.setInitialized(true);
        }
        /// <summary>
        /// Initializes on the first call. The visible and enabled arguments are not passed on: the
        /// control and tilts are updated as visible and enabled, and auto-close visibility follows
        /// hasAuto and the control's State().
        /// </summary>
        public override void updateUI(Boolean visible = true, Boolean enabled = true)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [updateUI] value = {2} isMoving = {3}", this.Id, this.getElementType(), this.Value, this.getOCS().isMoving));
            if (!this.getInitialized())
            {
                this.initializeUI();
            }
            this.getOCS().updateUI(true, true);
            this.getAutoClose().updateUI(this.getSettings().hasAuto, this.getOCS().State());
            this.getOpenTilt()?.updateUI(true, true);
            this.getCloseTilt()?.updateUI(true, true);
        }
        /// <summary>
        /// Re-raises onStateChanged with the control's current icon and feedback, so listeners can
        /// redraw without any state change.
        /// </summary>
        public void resetUi()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [resetUi]");
            this.onStateChanged?.Invoke(this.getIcon(), this.getFB());
        }
        #endregion
        #region Privates
        private void handleValueChanged(Boolean value)
        {
            this.onValueChanged?.Invoke(value);
        }
        /// <summary>
        /// While a transition runs, auto-close is updated with false in place of the control's
        /// State().
        /// </summary>
        private void handleTransitionStarted()
        {
            this.getAutoClose().updateUI(this.getSettings().hasAuto, false);
        }
        /// <summary>
        /// The value itself is ignored; any change counts only as user interaction.
        /// </summary>
        private void handleAutoValueChanged(Int64 value)
        {
            this.onButtonPressed?.Invoke();
        }
        /// <summary>
        /// When the countdown ends, the control is commanded with true, the opposite of the auto
        /// button's command.
        /// </summary>
        private void handleTimerExpiration()
        {
            this.getOCS().command(true);
        }
        /// <summary>
        /// Feedback changes go to the control rather than being raised from here.
        /// </summary>
        private void handleFeedbackChanged(Boolean value)
        {
            this.getOCS().setFeedback(value);
        }
        private void handleOpenTilt()
        {
            this.handleTilt(true);
        }
        private void handleCloseTilt()
        {
            this.handleTilt(false);
        }
        #endregion
        #endregion
    }
}
