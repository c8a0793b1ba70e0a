/*
 * Registers and reads the configuration options behind an element's prompt-driven behaviour: click
 * events, tile-only view, auto mode and its count, auto seconds, and use-only feedback.
 * establishAttributes adds only the options whose prompt flag is set in settings. List elements
 * get NameBase in their descriptions and no tile-only option. retrieveAttributes writes the
 * results into the settings object's has…, max and useOnlyFeedback fields, and options that were
 * not prompted fall back to their def… defaults. The class uses no UI ids and adds no properties
 * or UI.
 */
namespace SOLNOTEC.SDK.Extension
{
    using System;
    using SOLNOTEC.BaseClass;

    public class CPLLCSDKExtensionUIPrompts : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Needs no element ids.
        /// </summary>
        public const int totalIDs = 0;
        /// <summary>
        /// settings must be non-null, since coverType is read from it right away. isList decides
        /// which set of options establishAttributes registers.
        /// </summary>
        public CPLLCSDKExtensionUIPrompts(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, bool isList = false)
        {
            // Save arguments
            this.setOwner(owner);
            this.setBaseDevice(device);
            this.setSettings(settings);
            this.setElementType(this.settings.coverType);
            this.setElementId(id);
            this.setIsList(isList);

            // Save internal
            this.Prefix = "PS-";
        }

        /// <summary>
        /// All six configuration keys are built from NameBase, so each element instance has its own
        /// options.
        /// </summary>
        private String prAMBPromptClick => String.Format("Prompt-{0}-Enable-Click", this.NameBase);

        private String prAMBPromptAuto => String.Format("Prompt-{0}-Enable-Auto", this.NameBase);

        private String prAMBPromptAutoSeconds => String.Format("Prompt-{0}-Enable-Auto-Seconds", this.NameBase);

        private String prAMBPromptMaxNumber => String.Format("Prompt-{0}-Auto-Count", this.NameBase);

        private String prAMBPromptFeedback => String.Format("Prompt-{0}-Enable-Feedback", this.NameBase);

        /// <summary>
        /// Tile-only key, registered only outside list mode.
        /// </summary>
        private String prAMBPromptUO => String.Format("Prompt-{0}-Enable-Tile-Only", this.NameBase);

        #region Override Methods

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
        }

        /// <summary>
        /// Two branches register near-identical options. The list branch puts NameBase in front of
        /// each description and has no tile-only option; the other branch uses plain descriptions
        /// and does add tile-only.
        /// </summary>
        public override void establishAttributes()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.establishAttributes() | isList={2}", // string
                                                 this.Id,                    // int
                                                 this.NameBase,              // string
                                                 this.getIsList()         // boolean
            ));
            //------------------------------

            if (this.getIsList())
            {
                if (this.settings.promptClick)
                {
                    this.owner.Configuration.addBoolean(this.prAMBPromptClick,                  // name
                                             this.NameBase + " Allow Click Events",  // description
                                             "Allow Click Events",                   // description Extended
                                             this.settings.defClick,                 // default
                                             true,                                   // useDefault
                                             false                                   // hasFeedback
                    );
                }

                if (this.settings.promptAuto)
                {
                    this.owner.Configuration.addBoolean(this.prAMBPromptAuto,          // name
                                             this.NameBase + " Enable Auto Mode",   // description
                                             "Enable Auto Mode",                    // description Extended
                                             false,                                 // default
                                             true,                                  // useDefault
                                             false                                  // hasFeedback
                    );
                }

                if (this.settings.promptAutoSeconds)
                {
                    this.owner.Configuration.addBoolean(this.prAMBPromptAutoSeconds,           // name
                                             this.NameBase + " Enable Auto Seconds", // description
                                             "Enable Auto Seconds",                  // description Extended
                                             false,                                  // default
                                             true,                                   // useDefault
                                             false                                   // hasFeedback
                    );
                }

                // The auto count is registered whenever auto mode is prompted, with settings.max
                // as its default and 1 as its minimum. Its extended description names auto seconds
                // or auto mode depending on promptAutoSeconds.
                if (this.settings.promptAuto)
                {
                    this.owner.Configuration.addNumber(this.prAMBPromptMaxNumber,                        // name
                                            this.NameBase + " Count for Auto",      // description
                                            (this.settings.promptAutoSeconds ? "Set Auto Seconds Number" : "Set Auto Mode Number"), // description Extended
                                            (int)this.settings.max,                 // default
                                            1,                                      // min range
                                            0,                                      // max range
                                            true,                                   // useDefault
                                            false                                   // hasFeedback
                    );
                }

                if (this.settings.promptFeedback)
                {
                    this.owner.Configuration.addBoolean(this.prAMBPromptFeedback,                    // name
                                             this.NameBase + " Enable Use Only Feedback", // description
                                             "Enable Use Only Feedback",                  // description Extended
                                             this.settings.defFeedback,                   // default
                                             true,                                        // useDefault
                                             false                                        // hasFeedback
                    );
                }

                // List elements stop here, so none of the options below are added twice.
                return;
            }

            if (this.settings.promptClick)
            {
                this.owner.Configuration.addBoolean(this.prAMBPromptClick,                  // name
                                         "Allow Click Events",                   // description
                                         "Allow Click Events",                   // description Extended
                                         this.settings.defClick,                 // default
                                         true,                                   // useDefault
                                         false                                   // hasFeedback
                );
            }

            // Tile-only view is offered only outside list mode.
            if (this.settings.promptTileOnly)
            {
                this.owner.Configuration.addBoolean(this.prAMBPromptUO,                  // name
                                         "Use Only Tile View",                   // description
                                         "Use Only Tile View",                   // description Extended
                                         this.settings.defTileOnly,                 // default
                                         true,                                   // useDefault
                                         false                                   // hasFeedback
                );
            }

            if (this.settings.promptAuto)
            {
                this.owner.Configuration.addBoolean(this.prAMBPromptAuto,          // name
                                         "Enable Auto Mode",            // description
                                         "Enable Auto Mode",            // description Extended
                                         false,                         // default
                                         true,                          // useDefault
                                         false                          // hasFeedback
                );
            }

            if (this.settings.promptAutoSeconds)
            {
                this.owner.Configuration.addBoolean(this.prAMBPromptAutoSeconds,           // name
                                         "Enable Auto Seconds",                 // description
                                         "Enable Auto Seconds",                 // description Extended
                                         false,                                 // default
                                         true,                                  // useDefault
                                         false                                  // hasFeedback
                );
            }

            // Same count option as in the list branch, with a plain description.
            if (this.settings.promptAuto)
            {
                this.owner.Configuration.addNumber(this.prAMBPromptMaxNumber,                                       // name
                                        "Count for Auto",                                                // description
                                        (this.settings.promptAutoSeconds ? "Set Auto Seconds Number" : "Set Auto Mode Number"), // description Extended
                                        (int)this.settings.max,         // default
                                        1,                              // min range
                                        0,                              // max range
                                        true,                           // useDefault
                                        false                           // hasFeedback
                );
            }

            if (this.settings.promptFeedback)
            {
                this.owner.Configuration.addBoolean(this.prAMBPromptFeedback,                    // name
                                         "Enable Use Only Feedback",                  // description
                                         "Enable Use Only Feedback",                  // description Extended
                                         this.settings.defFeedback,                   // default
                                         true,                                        // useDefault
                                         false                                        // hasFeedback
                );
            }
        }

        /// <summary>
        /// Fills the settings object passed to the constructor. For click, tile-only and feedback,
        /// the configured value is used when the option was prompted and the def… default when it
        /// was not.
        /// </summary>
        public override void retrieveAttributes()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                              // int
                                   + "-"                                                // string
                                   + this.NameBase                                      // string
                                   + " retrieveAttributes()"                            // string
            );
            //------------------------------

            this.settings.hasClick = this.settings.promptClick 
                ? this.owner.Configuration.getBool(this.prAMBPromptClick) 
                : this.settings.defClick;

            this.settings.hasTileOnly = this.settings.promptTileOnly
                ? this.owner.Configuration.getBool(this.prAMBPromptUO)
                : this.settings.defTileOnly;

            this.settings.hasAuto = this.owner.Configuration.getBool(this.prAMBPromptAuto);

            // With auto seconds not prompted, the && stops before the configuration is read, and
            // the result is false.
            this.settings.hasAutoSeconds = this.settings.promptAutoSeconds && this.owner.Configuration.getBool(this.prAMBPromptAutoSeconds);

            if (this.settings.promptAuto)
            {
                // Only when auto mode is prompted; the configured count is raised to at least 1,
                // so 0 becomes 1 and 5 stays 5. Otherwise settings.max keeps its current value.
                this.settings.max = Math.Max(1, this.owner.Configuration.getLong(this.prAMBPromptMaxNumber));
            }

            // Configured use-only feedback when prompted, settings.defFeedback otherwise.
            this.settings.useOnlyFeedback = this.settings.promptFeedback
                ? this.owner.Configuration.getBool(this.prAMBPromptFeedback)
                : this.settings.defFeedback;
        }

        /// <summary>
        /// Adds no properties; these options live in configuration and settings only.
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
    }
}
