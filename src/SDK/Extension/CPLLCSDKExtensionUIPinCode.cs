/*
 * Locks a page behind a pin code. A keypad and four buttons (OK, Confirm, Update, Cancel) sit in a
 * control group, and the page's own controls are hidden while that group shows. Entries are
 * checked against a user-chosen code held in saved data; when none is held, the configured pin is
 * used, and retrieveAttributes clears the user code once the configured pin changes. A matching
 * Confirm unlocks the page and starts a timer, and when that timer runs out timerStop locks the
 * page again. A matching OK switches the buttons to Update and Cancel so a new code can be typed
 * and saved. Link has to run before any keypad or button input, because it routes those inputs to
 * the handlers here.
 */
namespace SOLNOTEC.SDK.Extension
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    /// <summary>
    /// The pin area has two button layouts: Confirm (OK and Confirm, under prPCCVisible) and Update
    /// (Update and Cancel, under prPCUVisible). The handlers here show at most one of them at a
    /// time, and hidePinCode hides both.
    /// </summary>
    public class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Five consecutive element ids starting at the id passed in: the keypad uses id, and the
        /// OK, Confirm, Update and Cancel buttons use id + 1 to id + 4.
        /// </summary>
        public const int totalIDs = 5;
        private const String PinCodeKeypadName = "Pin Code";
        /// <summary>
        /// Unlike the other visibility names it is not built from NameBase, so every instance uses
        /// the same name.
        /// </summary>
        private const String prCVisible = "Control";                     // visible of the page's control group (hidden while the pin code shows)
        /// <summary>
        /// True only when the configured pin is non-empty. It is set in retrieveAttributes and
        /// decides both whether initializeUI starts the page locked and whether timerStart creates
        /// a relock timer at all.
        /// </summary>
        private Boolean onHasPinCode;
        private CPLLCSDKExtensionUIKeypad onPinCode;
        private CPLLCSDKExtensionUIButton onPinCodeOk;
        private CPLLCSDKExtensionUIButton onPinCodeConfirm;
        private CPLLCSDKExtensionUIButton onPinCodeUpdate;
        private CPLLCSDKExtensionUIButton onPinCodeCancel;
        /// <summary>
        /// Optional callback, invoked by hidePinCode inside its batched update after the pin area
        /// is hidden.
        /// </summary>
        public Action onPinUnLocked;
        /// <summary>
        /// Optional callback, invoked by showPinCode inside its batched update after the pin area
        /// is shown.
        /// </summary>
        public Action onPinLocked;
        /// <summary>
        /// Replaced rather than reset: timerStart and timerExtend dispose the current instance and
        /// create a new one whose callback is timerStop.
        /// </summary>
        private SOLNOTECTimer onPinCodeTimer;
        /// <summary>
        /// True from timerStart until timerStop runs; timerExtend does nothing while it is false.
        /// </summary>
        private bool onPinCodeTimerActive;
        /// <summary>
        /// Set only by a matching OK. Cancel, showPinCode and hidePinCode clear it, and
        /// onPinCodeUpdateHandled refuses to save a new code without it.
        /// </summary>
        private bool onPinCodeVerified;
        /// <summary>
        /// The code that entries are compared with: the saved user code, or the configured pin when
        /// no user code is saved.
        /// </summary>
        private string onCode;
        /// <summary>
        /// The configured pin as read from configuration; whether it is empty decides hasPinCode.
        /// </summary>
        private string onCodeSaved;
        /// <summary>
        /// What the keypad currently holds, as reported by onPinCodeChanged; showPinCode and
        /// hidePinCode reset it to an empty string.
        /// </summary>
        private string onCodeUser;
        /// <summary>
        /// Relock timeout read from configuration in retrieveAttributes, where a value of zero or
        /// less is replaced by 10.
        /// </summary>
        private long onTimeOut;

        /// <summary>
        /// settings must be non-null here, because its coverType is read right after it is stored.
        /// </summary>
        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id) : base()
        {
            // Save arguments
            this.setOwner(owner);
            this.setBaseDevice(device);
            this.setSettings(settings);
            this.setElementType(this.settings.coverType);
            this.setElementId(id);

            // Save internals
            this.Prefix = "PC-";

            // Instantiate Pin Code Keypad
            this.onPinCode_Set(new CPLLCSDKExtensionUIKeypad(this.owner, PinCodeKeypadName, id, "Pin Code Keypad", null));

            // Instantiate Buttons
            this.onPinCodeOk_Set(this.onButton_New("PC-OK-", id + 1));
            // Confirm, Update and Cancel follow OK (id + 1) on id + 2, id + 3 and id + 4, keeping
            // all five ids inside the totalIDs block.
            this.onPinCodeConfirm_Set(this.onButton_New("PC-PCC-", id + 2));
            this.onPinCodeUpdate_Set(this.onButton_New("PC-PCU-", id + 3));
            this.onPinCodeCancel_Set(this.onButton_New("PC-C-", id + 4));
        }

        /// <summary>
        /// Read-only view of onHasPinCode, valid only after retrieveAttributes has run.
        /// </summary>
        public Boolean hasPinCode => this.onHasPinCode;

        private void onHasPinCode_Set(Boolean value)
        {
            this.onHasPinCode = value;
        }

        /// <summary>
        /// Visibility of the whole pin area: showPinCode sets it true and hidePinCode sets it
        /// false.
        /// </summary>
        public String prPCVisible => String.Format("Subpage-{0}-PC-Visible", this.NameBase);

        /// <summary>
        /// Visibility of the OK/Confirm group; OK with a matching code and hidePinCode turn it off,
        /// Cancel and showPinCode turn it on.
        /// </summary>
        public String prPCCVisible => String.Format("Subpage-{0}-PC-Confirm-Visible", this.NameBase);

        /// <summary>
        /// Visibility of the Update/Cancel group, on only between a matching OK and a Cancel,
        /// Update or unlock.
        /// </summary>
        public String prPCUVisible => String.Format("Subpage-{0}-PC-Update-Visible", this.NameBase);

        /// <summary>
        /// Saved-data key for the user-chosen code. onPinCodeUpdateHandled writes it, and
        /// retrieveAttributes empties it when the configured pin has changed.
        /// </summary>
        private String prAMBPCValue => String.Format("PC-{0}-Pin-Code-Value", this.NameBase);

        /// <summary>
        /// Saved-data key holding a copy of the configured pin from when the user code was stored;
        /// retrieveAttributes compares it with the current configured pin.
        /// </summary>
        private String prAMBStoredPin => String.Format("PC-{0}-Pin-Code-Stored", this.NameBase);

        /// <summary>
        /// Configuration key for the pin, registered only when both settings.hasUi and
        /// settings.promptPin are true.
        /// </summary>
        private String prAMBPCCode => String.Format("PC-{0}-Pin-Code", this.NameBase);

        /// <summary>
        /// Configuration key for the relock timeout, registered under the same condition as the
        /// pin.
        /// </summary>
        private String prAMBPCSeconds => String.Format("PC-{0}-Pin-Code-Seconds", this.NameBase);

        private CPLLCSDKExtensionUIKeypad onPinCode_Get()
        {
            return this.onPinCode;
        }

        private void onPinCode_Set(CPLLCSDKExtensionUIKeypad value)
        {
            this.onPinCode = value;
        }

        private CPLLCSDKExtensionUIButton onPinCodeOk_Get()
        {
            return this.onPinCodeOk;
        }

        private void onPinCodeOk_Set(CPLLCSDKExtensionUIButton value)
        {
            this.onPinCodeOk = value;
        }

        private CPLLCSDKExtensionUIButton onPinCodeConfirm_Get()
        {
            return this.onPinCodeConfirm;
        }

        private void onPinCodeConfirm_Set(CPLLCSDKExtensionUIButton value)
        {
            this.onPinCodeConfirm = value;
        }

        private CPLLCSDKExtensionUIButton onPinCodeUpdate_Get()
        {
            return this.onPinCodeUpdate;
        }

        private void onPinCodeUpdate_Set(CPLLCSDKExtensionUIButton value)
        {
            this.onPinCodeUpdate = value;
        }

        private CPLLCSDKExtensionUIButton onPinCodeCancel_Get()
        {
            return this.onPinCodeCancel;
        }

        private void onPinCodeCancel_Set(CPLLCSDKExtensionUIButton value)
        {
            this.onPinCodeCancel = value;
        }

        private SOLNOTECTimer onPinCodeTimer_Get()
        {
            return this.onPinCodeTimer;
        }

        private void onPinCodeTimer_Set(SOLNOTECTimer value)
        {
            this.onPinCodeTimer = value;
        }

        private bool onPinCodeTimerActive_Get()
        {
            return this.onPinCodeTimerActive;
        }

        private void onPinCodeTimerActive_Set(bool value)
        {
            this.onPinCodeTimerActive = value;
        }

        private string onCode_Get()
        {
            return this.onCode;
        }

        private void onCode_Set(string value)
        {
            this.onCode = value;
        }

        private String onCodeSaved_Get()
        {
            return this.onCodeSaved;
        }

        private void onCodeSaved_Set(String value)
        {
            this.onCodeSaved = value;
        }

        private String onCodeUser_Get()
        {
            return this.onCodeUser;
        }

        private void onCodeUser_Set(String value)
        {
            this.onCodeUser = value;
        }

        private long onTimeOut_Get()
        {
            return this.onTimeOut;
        }

        private void onTimeOut_Set(long value)
        {
            this.onTimeOut = value;
        }

        /// <summary>
        /// Every pin-code button is built the same way, with sequence, press, visible and enable
        /// handling turned off. Their visibility comes instead from the button groups they are
        /// placed in by createUI.
        /// </summary>
        private CPLLCSDKExtensionUIButton onButton_New(string prefix, int id)
        {
            return new CPLLCSDKExtensionUIButton(this.owner, prefix, id, new CPLLCSDKUIXButton())
            {
                hasSequence = false,
                usePress = false,
                hasVisible = false,
                hasEnable = false
            };
        }

        #region Override Methods

        /// <summary>
        /// Disposes the relock timer, then the keypad and the four buttons. Each is null-checked,
        /// so disposing still works on an instance where one of them was never created.
        /// </summary>
        public override void Dispose()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                  // int
                                   + "-"                                    // string
                                   + this.NameBase                          // string
                                   + " Base Extension UI Disposed"          // string
            );
            //------------------------------

            this.onPinCodeTimer?.Dispose();
            this.onPinCode?.Dispose();
            this.onPinCodeOk?.Dispose();
            this.onPinCodeConfirm?.Dispose();
            this.onPinCodeUpdate?.Dispose();
            this.onPinCodeCancel?.Dispose();
        }

        /// <summary>
        /// Runs base.Link first, then passes the console and exception callbacks to the keypad and
        /// buttons and routes the keypad's value changes and each button press to the handlers in
        /// this class. Until this has run, no input reaches the pin logic.
        /// </summary>
        public override void Link(bool isTesting = false)
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.Link({2})", // string
                                                 this.Id,                 // int
                                                 this.NameBase,           // string
                                                 isTesting                // boolean
            ));
            //------------------------------

            //------------------------------
            // Super
            base.Link(isTesting);
            //------------------------------

            // Link the Pin Code Keypad
            this.onPinCode.onConsole = this.onConsole;
            this.onPinCode.onException = this.onException;
            this.onPinCode.onValueChanged = this.onPinCodeChanged;

            // Link Pin Code OK Button
            this.onPinCodeOk.onConsole = this.onConsole;
            this.onPinCodeOk.onException = this.onException;
            this.onPinCodeOk.onButtonPressed = this.onPinCodeOkHandled;

            // Link Pin Code Confirm Button
            this.onPinCodeConfirm.onConsole = this.onConsole;
            this.onPinCodeConfirm.onException = this.onException;
            this.onPinCodeConfirm.onButtonPressed = this.onPinCodeConfirmHandled;

            // Link Pin Code Update Button
            this.onPinCodeUpdate.onConsole = this.onConsole;
            this.onPinCodeUpdate.onException = this.onException;
            this.onPinCodeUpdate.onButtonPressed = this.onPinCodeUpdateHandled;

            // Link Pin Code Cancel Button
            this.onPinCodeCancel.onConsole = this.onConsole;
            this.onPinCodeCancel.onException = this.onException;
            this.onPinCodeCancel.onButtonPressed = this.onPinCodeCancelHandled;
        }

        /// <summary>
        /// The two saved-data entries are added even when the UI or the pin prompt is off, so
        /// retrieveAttributes can always read them. The two configuration entries are added only
        /// when settings.hasUi and settings.promptPin are both true.
        /// </summary>
        public override void establishAttributes()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.establishAttributes() | hasUI={2} | promptPin={3}",   // string
                                                 this.Id,                    // int
                                                 this.NameBase,              // string
                                                 this.settings.hasUi,        // boolean
                                                 this.settings.promptPin     // boolean
            ));
            //------------------------------

            //------------------------------
            // Add Saved Pin Data
            this.addSaved<String>(this.prAMBPCValue, String.Empty);
            this.addSaved<String>(this.prAMBStoredPin, String.Empty);
            //------------------------------

            if (!this.settings.hasUi)
            {
                return;
            }

            if (!this.settings.promptPin)
            {
                return;
            }

            // The pin defaults to settings.defPin, or to an empty string when that is null; an
            // empty pin means no lock, as worked out in retrieveAttributes. forcePin is passed as
            // the useDefault flag.
            this.owner.Configuration.addString(this.prAMBPCCode,           // name
                                    "Pin Code String",         // description
                                    "Pin code from room",       // description Extended
                                    this.settings.defPin ?? String.Empty, // default
                                    this.settings.forcePin,     // useDefault
                                    false                       // hasFeedback
            );

            // Default timeout of 10; retrieveAttributes applies the same 10 when the configured
            // value is zero or less.
            this.owner.Configuration.addNumber(this.prAMBPCSeconds,        // name
                                    "Pin Code Timeout Seconds", // description
                                    "Timeout for Pin Code entry", // description Extended
                                    10,                         // default
                                    true,                       // useDefault
                                    false                       // hasFeedback
            );
        }

        /// <summary>
        /// Works out the code to check against and whether the page locks at all; hasPinCode
        /// follows the configured pin, not the user code. Example: configured pin 1234, saved user
        /// code 9999 and snapshot 1234 keep 9999. If the configured pin is later changed to 5555,
        /// the snapshot no longer matches, the user code is wiped and 5555 becomes the code. With
        /// no saved user code, the configured pin is used directly.
        /// </summary>
        public override void retrieveAttributes()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.retrieveAttributes() | hasUI={2} | promptPin={3}",   // string
                                                 this.Id,                    // int
                                                 this.NameBase,              // string
                                                 this.settings.hasUi,        // boolean
                                                 this.settings.promptPin     // boolean
            ));
            //------------------------------

            // Save user pin code from NVRAM
            this.onCode_Set(this.getSaved<String>(this.prAMBPCValue, String.Empty));

            // Save configured pin code from attributes
            this.onCodeSaved_Set(this.owner.Configuration.getString(this.prAMBPCCode));

            // Save timeout from attributes
            this.onTimeOut_Set(this.owner.Configuration.getLong(this.prAMBPCSeconds));

            // Setup Pin Code mode
            this.onHasPinCode_Set(!String.IsNullOrEmpty(this.onCodeSaved));

            // Verify timeout is set
            if (this.onTimeOut <= 0L)
            {
                // A zero or negative timeout from configuration is replaced by 10 before any timer
                // is created from it.
                this.onTimeOut_Set(10L);
            }

            // If the configured pin code changed, the saved user pin code is reset
            String storedPin = this.getSaved<String>(this.prAMBStoredPin, String.Empty);

            // The snapshot check applies only when a user code is saved; an empty saved code goes
            // straight to the fallback below.
            if (!String.IsNullOrEmpty(this.onCode))
            {
                // A user code exists but no snapshot yet, so the current configured pin is
                // recorded and later changes to it can be detected.
                if (String.IsNullOrEmpty(storedPin))
                {
                    this.storeSaved<String>(this.prAMBStoredPin, this.onCodeSaved ?? String.Empty);
                }
                else
                {
                    // The configured pin differs from the snapshot. The user code is cleared both
                    // in memory and in saved data, and the snapshot stays as it is until the next
                    // Update writes a new one.
                    if (storedPin != this.onCodeSaved)
                    {
                        this.onCode_Set(String.Empty);
                        this.storeSaved<String>(this.prAMBPCValue, this.onCode);
                    }
                }
            }

            // An empty user code falls back to the configured pin. If that is empty too,
            // hasPinCode is false and initializeUI leaves the page unlocked.
            if (String.IsNullOrEmpty(this.onCode))
            {
                this.onCode_Set(this.onCodeSaved);
            }
        }

        /// <summary>
        /// Registers the four visibility flags and the displayed-code text, then lets the keypad
        /// and each button register their own properties. These are the properties that
        /// showPinCode, hidePinCode and the handlers later set.
        /// </summary>
        public override void establishProperties()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                          // int
                                   + "-"                                            // string
                                   + this.NameBase                                  // string
                                   + " establishProperties()"                       // string
            );
            //------------------------------

            this.addProperty<Boolean>(this.prPCVisible);                    // PC Visible
            this.addProperty<Boolean>(this.prPCCVisible);                   // PC Confirm
            this.addProperty<Boolean>(this.prPCUVisible);                   // PC Update
            this.addProperty<Boolean>(prCVisible);                          // page controls
            this.addProperty<String>("PC-Displayed-Code");                  // the code typed so far

            // Pin Code Keypad
            this.onPinCode.establishProperties();

            // Pin Code OK
            this.onPinCodeOk.establishProperties();

            // Pin Code Confirm
            this.onPinCodeConfirm.establishProperties();

            // Pin Code Update
            this.onPinCodeUpdate.establishProperties();

            // Pin Code Cancel
            this.onPinCodeCancel.establishProperties();
        }

        /// <summary>
        /// Only delegates to the keypad and the four buttons; this element adds no actions of its
        /// own.
        /// </summary>
        public override void establishActions()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                        // int
                                   + "-"                                          // string
                                   + this.NameBase                                // string
                                   + " Base Extension UI Pin Code establishActions()" // string
            );
            //------------------------------

            // Pin Code Keypad
            this.onPinCode.establishActions();

            // Pin Code OK
            this.onPinCodeOk.establishActions();

            // Pin Code Confirm
            this.onPinCodeConfirm.establishActions();

            // Pin Code Update
            this.onPinCodeUpdate.establishActions();

            // Pin Code Cancel
            this.onPinCodeCancel.establishActions();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Called by the keypad on each value change, as wired in Link. The whole keypad value
        /// replaces onCodeUser rather than being appended, and is mirrored to the displayed-code
        /// property.
        /// </summary>
        private void onPinCodeChanged(string code)
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode onPinCodeChanged() UI"     // string
            );
            //------------------------------

            this.onCodeUser_Set(code);

            this.setProperty<String>("PC-Displayed-Code", this.onCodeUser);
        }

        private Boolean pinCodeIsMatched()
        {
            // Compares the typed code with onCode, ignoring case under the current culture; for
            // digit-only codes case plays no part. Two nulls count as equal, but null against an
            // empty string does not.
            return String.Equals(this.onCodeUser, this.onCode, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// OK with a matching code marks the entry verified and swaps the Confirm group for the
        /// Update group, leaving the page locked. A wrong code returns without any change or
        /// feedback.
        /// </summary>
        private void onPinCodeOkHandled()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode onPinCodeOkHandled() UI"     // string
            );
            //------------------------------

            if (!this.pinCodeIsMatched())
            {
                return;
            }

            this.onPinCodeVerified = true;

            // Both visibility changes are made inside one batched update from the owner's property
            // change tracker, which ends when the using block disposes it.
            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                this.setProperty<Boolean>(this.prPCCVisible, false);
                this.setProperty<Boolean>(this.prPCUVisible, true);
            }
        }

        /// <summary>
        /// Confirm with a matching code unlocks through hidePinCode, which also starts the relock
        /// timer. A prior OK is not required here.
        /// </summary>
        private void onPinCodeConfirmHandled()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode onPinCodeConfirmHandled() UI"     // string
            );
            //------------------------------

            if (this.pinCodeIsMatched())
            {
                this.hidePinCode();
            }
        }

        /// <summary>
        /// Drops the verified state from OK and brings back the Confirm group; the typed code and
        /// the keypad value are left as they are.
        /// </summary>
        private void onPinCodeCancelHandled()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode onPinCodeCancelHandled() UI"     // string
            );
            //------------------------------

            this.onPinCodeVerified = false;

            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                this.setProperty<Boolean>(this.prPCCVisible, true);
                this.setProperty<Boolean>(this.prPCUVisible, false);
            }
        }

        /// <summary>
        /// Saves a new code only after OK has verified the current one and only when something has
        /// been typed. OK does not clear the keypad, so pressing Update straight after OK saves the
        /// same code again.
        /// </summary>
        private void onPinCodeUpdateHandled()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode onPinCodeUpdateHandled() UI"     // string
            );
            //------------------------------

            if (!this.onPinCodeVerified)
            {
                return;
            }

            if (String.IsNullOrEmpty(this.onCodeUser))
            {
                return;
            }

            // The new code takes effect at once and is saved together with a fresh snapshot of the
            // configured pin. retrieveAttributes then keeps it on the next start unless the
            // configured pin changes.
            this.onCode_Set(this.onCodeUser);
            this.storeSaved<String>(this.prAMBPCValue, this.onCode);
            this.storeSaved<String>(this.prAMBStoredPin, this.onCodeSaved ?? String.Empty);

            // Saving also unlocks the page and starts the relock timer.
            this.hidePinCode();
        }

        /// <summary>
        /// Locks the page. It clears the verified flag and the typed code, empties the keypad,
        /// shows the pin area with the Confirm group, hides the page controls and then raises
        /// pc.event.off. It does not stop a running timer; timerStop, which calls it, does that
        /// itself.
        /// </summary>
        public void showPinCode()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode showPinCode() UI"     // string
            );
            //------------------------------

            this.onPinCodeVerified = false;
            this.onCodeUser_Set(String.Empty);
            this.onPinCode.setValue(this.onCodeUser);

            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                this.setProperty<String>("PC-Displayed-Code", this.onCodeUser);
                this.setProperty<Boolean>(this.prPCVisible, true);
                this.setProperty<Boolean>(this.prPCCVisible, true);
                this.setProperty<Boolean>(this.prPCUVisible, false);
                this.setProperty<Boolean>(prCVisible, false);
                // The lock callback runs while the batch is still open, after all five properties
                // have been set.
                this.onPinLocked?.Invoke();
            }

            // Raised only after the batched update has closed.
            this.raiseEvent("pc.event.off");
        }

        /// <summary>
        /// Unlocks the page, mirroring showPinCode: it hides the pin area and both groups, shows
        /// the page controls, raises pc.event.on and starts the relock timer. initializeUI also
        /// calls it when there is no pin code, and then timerStart returns at once.
        /// </summary>
        public void hidePinCode()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " CPLLCSDKExtensionUIPinCode hidePinCode() UI"     // string
            );
            //------------------------------

            this.onPinCodeVerified = false;
            this.onCodeUser_Set(String.Empty);
            this.onPinCode.setValue(this.onCodeUser);

            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                this.setProperty<String>("PC-Displayed-Code", this.onCodeUser);
                this.setProperty<Boolean>(this.prPCVisible, false);
                this.setProperty<Boolean>(this.prPCCVisible, false);
                this.setProperty<Boolean>(this.prPCUVisible, false);
                this.setProperty<Boolean>(prCVisible, true);
                this.onPinUnLocked?.Invoke();
            }

            this.raiseEvent("pc.event.on");

            // The countdown restarts on every unlock, whether from Confirm, Update or
            // initializeUI.
            this.timerStart();
        }

        /// <summary>
        /// Does nothing without a pin code. Otherwise it discards any running timer, creates a new
        /// one from onTimeOut that calls timerStop when it runs out, and marks the timer active so
        /// timerExtend will act.
        /// </summary>
        public void timerStart()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1} timerStart() | hasPinCode={2}",   // string
                                                 this.Id,               // int
                                                 this.NameBase,         // string
                                                 this.hasPinCode        // boolean
            ));
            //------------------------------

            if (!this.hasPinCode)
            {
                return;
            }

            this.onPinCodeTimer?.Dispose();
            // onTimeOut is a long and is narrowed to int for the timer.
            this.onPinCodeTimer_Set(new SOLNOTECTimer(this.timerStop, (int)this.onTimeOut, false, false));
            this.onPinCodeTimerActive_Set(true);
        }

        /// <summary>
        /// Restarts the countdown with the full timeout by replacing the timer. It is ignored when
        /// there is no pin code or no timer is active, so it only prolongs a countdown that
        /// timerStart began.
        /// </summary>
        public void timerExtend()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1} timerExtend() | hasPinCode= {2} | timerActive= {3}",   // string
                                                 this.Id,                    // int
                                                 this.NameBase,              // string
                                                 this.hasPinCode,            // boolean
                                                 this.onPinCodeTimerActive   // boolean
            ));
            //------------------------------

            if (!this.hasPinCode || !this.onPinCodeTimerActive)
            {
                return;
            }

            this.onPinCodeTimer?.Dispose();
            this.onPinCodeTimer_Set(new SOLNOTECTimer(this.timerStop, (int)this.onTimeOut, false, false));
        }

        /// <summary>
        /// Timer callback: clears the active flag, disposes the timer and locks the page again
        /// through showPinCode. Because it is public, calling it directly locks the page as well.
        /// </summary>
        public void timerStop()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id               // int
                                   + "-"                  // string
                                   + this.NameBase        // string
                                   + " timerStop() UI"    // string
            );
            //------------------------------

            this.onPinCodeTimerActive_Set(false);
            this.onPinCodeTimer?.Dispose();
            this.showPinCode();
        }

        #endregion

        #region Event Overrides

        /// <summary>
        /// With the pin prompt off, both pin events are removed and nothing is added. Otherwise
        /// they are registered under the base name Pin-Code.
        /// </summary>
        public override void establishEvents()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.establishEvents() | promptPin={2}",   // string
                                                 this.Id,                    // int
                                                 this.NameBase,              // string
                                                 this.settings.promptPin     // boolean
            ));
            //------------------------------

            if (!this.settings.promptPin)
            {
                this.removeEvent("pc.event.off");
                this.removeEvent("pc.event.on");
                return;
            }

            this.establishEvents("Pin-Code");
        }

        /// <summary>
        /// Registers pc.event.off and pc.event.on under name plus -Off and -On, which gives
        /// Pin-Code-Off and Pin-Code-On from establishEvents(). It then marks this element as
        /// having events.
        /// </summary>
        public void establishEvents(String name)
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                   // int
                                   + "-"                     // string
                                   + this.NameBase           // string
                                   + " establishEvents() UI" // string
                                   + name                    // string
            );
            //------------------------------

            this.addEvent("pc.event.off", name + "-Off");
            this.addEvent("pc.event.on", name + "-On");
            this.setHasEvents(true);
        }
        #endregion

        #region UI Methods
        /// <summary>
        /// Nests the keypad and two button groups inside one control group bound to prPCVisible. OK
        /// and Confirm go in the group bound to prPCCVisible, Update and Cancel in the one bound to
        /// prPCUVisible, with buttons indented one tab further than the keypad. These bindings are
        /// what the visibility flags set by the handlers act on.
        /// </summary>
        public override String createUI(int indent = UINestedPropertyIndent)
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.createUI({2})",  // string
                                                 this.Id,                // int
                                                 this.NameBase,          // string
                                                 indent                  // indent
            ));
            //------------------------------

            String uiPC = CPLLCSDKUIX.uiControlGroupBegin(this.prPCVisible, 12)
                + this.onPinCode.createUI(indent)
                + CPLLCSDKUIX.uiButtonGroupBegin(this.prPCCVisible, 15)
                + this.onPinCodeOk.createUI(indent + CPLLCSDKUIX.tabIndent)
                + this.onPinCodeConfirm.createUI(indent + CPLLCSDKUIX.tabIndent)
                + CPLLCSDKUIX.uiButtonGroupEnd(15)
                + CPLLCSDKUIX.uiButtonGroupBegin(this.prPCUVisible, 15)
                + this.onPinCodeUpdate.createUI(indent + CPLLCSDKUIX.tabIndent)
                + this.onPinCodeCancel.createUI(indent + CPLLCSDKUIX.tabIndent)
                + CPLLCSDKUIX.uiButtonGroupEnd(15)
                + CPLLCSDKUIX.uiControlGroupEnd(12);

            return uiPC;
        }

        /// <summary>
        /// Sets the starting state from hasPinCode: locked when a configured pin exists, unlocked
        /// otherwise, which also means retrieveAttributes must have run first. It then initializes
        /// the keypad, labels the four buttons and marks this element initialized.
        /// </summary>
        public override void initializeUI()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.initializeUI() | hasPinCode={2}",  // string
                                                 this.Id,                // int
                                                 this.NameBase,          // string
                                                 this.hasPinCode         // boolean
            ));
            //------------------------------

            if (this.hasPinCode)
            {
                this.showPinCode();
            }
            else
            {
                this.hidePinCode();
            }

            // Pin Code Keypad
            this.onPinCode.initializeUI();

            // Buttons
            this.onPinCodeOk.setButton("OK", "Enter");
            this.onPinCodeConfirm.setButton("Confirm", "Confirm Pin Code");
            this.onPinCodeUpdate.setButton("Update", "Update Pin Code");
            this.onPinCodeCancel.setButton("Cancel", "Cancel");

            this.setInitialized(true);
        }

        /// <summary>
        /// Initializes on the first call, then refreshes the keypad and buttons, always as visible
        /// and enabled. The visible and enabled arguments are not passed on; the group visibility
        /// flags decide what shows.
        /// </summary>
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.updateUI({2}, {3}) | initialized={4}",  // string
                                                 this.Id,                     // int
                                                 this.NameBase,               // string
                                                 visible,                     // boolean
                                                 enabled,                     // boolean
                                                 this.getInitialized()     // boolean
            ));
            //------------------------------

            if (!this.getInitialized())
            {
                this.initializeUI();
            }

            this.onPinCode.updateUI(true, true);
            this.onPinCodeOk.updateUI(true, true);
            this.onPinCodeConfirm.updateUI(true, true);
            this.onPinCodeUpdate.updateUI(true, true);
            this.onPinCodeCancel.updateUI(true, true);
        }
        #endregion
    }
}
