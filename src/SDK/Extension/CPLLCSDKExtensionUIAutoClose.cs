/*
 * Combines a duration slider and a start button into one auto-close control that counts down and
 * reports when time runs out. Link routes slider changes into Value and button presses into
 * handleStart, which stores the chosen duration and fires onButtonPressed. startTimer then
 * converts that duration to seconds and creates a timer whose ticks decrement the countdown,
 * firing onCountDown on each tick and onTimerExpiration at zero. updateDuration clamps Value to
 * the range taken from the device settings and switches the slider between minutes and seconds.
 * The normally-open flag picks which of the two given buttons supplies the prompt's icon and
 * wording.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Extension.Entities;
using System;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIAutoClose : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Two ids are used: id for the slider and id + 1 for the start button.
        /// </summary>
        public const int totalIDs = 2;

        public Action onButtonPressed;
        public Action<long> onValueChanged;
        public Action onTimerStarted;
        public Action onTimerExpiration;
        public Action<string> onCountDown;

        private long _value;
        private bool _isRunning;
        private bool _isNormallyOpen;
        private CPLLCSDKUIXButton _primary;
        private CPLLCSDKUIXButton _secondary;
        private CPLLCSDKUIXButton _prompt;
        private CPLLCSDKExtensionUISlider<long> _pressController;
        private CPLLCSDKExtensionUIButton _pressButton;
        private SOLNOTECTimer _timerWorker;
        /// <summary>
        /// Seconds left in the running countdown; timerHandler subtracts one on each tick.
        /// </summary>
        private long _countDown;
        /// <summary>
        /// A seconds duration set by handleStartSeconds; when it is above 0, startTimer uses it
        /// instead of Value.
        /// </summary>
        private long _timerSeconds;
        private bool _hasPromptAutoSeconds;

        public CPLLCSDKExtensionUIAutoClose(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off, bool isRelay = true)
        {
            this.owner = owner;
            this.device = device;
            this.settings = settings;
            setElementType(settings.coverType);
            setElementId(id);
            Prefix = CPLLCMFPAutoClose.prefix;
            storeIsNormallyOpen(isRelay);
            storePrimary(on);
            storeSecondary(off);
            // The slider starts labelled in minutes; updateDuration may later switch its unit and
            // label to seconds.
            storePressController(new CPLLCSDKExtensionUISlider<long>(owner, EntitiesExtensionAutoClose.inMinutes, id, EntitiesExtensionAutoClose.inMinutes)
            {
                hasSequence = false,
                useSegmented = true,
                useGroup = false
            });
            // The prompt takes its icon and feedback text from primary when normally open and from
            // secondary otherwise; updatePromptText builds its text.
            storePrompt(new CPLLCSDKUIXButton
            {
                noAttributes = true,
                icon = isNormallyOpen() ? primary.icon : secondary.icon,
                uiFeedback = isNormallyOpen() ? primary.text : secondary.text,
            });
            updatePromptText();
            // The start button takes the next id and shows the prompt.
            storePressButton(new CPLLCSDKExtensionUIButton(this.owner, null, id + 1, prompt)
            {
                usePress = false,
                hasSequence = false,
            });
        }

        // Custom Properties

        public long Value
        {
            get { return _value; }
        }

        private void storeValue(long value)
        {
            _value = value;
        }

        public bool isRunning
        {
            get { return _isRunning; }
        }

        private void storeIsRunning(bool value)
        {
            _isRunning = value;
        }

        private bool isNormallyOpen()
        {
            return _isNormallyOpen;
        }

        private void storeIsNormallyOpen(bool value)
        {
            _isNormallyOpen = value;
        }

        private CPLLCSDKUIXButton primary
        {
            get { return _primary; }
        }

        private void storePrimary(CPLLCSDKUIXButton value)
        {
            _primary = value;
        }

        private CPLLCSDKUIXButton secondary
        {
            get { return _secondary; }
        }

        private void storeSecondary(CPLLCSDKUIXButton value)
        {
            _secondary = value;
        }

        private CPLLCSDKUIXButton prompt
        {
            get { return _prompt; }
        }

        private void storePrompt(CPLLCSDKUIXButton value)
        {
            _prompt = value;
        }

        private CPLLCSDKExtensionUISlider<long> pressController
        {
            get { return _pressController; }
        }

        private void storePressController(CPLLCSDKExtensionUISlider<long> value)
        {
            _pressController = value;
        }

        private CPLLCSDKExtensionUIButton pressButton
        {
            get { return _pressButton; }
        }

        private void storePressButton(CPLLCSDKExtensionUIButton value)
        {
            _pressButton = value;
        }

        private SOLNOTECTimer timerWorker
        {
            get { return _timerWorker; }
        }

        private void storeTimerWorker(SOLNOTECTimer value)
        {
            _timerWorker = value;
        }

        private long countDown()
        {
            return _countDown;
        }

        private void storeCountDown(long value)
        {
            _countDown = value;
        }

        private long timerSeconds()
        {
            return _timerSeconds;
        }

        private void storeTimerSeconds(long value)
        {
            _timerSeconds = value;
        }

        private bool hasPromptAutoSeconds()
        {
            return _hasPromptAutoSeconds;
        }

        private void storeHasPromptAutoSeconds(bool value)
        {
            _hasPromptAutoSeconds = value;
        }

        // Default Actions

        private string atStart
        {
            get { return string.Format(EntitiesExtensionAutoClose.atStart, this.Id); }
        }

        private string atStartSeconds
        {
            get { return string.Format(EntitiesExtensionAutoClose.atStartSeconds, this.Id); }
        }

        // Default Properties

        public override string Name
        {
            get { return base.Name; }
            // Renaming also renames the start button and rebuilds the prompt text, because that
            // text contains Name.
            set
            {
                base.Name = value;
                pressButton.Name = value;
                updatePromptText();
            }
        }

        private void updatePromptText()
        {
            // uiMoving is copied from secondary and later starts each countdown message.
            prompt.uiMoving = secondary.uiMoving;
            // Example: normally open, Name "Gate", primary "Open", secondary "Closed" gives "Gate
            // is Open if Closed"; when not normally open the two texts swap places.
            prompt.text = isNormallyOpen() ? Name + " is " + primary.text + " if " + secondary.text : Name + " is " + secondary.text + " if " + primary.text;
            prompt.uiText = prompt.text;
        }

        // Methods

        public override void Dispose()
        {
            if (onConsole != null) onConsole(Id + ": " + Name + " freeing memory...");

            // The null-conditional calls let Dispose run even before any timer exists.
            timerWorker?.Dispose();
            pressController?.Dispose();
            pressButton?.Dispose();
        }

        public override void Link(bool isTesting = false)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} linking with {2}", Id, Name, isTesting));

            base.Link(isTesting);

            // Callbacks are attached only here, so slider changes and button presses reach this
            // class only after Link has run.
            pressController.onConsole = onConsole;
            pressController.onException = onException;
            pressController.onValueChanged = handleValueChanged;

            pressButton.onConsole = onConsole;
            pressButton.onException = onException;
            pressButton.onButtonPressed = handleStart;
        }

        public override void establishAttributes()
        {
            if (onConsole != null) onConsole(Id + ": " + Name + " establish attributes...");

            // The slider is given 5 as its attribute argument, and the button uses its defaults.
            pressController.establishAttributes(5);
            pressButton.establishAttributes();
        }

        public override void retrieveAttributes()
        {
            if (onConsole != null) onConsole(Id + ": " + Name + " retrieve attributes...");

            // The prompt text and icon are refreshed, then the slider's retrieved value becomes
            // Value and updateDuration clamps it.
            updatePromptText();

            pressController.retrieveAttributes();
            pressButton.retrieveAttributes();

            pressButton.Value.icon = isNormallyOpen() ? primary.icon : secondary.icon;

            storeValue(pressController.Value);

            updateDuration();
        }

        private void updateDuration()
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} updateDuration {2} {3} {4} {5}", Id, Name, settings.promptAutoSeconds, settings.hasAutoSeconds, settings.max, Value));

            // Seconds mode needs both settings flags; otherwise the slider works in minutes.
            storeHasPromptAutoSeconds(settings.promptAutoSeconds && settings.hasAutoSeconds);
            // A max of 0 or less is raised to 1, so the range is never empty.
            long controllerMax = Math.Max(1, settings.max);

            pressController.isMinutes = !hasPromptAutoSeconds();
            pressController.updateRange(1, controllerMax, 1);
            pressController.setLabel(hasPromptAutoSeconds() ? EntitiesExtensionAutoClose.inSeconds : EntitiesExtensionAutoClose.inMinutes);

            // Clamps Value into 1 to controllerMax. Example: Value 45 with max 30 gives 30, and
            // Value 0 gives 1; the slider and Value change only when clamping altered the value.
            long newValue = Math.Max(1, Math.Min(Value, controllerMax));
            if (newValue == Value) { return; }
            pressController.setValue(newValue);
            storeValue(newValue);
        }

        public override void establishProperties()
        {
            establishProperties(settings.max);
        }

        public void establishProperties(long maxTime)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} establishProperties {2}", Id, Name, maxTime));

            // The slider's range is 1 to maxTime, and never narrower than 1 to 1.
            pressController.setRange(1, Math.Max(1, maxTime), 1);
            pressController.establishProperties();

            pressButton.establishProperties();

            // A separate range property is fixed at 1 to 1800 (30 minutes in seconds), step 1,
            // whatever maxTime is.
            base.addProperty<DriverEntityValueRange>(pr(EntitiesExtensionAutoClose.prRange)).Value = new DriverEntityValueRange(1.0, 30.0 * 60, 1);
        }

        public override void establishActions()
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} establishActions {2} {3} {4}", Id, Name, settings.hasActions, settings.promptAutoSeconds, hasPromptAutoSeconds()));

            // Both start actions are removed first, so a repeated call, such as one after a mode
            // change, leaves at most one registered.
            removeAction(atStart);
            removeAction(atStartSeconds);

            // When settings disable actions, neither start action nor any of the children's
            // actions is registered.
            if (!settings.hasActions) { return; }

            string name = prompt.text + " for";
            // Both branches bind handleStart(long) and the slider's range property; they differ
            // only in action id, name and unit label.
            if (settings.promptAutoSeconds && hasPromptAutoSeconds())
            {
                addSequenceAction<long>(atStartSeconds, name, EntitiesExtensionAutoClose.inSeconds, handleStart, EntitiesExtensionAutoClose.inSeconds, pressController.prRange);
            }
            else
            {
                addSequenceAction<long>(atStart, prompt.text, EntitiesExtensionAutoClose.inMinutes, handleStart, EntitiesExtensionAutoClose.inMinutes, pressController.prRange);
            }

            pressController.establishActions();
            pressButton.establishActions();
        }

        private void handleValueChanged(long value)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} handleValueChanged {2}", Id, Name, value));

            storeValue(value);
            onValueChanged?.Invoke(Value);
        }

        protected virtual void handleStart(long minutes)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} handleStart {2} {3}", Id, Name, minutes, isActive));

            // When inactive, nothing is stored and no callback fires.
            if (!isActive) { return; }

            storeValue(minutes);
            // Clearing timerSeconds makes the next startTimer use this Value instead of an earlier
            // seconds request; only startTimer actually starts the countdown.
            storeTimerSeconds(0);
            onButtonPressed?.Invoke();
        }

        protected virtual void handleStartSeconds(long seconds)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} handleStartSeconds {2} {3}", Id, Name, seconds, isActive));

            if (!isActive) { return; }

            // Clamps to 1 to 1800 seconds and leaves Value alone. Example: 0 becomes 1, and 4000
            // becomes 1800.
            storeTimerSeconds(Math.Max(1, Math.Min(seconds, (30 * 60))));
            onButtonPressed?.Invoke();
        }

        public void startTimer()
        {
            // A pending seconds request takes precedence; otherwise Value is read in the slider's
            // current unit.
            if (timerSeconds() > 0)
            {
                startTimer(timerSeconds(), false);
                return;
            }

            startTimer(Value, pressController.isMinutes);
        }

        public void startTimer(long value, bool minutes = true)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} startTimer {2} {3}", Id, Name, value, minutes));

            // Example: value 5 in minutes gives a countdown of 300, while 5 in seconds stays 5.
            storeCountDown(value * (minutes ? 60 : 1));
            // The previous timer is disposed before a new one is created, so a restart does not
            // leave two timers ticking.
            timerWorker?.Dispose();
            storeTimerWorker(new SOLNOTECTimer(timerHandler, 1, true, false));
            storeIsRunning(true);
            onTimerStarted?.Invoke();
        }

        public void cancelTimer()
        {
            try
            {
                if (onConsole != null) onConsole(string.Format("{0}: {1} cancelTimer {2}", Id, Name, isRunning));

                timerWorker?.Dispose();
                // timerSeconds is cleared only when a countdown was running, so a seconds request
                // made while idle survives a cancel.
                if (isRunning)
                {
                    storeTimerSeconds(0);
                }
                storeIsRunning(false);
            }
            catch (Exception e)
            {
                // An exception while stopping is reported to onException and not rethrown.
                if (onException != null) onException(this.Id + ": " + Name + " updateProperties exception...", e);
            }
        }

        private void timerHandler()
        {
            // The decrement happens before the check, so a countdown of 1 expires on the first
            // tick.
            storeCountDown(countDown() - 1);

            if (countDown() <= 0)
            {
                if (onConsole != null) onConsole(this.Id + ": " + Name + " handleTimerCounter...");

                // cancelTimer runs before onTimerExpiration is invoked, so isRunning is already
                // false in that callback unless cancelling threw.
                cancelTimer();
                onTimerExpiration?.Invoke();
                return;
            }

            if (onConsole != null) onConsole(string.Format("{0}: {1} handleTimerCounter {2}", Id, Name, countDown()));

            // Example: 125 seconds left formats as uiMoving followed by 00:02:05.
            onCountDown?.Invoke(String.Format("{0} {1}", prompt.uiMoving, TimeSpan.FromSeconds(countDown())));
        }

        public override string createUI(int indent = UINestedPropertyIndent)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} createUI {2}", Id, Name, indent));

            return createUI(indent, true);
        }

        public string createUI(int indent, bool includeControlGroup)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} createUI {2} {3}", Id, Name, indent, includeControlGroup));

            // Without the control group the base indent moves back one tab, so the children sit at
            // indent itself instead of one tab deeper.
            int gIndent = includeControlGroup ? indent : indent - CPLLCSDKUIX.tabIndent;
            return (includeControlGroup ? CPLLCSDKUIX.uiControlGroupBegin(gIndent) : String.Empty) +
                pressController.createUI(gIndent + CPLLCSDKUIX.tabIndent) +
                pressButton.createUI(gIndent + CPLLCSDKUIX.tabIndent) +
                (includeControlGroup ? CPLLCSDKUIX.uiControlGroupEnd(gIndent) : String.Empty);
        }

        public override void initializeUI()
        {
            if (onConsole != null) onConsole(Id + ": " + Name + " initializeUI...");

            // The slider's label follows the current mode, which updateDuration sets.
            pressController.initializeUI(hasPromptAutoSeconds() ? EntitiesExtensionAutoClose.inSeconds : EntitiesExtensionAutoClose.inMinutes);
            pressButton.initializeUI();
            // Finishes by showing both children visible and enabled.
            updateUI(true);
        }

        public override void updateUI(bool visible = true, bool enabled = true)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} updateUI {2} {3}", Id, Name, visible, enabled));

            pressController.updateUI(visible, enabled);
            pressButton.updateUI(visible, enabled);
        }

        /// <summary>
        /// A parameterless overload bound to the start button; it passes the slider's current value
        /// in whatever unit the slider uses.
        /// </summary>
        private void handleStart()
        {
            handleStart(pressController.Value);
        }
    }
}
