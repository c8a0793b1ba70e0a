/*
 * Builds a selector element from a title and a list of choice buttons, and reports a press as the
 * zero-based index of the choice through onButtonPressed. addChoice appends choices, and each one
 * takes the next index. establishProperties, establishActions and createUI loop over the list as
 * it stands when they run, so a choice added later gets no property, action or markup from them.
 * createUI writes the selector line, one nested button line per choice, then the closing element,
 * while initializeUI, setTitle and setChoice push the title and button texts into their
 * properties.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Extension.Entities;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIActionSelector : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 1;
        
        /// <summary>
        /// Receives the index of the pressed choice, and only while the element is active.
        /// </summary>
        public Action<int> onButtonPressed;

        private string _title;
        private string _inputParameters;
        /// <summary>
        /// Starts empty; the Choices setter can swap in another list, and addChoice then numbers
        /// from that list's Count.
        /// </summary>
        private List<CPLLCSDKUIXButton> _choices = new List<CPLLCSDKUIXButton>();

        public CPLLCSDKExtensionUIActionSelector(ICPLLCOwner owner, string type, int id, string title)
        {
            this.owner = owner;
            setElementType(type);
            setElementId(id);
            Prefix = CPLLCMFPUIActionSelector.prefix;
            this.Title = title;
            hasVisible = false;
            hasEnable = false;
        }

        // Custom Properties

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
            }
        }

        public string InputParameters
        {
            get { return _inputParameters; }
            set
            {
                _inputParameters = value;
            }
        }

        public List<CPLLCSDKUIXButton> Choices
        {
            get { return _choices; }
            set
            {
                _choices = value;
            }
        }

        // Default Properties

        public string prTitle
        {
            get { return pr(EntitiesExtensionUIActionSelector.prChoice0); }
        }

        public string Show
        {
            // Appends the Id directly to the action name, while the other ids go through
            // string.Format.
            get { return EntitiesExtensionUIActionSelector.atShow + Id; }
        }

        // Custom Actions

        private string atChoice(int index)
        {
            return string.Format(EntitiesExtensionUIActionSelector.atChoice, Id, index);
        }

        private string prChoice(int index)
        {
            // A choice's label property is its action id plus "Text", so action and label stay
            // paired per index.
            return atChoice(index) + "Text";
        }

        // Methods

        public override void Dispose()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " freeing memory...");
        }

        public CPLLCSDKUIXButton addChoice(string text, string navigation = null)
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " adding choice " + text + " with nav " + navigation);
            // index is the Count before the add, so indices run 0, 1, 2 in insertion order;
            // hasNavigation is false for null or empty navigation, and text and uiText start
            // equal.
            CPLLCSDKUIXButton choice = new CPLLCSDKUIXButton
            {
                index = Choices.Count,
                text = text,
                uiText = text,
                active = true,
                hasNavigation = !String.IsNullOrEmpty(navigation),
                navigation = navigation
            };
            Choices.Add(choice);
            return choice;
        }

        public override void establishProperties()
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} establishProperties {2}", Id, Name, Choices.Count));

            base.addProperty<string>(prTitle, null);
            for (int i = 0; i < Choices.Count; i++)
            {
                base.addProperty<string>(prChoice(i), null);
            }
        }

        public override void establishActions()
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} establishActions {2}", Id, Name, Choices.Count));

            for (int i = 0; i < Choices.Count; i++)
            {
                // A C# for loop shares one i across iterations, so without this copy every lambda
                // would see Choices.Count when it runs.
                var index = i;
                addUIAction(atChoice(i), () => handleChoice(index));
            }
        }

        protected virtual void handleChoice(int index)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} handleChoice {2} {3}", Id, Name, index, isActive));

            // Presses on an inactive selector are dropped without notifying anyone.
            if (!isActive) { return; }
            if (onButtonPressed != null) onButtonPressed(index);
        }

		public override string createUI(int indent = 6)
		{
            if (onConsole != null) onConsole(string.Format("{0}: {1} createUI {2}", Id, Name, indent));

            // The title is passed as the prTitle property name, not the Title text; initializeUI
            // and setTitle set that property's value.
            string result = CPLLCSDKUIX.uiBeginOfLine(CPLLCSDKUIX.elementSelector, indent) +
                CPLLCSDKUIX.uiId(Id) +
                CPLLCSDKUIX.uiTitle(prTitle) +
                CPLLCSDKUIX.uiInputParameters(InputParameters) +
                CPLLCSDKUIX.uiEndofLine();

            for (int i = 0; i < Choices.Count; i++)
            {
                CPLLCSDKUIXButton choice = Choices[i];
                // Each button sits one tabIndent deeper than the selector and uses the choice's
                // action id as both its id and its action; navigation attributes are written only
                // when the choice has navigation.
                result += CPLLCSDKUIX.uiBeginOfLine(CPLLCSDKUIX.elementButton, indent + CPLLCSDKUIX.tabIndent) +
                    CPLLCSDKUIX.uiId(atChoice(i)) +
                    CPLLCSDKUIX.uiLabel(prChoice(i)) +
                    CPLLCSDKUIX.uiAction(atChoice(i)) +
                    (choice.hasNavigation ? CPLLCSDKUIX.uiNavigation(choice.navigation) : String.Empty) +
                    (choice.hasNavigation ? CPLLCSDKUIX.uiNavigationParameters(choice.navigationParameters) : String.Empty) +
                    CPLLCSDKUIX.uiEndofLine(true);
            }
            result += CPLLCSDKUIX.uiEndElement(CPLLCSDKUIX.elementSelector, indent);

            return result;
        }

        public override void initializeUI()
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " initializeUI " + Title);

            this.setProperty<string>(prTitle, Title);
            for (int i = 0; i < Choices.Count; i++)
            {
                // Buttons show uiText, which setChoice may have changed from the text given to
                // addChoice.
                this.setProperty<string>(prChoice(i), Choices[i].uiText);
            }
        }

        public void setTitle(string title)
        {
            if (onConsole != null) onConsole(this.Id + ": " + Name + " setTitle " + title);

            Title = title;

            this.setProperty<string>(prTitle, Title);
        }

        public void setChoice(int index, string text)
        {
            if (onConsole != null) onConsole(string.Format("{0}: {1} setChoice {2} {3}", Id, Name, index, text));

            // An index outside 0 to Count-1 is ignored silently and no property is set.
            if (index < 0 || index >= Choices.Count) { return; }

            Choices[index].uiText = text;

            this.setProperty<string>(prChoice(index), text);
        }
    }
}
