/*
 * Exposes the light of a ModernForms fan as a dimmable light device that holds no connection of
 * its own. State comes from the owning fan through _jsonProcessState, and each command or poll is
 * handed back to the owner, which posts the JSON or polls the fan. Levels pass through IScale
 * against a 0 to 100 device range.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Devices;

public class ModernFormsLight : SOLNOTEC.BaseClass.SOLNOTECLightDevice
{
    private SOLNOTECModernForms ownerDevice;

    private double brightness = 1d;
    public ModernFormsLight(SOLNOTECModernForms owner)
    {
        setOwner(owner);
        ID = owner.MAC + "_Light";
        Name = owner.Name + " Light";
        Address = owner.Address;
        Manufacturer = "ModernForms";
        Model = "Fan Light";
        SerialNumber = owner.MAC;
        isDimmable = true;
        IScale.deviceMin = 0d;
        IScale.deviceMax = 100d;
        hasPolling = true;
        // Starts with the fan's own polling interval; the allowed range is 1 to 300 seconds.
        pollingSeconds = owner.pollingSeconds;
        pollingMin = 1;
        pollingMax = 300;
        isInitialized = true;
    }

    public SOLNOTECModernForms Owner
    {
        get
        {
            return ownerDevice;
        }
    }

    private void setOwner(SOLNOTECModernForms owner)
    {
        ownerDevice = owner;
    }

    internal void _jsonProcessState(MFJSONState state)
    {
        onConsole?.Invoke("Starting _jsonProcessState for " + ID);
        if (state.lightOn.HasValue)
        {
            isOn = state.lightOn.Value;
        }
        if (state.lightBrightness.HasValue)
        {
            brightness = IScale.fromDevice(state.lightBrightness.Value);
        }
        I = isOn ? brightness : 0d;
    }

    public override string ToString()
    {
        return string.Format("Light IsAvailable: {0} IsOn {1} Level: {2}", isAvailable, isOn, I);
    }

    public override void pollingUpdate()
    {
        base.pollingUpdate();
        // The light sends no request of its own; the owner runs the poll.
        Owner._pollNow();
    }

    public override void setOn()
    {
        onConsole?.Invoke("Starting setLightOn for " + ID);
        isOn = true;
        Owner._postJSONState(new Dictionary<string, object>
        {
            { "lightOn", true }
        });
    }

    public override void setOff()
    {
        onConsole?.Invoke("Starting setLightOff for " + ID);
        isOn = false;
        Owner._postJSONState(new Dictionary<string, object>
        {
            { "lightOn", false }
        });
    }

    public void setToggle()
    {
        onConsole?.Invoke("Starting setLightToggle for " + ID);
        if (isOn)
        {
            setOff();
        }
        else
        {
            setOn();
        }
    }

    public override void setI()
    {
        onConsole?.Invoke(string.Format("Starting setI for {0} to {1}", ID, I));
        // A level that converts to 0 or less turns the light off instead of posting brightness 0.
        // Otherwise lightOn and the level go out together, so a dim command also switches the
        // light on.
        long deviceLevel = IScale.toDevice(I);
        if (deviceLevel <= 0)
        {
            setOff();
        }
        else
        {
            isOn = true;
            Owner._postJSONState(new Dictionary<string, object>
            {
                { "lightOn", true },
                { "lightBrightness", (int)deviceLevel }
            });
        }
    }

    public void setSleepTimer(int seconds)
    {
        onConsole?.Invoke(string.Format("Starting setSleepTimer for {0} to {1}", ID, seconds));
        Owner._postJSONTimer(false, seconds);
    }
}
