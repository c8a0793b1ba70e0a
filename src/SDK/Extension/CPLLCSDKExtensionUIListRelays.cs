/*
 * Manages a bank of named relays. Each configured name becomes a status button showing On, Off or
 * Offline, and tapping a button opens a selector of switch commands. retrieveAttributes reads
 * names from configuration strings or from default names, filling _Names for every slot and
 * _Indices for the named slots only, so list positions map to relay indices through _Indices.
 * Commands are not carried out here: command() passes the index and command text to onCommand. The
 * host reports results back through setState, which refreshes the button and raises On or Off
 * events on a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension {
	public class CPLLCSDKExtensionUIListRelays : CPLLCSDKExtensionUIBase {
		#region Constants
		/// <summary>
		/// cMaximum is the default count, while cLimit caps the count and also offsets the
		/// selector's id to id + 50, past the list's ids.
		/// </summary>
		public const int cMaximum = 48;
		public const int cLimit = 50;
		public const string cmdOn = "on";
		public const string cmdOff = "off";
		public const string cmdToggle = "toggle";
		public const string cmdCycle = "cycle";
		#endregion
		#region Events
		public Action<int, string> onCommand;
		#endregion
		#region Members
		private string _Item;
		private CPLLCSDKExtensionUIListStatusButton _List;
		private CPLLCSDKExtensionUIActionSelector _Selector;
		private readonly List<string> _Names = new List<string>();
		private readonly List<int> _Indices = new List<int>();
		private readonly Dictionary<int, string> _Defaults = new Dictionary<int, string>();
		/// <summary>
		/// Each of these commands gets its own sequence action, while the selector offers only on,
		/// off and cycle.
		/// </summary>
		private static readonly string[] _Commands = { cmdOn, cmdOff, cmdToggle, cmdCycle };
		private int _LastIndex = -1;
		/// <summary>
		/// Null means no state has been reported yet, and setState raises no event for that first
		/// report.
		/// </summary>
		private bool?[] _States;
		/// <summary>
		/// Every relay starts as available until setState says otherwise.
		/// </summary>
		private bool[] _Available;
		private string _IOBase;
		private string _IOVarName;
		#endregion
		#region Constructors
		public CPLLCSDKExtensionUIListRelays(ICPLLCOwner owner, string type, int id, string item, int number = cMaximum) {
			// A blank item is rejected, because the code below indexes the first character of the
			// item name.
			if (string.IsNullOrWhiteSpace(item)) throw new ArgumentException("The item is required.", "item");
			setOwner(owner);
			setSettings(owner?.Settings);
			setElementType(type);
			setElementId(id);
			setItemCount(Math.Max(0, Math.Min(number, cLimit)));
			_Item = item.Trim();
			_IOVarName = CPLLCSDKUIX.uiRemoveSpaces(_Item);
			// If _IOVarName is "Relay", the base becomes "sniprelay", which prefixes the config
			// keys, the values property and the action names.
			_IOBase = string.Format("snip{0}{1}", Char.ToLowerInvariant(_IOVarName[0]), _IOVarName.Substring(1));
			Prefix = "btnsRelay";
			hasVisible = false;
			hasEnable = false;
			_States = new bool?[getItemCount()];
			_Available = Enumerable.Repeat(true, getItemCount()).ToArray();
			_Selector = new CPLLCSDKExtensionUIActionSelector(owner, _Item, id + cLimit, _Item);
			_Selector.addChoice("Switch On", null);
			_Selector.addChoice("Switch Off", null);
			_Selector.addChoice("Cycle Power", null);
			// The list is built with actions and status icons, then each button is set to open the
			// selector instead of having its own sequence or event.
			_List = new CPLLCSDKExtensionUIListStatusButton(owner, _Item, id, getItemCount(), true, true);
			foreach (var button in _List.Buttons) {
				button.hasSequence = false;
				button.hasEvent = false;
				button.Value.hasNavigation = true;
				button.Value.navigation = _Selector.Show;
			}
		}
		#endregion
		#region Read-only Properties
		public string Item {
			get { return _Item; }
			private set { _Item = value; }
		}

		public int Count {
			// Counts only the named relays, not the number of slots.
			get { return _Indices.Count; }
		}
		#endregion
		#region Methods
		public string ioText(int index) {
			// With base "sniprelay", index 0 gives "sniprelay001", the configuration key holding
			// that relay's name.
			return string.Format("{0}{1:D3}", _IOBase, index + 1);
		}
		public string ioLabel(int index) {
			return string.Format("{0} {1:D3}", Item, index + 1);
		}
		public string prValues {
			get { return _IOBase + "Values"; }
		}
		public string caCommand(string command) {
			// With base "sniprelay", command "on" gives "sniprelayOn".
			return string.Format("{0}{1}{2}", _IOBase, Char.ToUpperInvariant(command[0]), command.Substring(1));
		}
		public string caName(string command) {
			return string.Format("{0} {1}{2}", Item, Char.ToUpperInvariant(command[0]), command.Substring(1));
		}
		private static string createEventOn(int index) {
			return string.Format("relay{0:D3}On", index + 1);
		}
		private static string createEventOff(int index) {
			return string.Format("relay{0:D3}Off", index + 1);
		}
		#endregion
		#region Base Implementations
		public override void Dispose() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListRelays.Dispose " + GetType().Name + " done");
			_List?.Dispose();
			_Selector?.Dispose();
		}
		public override void Link(bool isTesting = false) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.Link {1} - {2}", new object[] { Id, GetType().Name, isTesting }));
			base.Link(isTesting);
			_List.onConsole = onConsole;
			_List.onException = onException;
			_List.onButtonPressed = handlePress;
			_List.Link(isTesting);
			_Selector.onConsole = onConsole;
			_Selector.onException = onException;
			_Selector.onButtonPressed = handlePressed;
			_Selector.Link(isTesting);
		}
		public int find(string name) {
			// Blank names never match. Otherwise the trimmed name is compared case-insensitively
			// with named relays only, and the lowest index wins when names repeat.
			if (string.IsNullOrWhiteSpace(name)) return -1;
			foreach (var index in _Indices) {
				if (string.Equals(_Names[index], name.Trim(), StringComparison.OrdinalIgnoreCase)) return index;
            }
			return -1;
		}
		public bool isNamed(int index) {
			// An index beyond _Names, such as any index before retrieveAttributes has run, counts
			// as unnamed.
			return index >= 0 && index < _Names.Count && _Names[index] != string.Empty;
		}
		public string getName(int index) {
			if (index < 0 || index >= _Names.Count) return string.Empty;
			return _Names[index];
		}
		public void setDefaultName(int index, string name) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.setDefaultName {1} - {2} {3}", new object[] { Id, GetType().Name, index, name }));
			if (index < 0 || index >= getItemCount() || string.IsNullOrWhiteSpace(name)) return;
			// A default name applies only where the configured name is blank, and only from the
			// next retrieveAttributes.
			_Defaults[index] = name.Trim();
		}
		public void clearDefaultNames() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListRelays.clearDefaultNames " + GetType().Name + "");
			_Defaults.Clear();
        }
		public int countOn() {
			// Counts relays that are named, reported on and available; a relay with no reported
			// state counts as off.
			return _Indices.Count(index => _States[index] == true && _Available[index]);
		}
		public override void establishAttributes() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.establishAttributes {1} - {2}", new object[] { Id, GetType().Name, getItemCount() }));
			for (int i = 0; i < getItemCount(); ++i) getOwner().Configuration.addString(ioText(i), ioLabel(i), "Name of the relay", string.Empty, false, false);
		}
		public override void retrieveAttributes() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListRelays.retrieveAttributes " + GetType().Name + "");
			_Names.Clear();
			_Indices.Clear();
			var values = new List<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue>();
			for (int index = 0; index < getItemCount(); ++index) {
				// A missing configuration value becomes an empty string, so the slot stays unnamed
				// unless it has a default.
				var name = getOwner().Configuration.getString(ioText(index))?.Trim() ?? string.Empty;
				string defaultName;
				if (name == string.Empty && _Defaults.TryGetValue(index, out defaultName)) name = defaultName;
				// _Names keeps one entry per slot, named or not, so it can always be indexed by
				// relay index.
				_Names.Add(name);
				if (name == string.Empty) continue;
				_Indices.Add(index);
				values.Add(CPLLCIO.CreateAvailableValue(name, name));
			}
			// The list shows only the named relays, packed in order: list position i shows relay
			// _Indices[i].
			_List.setCount(_Indices.Count);
			// The values property is rebuilt from the current names, and the sequence actions name
			// it as their available values.
			removeProperty(prValues);
			addProperty<IEnumerable<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue>>(prValues).Value = values;
			// Re-initializing pushes the new labels and states to the list after the names change.
			initializeUI();
		}
		public override void establishProperties() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListRelays.establishProperties " + GetType().Name + "");
			_List.establishProperties();
			_Selector.establishProperties();
        }
		public override void establishActions() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.establishActions {1} - {2}", new object[] { Id, GetType().Name, Count }));
			_List.establishActions();
			_Selector.establishActions();
			foreach (var command in _Commands) {
				removeAction(caCommand(command));
				// Actions are registered only when at least one relay is named, and each delegate
				// keeps its own loop command.
				if (Count > 0) addSequenceAction(caCommand(command), caName(command), _IOBase, delegate (string itemName) {
					handleAction(command, itemName);
				}, available: prValues);
			}
		}

		private void handlePress(int index) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.handlePress {1} - {2} {3}", new object[] { Id, GetType().Name, index, isActive }));
			// index is a list position; it is mapped to the relay index and remembered for the
			// selector's reply.
			if (!isActive || index < 0 || index >= _Indices.Count) return;
			_LastIndex = _Indices[index];
			_Selector.setTitle(_Names[_LastIndex]);
		}
		private void handlePressed(int index) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.handlePressed {1} - {2} {3}", new object[] { Id, GetType().Name, index, _LastIndex }));
			// Selector choices arrive by position: 0 is Switch On, 1 Switch Off and 2 Cycle Power.
			// Nothing happens if no relay was chosen, since -1 is unnamed.
			if (!isNamed(_LastIndex)) return;
			switch (index) {
				case 0: command(_LastIndex, cmdOn); break;
				case 1: command(_LastIndex, cmdOff); break;
				case 2: command(_LastIndex, cmdCycle); break;
				default: break;
			}
		}
		private void handleAction(string cmd, string itemName) {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListRelays.handleAction " + GetType().Name + " " + cmd + "." + itemName);
			int index = find(itemName);
			if (index >= 0) command(index, cmd);
		}
		public void command(int index, string cmd) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.command {1} - {2} {3} {4}", new object[] { Id, GetType().Name, index, cmd, isActive }));
			// Commands are dropped while the element is inactive, or when the relay is out of
			// range or unnamed.
			if (!isActive || !isNamed(index)) return;
			onCommand?.Invoke(index, cmd);
		}
		public override void establishEvents() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.establishEvents {1} - {2}", new object[] { Id, GetType().Name, Count }));
			for (int i = 0; i < getItemCount(); ++i) {
				removeEvent(createEventOn(i));
				removeEvent(createEventOff(i));
				// Events are removed for every slot, but only named slots get them back.
				if (!isNamed(i)) continue;
				addEvent(createEventOn(i), _Names[i] + " On");
				addEvent(createEventOff(i), _Names[i] + " Off");
			}
		}
		public override string createUI(int indent = 12) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.createUI {1} - {2} {3}", new object[] { Id, GetType().Name, indent, Count }));
			return _List.createUI(indent);
		}
		public string createAlerts(int indent = 6) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.createAlerts {1} - {2}", new object[] { Id, GetType().Name, indent }));
			// The selector alert is left out when no relay is named.
			return Count != 0 ? _Selector.createUI(indent) : string.Empty;
		}
		public override void initializeUI() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListRelays.initializeUI " + GetType().Name + "");
			_List.initializeUI();
			_Selector.initializeUI();
			// refresh takes list positions, so the loop runs over _Indices and not over all slots.
			for (int i = 0; i < _Indices.Count; ++i) refresh(i);
		}
		public void setState(int index, bool on, bool available = true) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListRelays.setState {1} - {2} {3} {4}", new object[] { Id, GetType().Name, index, on, available }));
			if (index < 0 || index >= getItemCount()) return;
			var previous = _States[index];
			_States[index] = on;
			_Available[index] = available;
			// An unnamed relay has no list position, so its state is stored but nothing is
			// redrawn.
			var current = _Indices.IndexOf(index);
			if (current >= 0) refresh(current);
			// Events fire only on a real change after an earlier report, and only while the relay
			// is available and named. For index 0, a report of true followed by false raises
			// "relay001Off".
			if (previous.HasValue && previous.Value != on && available && isNamed(index)) raiseEvent(on ? createEventOn(index) : createEventOff(index));
        }
		void refresh(int index) {
			var relay = _Indices[index];
			// An unavailable relay shows Offline with a warning icon. Otherwise true shows On,
			// false shows Off, and null shows an empty status and icon.
			_List.setItem(index, _Names[relay], _Available[relay] ? (_States[relay].GetValueOrDefault() ? "On" : _States[relay] == false ? "Off" : string.Empty) : "Offline", "Options", _Available[relay] ? (_States[relay].GetValueOrDefault() ? @"btn-switch-on" : _States[relay] == false ? @"btn-switch-off" : string.Empty) : @"img-warning");
		}
		bool isOnAvailable(int index) {
			return _States[index].GetValueOrDefault() && _Available[index];
		}
		#endregion
	}
}
