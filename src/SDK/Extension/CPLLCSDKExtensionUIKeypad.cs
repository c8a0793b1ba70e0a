/*
 * Lets a keypad build up a string of digits. createUI emits keypad markup that is bound to four
 * properties and whose press action is named by Id. establishProperties declares those properties
 * and initializeUI fills them. handleKey parses the first argument as a number and reports it
 * through onKeyPressed. It then clears the value, deletes the last character or appends the
 * number, and reports the new value through onValueChanged. setValue and clear replace the value
 * without raising onValueChanged.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIKeypad : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 1;

        /// <summary>
        /// 10 and 11 are the function-key codes; any other number is appended as text, so 7 appends
        /// "7" while 12 would append "12".
        /// </summary>
        public const long keyFunction1 = 10;
        public const long keyFunction2 = 11;

        public Action<long> onKeyPressed;
        public Action<string> onValueChanged;

        /// <summary>
        /// never null: it starts empty and setValue maps null to an empty string.
        /// </summary>
        private string value = string.Empty;
        private string _functionLabel1 = string.Empty;
        private string _functionLabel2 = string.Empty;

        public CPLLCSDKExtensionUIKeypad(ICPLLCOwner owner, string type, int id, string functionLabel1 = "", string functionLabel2 = "")
        {
            setOwner(owner);
            setElementType(type);
            setElementId(id);
            Prefix = "UIK.";
            FunctionLabel1 = functionLabel1;
            FunctionLabel2 = functionLabel2;
        }

        public string Value { get { return value; } protected set { this.value = value; } }
        public string FunctionLabel1 { get { return _functionLabel1; } set { _functionLabel1 = value; } }
        public string FunctionLabel2 { get { return _functionLabel2; } set { _functionLabel2 = value; } }

        /// <summary>
        /// createUI binds these names and initializeUI sets them, so all three places must use the
        /// same keys.
        /// </summary>
        public string prFunction1 { get { return pr("function1"); } }
        public string prFunction2 { get { return pr("function2"); } }
        public string prFunctionLabel1 { get { return pr("functionLabel1"); } }
        public string prFunctionLabel2 { get { return pr("functionLabel2"); } }

        /// <summary>
        /// the action is named by the element Id itself, and createUI passes that same name as the
        /// press action.
        /// </summary>
        public string caCommand { get { return Id; } }

        public override void Dispose()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".dispose" + CPLLCSDKUIX.cEOL);
        }

        public override void establishProperties()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishProperties()" + CPLLCSDKUIX.cEOL);
            base.establishProperties();
            addProperty<bool>(prFunction1);
            addProperty<bool>(prFunction2);
            addProperty<string>(prFunctionLabel1);
            addProperty<string>(prFunctionLabel2);
        }

        public override void establishActions()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".establishActions()" + CPLLCSDKUIX.cEOL);
            addUIArgsAction(caCommand, x => handleKey(x));
        }

        protected virtual void handleKey(List<string> args)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.handleKey() isActive:{2}{3}", Id, getElementType(), isActive, CPLLCSDKUIX.cEOL));
            // presses are ignored while the element is inactive or when no arguments arrive.
            if (!isActive || (args.Count == 0))
            {
                return;
            }
            // input that is not a number is dropped silently, and onKeyPressed is not raised.
            if (!long.TryParse(args[0], out long key))
            {
                return;
            }
            // this fires before value changes and also fires for the two function keys.
            onKeyPressed?.Invoke(key);
            if (key == keyFunction1)
            {
                this.value = string.Empty;
            }
            else if (key == keyFunction2)
            {
                // backspace turns "123" into "12", while an empty value stays empty.
                this.value = string.IsNullOrEmpty(this.value) ? string.Empty : this.value.Substring(0, this.value.Length - 1);
            }
            else
            {
                this.value += string.Format("{0}", key);
            }
            onValueChanged?.Invoke(this.value);
        }

        /// <summary>
        /// replaces the value without raising onValueChanged.
        /// </summary>
        public void setValue(string value)
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".setValue() " + value);
            this.value = value == null ? string.Empty : value;
        }

        public void clear()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".clear()" + CPLLCSDKUIX.cEOL);
            setValue(string.Empty);
        }

        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke(string.Format("{0}.{1}.createUI() indent:{2}{3}", Id, getElementType(), indent, CPLLCSDKUIX.cEOL));
            return CPLLCSDKUIX.uiBeginOfLine("keypad", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiButtonPressAction(caCommand) +
                        CPLLCSDKUIX.uiBound("function1", prFunction1) + CPLLCSDKUIX.uiBound("function2", prFunction2) +
                        CPLLCSDKUIX.uiBound("functionLabel1", prFunctionLabel1) + CPLLCSDKUIX.uiBound("functionLabel2", prFunctionLabel2) + uiCommon() +
                        CPLLCSDKUIX.uiEndofLine(true);
        }

        public override void initializeUI()
        {
            onConsole?.Invoke(this.Id + "." + this.getElementType() + ".initializeUI() functionLabel1:" + FunctionLabel1 + " functionLabel2:" + FunctionLabel2);
            // a function key is turned on only when its label is non-empty.
            setProperty<bool>(prFunction1, !string.IsNullOrEmpty(FunctionLabel1));
            setProperty<bool>(prFunction2, !string.IsNullOrEmpty(FunctionLabel2));
            setProperty<string>(prFunctionLabel1, FunctionLabel1);
            setProperty<string>(prFunctionLabel2, FunctionLabel2);
        }
    }
}
