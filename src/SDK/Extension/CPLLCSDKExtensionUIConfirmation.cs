/*
 * Confirmation dialog with a message, a proceed label and a cancel label, each kept locally and
 * pushed into its own property. establishProperties creates those properties, and initializeUI or
 * setMessage fill them. The proceed action is registered under the element's Id and receives the
 * dialog's argument list. handleProceed passes a press on to the callbacks only while the element
 * is active. Optional navigation data goes into the generated UI only when Navigation is set.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUIConfirmation : CPLLCSDKExtensionUIBase {
        #region Constants

        public const int totalIDs = 1;

        #endregion

        #region Internal Members

        public Action onButtonPressed;
        /// <summary>
        /// Receives the argument list delivered with the proceed action, after onButtonPressed has
        /// run.
        /// </summary>
        public Action<List<string>> onButtonArgs;
        private string mMessage;
        private string mActionParameters;
        private string mNavigation;
        private string mNavigationParameters;
        private string mInputParameters;
        #endregion

        #region Extended Members

        /// <summary>
        /// Default proceed label, applied to the UI only when initializeUI runs.
        /// </summary>
        private string mProceedLabel = "OK";
        private string mCancelLabel = "Cancel";

        #endregion

        public CPLLCSDKExtensionUIConfirmation(ICPLLCOwner owner, string type, int id, string message) {
            setOwner(owner);
            setElementType(type);
            setElementId(id);
            Prefix = "CF";
            Message = message;
            hasVisible = hasEnable = false;
        }

        public string Message {
            get => mMessage;
            set => mMessage = value;
        }

        public string ProceedLabel {
            get => mProceedLabel;
            set => mProceedLabel = value;
        }

        public string CancelLabel {
            get => mCancelLabel;
            set => mCancelLabel = value;
        }

        public string ActionParameters {
            get => mActionParameters;
            set => mActionParameters = value;
        }

        public string Navigation {
            get => mNavigation;
            set => mNavigation = value;
        }

        public string NavigationParameters {
            get => mNavigationParameters;
            set => mNavigationParameters = value;
        }

        public string InputParameters {
            get => mInputParameters;
            set => mInputParameters = value;
        }

        /// <summary>
        /// The message uses the shared label suffix, while the button labels use their own
        /// suffixes.
        /// </summary>
        public string prMessage => pr(sfLabel);
        public string prProceed => pr("PL");
        public string prCancel => pr("CL");

        /// <summary>
        /// The proceed action is named by the element Id itself, and createUI points the proceed
        /// button at that same name.
        /// </summary>
        public string caCommand => Id;

        public string Show => "Show" + Id;

        #region Implement Base

        public override void Dispose() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [Dispose]");
        }

        public override void establishProperties() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishProperties]");
            addProperty<string>(prMessage);
            addProperty<string>(prProceed);
            addProperty<string>(prCancel);
        }

        #endregion

        #region Internal functions

        public override void establishActions() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishActions]");
            // Only the proceed path has a handler here; the cancel label is display text.
            addUIArgsAction(caCommand, handleProceed);
        }

        /// <summary>
        /// Ignored while the element is inactive. Otherwise the plain callback runs before the one
        /// that gets the arguments.
        /// </summary>
        protected virtual void handleProceed(List<string> args) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [handleProceed] isActive = {2}", Id, getElementType(), isActive));
            if (!isActive)
                return;
            onButtonPressed?.Invoke();
            onButtonArgs?.Invoke(args);
        }

        #endregion

        #region Implement UI

        /// <summary>
        /// Action and input parameters are always emitted, even when null. The navigation target
        /// and its parameters are emitted together and only when Navigation is non-empty.
        /// </summary>
        public override string createUI(int indent = 6) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [createUI] indent {2}", Id, getElementType(), indent));
            bool hasNavigation = !string.IsNullOrEmpty(Navigation);
            return CPLLCSDKUIX.uiBeginOfLine("confirmation", indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiMessageLabel(prMessage) +
                   CPLLCSDKUIX.uiProceedButtonLabel(prProceed) +
                   CPLLCSDKUIX.uiCancelButtonLabel(prCancel) +
                   CPLLCSDKUIX.uiProceedAction(caCommand) +
                   CPLLCSDKUIX.uiActionParameters(ActionParameters) +
                   (hasNavigation ? CPLLCSDKUIX.uiNavigation(Navigation) : string.Empty) +
                   (hasNavigation ? CPLLCSDKUIX.uiNavigationParameters(NavigationParameters) : string.Empty) +
                   CPLLCSDKUIX.uiInputParameters(InputParameters) +
                   CPLLCSDKUIX.uiEndofLine();
        }

        public override void initializeUI() {
            onConsole?.Invoke(
                Id + " --> [" + getElementType() + "] [initializeUI] " + Message + "/" + ProceedLabel + "/" +
                CancelLabel);
            setProperty(prMessage, Message);
            setProperty(prProceed, ProceedLabel);
            setProperty(prCancel, CancelLabel);
        }

        /// <summary>
        /// Updates both the stored message and the live property, so the change shows without
        /// calling initializeUI again.
        /// </summary>
        public void setMessage(string message) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [setMessage] " + message);
            Message = message;
            setProperty(prMessage, Message);
        }
        #endregion
    }
}
