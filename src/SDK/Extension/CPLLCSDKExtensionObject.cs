/*
 * Defines five UI elements for an extension: a status button, a status-with-navigation row, a
 * subheader, a multi-line text display and a text entry. Each one works in the same steps.
 * establishProperties registers named string properties through the base addProperty. createUI
 * builds the element's description by joining CPLLCSDKUIX fragments that refer to those same
 * property names. initializeUI and the set/update methods then write values into them with
 * setProperty. The property names come from pr, so the same key is used for registering,
 * describing and writing each value.
 */
using System;

namespace SOLNOTEC.SDK.Extension
{
    #region CPLLCSDKExtensionUIStatusButton

    /************************************************************/
    /************************************************************/
    /************************************************************/

    public class CPLLCSDKExtensionUIStatusButton : CPLLCSDKExtensionUIButton
    {
        private string label;
        /// <summary>
        /// Kept on the element, not in Value, so initializeUI can use it as the row label while
        /// Value.uiText becomes the button caption.
        /// </summary>
        public string Label { get { return label; } set { label = value; } }

        public string prStatus { get { return pr("Status-Text"); } }
        public string prStatusIcon { get { return pr("Status-Icon"); } }
        public string prButtonLabel { get { return pr("Button-Text"); } }
        public CPLLCSDKExtensionUIStatusButton(ICPLLCOwner owner, string type, int id, CPLLCSDKUIXButton button) : base(owner, type, id, button)
        {
        }

        /// <summary>
        /// The icon property is registered only when the button object reports hasStatusIcon, so
        /// the property set changes from one button to another.
        /// </summary>
        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id} {getElementType()} establishProperties with {Value.hasStatusIcon}");
            base.establishProperties();
            base.addProperty<string>(prStatus);
            base.addProperty<string>(prButtonLabel);
            if (Value.hasStatusIcon) base.addProperty<string>(prStatusIcon);
        }

        /// <summary>
        /// Builds three joined lines: the status row (id, label, status, optional icon), the button
        /// row (caption plus action and navigation attributes) and a common-attributes row. Only
        /// the last uiEndofLine call gets true, and the first line alone carries the "Status" tag
        /// and id.
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"CPNLCUISSIZ20.createUI({Id}) owned by {getElementType()} with {indent} {Value.hasAction} {Value.hasNavigation}");
            // When hasStatusIcon is false, String.Empty stands in for the icon fragment, so the
            // line holds just label and status.
            return CPLLCSDKUIX.uiBeginOfLine("Status", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiStatus(prStatus) + (Value.hasStatusIcon ? CPLLCSDKUIX.uiStatusIcon(prStatusIcon) : String.Empty) + CPLLCSDKUIX.uiEndofLine(false) + CPLLCSDKUIX.uiBeginOfLine(indent) + CPLLCSDKUIX.uiButtonLabel(prButtonLabel) + uiActionAttributes("guiButton") + uiNavigationAttributes() + CPLLCSDKUIX.uiEndofLine(false) + CPLLCSDKUIX.uiBeginOfLine(indent) + uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
        }

        public override void initializeUI()
        {
            onConsole?.Invoke($"{Id} {getElementType()} initializeUI {Label} {Value.uiText} {Value.uiFeedback} {Value.icon}");
            // The argument order differs from the button fields: Label goes to the label,
            // uiFeedback to the status, icon to the icon and uiText to the button caption.
            setStatus(Label, Value.uiFeedback, Value.icon, Value.uiText);
        }

        /// <summary>
        /// Writes all four properties in a fixed order. The button parameter is the caption text,
        /// not a button object.
        /// </summary>
        public void setStatus(string label, string status, string icon, string button)
        {
            onConsole?.Invoke($"{Id} {getElementType()} setStatus {label} {status} {icon} {button}");
            this.setProperty<string>(prLabel, label);
            this.setProperty<string>(prStatus, status);
            this.setProperty<string>(prStatusIcon, icon);
            this.setProperty<string>(prButtonLabel, button);
        }

        /// <summary>
        /// First calls the inherited visibility/enabled overload, then writes the four texts; both
        /// default to visible and enabled.
        /// </summary>
        public void updateUI(string label, string status, string icon, string button, bool visible = true, bool enabled = true)
        {
            onConsole?.Invoke($"{Id} {getElementType()} updateUI {label} {status} {icon} {button}");
            updateUI(visible, enabled);
            setStatus(label, status, icon, button);
        }
    }

    #endregion

    #region CPLLCSDKExtensionUIStatusNavigation

    /************************************************************/
    /************************************************************/
    /************************************************************/

    public class CPLLCSDKExtensionUIStatusNavigation : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Reserves a single id for this element.
        /// </summary>
        public const int totalIDs = 1;

        private CPLLCSDKUIXButton button;
        public CPLLCSDKUIXButton Value { get { return button; } set { button = value; } }
        public string prLabel { get { return pr("Label"); } }
        public string prStatus { get { return pr("Status-Text"); } }
        public string prStatusIcon { get { return pr("Status-Icon"); } }

        /// <summary>
        /// Sets its own owner, settings and type instead of using a base constructor. A null type
        /// falls back to the owner's Settings.coverType. With a null owner, both settings and type
        /// may end up null.
        /// </summary>
        public CPLLCSDKExtensionUIStatusNavigation(ICPLLCOwner owner, string type, int id, CPLLCSDKUIXButton button)
        {
            setOwner(owner);
            setSettings(owner != null ? owner.Settings : null);
            setElementType(type ?? (owner != null ? owner.Settings?.coverType : null));
            setElementId(id);
            Prefix = "Status";
            Value = button;
            // Copies this element's Id into the button object. Value is dereferenced here, so
            // passing a null button throws NullReferenceException.
            Value.id = Id;
        }

        public override string ToString() { return Value.ToString(); }

        public override void Dispose() { onConsole?.Invoke($"{Id} {getElementType()} disposed"); }

        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id} {getElementType()} establishProperties");
            base.establishProperties();
            base.addProperty<string>(prLabel);
            base.addProperty<string>(prStatus);
            base.addProperty<string>(prStatusIcon);
        }

        /// <summary>
        /// The navigation target and its parameters are added only when the button reports
        /// hasNavigation; otherwise that part is an empty string.
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"createUI({Id}) owned by {getElementType()} with {indent} { Value.hasNavigation }");
            string navigation = (Value.hasNavigation ? CPLLCSDKUIX.uiNavigation(Value.navigation) + CPLLCSDKUIX.uiNavigationParameters(Value.navigationParameters) : String.Empty);
            return CPLLCSDKUIX.uiBeginOfLine("Status", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiStatus(prStatus) + CPLLCSDKUIX.uiStatusIcon(prStatusIcon) + navigation + uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
        }

        public override void initializeUI()
        {
            onConsole?.Invoke($"{Id} {getElementType()} initializeUI {Value.uiText} {Value.uiFeedback} { Value.icon}");
            // Here the button's uiText becomes the label. The status button uses its own Label
            // field for that.
            setStatus(Value.uiText, Value.uiFeedback, Value.icon); 
        }

        public void setStatus(string label, string status, string icon) 
        {
            onConsole?.Invoke($"{Id} {getElementType()} setStatus {label} {status} {icon}");
            this.setProperty<string>(prLabel, label); 
            this.setProperty<string>(prStatus, status); 
            this.setProperty<string>(prStatusIcon, icon); 
        }

    /// <summary>
    /// Applies visibility and enabled state through the inherited overload, then rewrites label,
    /// status and icon.
    /// </summary>
    public void updateUI(string label, string status, string icon, bool visible = true, bool enabled = true )
    {
        onConsole?.Invoke($"{Id} {getElementType()} updateUI {label} {status} {icon}");
        updateUI(visible, enabled); setStatus(label, status, icon); 
    }
}

#endregion

#region CPLLCSDKExtensionUISubheader

/************************************************************/
/************************** Element *************************/
/************************************************************/


public class CPLLCSDKExtensionUISubheader : CPLLCSDKExtensionUIBase
{
    public const int totalIDs = 1;
    private string label;

    /// <summary>
    /// A null label, the string default, makes the element type the label; an empty string is kept
    /// as given. For example, type "Options" with no label shows "Options".
    /// </summary>
    public CPLLCSDKExtensionUISubheader(ICPLLCOwner owner, string type, int id, string label = default)
    {
        setOwner(owner);
        setElementType(type);
        setElementId(id);
        Prefix = "Subheader";
        Label = label != default ? label : type;
        // Turns off the enable handling for this element.
        hasEnable = false;
    }

    public string Label { get { return label; } set { label = value; } }
    public string prLabel { get { return pr("Label"); } }

    public override void Dispose() { onConsole?.Invoke($"{Id} {getElementType()} disposed"); }

    public override void establishProperties()
    {
        onConsole?.Invoke($"{Id} {getElementType()} establishProperties");
        base.establishProperties();
        base.addProperty<string>(prLabel);
    }

    public override string createUI(int indent = UINestedPropertyIndent)
    {
        onConsole?.Invoke($"{Id} {getElementType()} createUI {indent}");
        return CPLLCSDKUIX.uiBeginOfLine("Header", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
    }

    public override void initializeUI()
    {
        onConsole?.Invoke($"{Id} {getElementType()} initializeUI {Label}");
        this.setProperty<string>(prLabel, Label);
    }

    /// <summary>
    /// Stores the label first so a later initializeUI pushes the same text again.
    /// </summary>
    public void setLabel(string label)
    {
        onConsole?.Invoke($"{Id} {getElementType()} setLabel {label}");
        Label = label; this.setProperty<string>(prLabel, Label);
    }
    /// <summary>
    /// Visibility is passed on, but enabled is always given as true.
    /// </summary>
    public void updateUI(string label, bool visible = true)
    {
        onConsole?.Invoke($"{Id} {getElementType()} updateUI {label} {visible}");
        setLabel(label); updateUI(visible, true);
    }
}

#endregion

#region CPLLCSDKExtensionUITextDisplay

/************************************************************/
/************************** Element *************************/
/************************************************************/

public class CPLLCSDKExtensionUITextDisplay : CPLLCSDKExtensionUIBase
{
    public const int totalIDs = 1;
    public const int maxLines = 3;

    #region Property: Lines

    /// <summary>
    /// Range 0..maxLines, set only by the constructor.
    /// </summary>
    private int lines;
    public int Lines { get { return lines; } private set { lines = value; } }

    #endregion

    #region Property: Title

    private string title = String.Empty;
    public string Title { get { return title; } private set { title = value; } }

    #endregion

    #region Property: Text

    /// <summary>
    /// Always holds three entries, whatever Lines is, so setLine and setText can index 0..2 without
    /// checking Lines.
    /// </summary>
    private string[] text = new string[] { String.Empty, String.Empty, String.Empty };
    public string[] Text { get { return text; } private set { text = value; } }

    #endregion

    /// <summary>
    /// The title starts as the element type until setText or setTitle replaces it.
    /// </summary>
    public CPLLCSDKExtensionUITextDisplay(ICPLLCOwner owner, string type, int id, int lines = 0)
    {
        setOwner(owner);
        setElementType(type);
        setElementId(id);
        Prefix = "TextDisplay";
        Title = type;
        Lines = Math.Max(0, Math.Min(lines, maxLines));
        hasEnable = false;
    }

    public override void Dispose() { onConsole?.Invoke($"{Id} {getElementType()} disposed"); }

    public string prTitle { get { return pr("Label"); } }
    public string prLine1 { get { return pr("Line 1"); } }
    public string prLine2 { get { return pr("Line 2"); } }
    public string prLine3 { get { return pr("Line 3"); } }

    public override void establishProperties()
    {
        onConsole?.Invoke($"{Id} {getElementType()} establishProperties with {Lines}");
        base.establishProperties();
        base.addProperty<string>(prTitle);
        if (Lines > 0) base.addProperty<string>(prLine1);
        if (Lines > 1) base.addProperty<string>(prLine2);
        if (Lines > 2) base.addProperty<string>(prLine3);
    }

    public override string createUI(int indent = UINestedPropertyIndent)
    {
        onConsole?.Invoke($"{Id} {getElementType()} createUI {indent} {Lines}");
        // Each line fragment is emitted under the same Lines check as in establishProperties, so
        // the description matches the registered properties.
        return CPLLCSDKUIX.uiBeginOfLine("Text", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiTitle(prTitle) + (Lines > 0 ? CPLLCSDKUIX.uiLine1Label(prLine1) : String.Empty) + (Lines > 1 ? CPLLCSDKUIX.uiLine2Label(prLine2) : String.Empty) + (Lines > 2 ? CPLLCSDKUIX.uiLine3Label(prLine3) : String.Empty) + uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
    }

    public override void initializeUI()
    {
        onConsole?.Invoke($"{Id} {getElementType()} initializeUI {Title}");
        // Pushes the title and all three stored lines, whatever Lines is.
        this.setProperty<string>(prTitle, Title); this.setProperty<string>(prLine1, Text[0]); this.setProperty<string>(prLine2, Text[1]); this.setProperty<string>(prLine3, Text[2]);
    }

    /// <summary>
    /// Null arguments become empty strings. After updating the stored values, it calls initializeUI
    /// to push title and lines together.
    /// </summary>
    public void setText(string title, string line1 = "", string line2 = "", string line3 = "")
    {
        onConsole?.Invoke($"{Id} {getElementType()} setText {title} {line1} {line2} {line3}");
        Title = title != default ? title : String.Empty; Text[0] = line1 != default ? line1 : String.Empty; Text[1] = line2 != default ? line2 : String.Empty; Text[2] = line3 != default ? line3 : String.Empty;
        initializeUI();
    }

    public void setTitle(string title)
    {
        onConsole?.Invoke($"{Id} {getElementType()} setTitle {title}");
        Title = title != default ? title : String.Empty; this.setProperty<string>(prTitle, Title);
    }

    public void setLine(int line, string text)
    {
        onConsole?.Invoke($"{Id} {getElementType()} setLine {line} {text}");
        if (line < 1 || line > maxLines) return;
        text = text != default ? text : String.Empty; Text[line - 1] = text;
        switch (line) { case 1: this.setProperty<string>(prLine1, Text[0]); break; case 2: this.setProperty<string>(prLine2, Text[1]); break; case 3: this.setProperty<string>(prLine3, Text[2]); break; }
    }
    /// <summary>
    /// Sets visibility first (enabled always true), then replaces the title and all three lines.
    /// Omitted lines are cleared to empty.
    /// </summary>
    public void updateUI(string title, string line1 = "", string line2 = "", string line3 = "", bool visible = true)
    {
        onConsole?.Invoke($"{Id} {getElementType()} updateUI {title} {visible}");
        updateUI(visible, true); setText(title, line1, line2, line3);
    }
}


#endregion

#region CPLLCSDKExtensionUITextEntry

/************************************************************/
/************************** Element *************************/
/************************************************************/

public class CPLLCSDKExtensionUITextEntry : CPLLCSDKExtensionUIValue<string>
{
    #region Properties

    private bool obscure;
    public bool obscureInput { get { return obscure; } set { obscure = value; } }

    private bool numeric;
    public bool numericInputOnly { get { return numeric; } set { numeric = value; } }

    #endregion

    /// <summary>
    /// Sequence and save handling are turned off, and the value starts as an empty string, not
    /// null.
    /// </summary>
    public CPLLCSDKExtensionUITextEntry(ICPLLCOwner owner, string type, int id, bool obscure = false, bool numeric = false) : base(owner, type, id, "TextEntry")
    {
        obscureInput = obscure;
        numericInputOnly = numeric;
        hasSequence = false;
        hasSave = false;
        Value = String.Empty;
    }

    public string prError { get { return pr("Error"); } }

    public override void establishProperties()
    {
        onConsole?.Invoke($"{Id} {getElementType()} establishProperties");
        base.establishProperties();
        base.addProperty<string>(prError);
    }

    public override string createUI(int indent = UINestedPropertyIndent)
    {
        onConsole?.Invoke($"{Id} {getElementType()} createUI {indent} {obscureInput} {numericInputOnly}");
        // Both flags are written as fixed booleans into the description, so changing obscureInput
        // or numericInputOnly after createUI has no effect until the description is built again.
        return CPLLCSDKUIX.uiBeginOfLine(Prefix, indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiValue(prValue) + CPLLCSDKUIX.uiErrorText(prError) + CPLLCSDKUIX.uiFixedBool("ObscureText", obscureInput) + CPLLCSDKUIX.uiFixedBool("NumericOnly", numericInputOnly) + uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
    }

    /// <summary>
    /// The message is written as given; clearError is the way to remove it.
    /// </summary>
    public void setError(string message) { onConsole?.Invoke($"{Id} {getElementType()} setError {message}"); this.setProperty<string>(prError, message); }

    public void clearError() { onConsole?.Invoke($"{Id} {getElementType()} clearError"); this.setProperty<string>(prError, String.Empty); }
    /// <summary>
    /// Resets the value before removing any error text.
    /// </summary>
    public void clear() { onConsole?.Invoke($"{Id} {getElementType()} clear"); setValue(String.Empty); clearError(); }
}

#endregion

}
