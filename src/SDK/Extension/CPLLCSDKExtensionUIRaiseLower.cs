/*
 * Extends the value element with a format string. The RaiseLower UI line shows the inherited label
 * and value plus a Format property, which establishProperties registers after the base properties
 * and which initializeUI and setFormat push to the UI. Units and format are stored at
 * construction, and format defaults to %s, passed to the UI as is.
 */
namespace SOLNOTEC.SDK.Extension
{
    using System;
    using SOLNOTEC.BaseClass;
	using Crestron.DeviceDrivers.EntityModel.Data;

    public class CPLLCSDKExtensionUIRaiseLower<T> : CPLLCSDKExtensionUIValue<T>
    {
        /// <summary>
        /// Default format, replaced by the constructor argument.
        /// </summary>
        private String onFormat = "%s";
        /// <summary>
        /// Units and format are stored after the base constructor has run; a null units value is
        /// stored as is.
        /// </summary>
        public CPLLCSDKExtensionUIRaiseLower(ICPLLCOwner owner, String type, int id, String units = null, string format = "%s") : base(owner, type, id, "Unknown")
        {
            this.Units = units;
            this.Format = format;
        }

        /// <summary>
        /// Setting Format directly only stores it; setFormat also pushes it to the UI.
        /// </summary>
        public String Format
        {
            get { return this.onFormat; }
            set { this.onFormat = value; }
        }

        public String prFormat => this.pr("Format");

        /// <summary>
        /// Calls the base first so the value properties exist, then adds the format property.
        /// </summary>
        public override void establishProperties()
        {
			//------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                  // int
                                   + "-"                                    // string
                                   + this.NameBase                          // string
                                   + " establishProperties()" // string
			);
			//------------------------------

			// Call base to verify availability
			base.establishProperties();

			// Set format property
			this.addProperty<String>(this.prFormat);
        }

        #region UI Methods
		/// <summary>
		/// Emits one RaiseLower line binding the inherited label and value properties and this
		/// element's format property.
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

			String uiRaiseLower = CPLLCSDKUIX.uiBeginOfLine("RaiseLower", indent)
				+ CPLLCSDKUIX.uiId(this.Id)
				+ CPLLCSDKUIX.uiLabel(this.prLabel)
				+ CPLLCSDKUIX.uiValue(this.prValue)
				+ CPLLCSDKUIX.uiFormat(this.prFormat)
				+ this.uiCommon()
				+ CPLLCSDKUIX.uiEndofLine(true);

			return uiRaiseLower;
		}

		/// <summary>
		/// Runs the base initialization first, then pushes the stored format.
		/// </summary>
		public override void initializeUI()
		{
			//------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                  // int
                                   + "-"                                    // string
                                   + this.NameBase                          // string
                                   + " initializeUI() | Format="           // string
                                   + this.Format                            // string
			);
			//------------------------------

			base.initializeUI();

			this.setProperty<String>(this.prFormat, this.Format);
		}

        /// <summary>
        /// Stores the new format and pushes it to the UI at once.
        /// </summary>
        public void setFormat(String format)
        {
			//------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                  // int
                                    + "-"                    // string
                                    + this.NameBase          // string
                                    + " setFormat="         // string
                                    + format                // string
			);
			//------------------------------

			this.Format = format;
			this.setProperty<String>(this.prFormat, this.Format);
		}
		#endregion
    }
}
