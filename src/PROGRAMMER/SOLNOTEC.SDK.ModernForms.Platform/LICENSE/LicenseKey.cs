namespace SOLNOTEC.License;

using System.Reflection;
using SOLNOTEC.Support;

public class LicenseKey : global::System.IDisposable
{
    public global::System.Action<string> onConsole;

    public global::System.Action<string, global::System.Exception> onException;

    public global::System.Action onLicensed;

    public global::System.Action onDebugging;

    public global::System.Action<string> onCommand;

    public global::System.Action onDispose;

    private bool debugging;

    private bool testing;

    private bool licenseIgnored;

    private readonly string dllName;

    private bool licensed = true;

    private readonly object syncRoot = new object();

    private SOLNOTECFileWatcher watcher;

    private SOLNOTECFileFlag testFlag;

    private SOLNOTECTimer graceTimer;

    private bool graceExpired;

    private bool keyValid;

    private bool debugFlag;

    private bool ignored;

    private bool disposed;

    private string licenseKey = string.Empty;

    private string deviceId = string.Empty;

    private string version = string.Empty;

    private string macAddress = string.Empty;

    private string currentEntry = string.Empty;

    public bool isLicensed
    {
        get
        {
            return licensed;
        }
        set
        {
            licensed = value;
        }
    }

    public bool isDebugging
    {
        get
        {
            return debugging;
        }
        set
        {
            debugging = value;
        }
    }

    public bool isTesting
    {
        get
        {
            return testing;
        }
        set
        {
            testing = value;
        }
    }

    public bool noLicense
    {
        get
        {
            return licenseIgnored;
        }
        set
        {
            licenseIgnored = value;
        }
    }

    public LicenseKey(Assembly sender, int graceSeconds = 7200)
    {
        try
        {
            dllName = sender.GetName().Name;
            version = SOLNOTECLicenseFiles.driverVersion(sender);
            macAddress = SOLNOTECLicenseKey.MAC();
            SOLNOTECLicenseFiles.ensureDirs();
            testFlag = new SOLNOTECFileFlag(ab.et(-137985532), dllName + ab.et(-137985716));
            testFlag.onConsole = flagConsole;
            testFlag.onException = flagException;
            testFlag.onChanged = flagChanged;
            testFlag.Start();
            watcher = new SOLNOTECFileWatcher(ab.et(-137985532), ab.et(-137984641), true);
            watcher.onConsole = watcherConsole;
            watcher.onException = watcherException;
            watcher.onEvent = fileEvent;
            watcher.onLost = evaluate;
            watcher.Start();
            graceExpired = graceSeconds <= 0;
            graceTimer = new SOLNOTECTimer(graceElapsed, graceSeconds, false, false);
            evaluate();
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137985704), e);
        }
    }

    public void Dispose()
    {
        onConsole?.Invoke(ab.et(-137985689) + dllName);
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
        }
        try
        {
            onDispose?.Invoke();
            watcher?.Dispose();
            testFlag?.Dispose();
            graceTimer?.Dispose();
            if (!string.IsNullOrEmpty(currentEntry))
            {
                SOLNOTECLicenseFiles.delete(ab.et(-137984291), currentEntry);
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137985663), e);
        }
    }

    public void setID(string id)
    {
        onConsole?.Invoke(ab.et(-137985624) + id + ab.et(-137985616) + dllName);
        lock (syncRoot)
        {
            string fileId = SOLNOTECLicenseFiles.fileId(id);
            if (!(fileId == deviceId))
            {
                deviceId = fileId;
            }
            else
            {
                return;
            }
        }
        evaluate();
    }

    public void Changed(string key)
    {
        onConsole?.Invoke(ab.et(-137985592) + dllName);
        lock (syncRoot)
        {
            licenseKey = key ?? string.Empty;
        }
        evaluate();
    }

    public void ignoreLicense()
    {
        onConsole?.Invoke(ab.et(-137985582) + dllName);
        lock (syncRoot)
        {
            ignored = true;
            noLicense = true;
            graceTimer?.Dispose();
            updateEntry(false, string.Empty);
            setLicensed(true);
        }
    }

    private void updateEntry(bool active, string key)
    {
        onConsole?.Invoke(string.Format(ab.et(-137985550), dllName, active));
        string name = ((!active || disposed) ? string.Empty : SOLNOTECLicenseFiles.entryName(dllName, key, deviceId, version));
        if (name == currentEntry)
        {
            if (name == string.Empty || SOLNOTECFile.Exists(ab.et(-137984291), name))
            {
                return;
            }
        }
        if (!string.IsNullOrEmpty(currentEntry) && currentEntry != name)
        {
            SOLNOTECLicenseFiles.delete(ab.et(-137984291), currentEntry);
        }
        currentEntry = name;
        if (!(name == string.Empty))
        {
            SOLNOTECLicenseFiles.ensureDirs();
            SOLNOTECLicenseFiles.writeFlag(ab.et(-137984291), name);
        }
    }

    private void fileEvent(SOLNOTECFileEvent fileEvent)
    {
        onConsole?.Invoke(string.Format(ab.et(-137986026), fileEvent));
        if (!fileEvent.isDirectory && !(fileEvent.folder != ab.et(-137985973)) && !isEntryName(fileEvent.name) && !isEntryName(fileEvent.oldName))
        {
            return;
        }
        evaluate();
    }

    private bool isEntryName(string name)
    {
        onConsole?.Invoke(ab.et(-137985958) + name);
        return !string.IsNullOrEmpty(name) && SOLNOTECLicenseFiles.parse(name).isEntry;
    }

    private void graceElapsed()
    {
        onConsole?.Invoke(ab.et(-137985948) + dllName);
        lock (syncRoot)
        {
            graceExpired = true;
            if (!ignored && !keyValid && !disposed)
            {
                setLicensed(false);
            }
        }
    }

    private void evaluate()
    {
        onConsole?.Invoke(ab.et(-137985906) + dllName);
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }
            try
            {
                bool flag = SOLNOTECLicenseFiles.flagExists(ab.et(-137984736), dllName);
                if (flag != debugFlag)
                {
                    debugFlag = flag;
                    isDebugging = flag;
                    onDebugging?.Invoke();
                }
                if (ignored)
                {
                    return;
                }
                if (SOLNOTECLicenseFiles.isDevelopment() && SOLNOTECLicenseFiles.flagExists(ab.et(-137984760), dllName))
                {
                    updateEntry(true, string.Empty);
                    setLicensed(false);
                }
                else
                {
                    string validKey = (isKeyValid() ? licenseKey : findSiteKey());
                    updateEntry(true, string.IsNullOrEmpty(validKey) ? licenseKey : validKey);
                    if (string.IsNullOrEmpty(validKey))
                    {
                        setLicensed(keyValid || !graceExpired);
                    }
                    else
                    {
                        setValid();
                    }
                }
            }
            catch (global::System.Exception e)
            {
                onException?.Invoke(ab.et(-137985877), e);
            }
        }
    }

    private bool isKeyValid()
    {
        onConsole?.Invoke(ab.et(-137985867) + dllName);
        if (string.IsNullOrEmpty(licenseKey))
        {
            return false;
        }
        if (string.Equals(SOLNOTECLicenseKey.getKey(dllName, macAddress), licenseKey, global::System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return string.Equals(SOLNOTECLicenseKey.getKey(ab.et(-137984908), macAddress), licenseKey, global::System.StringComparison.OrdinalIgnoreCase);
    }

    private string findSiteKey()
    {
        onConsole?.Invoke(ab.et(-137985837) + dllName);
        string key = SOLNOTECLicenseKey.getKey(ab.et(-137984908), macAddress);
        foreach (SkuKey item in SOLNOTECLicenseFiles.list(ab.et(-137984291)))
        {
            if (item.isEntry && string.Equals(item.sku, ab.et(-137984908), global::System.StringComparison.Ordinal) && string.Equals(item.key, key, global::System.StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }
        return string.Empty;
    }

    private void setValid()
    {
        onConsole?.Invoke(ab.et(-137985795) + dllName);
        keyValid = true;
        graceTimer?.Dispose();
        setLicensed(true);
    }

    private void setLicensed(bool value)
    {
        onConsole?.Invoke(string.Format(ab.et(-137978083), dllName, value));
        if (isLicensed != value)
        {
            isLicensed = value;
            onLicensed?.Invoke();
        }
    }

    private void flagConsole(string message)
    {
        onConsole?.Invoke(message);
    }

    private void flagException(string message, global::System.Exception e)
    {
        onException?.Invoke(message, e);
    }

    private void flagChanged(bool value)
    {
        isTesting = value;
    }

    private void watcherConsole(string message)
    {
        onConsole?.Invoke(message);
    }

    private void watcherException(string message, global::System.Exception e)
    {
        onException?.Invoke(message, e);
    }
}
