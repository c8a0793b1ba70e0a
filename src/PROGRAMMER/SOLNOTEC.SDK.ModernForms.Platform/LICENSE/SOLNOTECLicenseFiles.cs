namespace SOLNOTEC.License;

using SOLNOTEC.Support;

public static class SOLNOTECLicenseFiles
{
    public static global::System.Action<string> onConsole;

    public static global::System.Action<string, global::System.Exception> onException;

    public static void ensureDirs()
    {
        onConsole?.Invoke(ab.et(-137984328));
        try
        {
            SOLNOTECFile.EnsureDirectory(ab.et(-137984291));
            SOLNOTECFile.EnsureDirectory(ab.et(-137984760));
            SOLNOTECFile.EnsureDirectory(ab.et(-137984736));
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137984328), e);
        }
    }

    public static void clearFolder(string folder)
    {
        onConsole?.Invoke(ab.et(-137984680) + folder);
        try
        {
            string[] names = SOLNOTECFile.List(folder, ab.et(-137984641));
            foreach (string name in names)
            {
                delete(folder, name);
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137984649), e);
        }
    }

    public static string entryName(string sku, string key, string id = "", string version = "")
    {
        onConsole?.Invoke(ab.et(-137984597) + sku + ab.et(-137983262) + id + ab.et(-137983262) + version);
        string keyPart = string.Format(ab.et(-137984564), fileKey(key), '~', sku);
        string idPart = fileId(id);
        string versionPart = fileVersion(version);
        if (versionPart != string.Empty)
        {
            return string.Format(ab.et(-137984548), keyPart, '~', idPart, '~', versionPart);
        }
        if (idPart != string.Empty)
        {
            return string.Format(ab.et(-137984564), keyPart, '~', idPart);
        }
        return keyPart;
    }

    public static string fileVersion(string version)
    {
        onConsole?.Invoke(ab.et(-137984542));
        string result = string.Empty;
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
        onConsole?.Invoke(ab.et(-137985018));
        string result = string.Empty;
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
        onConsole?.Invoke(ab.et(-137984985));
        string result = (key ?? string.Empty).Trim().ToUpper();
        if (result.Length > 64)
        {
            return ab.et(-137984953);
        }
        string source = result;
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
            {
                return ab.et(-137984953);
            }
        }
        return result;
    }

    public static string siteName(string key)
    {
        onConsole?.Invoke(ab.et(-137984939));
        return entryName(ab.et(-137984908), key);
    }

    public static void writeFlag(string folder, string name)
    {
        onConsole?.Invoke(ab.et(-137984867) + folder + ab.et(-137983262) + name);
        write(folder, name);
    }

    private static void write(string folder, string name)
    {
        onConsole?.Invoke(ab.et(-137984834) + folder + ab.et(-137983262) + name);
        try
        {
            if (!SOLNOTECFile.Exists(folder, name))
            {
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137984802), e);
        }
    }

    public static void delete(string folder, string name)
    {
        onConsole?.Invoke(ab.et(-137984769) + folder + ab.et(-137983262) + name);
        try
        {
            SOLNOTECFile.Delete(folder, name);
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137985249), e);
        }
    }

    public static SkuKey parse(string name)
    {
        onConsole?.Invoke(ab.et(-137985220) + name);
        string[] parts = (name ?? string.Empty).Split(new char[1] { '~' });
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
        onConsole?.Invoke(ab.et(-137985187) + folder);
        global::System.Collections.Generic.List<SkuKey> entries = new global::System.Collections.Generic.List<SkuKey>();
        try
        {
            string[] names = SOLNOTECFile.List(folder, ab.et(-137984641));
            foreach (string name in names)
            {
                entries.Add(parse(name));
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137985157), e);
        }
        return entries;
    }

    public static string driverVersion(global::System.Reflection.Assembly assembly)
    {
        onConsole?.Invoke(ab.et(-137985146));
        try
        {
            string suffix = assembly.GetName().Name + ab.et(-137985092);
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
                    global::System.Text.RegularExpressions.Match match = global::System.Text.RegularExpressions.Regex.Match(streamReader.ReadToEnd(), ab.et(-137985080));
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
            onException?.Invoke(ab.et(-137985146), e);
        }
        return string.Empty;
    }

    public static bool isDevelopment()
    {
        onConsole?.Invoke(ab.et(-137985042));
        try
        {
            return SOLNOTECFile.Exists(ab.et(-137985532), ab.et(-137985498));
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137985042), e);
        }
        return false;
    }

    public static bool flagExists(string folder, string sku)
    {
        onConsole?.Invoke(ab.et(-137985467) + folder + ab.et(-137983262) + sku);
        try
        {
            if (SOLNOTECFile.Exists(folder, sku))
            {
                return true;
            }
            if (SOLNOTECFile.Exists(folder, ab.et(-137985415)))
            {
                return true;
            }
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke(ab.et(-137985421), e);
        }
        return false;
    }
}
