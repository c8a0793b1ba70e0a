/*
 * Contract of a thermostat element of an HVAC device. Its owner supplies the heat and cool ranges
 * to establishProperties, wires the setpoint-change callbacks and the console and exception
 * handlers, and drives it through the establish and retrieve calls, createUI with an indent,
 * initializeUI and updateUI.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A thermostat UI element (set points and mode) of an HVAC device.
	/// </summary>
	public interface IThermostat
	{
		int totalIDs { get; }
		Action<string> onConsole { get; set; }
		Action<string, Exception> onException { get; set; }
		Action onHeatSetpointChanged { get; set; }
		Action onCoolSetpointChanged { get; set; }
		Action onAutoSetpointChanged { get; set; }
		string getLabel();
		string getIcon();
		double getDouble();
		long getLong();
		void setMode(string mode, bool trigger = true);
		void updateUI(bool visible = true, bool enabled = true);
		void establishAttributes();
		void retrieveAttributes();
		void establishProperties(SOLNOTECRange heat, SOLNOTECRange cool);
		void establishActions();
		void establishEvents();
		string createUI(int indent);
		void initializeUI();
		void updateDeviceValues();
		void Dispose();
	}
}
