/*
 * Checks the device model's own rules with no platform around it. Each test builds a bare device,
 * calls its setters, and asserts the values they leave behind: the scale mapping, the fan speed
 * range, the cover and relay move states, and the light category.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	// Device model (SOLNOTEC.BaseClass): the rules the devices rest on.
	public class BaseClassTests
	{
		/// <summary>
		/// toDevice maps level 0 to deviceMin (10) and level 1 to deviceMax (255). fromDevice maps
		/// those two values back to 0 and 1. A raw 0, which lies below deviceMin, also reads as
		/// level 0.
		/// </summary>
		[Fact]
		public void ScaleMapsTheLevelToTheDeviceRangeAndBackAtItsEnds()
		{
			var scale = new SOLNOTECScale { deviceMin = 10, deviceMax = 255 };
			Assert.Equal(10, scale.toDevice(0));
			Assert.Equal(255, scale.toDevice(1));
			Assert.Equal(255, scale.toDevice(1.5));      // out of range: held at the end
			Assert.Equal(0, scale.fromDevice(10));
			Assert.Equal(1, scale.fromDevice(255));
			Assert.Equal(0, scale.fromDevice(0));

			// With min equal to max the span is zero, and fromDevice still returns 0 instead of
			// dividing by that span.
			Assert.Equal(0, new SOLNOTECScale { deviceMin = 5, deviceMax = 5 }.fromDevice(5));   // no span
		}

		/// <summary>
		/// The ModernForms fan gives a speed range whose ends the asserts show as 1 and 6. Stepping
		/// past either end, or setting 9, leaves the value at that end.
		/// </summary>
		[Fact]
		public void FanSpeedStepsStayWithinTheSpeedRange()
		{
			var fan = new ModernFormsFan(new SOLNOTECModernForms());
			fan.speed.value = fan.speed.max;
			fan.incrementFanSpeed();
			Assert.Equal(6, fan.speed.value);
			fan.speed.value = fan.speed.min;
			fan.decrementFanSpeed();
			Assert.Equal(1, fan.speed.value);
			fan.setFanSpeed(9);
			Assert.Equal(6, fan.speed.value);
		}

		[Fact]
		public void OpenCloseStopMovesTheStateAndOnOffFollowsIt()
		{
			// A fresh cover starts unknown. setOn leads to closed and setOff to opened, with isOn
			// following. isMoving is true only while the state is closing, and setStop clears it.
			var cover = new SOLNOTECCoverDevice();
			Assert.Equal(SOLNOTECMoveState.unknown, cover.state);
			cover.setOn();
			Assert.Equal(SOLNOTECMoveState.closed, cover.state);
			Assert.True(cover.isOn);
			cover.setOff();
			Assert.Equal(SOLNOTECMoveState.opened, cover.state);
			Assert.False(cover.isOn);
			cover.state = SOLNOTECMoveState.closing;
			Assert.True(cover.isMoving);
			cover.setStop();
			Assert.Equal(SOLNOTECMoveState.stopped, cover.state);
			Assert.False(cover.isMoving);

			// For a relay, a feedback value of 1 reads as closed and 0 as opened.
			var relay = new SOLNOTECRelayDevice();
			relay.setFb(1);
			Assert.Equal(SOLNOTECMoveState.closed, relay.state);
			relay.setFb(0);
			Assert.Equal(SOLNOTECMoveState.opened, relay.state);
		}

		[Fact]
		public void LightCategoryFollowsItsFlags()
		{
			// The category is taken from the flags together. Colour outranks CCT, and CCT outranks
			// dimmable, so clearing isCCT with colour still set gives colorHSV.
			var light = new SOLNOTECLightDevice();
			Assert.Equal(SOLNOTECLightCat.switched, light.LightCategory);
			light.isDimmable = true;
			Assert.Equal(SOLNOTECLightCat.dimmable, light.LightCategory);
			light.isCCT = true;
			Assert.Equal(SOLNOTECLightCat.dimmableTunable, light.LightCategory);
			light.isColor = true;
			Assert.Equal(SOLNOTECLightCat.colorHSVTunable, light.LightCategory);
			light.isCCT = false;
			Assert.Equal(SOLNOTECLightCat.colorHSV, light.LightCategory);
		}
	}
}
