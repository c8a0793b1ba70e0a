/*
 * Wraps a button-list device so its list is an interlock list. newList builds that list, and the
 * Current and setMode members forward to it.
 */
using SOLNOTEC.BaseClass;

using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
	{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
		{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = CPLLCSDKExtensionUIButtonList.cMaximum) : base(owner, device, item, number)
			{
			}

		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
			{
			onConsole?.Invoke(string.Format("[CPLLCSDKDeviceListInterlock.newList] Name '{0}' Item '{1}' Number '{2}'", owner.Name, item, number));

			// The list is built with the owner's cover type and 100 as the third argument, which
			// the relay device also passes for its own list.
			return new CPLLCSDKExtensionUIListInterlock(owner, owner.Settings.coverType, 100, item, number);
			}

		/// <summary>
		/// Returns an empty string, not null, when the underlying list is missing or is not an
		/// interlock list.
		/// </summary>
		public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

		/// <summary>
		/// Forwards the mode to the interlock list; it does nothing when the list is not one.
		/// </summary>
		public void setMode(string mode)
			{
			onConsole?.Invoke("[CPLLCSDKDeviceListInterlock.setMode] Name '" + owner.Name + "' Mode: " + mode);

			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
			}
		}
	}
