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
        public Action<List<string>> onButtonArgs;
        private string mMessage;
        private string mActionParameters;
        private string mNavigation;
        private string mNavigationParameters;
        private string mInputParameters;
        #endregion

        #region Extended Members

        private string mProceedLabel = ab.et(-137953381);
        private string mCancelLabel = ab.et(-137953390);

        #endregion

        public CPLLCSDKExtensionUIConfirmation(ICPLLCOwner owner, string type, int id, string message) {
            ann(owner);
            ann(type);
            ann(id);
            Prefix = ab.et(-137953375);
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

        public string prMessage => pr(ab.et(-137958771));
        public string prProceed => pr(ab.et(-137953352));
        public string prCancel => pr(ab.et(-137953357));

        public string caCommand => Id;

        public string Show => ab.et(-137958925) + Id;

        #region Implement Base

        public override void Dispose() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137962956));
        }

        public override void establishProperties() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137970110));
            addProperty<string>(prMessage);
            addProperty<string>(prProceed);
            addProperty<string>(prCancel);
        }

        #endregion

        #region Internal functions

        public override void establishActions() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137970033));
            addUIArgsAction(caCommand, handleProceed);
        }

        protected virtual void handleProceed(List<string> args) {
            onConsole?.Invoke(string.Format(ab.et(-137953334), Id, cbb(), isActive));
            if (!isActive)
                return;
            onButtonPressed?.Invoke();
            onButtonArgs?.Invoke(args);
        }

        #endregion

        #region Implement UI

        public override string createUI(int indent = 6) {
            onConsole?.Invoke(string.Format(ab.et(-137959309), Id, cbb(), indent));
            bool ternary = !string.IsNullOrEmpty(Navigation);
            return CPLLCSDKUIX.uiBeginOfLine(ab.et(-137953299), indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiMessageLabel(prMessage) +
                   CPLLCSDKUIX.uiProceedButtonLabel(prProceed) +
                   CPLLCSDKUIX.uiCancelButtonLabel(prCancel) +
                   CPLLCSDKUIX.uiProceedAction(caCommand) +
                   CPLLCSDKUIX.uiActionParameters(ActionParameters) +
                   (ternary ? CPLLCSDKUIX.uiNavigation(Navigation) : string.Empty) +
                   (ternary ? CPLLCSDKUIX.uiNavigationParameters(NavigationParameters) : string.Empty) +
                   CPLLCSDKUIX.uiInputParameters(InputParameters) +
                   CPLLCSDKUIX.uiEndofLine();
        }

        public override void initializeUI() {
            onConsole?.Invoke(
                Id + ab.et(-137959165) + cbb() + ab.et(-137959221) + Message + ab.et(-137985616) + ProceedLabel + ab.et(-137985616) +
                CancelLabel);
            setProperty(prMessage, Message);
            setProperty(prProceed, ProceedLabel);
            setProperty(prCancel, CancelLabel);
        }

        public void setMessage(string message) {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137953282) + message);
            Message = message;
            setProperty(prMessage, Message);
        }
        #endregion
    }
}
