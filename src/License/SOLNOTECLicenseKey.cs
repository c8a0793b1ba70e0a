/*
 * Reads the controller's MAC and derives the expected license key for a name and MAC. The key is
 * an MD5 hash of the uppercased name and MAC, cut to 28 hex digits and grouped by dashes. Failures
 * are reported and yield an empty string.
 */
namespace SOLNOTEC.License;

public static class SOLNOTECLicenseKey
{
    public static global::System.Action<string> onConsole;

    public static global::System.Action<string, global::System.Exception> onException;

    public static string MAC()
    {
        onConsole?.Invoke("Reading controller MAC");
        try
        {
            // Uppercased so keys derived from it do not depend on how the platform cases hex
            // digits.
            return Crestron.SimplSharp.CrestronEthernetHelper.GetEthernetParameter(Crestron.SimplSharp.CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpper();
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("Reading controller MAC", e);
            return string.Empty;
        }
    }

    public static string getKey(string dll, string mac)
    {
        onConsole?.Invoke("Starting getKey for " + dll);
        try
        {
            return formatKey(hashKey(dll, mac));
        }
        catch (global::System.Exception e)
        {
            onException?.Invoke("getKey failed", e);
        }
        return string.Empty;
    }

    private static string hashKey(string dll, string mac)
    {
        onConsole?.Invoke("Starting hashKey for " + dll);
        // Both parts are uppercased, so the key ignores case in the name and MAC.
        string s = dll.ToUpper() + "::" + mac.ToUpper();
        global::System.Text.Encoder encoder = global::System.Text.Encoding.Unicode.GetEncoder();
        // Encoding.Unicode writes two bytes per character, hence the buffer of twice the string
        // length.
        byte[] bytes = new byte[s.Length * 2];
        encoder.GetBytes(s.ToCharArray(), 0, s.Length, bytes, 0, flush: true);
        using global::System.Security.Cryptography.MD5CryptoServiceProvider md5 = new global::System.Security.Cryptography.MD5CryptoServiceProvider();
        global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
        byte[] hash = md5.ComputeHash(bytes);
        foreach (byte value in hash)
        {
            stringBuilder.Append(value.ToString("X2"));
        }
        return stringBuilder.ToString();
    }

    private static string formatKey(string hash)
    {
        onConsole?.Invoke("Starting formatKey");
        global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
        // Uses the first 28 of the 32 hex digits in seven groups of four. After each group a dash
        // is added unless j has reached 28, giving XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
        for (int i = 0; i < 28; i += 4)
        {
            int j = i;
            for (; j < 4 + i; j++)
            {
                stringBuilder.Append(hash[j]);
            }
            if (j == 28)
            {
                break;
            }
            stringBuilder.Append('-');
        }
        return stringBuilder.ToString();
    }
}
