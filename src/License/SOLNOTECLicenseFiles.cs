/*
 * Keeps the helper routines for the license folders: creating them, building and parsing the
 * tilde-separated entry file names, and reading flag files and the driver version. Names are
 * cleaned so only limited character sets reach the file system. Most file operations catch their
 * own exceptions, report them through onException and return an empty or false result rather than
 * throwing.
 */
namespace SOLNOTEC.License;

using SOLNOTEC.Support;

public static class SOLNOTECLicenseFiles
{
    public static global::System.Action<string> onConsole;

    public static global::System.Action<string, global::System.Exception> onException;

    public static void ensureDirs()
    {
        onConsole?.Invoke("Ensuring license folders");
        try
        {
            SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
            SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cForce);
            SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("Ensuring license folders", e);
        }
    }

    public static void clearFolder(string folder)
    {
        onConsole?.Invoke("Clearing folder " + folder);
        try
        {
            // Each delete catches its own failure, so one stuck file does not stop the rest from
            // being removed.
            string[] names = SOLNOTECFile.List(folder, "*");
            foreach (string name in names)
            {
                delete(folder, name);
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("clearFolder failed", e);
        }
    }

    /// <summary>
    /// Builds key~sku, then appends id and version as they exist. Key ab-12, sku X, id dev1 and
    /// version 1.2.3 give AB-12~X~dev1~1.2.3. A version without an id leaves an empty id field:
    /// AB-12~X~~1.2.3.
    /// </summary>
    public static string entryName(string sku, string key, string id = "", string version = "")
    {
        onConsole?.Invoke("Starting entryName for " + sku + " " + id + " " + version);
        string keyPart = string.Format("{0}{1}{2}", fileKey(key), '~', sku);
        string idPart = fileId(id);
        string versionPart = fileVersion(version);
        if (versionPart != string.Empty)
        {
            return string.Format("{0}{1}{2}{3}{4}", keyPart, '~', idPart, '~', versionPart);
        }
        if (idPart != string.Empty)
        {
            return string.Format("{0}{1}{2}", keyPart, '~', idPart);
        }
        return keyPart;
    }

    public static string fileVersion(string version)
    {
        onConsole?.Invoke("Starting fileVersion");
        string result = string.Empty;
        // Keeps only digits and dots, capped at 16 characters, so v1.2.3-beta becomes 1.2.3 and
        // null becomes empty.
        string source = (version ?? string.Empty).Trim();
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (result.Length == 16)
            {
                break;
            }
            if (c == '.' || (c >= '0' && c <= '9'))
            {
                result += c.ToString();
            }
        }
        return result;
    }

    public static string fileId(string id)
    {
        onConsole?.Invoke("Starting fileId");
        string result = string.Empty;
        // Keeps only ASCII letters and digits, capped at 32 characters; other characters are
        // dropped without a gap.
        string source = (id ?? string.Empty).Trim();
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (result.Length == 32)
            {
                break;
            }
            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
            {
                result += c.ToString();
            }
        }
        return result;
    }

    public static string fileKey(string key)
    {
        onConsole?.Invoke("Starting fileKey");
        // Keys are uppercased; anything longer than 64 characters or holding characters other than
        // hex digits and dashes becomes cBadKey. An empty or null key stays empty, which yields an
        // entry such as ~sku.
        string result = (key ?? string.Empty).Trim().ToUpper();
        if (result.Length > 64)
        {
            return SOLNOTECLicensePaths.cBadKey;
        }
        string source = result;
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
            {
                return SOLNOTECLicensePaths.cBadKey;
            }
        }
        return result;
    }

    public static string siteName(string key)
    {
        onConsole?.Invoke("Starting siteName");
        return entryName(SOLNOTECLicensePaths.cSiteSku, key);
    }

    public static void writeFlag(string folder, string name)
    {
        onConsole?.Invoke("Writing flag " + folder + " " + name);
        write(folder, name);
    }

    private static void write(string folder, string name)
    {
        onConsole?.Invoke("Writing file " + folder + " " + name);
        try
        {
            // An existing file is left untouched, so writing a flag twice is harmless and keeps
            // the first file.
            if (!SOLNOTECFile.Exists(folder, name))
            {
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("write failed", e);
        }
    }

    public static void delete(string folder, string name)
    {
        onConsole?.Invoke("Deleting file " + folder + " " + name);
        try
        {
            SOLNOTECFile.Delete(folder, name);
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("delete failed", e);
        }
    }

    public static SkuKey parse(string name)
    {
        onConsole?.Invoke("Parsing entry " + name);
        string[] parts = (name ?? string.Empty).Split(new char[1] { '~' });
        // Only names with two to four tilde-separated parts count as entries: key first, then sku,
        // id and version. Any other name is returned whole as the sku with isEntry false.
        bool isEntry = parts.Length >= 2 && parts.Length <= 4;
        SkuKey result = default(SkuKey);
        result.sku = (isEntry ? parts[1] : (name ?? string.Empty));
        result.key = (isEntry ? parts[0] : string.Empty);
        result.id = ((isEntry && parts.Length >= 3) ? parts[2] : string.Empty);
        result.version = ((isEntry && parts.Length == 4) ? parts[3] : string.Empty);
        result.isEntry = isEntry;
        return result;
    }

    public static global::System.Collections.Generic.List<SkuKey> list(string folder)
    {
        onConsole?.Invoke("Listing folder " + folder);
        global::System.Collections.Generic.List<SkuKey> entries = new global::System.Collections.Generic.List<SkuKey>();
        try
        {
            string[] names = SOLNOTECFile.List(folder, "*");
            foreach (string name in names)
            {
                entries.Add(parse(name));
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("list failed", e);
        }
        return entries;
    }

    public static string driverVersion(global::System.Reflection.Assembly assembly)
    {
        onConsole?.Invoke("Reading driver version");
        try
        {
            // Looks for an embedded resource whose name ends in the assembly name plus .json. It
            // returns the DriverVersion string from the first such resource that has one, and
            // empty if none does or reading fails.
            string suffix = assembly.GetName().Name + ".json";
            string[] manifestResourceNames = assembly.GetManifestResourceNames();
            foreach (string resourceName in manifestResourceNames)
            {
                if (!resourceName.EndsWith(suffix, global::System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                global::System.IO.Stream manifestResourceStream = assembly.GetManifestResourceStream(resourceName);
                try
                {
                    using global::System.IO.StreamReader streamReader = new global::System.IO.StreamReader(manifestResourceStream);
                    global::System.Text.RegularExpressions.Match match = global::System.Text.RegularExpressions.Regex.Match(streamReader.ReadToEnd(), @"""DriverVersion""\s*:\s*""([^""]+)""");
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
                finally
                {
                    if (manifestResourceStream != null)
                    {
                        ((global::System.IDisposable)manifestResourceStream).Dispose();
                    }
                }
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("Reading driver version", e);
        }
        return string.Empty;
    }

    public static bool isDevelopment()
    {
        onConsole?.Invoke("Checking development flag");
        try
        {
            return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("Checking development flag", e);
        }
        return false;
    }

    public static bool flagExists(string folder, string sku)
    {
        onConsole?.Invoke("Checking flag " + folder + " " + sku);
        try
        {
            // A flag applies when the folder holds a file named for this SKU or the shared cAll
            // file.
            if (SOLNOTECFile.Exists(folder, sku))
            {
                return true;
            }
            if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
            {
                return true;
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("flagExists failed", e);
        }
        return false;
    }
}
