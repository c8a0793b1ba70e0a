/*
 * Presents a button device as a UI extension of its owner, built from the owner's settings. The
 * constructor creates a screen extension, a button extension and, if the settings ask for one, an
 * enable/disable extension. Link then wires logging, error and press callbacks into them and
 * pushes the first UI state. The establish and retrieve methods forward to each sub-extension in a
 * fixed order. A press from the button extension or from the UI "occurred" action sends
 * press-then-release to the device. The enable/disable value swaps the owner's header view between
 * a button page and an empty page.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.JoinMap;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A general device that provides a simple user experience for a busy button.
    /// </summary>
    /// <remarks>
    ///  Use this Class cautiously since it has been partially deprecated. It's build upon original UIX systems that are still valid but isn't optimal for new implementations.
    /// </remarks>
    public class CPLLCSDKDeviceButton : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        #region Api - Delegates
        /// <summary>
        /// Console for development and testing.
        /// </summary>
        public Action<string> onConsole
        {
            get
            {
                // A missing owner counts as testing. Outside testing the getter returns null, so
                // every onConsole?.Invoke in this class does nothing, while the stored handler is
                // kept.
                return (__owner?.isTesting ?? true) ? onConsoleEvent : null;
            }
            set
            {
                onConsoleEvent = value;
            }
        }
        /// <summary>
        /// Link hands this raw field, not the gated property, to the sub-extensions, so whether
        /// they log does not depend on the owner's testing flag here.
        /// </summary>
        private Action<string> onConsoleEvent;

        /// <summary>
        /// onException.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// addAttributes.
        /// </summary>
        public Action addAttributes;
        #endregion

        #region Private/Internal - Variables
        private CPLLCSDKExtensionUIScreen __ui { get; set; }

        private CPLLCSDKExtensionUIEnableDisable __enabledisable { get; set; }

        private CPLLCSDKExtensionUIButton __button { get; set; }

        private CPLLCSDKUIXButton __uixbutton { get; set; }

        internal SOLNOTECButtonDevice __device { get; set; }

        internal ICPLLCOwner __owner { get; set; }

        internal CPLLCSDKDeviceSettings __settings { get; set; }
      
        #endregion

        /// <summary>
        /// CPLLCSDKDevice Constructor.
        /// </summary>
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device)
        {
            try
            {
                __device = device;
                __owner = owner;
                __settings = owner.Settings;

                // The close-button template comes from the settings and has its id cleared before
                // the button extension takes it.
                __uixbutton = CPLLCSDKUIX.closeButton(__settings);
                __uixbutton.id = string.Empty;

                // This extension exists only when the settings enable it, so every later use is
                // null-checked, and Link falls back to showing the enabled view.
                if (__settings.hasEnableDisable)
                {
                    __enabledisable = new CPLLCSDKExtensionUIEnableDisable(__owner, "Enable Disable", 0);
                }

                __ui = new CPLLCSDKExtensionUIScreen(__owner, __device, __settings, 10);

                __button = new CPLLCSDKExtensionUIButton(__owner, null, 30, __uixbutton);
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": Initializing Interface", e); }
        }
        
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Only the three sub-extensions are disposed, and each one is null-checked because it
            // may never have been created.
            __enabledisable?.Dispose();
            __ui?.Dispose();
            __button?.Dispose();
        }

        bool __isatemonitorperspective { get; set; }

        /// <summary>
        /// Link
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke($" \\Device{__settings.idevicesext} ({__device.Name}) Testing:{__settings.isTesting}");

                // Handlers are added with +=, so each call to Link adds another subscription to
                // the enable/disable and exception events.
                if (__enabledisable != null)
                {
                    __enabledisable.onConsole = onConsoleEvent;
                    __enabledisable.onException += onException;
                    __enabledisable.onValueChanged += enableDisableUIDidChangeValue;
                }
                else { enableDisableUI(true); }

                __ui.onConsole = onConsoleEvent;
                __ui.onException += onException;

                __button.onConsole = onConsoleEvent;
                __button.onException += onException;
                // The press handler is assigned with =, so it replaces any earlier handler instead
                // of adding to it.
                __button.onButtonPressed = __buttonEventPressedDevice;
                __button.Link(__settings.isTesting);

                // The initializer writes the close icon and cover type and sets isInitialized.
                // updateUI then refreshes the button, unless the owner has an error, is still
                // initializing or is unlicensed.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": Link", e); }
        }

        /// <summary>
        /// licenseStateChanged
        /// </summary>
        public void licenseStateChanged(bool state) 
        {
        }


        /// <summary>
        /// establishAttributes
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($" \\Device{__settings.idevicesext} ({__device.Name}, Testing:{__owner.isTesting}, UI:{__settings.hasUi}");
                // beginExtension and endExtension bracket the registration. Screen, button and
                // enable/disable attributes come first, then the caller's addAttributes hook, and
                // endExtension gets the apply function.
                __owner.beginExtension(true, false);

                __ui?.establishAttributes();
                __button?.establishAttributes();
                __enabledisable?.establishAttributes();

                addAttributes?.Invoke();

                __owner.endExtension(func);
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": establishAttributes", e); }
        }

        /// <summary>
        /// RetrieveAttributes
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"Device:{__device.Name}: RetrieveAttributes");
            __ui?.retrieveAttributes();
            __button?.retrieveAttributes();
            __enabledisable?.retrieveAttributes();

            // After the stored attributes are read back, the saved enable/disable state is applied
            // again so the header view matches it.
            if (__enabledisable != null)
            {
                enableDisableUI(__enabledisable.State);
            }
        }

        /// <summary>
        ///  establishProperties
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke($"Device:{__device.Name}: establishProperties");
                // The base UI and main properties are set up before the device-perspective flag,
                // which is created here with Value set to true.
                __owner.Base.establishPropertiesUI();
                __owner.Base.establishPropertiesMain();

                __owner.Properties[SOLNOTECProperties.is_device_perspective] = new SOLNOTECProperty<bool>(__owner, SOLNOTECProperties.is_device_perspective, null, null, null, null, false, true, false) { Value = true };

                __enabledisable?.establishProperties();
                __button?.establishProperties();
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": establishProperties", e); }
        }

        /// <summary>
        /// establishActions
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke($"Device:{__device.Name}: establishActions");
            __enabledisable?.establishActions();
            __button?.establishActions();
            // The UI "occurred" action is wired to the same press path as the button, followed by
            // triggerEvent.
            SOLNOTECAction.UI(__owner, SOLNOTECActions.occurred).onExecuted += __actionUIDidExecute;
        }

        private void __buttonEventPressedDevice()
        {
            onConsole?.Invoke($" \\Device{__settings.idevicesext} ({__device.Name}, isDevice:{__settings.isDevice})");

            // Nothing reaches the device unless the settings mark this as a device. When they do,
            // press and release are sent back to back as a single momentary tap.
            if (!__settings.isDevice) { return; }
            try
            {
                __device.setPress();
                __device.setRelease();
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": Button Pressed", e); }
        }

        /// <summary>
        /// establishEvents
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke($"Device:{__device.Name}: establishEvents");
                __enabledisable?.establishEvents();
                // Enable/disable events are always registered, while button events are registered
                // only when the settings have events.
                if (!__settings.hasEvents) { return; }
                __button?.establishEvents();
            }
            catch (Exception e) { onException?.Invoke($"Device:{__device.Name}: establishEvents", e); }
        }

        /// <summary>
        /// triggerEvent
        /// </summary>
        public void triggerEvent()
        {
            onConsole?.Invoke($"Device:{__device.Name}: triggerEvent");
            __button?.triggerEvent();
        }
        #region Void - Handle

        /// <summary>
        /// Handle Initialization of Device
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke($"Device:{__device.Name}: handleInitialization");
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": handleInitialization", e); }

        }

        #endregion

        #region Void - UI

        /// <summary>
        /// enableDisableUI
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"Device:{__device.Name}: enableDisableUI");
            // With state false, the view is the empty page, the container state is the close icon
            // and both icons become "*". With state true, the view has the button group, the
            // container state is empty and both icons take the button's text.
            string view = state ? enabledView() : disabledView();
            string enablestate = state ? string.Empty : __settings.iconClose;
            string enableicon = state ? __button.Value.text : "*";

            // The four property writes are grouped in one batched update, so the header, container
            // state and icons change together.
            using (__owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)__owner.Properties[SOLNOTECProperties.ext_header_view]).Value = view;
                ((SOLNOTECProperty<string>)__owner.Properties[SOLNOTECProperties.ext_container_state]).Value = enablestate;
                ((SOLNOTECProperty<string>)__owner.Properties[SOLNOTECProperties.base_icon]).Value = enableicon;
                ((SOLNOTECProperty<string>)__owner.Properties[SOLNOTECProperties.brand_icon]).Value = enableicon;
            }
            onConsole?.Invoke($"              Header View: {view}");
        }



        private string enabledView()
        {
            onConsole?.Invoke($"	View:{__device.Name}: enabledView:{__settings.hasHome}, {__settings.hasRoom},{__settings.hasClick}{__settings.hasTileOnly}, {__settings.hasPin}");
            // The header takes the home, room, click, tile-only and pin flags. If the button
            // extension is null, the null from createUI joins as an empty string and leaves an
            // empty control group.
            return CPLLCSDKUIX.uiHeader(__settings.hasHome, __settings.hasRoom, __settings.hasClick, __settings.hasTileOnly,__settings.hasPin)
                 + CPLLCSDKUIX.uiPageBegin(CPLLCUIX.id_page_device, true)
                 + CPLLCSDKUIX.uiControlGroupBegin("BUTTON", 12)
                 + __button?.createUI(15)
                 + CPLLCSDKUIX.uiControlGroupEnd(12)
                 + CPLLCSDKUIX.uiPageEnd()
                 + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string disabledView()
        {
            onConsole?.Invoke($"Device:{__device.Name}: disabledView");
            // The disabled view keeps only the home and room header flags and leaves the device
            // page with no controls.
            return CPLLCSDKUIX.uiHeader(__settings.hasHome, __settings.hasRoom)
                 + CPLLCSDKUIX.uiPageBegin(CPLLCUIX.id_page_device, true)
                 + CPLLCSDKUIX.uiPageEnd()
                 + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// UpdateFeedback
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke($"Device:{__device.Name}: update");
                updateUI();
            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": update", e); }
        }

        /// <summary>
        /// updateInitializeUI
        /// </summary>
        public void updateUIInitialize()
        {
            // The close icon, cover type and sub-extension UI are set inside one batch.
            // isInitialized is set afterwards, so updateUI runs this only once.
            using (__owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)__owner.Properties[SOLNOTECProperties.close_primary]).Value = __settings.iconClose;
                ((SOLNOTECProperty<string>)__owner.Properties[SOLNOTECProperties.cover_type]).Value = __settings.coverType;
                __enabledisable?.initializeUI();
                __button?.initializeUI();
            }
            __owner.isInitialized = true;
        }

        /// <summary>
        /// updateUI
        /// </summary>
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke($"	View:{__device.Name}: updateUI: {__owner.Base._hasError}, {__owner.initializing}, {__owner.isLicensed}, {__owner.isEnabled}, {__device.isOn}");
                // An error, ongoing initialization or a missing license stops the refresh here,
                // before the lazy initialization can run.
                if (__owner.Base._hasError || __owner.initializing || !__owner.isLicensed) { return; }
                if (!__owner.isInitialized) { updateUIInitialize(); }
                onConsole?.Invoke($"Device:{__device.Name}: updateUI:{__settings.uiCloseFeedback} , {__settings.uiOpenFeedback}");
                using (__owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // Only the button extension is refreshed here; the enable/disable view is
                    // changed only through enableDisableUI.
                    __button?.updateUI(true, true);
                }

            }
            catch (Exception e) { onException?.Invoke("Device:" + __device.Name + ": updateUI", e); }
        }

        #endregion

        private void enableDisableUIDidChangeValue(bool value)
        {
            onConsole?.Invoke($"Device:{__device.Name}: enableDisableUIDidChangeValue: {value}");
            // A change from the enable/disable control rebuilds the header view and icons through
            // the same path as Link and RetrieveAttributes.
            enableDisableUI(value);
        }

        private void __actionUIDidExecute(string action, IDictionary<string, DriverEntityValue> values)
        {
            onConsole?.Invoke($"Device:{__device.Name}: __actionUIDidExecute");
            // The action's name and values are ignored. Every execution presses the device, if it
            // is one, and then fires the button event.
            __buttonEventPressedDevice();
            triggerEvent();
        }
    }
}
