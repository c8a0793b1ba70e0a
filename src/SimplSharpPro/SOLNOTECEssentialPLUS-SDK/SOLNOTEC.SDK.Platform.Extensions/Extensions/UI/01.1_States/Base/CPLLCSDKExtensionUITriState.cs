using System;
using System.Text;

using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

using SOLNOTEC.SDK;
using SOLNOTEC.SDK.UI;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUITriState : CPLLCSDKExtensionUIBase
    {
        #region Constants
        public const int totalIDs = 0x3;
        #endregion
        #region Events
        public Action<String, String> onStateChanged;
        public Action<Boolean> onValueChanged;
        public Action onStopPressed;
        public Action<Boolean> onTiltPressed;
        public Action onButtonPressed;
        #endregion
        #region Constructors
        public CPLLCSDKExtensionUITriState(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, Int32 id, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open ,CPLLCSDKUIXButton stop)
        {
            ann(owner);
            this.ann(device);
            this.ann(settings);
            this.ann(caz().coverType);
            this.ann(id);
            #region Build UI
            this.Prefix = ab.et(-138013383);
            this.setOpenButton(open);
            this.setCloseButton(close);
            this.setStopButton(stop);
            this.setShowAuto(caz().hasAuto || caz().promptAuto);
            #region Prompts
            this.setPrompts(new CPLLCSDKExtensionUIPrompts(ann(), this.cay(), this.caz(), id, false));
            #endregion
            #region Transitions
            this.setTransitions(new CPLLCSDKExtensionUITransitions(ann(), this.cay(), this.caz(), id, false));
            #endregion
            #region OCS
            this.setOCS(new CPLLCSDKExtensionUIOCS(ann(), this.cay(), this.caz(), id, this.getCloseButton(), (this.getOpenButton()), this.getStopButton(), false, false)); id += 2;
            #endregion
            #region AutoClose
            this.setAutoClose(new CPLLCSDKExtensionUIAutoClose(ann(), this.cay(), this.caz(), id, this.getCloseButton(), this.getOpenButton(), false)); id += 2;
            #endregion
            #region Feedback
            this.setFeedbackUI(new CPLLCSDKExtensionUIFeedback(ann(), this.cay(), this.caz(), id, this.getCloseButton(), (this.getOpenButton())));
            #endregion
            #region Additional Buttons
            SOLNOTECTriStateDevice solnotecTriStateDevice = (SOLNOTECTriStateDevice)(object)this.cay();
            if (solnotecTriStateDevice.hasOpenTilt)
            {
                this.setOpenTilt(new CPLLCSDKExtensionUIButton(ann(), cbb(), id, CPLLCSDKExtensionUITriState.createTiltButton(ab.et(-138013392), ab.et(-138013351), ab.et(-138013335))) { useText = true });
                id++;
            }
            if (solnotecTriStateDevice.hasCloseTilt)
            {
                this.setCloseTilt(new CPLLCSDKExtensionUIButton(ann(), cbb(), id, CPLLCSDKExtensionUITriState.createTiltButton(ab.et(-138013319), ab.et(-138013311), ab.et(-138013296))) { useText = true });
                id++;
            }
            #endregion
            #endregion
        }
        #endregion
        #region Properties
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

        private Boolean mManualOverride;
        private void setManualOverride(Boolean value)
        {
            this.mManualOverride = value;
        }
        private Boolean getAutoPending()
        {
            return this.mAutoPending;
        }

        private Boolean mAutoPending;
        private void setAutoPending(Boolean value)
        {
            this.mAutoPending = value;
        }
        private Boolean getShowAuto()
        {
            return this.mShowAuto;
        }

        private Boolean mShowAuto;
        private void setShowAuto(Boolean value)
        {
            this.mShowAuto = value;
        }

        #endregion
        #region Public Method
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
        public eTriStateType getType()
        {
            return getOCS().getType();
        }
        #endregion
        #region Static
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
        public override void Dispose()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137962956));
            this.getPrompts()?.Dispose();
            this.getTransitions()?.Dispose();
            this.getOCS()?.Dispose();
            this.getAutoClose()?.Dispose();
            this.getFeedbackUI()?.Dispose();
            this.getOpenTilt()?.Dispose();
            this.getCloseTilt()?.Dispose();
        }
        public override void Link(Boolean isTesting = false)
        {
            try
            {
                this.onConsole?.Invoke(String.Format(ab.et(-137963006), this.Id, this.cbb(), isTesting));
                base.Link(isTesting);
                this.getPrompts().onConsole = this.amv;
                this.getPrompts().onException = this.onException;
                this.getTransitions().onConsole = this.amv;
                this.getTransitions().onException = this.onException;
                this.getOCS().onConsole = this.amv;
                this.getOCS().onException = this.onException;
                this.getOCS().onButtonPressed = new Action(this.handleOCSButtonPressed);
                this.getOCS().onStopPressed = new Action(this.handleStopPressed);
                this.getOCS().onStateChanged = new Action<string, string>(this.handleStateChanged);
                this.getOCS().onValueChanged = new Action<bool>(this.handleValueChanged);
                this.getOCS().onTransitionStarted = new Action(this.handleTransitionStarted);
                this.getOCS().onTransitionStoppedOpening = new Action(this.handleTransitionStoppedOpening);
                this.getOCS().onTransitionStoppedClosing = new Action(this.handleTransitionStoppedClosing);
                this.getOCS().Link(isTesting);
                this.getOCS().setValue(this.cay().isOn);
                this.getAutoClose().onConsole = this.amv;
                this.getAutoClose().onException = this.onException;
                this.getAutoClose().onButtonPressed = new Action(this.handleAutoButtonPressed);
                this.getAutoClose().onValueChanged = new Action<long>(this.handleAutoValueChanged);
                this.getAutoClose().onTimerExpiration = new Action(this.handleTimerExpiration);
                this.getAutoClose().onCountDown = new Action<string>(this.handleCountDown);
                this.getAutoClose().Link(isTesting);
                this.getFeedbackUI().onConsole = this.amv;
                this.getFeedbackUI().onException = this.onException;
                this.getFeedbackUI().onValueChanged = new Action<bool>(this.handleFeedbackChanged);
                this.getFeedbackUI().Link(isTesting);
                if (this.getOpenTilt() != null)
                {
                    this.getOpenTilt().onConsole = this.amv;
                    this.getOpenTilt().onException = this.onException;
                    this.getOpenTilt().onButtonPressed = new Action(this.handleOpenTilt);
                    this.getOpenTilt().Link(isTesting);
                }
                if (this.getCloseTilt() != null)
                {
                    this.getCloseTilt().onConsole = this.amv;
                    this.getCloseTilt().onException = this.onException;
                    this.getCloseTilt().onButtonPressed = new Action(this.handleCloseTilt);
                    this.getCloseTilt().Link(isTesting);
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137971511), ex);
            }
        }
        #region Operation
        private void handleOCSButtonPressed()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-138013277));
            this.setManualOverride(true);
            this.setAutoPending(false);
            this.getAutoClose().cancelTimer();
            this.onButtonPressed?.Invoke();
        }
        private void handleStopPressed()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137956355));
            this.setManualOverride(true);
            this.setAutoPending(false);
            this.getAutoClose().cancelTimer();
            this.onStopPressed?.Invoke();
        }
        private void handleTransitionStoppedOpening()
        {
            this.onConsole?.Invoke(String.Format(ab.et(-138013238), this.Id, this.cbb(), this.caz().hasAuto, this.getManualOverride(), this.getAutoPending(), this.getOCS().isWaiting));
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
            if (this.caz().hasAuto && !this.getManualOverride() && !this.caz().forceFeedback)
            {
                this.getAutoClose().startTimer();
            }
        }
        #endregion
        #region OCS
        private void handleTransitionStoppedClosing()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-138013210));
            this.setAutoPending(false);
            this.getAutoClose().cancelTimer();
        }
        private void handleStateChanged(String icon, String feedback)
        {
            this.onConsole?.Invoke(String.Format(ab.et(-138013683), this.Id, this.cbb(), this.getOCS().isMoving, this.getOCS().Value));
            this.getAutoClose().updateUI(this.caz().hasAuto, this.getOCS().State());
            Action<String, String> action = this.onStateChanged;
            if (action == null)
            {
                return;
            }
            action(icon, feedback);
        }
        #endregion
        #region Auto-Open-Close
        private void handleAutoButtonPressed()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-138012798));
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
        private void handleCountDown(String countDown)
        {
            using (((BaseDriverEntity)ann().Base).PropertyChangeTracker.StartBatchedUpdate(false))
            {
                if (this.cbc())
                {
                    CPLLCSDKExtensionUIButton cpllcsdkUiextensionButton = Button;
                    if (cpllcsdkUiextensionButton == null)
                    {
                        return;
                    }
                    cpllcsdkUiextensionButton.setLabel(Button.Value.uiText + ab.et(-138012758) + countDown + ab.et(-137976703));
                    return;
                }
                this.setProperty<string>(ab.et(-137970274), countDown);
                this.setProperty<string>(ab.et(-137970271), countDown);
            }
        }
        #endregion
        #region Tilt
        protected virtual void handleTilt(Boolean open)
        {
            this.onConsole?.Invoke(String.Format(ab.et(-138013661), this.Id, this.cbb(), open));
            this.onButtonPressed?.Invoke();
            this.onTiltPressed?.Invoke(open);
        }
        #endregion
        #region Establish Methods
        public override void establishAttributes()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137970149));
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
            this.onConsole?.Invoke(String.Format(ab.et(-137960487), this.Id, this.cbb(), this.Value));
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
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137970110));
            this.getPrompts().establishProperties();
            this.getTransitions().establishProperties();
            this.getOCS().establishProperties();
            this.getAutoClose().establishProperties();
            this.getFeedbackUI().establishProperties();
            this.getOpenTilt()?.establishProperties();
            this.getCloseTilt()?.establishProperties();
        }
        public override void establishActions()
        {
            this.onConsole?.Invoke(String.Format(ab.et(-137962196), this.Id, this.cbb(), this.getShowAuto()));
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
        public void setValue(Boolean closed)
        {
            this.onConsole?.Invoke(String.Format(ab.et(-137959112), this.Id, this.cbb(), closed));
            this.getOCS().setValue(closed);
        }

        #endregion
        #region IO
        public override void establishEvents()
        {
            try
            {
                this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137969962));
                this.getOCS().establishEvents();
                this.getOpenTilt()?.establishEvents();
                this.getCloseTilt()?.establishEvents();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137969962), ex);
            }
        }
        #endregion
        #region UI
        public override String createUI(Int32 indent = 0xF)
        {
            this.onConsole?.Invoke(String.Format(ab.et(-137959707), this.Id, this.cbb(), indent, this.caz().hasAuto));
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(this.getOCS().createUI(indent));
            stringBuilder.Append(this.getAutoClose().createUI(indent, false));
            if (this.getOpenTilt() != null || this.getCloseTilt() != null)
            {
                stringBuilder.Append(CPLLCSDKUIX.uiButtonGroupBegin(indent));
                stringBuilder.Append(getOpenTilt()?.createUI(indent + 3));
                stringBuilder.Append(getCloseTilt()?.createUI(indent + 3));
                stringBuilder.Append(CPLLCSDKUIX.uiButtonGroupEnd(indent));
            }
            return stringBuilder.ToString();
        }
        public override void initializeUI()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-137959012));
            this.getOCS().initializeUI();
            this.getAutoClose().initializeUI();
            this.getFeedbackUI().initializeUI();
            this.getOpenTilt()?.initializeUI();
            this.getCloseTilt()?.initializeUI();
            this.ans(true);
        }
        public override void updateUI(Boolean visible = true, Boolean enabled = true)
        {
            this.onConsole?.Invoke(String.Format(ab.et(-137959005), this.Id, this.cbb(), this.Value, this.getOCS().isMoving));
            if (!this.ans())
            {
                this.initializeUI();
            }
            this.getOCS().updateUI(true, true);
            this.getAutoClose().updateUI(this.caz().hasAuto, this.getOCS().State());
            this.getOpenTilt()?.updateUI(true, true);
            this.getCloseTilt()?.updateUI(true, true);
        }
        public void resetUi()
        {
            this.onConsole?.Invoke(this.Id + ab.et(-137959165) + this.cbb() + ab.et(-138012746));
            this.onStateChanged?.Invoke(this.getIcon(), this.getFB());
        }
        #endregion
        #region Privates
        private void handleValueChanged(Boolean value)
        {
            this.onValueChanged?.Invoke(value);
        }
        private void handleTransitionStarted()
        {
            this.getAutoClose().updateUI(this.caz().hasAuto, false);
        }
        private void handleAutoValueChanged(Int64 value)
        {
            this.onButtonPressed?.Invoke();
        }
        private void handleTimerExpiration()
        {
            this.getOCS().command(true);
        }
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
