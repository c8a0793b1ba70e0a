/*
 * Decides whether one driver assembly is licensed and raises onLicensed whenever that answer
 * changes. A file watcher on the license root, a test flag file and a one-shot grace timer all
 * feed evaluate or graceElapsed. Those two, together with setID, Changed and ignoreLicense, share
 * state under syncRoot. Each evaluation also publishes an entry file in the extensions folder
 * naming this driver's key, id and version. Dispose stops the watchers and timer and removes that
 * entry.
 */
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

    /// <summary>
    /// Starts true, so the driver counts as licensed until an evaluation or the grace timer says
    /// otherwise.
    /// </summary>
    private bool licensed = true;

    private readonly object syncRoot = new object();

    private SOLNOTECFileWatcher watcher;

    private SOLNOTECFileFlag testFlag;

    private SOLNOTECTimer graceTimer;

    private bool graceExpired;

    /// <summary>
    /// Only ever set to true in this class, so once a key has validated, a later bad key or grace
    /// expiry no longer revokes the license.
    /// </summary>
    private bool keyValid;

    private bool debugFlag;

    private bool ignored;

    private bool disposed;

    private string licenseKey = string.Empty;

    private string deviceId = string.Empty;

    private string version = string.Empty;

    private string macAddress = string.Empty;

    /// <summary>
    /// Name of the entry file this instance last wrote in the extensions folder, or empty;
    /// updateEntry uses it to delete the stale file when the name changes.
    /// </summary>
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

    /// <summary>
    /// Any failure during setup is reported through onException and leaves the object partly built.
    /// Callbacks assigned after construction miss messages raised here.
    /// </summary>
    public LicenseKey(Assembly sender, int graceSeconds = 7200)
    {
        try
        {
            dllName = sender.GetName().Name;
            version = SOLNOTECLicenseFiles.driverVersion(sender);
            macAddress = SOLNOTECLicenseKey.MAC();
            SOLNOTECLicenseFiles.ensureDirs();
            testFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cRoot, dllName + "_TEST");
            testFlag.onConsole = flagConsole;
            testFlag.onException = flagException;
            testFlag.onChanged = flagChanged;
            testFlag.Start();
            watcher = new SOLNOTECFileWatcher(SOLNOTECLicensePaths.cRoot, "*", true);
            watcher.onConsole = watcherConsole;
            watcher.onException = watcherException;
            watcher.onEvent = fileEvent;
            // A lost watcher triggers a full re-evaluation, because file events may have been
            // missed.
            watcher.onLost = evaluate;
            watcher.Start();
            // A grace period of zero or less counts as already expired, so without a valid key the
            // first evaluate reports unlicensed.
            graceExpired = graceSeconds <= 0;
            graceTimer = new SOLNOTECTimer(graceElapsed, graceSeconds, false, false);
            evaluate();
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("LicenseKey failed", e);
        }
    }

    public void Dispose()
    {
        onConsole?.Invoke("Disposing license for " + dllName);
        // The disposed check and set happen under the lock so only the first Dispose call tears
        // down; evaluate and graceElapsed also check this flag.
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
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cExtensions, currentEntry);
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("Dispose failed", e);
        }
    }

    public void setID(string id)
    {
        onConsole?.Invoke("Setting license ID " + id + "/" + dllName);
        lock (syncRoot)
        {
            // The id is reduced to its file-safe form before comparing, so two ids that normalize
            // alike do not trigger a new evaluation.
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
        onConsole?.Invoke("License key changed for " + dllName);
        lock (syncRoot)
        {
            licenseKey = key ?? string.Empty;
        }
        evaluate();
    }

    public void ignoreLicense()
    {
        onConsole?.Invoke("Ignoring license for " + dllName);
        lock (syncRoot)
        {
            // Ignoring is permanent: the grace timer is dropped, the entry file is removed through
            // an inactive update, and evaluate later returns right after its debug check.
            ignored = true;
            noLicense = true;
            graceTimer?.Dispose();
            updateEntry(false, string.Empty);
            setLicensed(true);
        }
    }

    private void updateEntry(bool active, string key)
    {
        onConsole?.Invoke(string.Format("Updating entry for {0}: {1}", dllName, active));
        // Inactive or disposed instances aim for an empty name, which removes the current entry
        // and writes none.
        string name = ((!active || disposed) ? string.Empty : SOLNOTECLicenseFiles.entryName(dllName, key, deviceId, version));
        if (name == currentEntry)
        {
            // An unchanged name is skipped only if its file still exists, so an entry deleted from
            // outside is written again.
            if (name == string.Empty || SOLNOTECFile.Exists(SOLNOTECLicensePaths.cExtensions, name))
            {
                return;
            }
        }
        if (!string.IsNullOrEmpty(currentEntry) && currentEntry != name)
        {
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cExtensions, currentEntry);
        }
        currentEntry = name;
        if (!(name == string.Empty))
        {
            SOLNOTECLicenseFiles.ensureDirs();
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, name);
        }
    }

    private void fileEvent(SOLNOTECFileEvent fileEvent)
    {
        onConsole?.Invoke(string.Format("File event {0}", fileEvent));
        // Inside the extensions folder, file events whose old and new names are not entry names
        // are ignored. Directory events, events elsewhere under the root, and entry changes all
        // re-evaluate.
        if (!fileEvent.isDirectory && !(fileEvent.folder != "extensions") && !isEntryName(fileEvent.name) && !isEntryName(fileEvent.oldName))
        {
            return;
        }
        evaluate();
    }

    private bool isEntryName(string name)
    {
        onConsole?.Invoke("Checking entry name " + name);
        return !string.IsNullOrEmpty(name) && SOLNOTECLicenseFiles.parse(name).isEntry;
    }

    private void graceElapsed()
    {
        onConsole?.Invoke("Grace time elapsed for " + dllName);
        lock (syncRoot)
        {
            graceExpired = true;
            // Expiry revokes the license only if no key has ever validated and the license is
            // neither ignored nor disposed.
            if (!ignored && !keyValid && !disposed)
            {
                setLicensed(false);
            }
        }
    }

    private void evaluate()
    {
        onConsole?.Invoke("Evaluating license for " + dllName);
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }
            try
            {
                // The debug state follows the debug flag file on every evaluation, and onDebugging
                // fires only on a change.
                bool flag = SOLNOTECLicenseFiles.flagExists(SOLNOTECLicensePaths.cDebug, dllName);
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
                // In development mode a force flag makes the driver unlicensed regardless of key,
                // still publishing an entry with an empty key.
                if (SOLNOTECLicenseFiles.isDevelopment() && SOLNOTECLicenseFiles.flagExists(SOLNOTECLicensePaths.cForce, dllName))
                {
                    updateEntry(true, string.Empty);
                    setLicensed(false);
                }
                else
                {
                    // Prefers the driver's own key and falls back to a site key already published
                    // by another entry. With neither, the raw key is published anyway, and the
                    // license holds only while earlier validation or the grace period allows it.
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
                onException?.Invoke("evaluate failed", e);
            }
        }
    }

    private bool isKeyValid()
    {
        onConsole?.Invoke("Checking key for " + dllName);
        if (string.IsNullOrEmpty(licenseKey))
        {
            return false;
        }
        // Accepts the key made for this assembly name or the key made for the site SKU, both tied
        // to this controller's MAC and compared ignoring case.
        if (string.Equals(SOLNOTECLicenseKey.getKey(dllName, macAddress), licenseKey, global::System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return string.Equals(SOLNOTECLicenseKey.getKey(SOLNOTECLicensePaths.cSiteSku, macAddress), licenseKey, global::System.StringComparison.OrdinalIgnoreCase);
    }

    private string findSiteKey()
    {
        onConsole?.Invoke("Finding site key for " + dllName);
        // Returns the site key only when some entry file already lists the site SKU with exactly
        // this controller's site key, so a site licence applied for one driver carries over to
        // others.
        string key = SOLNOTECLicenseKey.getKey(SOLNOTECLicensePaths.cSiteSku, macAddress);
        foreach (SkuKey item in SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions))
        {
            if (item.isEntry && string.Equals(item.sku, SOLNOTECLicensePaths.cSiteSku, global::System.StringComparison.Ordinal) && string.Equals(item.key, key, global::System.StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }
        return string.Empty;
    }

    private void setValid()
    {
        onConsole?.Invoke("License key valid for " + dllName);
        keyValid = true;
        graceTimer?.Dispose();
        setLicensed(true);
    }

    private void setLicensed(bool value)
    {
        onConsole?.Invoke(string.Format("License state for {0}: {1}", dllName, value));
        // onLicensed fires only on a real change, so repeated evaluations with the same result
        // stay silent.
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
