/*
 * Drives periodic polling for a device. The polling period is a configuration number that defaults
 * to the device's pollingSeconds and is limited to its pollingMin and pollingMax, and
 * retrieveAttributes writes the configured value back into device.pollingSeconds. startPolling
 * restarts the SOLNOTECPolling instance with that period, and onPollingHandled passes each timeout
 * on through onPollingTriggered. Link must run before polling starts, since it connects the
 * polling timeout to that handler.
 */
namespace SOLNOTEC.SDK.Extension
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    public class CPLLCSDKExtensionUIPolling : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Uses a single element id.
        /// </summary>
        public const int totalIDs = 1;
        /// <summary>
        /// Created together with this element and owned by it; Dispose disposes it.
        /// </summary>
        private SOLNOTECPolling onPolling = new SOLNOTECPolling();
        /// <summary>
        /// Optional; when it is null, polling timeouts are only logged.
        /// </summary>
        public Action onPollingTriggered;

        /// <summary>
        /// settings is read null-conditionally, so a null settings gives a null element type
        /// instead of an exception.
        /// </summary>
        public CPLLCSDKExtensionUIPolling(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id) : base()
        {
            // Save arguments
            this.setOwner(owner);
            this.setBaseDevice(device);
            this.setSettings(settings);
            this.setElementType(settings?.coverType);
            this.setElementId(id);

            // Save internals
            this.Prefix = "P-";
        }

        private SOLNOTECPolling onPolling_Get()
        {
            return this.onPolling;
        }

        private void onPolling_Set(SOLNOTECPolling value)
        {
            this.onPolling = value;
        }

        /// <summary>
        /// Configuration key for the polling period, built from NameBase.
        /// </summary>
        private String prAMBPollingOn => String.Format("Poll-{0}-On",  // string
                                                       this.NameBase   // string
        );

        #region Override Methods

        /// <summary>
        /// Disposes the polling instance, which ends any polling that is still running.
        /// </summary>
        public override void Dispose()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                // int
                                   + "-"                                  // string
                                   + this.NameBase                        // string
                                   + " Base Extension UI Disposed"        // string
            );
            //------------------------------

            this.onPolling?.Dispose();
        }

        /// <summary>
        /// After base.Link, hands the exception callback to the polling instance and routes its
        /// timeout to onPollingHandled; until then, timeouts reach nothing here.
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

            this.onPolling.onException = this.onException;
            this.onPolling.onTimedout = this.onPollingHandled;
        }

        /// <summary>
        /// Reads the default, minimum and maximum from the device, so the device must be set by the
        /// time this runs.
        /// </summary>
        public override void establishAttributes()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.establishAttributes() | pollSeconds={2} | min={3} | max={4}",  // string
                                                 this.Id,                    // int
                                                 this.NameBase,              // string
                                                 this.device.pollingSeconds, // int
                                                 this.device.pollingMin,     // int
                                                 this.device.pollingMax      // int
            ));
            //------------------------------

            this.owner.Configuration.addNumber(this.prAMBPollingOn,                    // name
                                    "Polling Time in seconds",              // description
                                    "How often to trigger polling Events",  // description Extended 
                                    this.device.pollingSeconds,             // default
                                    this.device.pollingMin,                 // min range
                                    this.device.pollingMax,                 // max range
                                    true,                                   // useDefault
                                    false                                   // hasFeedback
            );
        }

        /// <summary>
        /// Overwrites the device's default period with the configured one, narrowed from long to
        /// int. startPolling reads that field, so this has to run before polling starts for the
        /// configured period to apply.
        /// </summary>
        public override void retrieveAttributes()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                        // int
                                   + "-"                                          // string
                                   + this.NameBase                                // string
                                   + " retrieveAttributes()"                      // string
            );
            //------------------------------

            this.device.pollingSeconds = (int)this.owner.Configuration.getLong(this.prAMBPollingOn);
        }

        /// <summary>
        /// Adds no properties; polling has no UI state.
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
        }

        #endregion

        #region Polling Methods
        /// <summary>
        /// Stops any running poll first, then starts again only when the period is above zero. A
        /// configured 0, for example, leaves polling stopped, and calling this again restarts with
        /// the current period.
        /// </summary>
        public void startPolling()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.startPolling() | seconds={2}",  // string
                                                 this.Id,                   // int
                                                 this.NameBase,             // string
                                                 this.device.pollingSeconds // int
            ));
            //------------------------------

            this.onPolling.Stop();

            if (this.device.pollingSeconds > 0)
            {
                this.onPolling.Start(this.device.pollingSeconds);
            }
        }

        /// <summary>
        /// Stops polling without changing the configured period; startPolling can resume it.
        /// </summary>
        public void stopPolling()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                  // int
                                   + "-"                                    // string
                                   + this.NameBase                          // string
                                   + " Base Extension UI Polling stopPolling()" // string
            );
            //------------------------------

            this.onPolling.Stop();
        }

        /// <summary>
        /// Called on each polling timeout; forwards it to onPollingTriggered when a listener is
        /// set.
        /// </summary>
        private void onPollingHandled()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                                  // int
                                   + "-"                                                    // string
                                   + this.NameBase                                          // string
                                   + " onPollingHandled() UI | Triggering OnPolling event." // string
            );
            //------------------------------

            this.onPollingTriggered?.Invoke();
        }
        #endregion
    }
}
