/*
 * A radial gauge whose value type T is numeric. It holds a value, a fixed minimum and maximum, a
 * label, up to three text lines and an optional fill colour, and mirrors each into a UI property
 * named through pr. establishProperties registers the label, a range built from the minimum and
 * maximum, the value tied to that range, and only as many line and colour properties as the gauge
 * uses. createUI emits the RadialGauge line under the same conditions, so the two must change
 * together. The set… methods store a new value and push it to its property at once.
 */
namespace SOLNOTEC.SDK.Extension
{
    using System;
    using SOLNOTEC.BaseClass;
    using Crestron.DeviceDrivers.EntityModel.Data;

    public class CPLLCSDKExtensionUIRadialGauge<T> : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Uses a single element id.
        /// </summary>
        public const int totalIDs = 1;
        /// <summary>
        /// Named colour strings that can be handed to FillColor or setFillColor; they reach the UI
        /// exactly as written.
        /// </summary>
        public const string colorDarkGray = "#DarkGray";
        public const string colorMidGray = "#MidGray";
        public const string colorBlue = "#Blue";
        public const string colorLightBlue = "#LightBlue";
        public const string colorRed = "#Red";
        public const string colorGreen = "#Green";
        public const string colorOrange = "#Orange";
        public const string colorPurple = "#Purple";
        public const string colorPink = "#Pink";
        public const string colorYellow = "#Yellow";
        private T onValue;
        private T onMinimum;
        private T onMaximum;
        private String onLabel;
        /// <summary>
        /// Number of text lines shown, kept between 1 and 3.
        /// </summary>
        private int onLines;
        /// <summary>
        /// An empty colour means no colour property is registered and no colour attribute is
        /// emitted.
        /// </summary>
        private string onFillColor = String.Empty;
        /// <summary>
        /// Always three entries, one per possible line, whatever Lines is.
        /// </summary>
        private string[] onText = { String.Empty, String.Empty, String.Empty };
        /// <summary>
        /// Needs no device or settings. The label starts as the element type and the value starts
        /// at the minimum.
        /// </summary>
        public CPLLCSDKExtensionUIRadialGauge(ICPLLCOwner owner, String type, int id, T minimum, T maximum, int lines = 1)
        {
            this.setOwner(owner);
            this.setElementType(type);
            this.setElementId(id);

            // Save internal
            this.Prefix = "RG-";

            this.Label = type;
            this.onMinimum_Set(minimum);
            this.onMaximum_Set(maximum);
            this.onValue_Set(minimum);
            // Clamps the line count into 1 to 3: 0 becomes 1, 5 becomes 3, 2 stays 2.
            this.onLines_Set(Math.Max(1, Math.Min(lines, 3)));
        }

        /// <summary>
        /// The last value stored; setValue does not check it against Minimum or Maximum.
        /// </summary>
        public T Value => this.onValue;

        private void onValue_Set(T value)
        {
            this.onValue = value;
        }

        public T Minimum => this.onMinimum;

        private void onMinimum_Set(T value)
        {
            this.onMinimum = value;
        }

        public T Maximum => this.onMaximum;

        private void onMaximum_Set(T value)
        {
            this.onMaximum = value;
        }

        /// <summary>
        /// Setting Label directly only stores it; setLabel also pushes it to the UI.
        /// </summary>
        public String Label
        {
            get { return this.onLabel; }
            set { this.onLabel = value; }
        }

        public int Lines => this.onLines;

        private void onLines_Set(int value)
        {
            this.onLines = value;
        }

        /// <summary>
        /// Setting FillColor directly only stores it. Whether it is non-empty at
        /// establishProperties and createUI decides if the gauge has a colour at all.
        /// </summary>
        public String FillColor
        {
            get { return this.onFillColor; }
            set { this.onFillColor = value; }
        }

        /// <summary>
        /// Returns the array itself, so callers can change the entries; such changes reach the UI
        /// only through setLines or initializeUI.
        /// </summary>
        public String[] Text => this.onText;

        private void onText_Set(String[] value)
        {
            this.onText = value;
        }

        /// <summary>
        /// Property names all go through pr, so each gauge instance has its own set.
        /// </summary>
        public String prLabel => this.pr("Label-Text");

        public String prValue => this.pr("Value");

        public String prRange => this.pr("Range");

        public String prLine1 => this.pr("Line-1");

        public String prLine2 => this.pr("Line-2");

        public String prLine3 => this.pr("Line-3");

        public String prColor => this.pr("Fill-Color");

        #region Override Methods

        public override void Dispose()
        {
            //------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                                                  // int
                                   + "-"                                                    // string
                                   + this.NameBase                                          // string
                                   + " Base Extension UI Disposed"                          // string
            );
            //------------------------------
        }

		public override void establishProperties()
		{
			//------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.establishProperties() | Minimum={2} | Maximum={3} | Lines={4}",   // string
                                                 this.Id,            // int
                                                 this.NameBase,      // string
                                                 this.Minimum,       // generic
                                                 this.Maximum,       // generic
												 this.Lines          // int
			));
			//------------------------------

			// Call base to verify availability
			base.establishProperties();

			// Set gauge Label property
			this.addProperty<String>(this.prLabel);

			// Set gauge Range property (min/max, intervals)
			DriverEntityValueRange range = (typeof(T) == typeof(double))
			    ? (new DriverEntityValueRange(Convert.ToDouble(this.Minimum), Convert.ToDouble(this.Maximum), 0.1))
			    : (new DriverEntityValueRange(Convert.ToInt64(this.Minimum), Convert.ToInt64(this.Maximum), 1));
			// When T is double, the range steps by 0.1; any other T, such as int or float, goes
			// through Convert.ToInt64 and steps by 1, so a float minimum of 0.4 becomes 0. T must
			// be convertible, or Convert throws. The range is registered before the value so that
			// the value can be tied to it by name.
			this.addProperty<DriverEntityValueRange>(this.prRange).Value = range;

			// Set gauge Value
			this.addProperty<T>(this.prValue, this.prRange);

			// Set gauge Line1
			this.addProperty<String>(this.prLine1);

			// Set gauge Line2
			if (this.Lines > 1)
			{
				this.addProperty<String>(this.prLine2);
			}

			// Set gauge Line3
			if (this.Lines > 2)
			{
				this.addProperty<String>(this.prLine3);
			}

			// Set fillcolor as extension
			if (!String.IsNullOrEmpty(this.FillColor))
			{
				// The colour property exists only when FillColor was set before this ran; setting
				// it later does not register it.
				this.addProperty<String>(this.prColor);
			}
        }
        #endregion

        #region UI Methods
		/// <summary>
		/// Emits one RadialGauge line whose line and colour attributes follow the same Lines and
		/// FillColor checks as establishProperties.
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

			String uiGauge = CPLLCSDKUIX.uiBeginOfLine("RadialGauge", indent)
				+ CPLLCSDKUIX.uiId(this.Id)
				+ CPLLCSDKUIX.uiLabel(this.prLabel)
				+ CPLLCSDKUIX.uiRadialValue(this.prValue)
				+ CPLLCSDKUIX.uiLine1Label(this.prLine1)
				+ (this.Lines > 1 ? CPLLCSDKUIX.uiLine2Label(this.prLine2) : String.Empty)
				+ (this.Lines > 2 ? CPLLCSDKUIX.uiLine3Label(this.prLine3) : String.Empty)
				+ (!String.IsNullOrEmpty(this.FillColor) ? CPLLCSDKUIX.uiGaugeFillColor(this.prColor) : String.Empty)
				+ this.uiCommon()
				+ CPLLCSDKUIX.uiEndofLine(true);
			
			return uiGauge;
		}

		/// <summary>
		/// Pushes the label, value, all three lines and the colour, whatever Lines and FillColor
		/// are.
		/// </summary>
		public override void initializeUI()
		{
			//------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.initializeUI() | Label={2} | Value={3}",    // string
                                                 this.Id,             // int
												 this.NameBase,       // string
                                                 this.Label,          // string
												 this.Value           // generic
			));
			//------------------------------

			this.setProperty<string>(this.prLabel, this.Label);
			this.setProperty<T>(this.prValue, this.Value);
			this.setProperty<string>(this.prLine1, this.Text[0]);
			this.setProperty<string>(this.prLine2, this.Text[1]);
			this.setProperty<string>(this.prLine3, this.Text[2]);
			this.setProperty<string>(this.prColor, this.FillColor);
		}

        /// <summary>
        /// Stores the new label and pushes it to the UI.
        /// </summary>
        public void setLabel(String label)
        {
			//------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                    + "-"                          // string
                                    + this.NameBase                // string
                                    + " Label="                    // string
                                    + label                        // String
			);
			//------------------------------

			this.Label = label;
			this.setProperty<String>(this.prLabel, this.Label);
		}

        /// <summary>
        /// Stores and pushes the value as given, with no clamping; 150 on a 0 to 100 gauge is sent
        /// as 150.
        /// </summary>
        public void setValue(T value)
        {
			//------------------------------
            // Console
            this.onConsole?.Invoke(String.Format("UI[{0}].{1}.setValue({2})",    // string
                                                 this.Id,        // int
                                                 this.NameBase,  // string
                                                 value           // generic
			));
			//------------------------------

			this.onValue_Set(value);
			this.setProperty<T>(this.prValue, this.Value);
		}

		/// <summary>
		/// Nulls become empty strings, and all three entries are written even when fewer lines are
		/// shown. Leaving out line2 or line3 clears them.
		/// </summary>
		public void setLines(String line1, String line2 = "", String line3 = "")
		{
			//------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                // int
								   + "-"                  // string
								   + this.NameBase        // string
								   + " setLines="         // string
                                   + line1                // String
								   + "-"                  // String
								   + line2                // String
								   + "-"                  // String
								   + line3                // String
			);
			//------------------------------

			this.Text[0] = line1 ?? String.Empty;
			this.Text[1] = line2 ?? String.Empty;
			this.Text[2] = line3 ?? String.Empty;

			this.setProperty<String>(this.prLine1, this.Text[0]);
			this.setProperty<String>(this.prLine2, this.Text[1]);
			this.setProperty<String>(this.prLine3, this.Text[2]);
		}

		/// <summary>
		/// Stores the colour and pushes it; a colour property is only present if FillColor was set
		/// before establishProperties.
		/// </summary>
		public void setFillColor(String color)
		{
			//------------------------------
            // Console
            this.onConsole?.Invoke(this.Id                        // int
                                   + "-"                          // string
                                   + this.NameBase                // string
                                   + " setFillColor="             // string
                                   + color                        // String
			);
			//------------------------------

			this.FillColor = color;
			this.setProperty<String>(this.prColor, this.FillColor);
		}
		#endregion
    }
}
