/*
 * Connects a ModernForms fan over HTTP and keeps its state current. Link stores the trimmed
 * address, builds the HTTP client, runs _initialize and asks /mf for device info. It then creates
 * the fan child device and, if there is a light, the light child device. After that it applies a
 * first state query, announces the devices through onAdd and starts polling. Each poll, like every
 * call to _postJSONState, sends the same state query and feeds a non-null reply into
 * _jsonProcessState.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	public partial class SOLNOTECModernForms
	{
		#region Link
		public bool Link(string address)
		{
			onConsole?.Invoke("Starting Link for " + address);
			try
			{
				// A null address throws at Trim; the catch passes it to onException and Link
				// returns false.
				_addressSet(address.Trim());
				_http = new SOLNOTECHttp(false) { onConsole = onConsole, onException = onException };
				_http.Link($"http://{Address}/mf", 5);
				if (!_initialize()) return false;

				MFJSONInfo info = _http.postJSON<MFJSONInfo>("/mf", new Dictionary<string, object> { { "method", 1 } }, 1);
				if (_http.Response?.StatusCode != HttpStatusCode.OK || info == null) return false;

				// The MAC falls back from info.mac to info.clientId to the address. For example,
				// an empty mac with a null clientId gives the address.
				_macSet(!string.IsNullOrEmpty(info.mac) ? info.mac : (info.clientId ?? Address));
				_nameSet(string.IsNullOrEmpty(info.deviceName) ? $"ModernForms {MAC}" : info.deviceName);
				_firmwareRevSet(info.firmwareVersion);
				_hasLightSet(!string.IsNullOrEmpty(info.lightType));

				// The relative timer keys (fanTimer/lightTimer) are only reported by fans that take them
				MFJSONState state = _postJSONState<MFJSONState>(_stateQuery());
				_hasWindSet(state?.wind != null);
				_hasRelativeTimersSet(state?.fanTimer != null);

				_fanSet(new ModernFormsFan(this) { onConsole = onConsole });
				// Light stays null when lightType is empty, and then onAdd announces only the fan.
				if (hasLight) _lightSet(new ModernFormsLight(this) { onConsole = onConsole });
				if (state != null) _jsonProcessState(state);

				onAdd?.Invoke(Fan);
				if (Light != null) onAdd?.Invoke(Light);

				_polling = new SOLNOTECPolling { onConsole = onConsole, onException = onException, onTimedout = _poll };
				_polling.Start(pollingSeconds);
				return true;
			}
			catch (Exception exception) { onException?.Invoke("Link", exception); }
			return false;
		}

		internal void _postJSONState(Dictionary<string, object> doc)
		{
			MFJSONState state = _postJSONState<MFJSONState>(doc);
			if (state != null) _jsonProcessState(state);
		}

		private void _poll()
		{
			onConsole?.Invoke($"Polling state for {Address}");
			_postJSONState(_stateQuery());
		}

		internal void _pollNow() => _polling?.PollNow();

		private static Dictionary<string, object> _stateQuery() => new Dictionary<string, object> { { "queryDynamicShadowData", 1 } };
		#endregion
	}
}
