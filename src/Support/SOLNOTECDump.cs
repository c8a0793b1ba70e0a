using System;
using System.Globalization;
using System.Text;

/*=============================================================================
  Module    : SOLNOTECDump.cs
  Purpose   : Per-byte hexadecimal debug output - for inspecting byte values
              of strings and byte arrays in console logs.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Console hex listing for moderate log volumes.
    /// </summary>
    public static class SOLNOTECDump
    {
        /// <summary>
        /// Convert the string to bytes then call the byte[] dump method.
        /// </summary>
        /// <param name="lead">Optional text prepended to the hex list.</param>
        /// <param name="data">
        /// Optional SIMPL/.NET string (converted with SOLNOTECCopy.StringToBytes).
        /// </param>
        /// <returns>
        /// Lead concatenated with space-separated hex pairs, or lead alone when
        /// the converted payload has no bytes.
        /// </returns>
        public static string Hex(string lead, string data)
        {
            // Run the overload.
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }

        /// <summary>
        /// Render a lead text followed by the bytes as hex pairs.
        /// </summary>
        /// <param name="lead">
        /// Optional prefix output before listing bytes one at a time in hex, 
        /// separated by a space character like " ", and new lines every 20 
        /// bytes.
        /// </param>
        /// <param name="data">
        /// Optional byte payload (null or empty returns only the lead).
        /// </param>
        /// <returns>Hex lead and bytes to print.</returns>
        public static string Hex(string lead, byte[] data)
        {
            // Null guard.
            if (lead == null) { lead = string.Empty; }
            // With no bytes there are no separators either, and the lead comes back unchanged.
            if (data == null || data.Length == 0) { return lead; }
            // 20 hex columns per line.
            var lines = (data.Length + 20 - 1) / 20;
            // This is only a starting capacity. Each byte needs two digits plus a separator, but
            // each line break adds 24 characters, so the builder may still grow.
            var sb = new StringBuilder(lead.Length + (data.Length * 3) + (lines * 2));
            sb.Append(lead);
            for (var i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    // Every 20th byte starts a new line padded with 22 spaces, so 45 bytes give
                    // lines of 20, 20 and 5. The padding does not depend on the lead length.
                    if (i % 20 == 0) { sb.Append("\r\n                      "); }
                    else { sb.Append(' '); }
                }
                // Always two uppercase digits: 10 prints as "0A".
                sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
