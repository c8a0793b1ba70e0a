namespace SOLNOTEC.Devices;

public class ModernFormsLight : SOLNOTEC.BaseClass.SOLNOTECLightDevice
{
    private SOLNOTECModernForms ownerDevice;

    private double brightness = 1d;
    public ModernFormsLight(SOLNOTECModernForms owner)
    {
        setOwner(owner);
        ID = owner.MAC + ab.et(-137984130);
        Name = owner.Name + ab.et(-137984115);
        Address = owner.Address;
        Manufacturer = ab.et(-137983723);
        Model = ab.et(-137984104);
        SerialNumber = owner.MAC;
        isDimmable = true;
        IScale.deviceMin = 0d;
        IScale.deviceMax = 100d;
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

    internal void my(MFJSONState state)
    {
        onConsole?.Invoke(ab.et(-137984088) + ID);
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
        return string.Format(ab.et(-137984049), isAvailable, isOn, I);
    }

    public override void setOn()
    {
        onConsole?.Invoke(ab.et(-137984047) + ID);
        isOn = true;
        Owner.kr(new global::System.Collections.Generic.Dictionary<string, object>
        {
            { ab.et(-137984002), true }
        });
    }

    public override void setOff()
    {
        onConsole?.Invoke(ab.et(-137984500) + ID);
        isOn = false;
        Owner.kr(new global::System.Collections.Generic.Dictionary<string, object>
        {
            { ab.et(-137984002), false }
        });
    }

    public void setToggle()
    {
        onConsole?.Invoke(ab.et(-137984468) + ID);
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
        onConsole?.Invoke(string.Format(ab.et(-137984447), ID, I));
        long deviceLevel = IScale.toDevice(I);
        if (deviceLevel <= 0)
        {
            setOff();
        }
        else
        {
            isOn = true;
            Owner.kr(new global::System.Collections.Generic.Dictionary<string, object>
            {
                { ab.et(-137984002), true },
                { ab.et(-137984412), (int)deviceLevel }
            });
        }
    }

    public void setSleepTimer(int seconds)
    {
        onConsole?.Invoke(string.Format(ab.et(-137984374), ID, seconds));
        Owner.kr(true, seconds);
    }
}
