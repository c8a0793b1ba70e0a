using System;
using System.Text;

/*=============================================================================
  Module    : SOLNOTECCopy.cs
  Purpose   : Byte/string helpers - ASCII SIMPL strings to and from bytes for 
              TCP/UDP SimplCommands and state persistence, and a transform of
			  "\xHH" escapes in command/response strings.
-------------------------------------------------------------------------------
  Strings are copied character for character. Characters above 255 do not fit
  in a byte and are truncated by StringToBytes, so keep the data ASCII.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Conversions between SIMPL/Unicode strings and raw bytes (ASCII intent).
    /// </summary>
    public static class SOLNOTECCopy
    {
        /// <summary>
        /// Allows SIMPL to get a string representation of a byte[] value.
        /// </summary>
        /// <remarks>
        /// Character-for-character copy; each byte becomes one .NET char. No codepage step. Not UTF-8 decode.
        /// </remarks>
        /// <param name="data">
        /// Optional bytes (null returns empty string).
        /// </param>
        /// <returns>
        /// Managed string safe for SIMPL consumption.
        /// </returns>
        public static string BytesToString(byte[] data)
        {
            // Null guard.
            if (data == null)
            {
                return string.Empty;
            }
			// Copy all data.
			var chars = new char[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                // Each byte becomes the char with the same code (0x00 to 0xFF), so StringToBytes
                // gives back exactly these bytes.
                chars[i] = (char)data[i];
            }
            return new string(chars);
        }

        /// <summary>
        /// Allows SIMPL to get a byte[] representation of a string value.
        /// </summary>
        /// <remarks>
        /// Character-for-character cast to bytes; output length equals input string length. No codepage step, keep your data ASCII to prevent errors.
        /// </remarks>
        /// <param name="data">
        /// Optional text (null returns empty array).
        /// </param>
        /// <returns>
        /// Raw byte array for network/storage writes.
        /// </returns>
        public static byte[] StringToBytes(string data)
        {
            // Null guard.
            if (data == null)
            {
                return new byte[0];
            }
			// Copy all data.
			var bytes = new byte[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                // The cast keeps only the low 8 bits, so characters above 255 lose data: U+20AC
                // becomes 0xAC.
                bytes[i] = (byte)data[i];
            }
            return bytes;
        }

        /// <summary>
        /// Convert "\xHH" escape sequences in a string to their characters.
        /// </summary>
        /// <remarks>
        /// Turns sequences of textual characters like "\x0D" into their binary
        /// representation. Sequences that are not valid hex are left as they are.
		/// 
        /// Example transformations:
		///     - "Example.\x0D\x0A" --> Example.\r\n
        ///		- "Everything else" --> Everything else (no change)
        /// </remarks>
        /// <param name="input">
        /// Text containing "\xHH" escape sequences.
        /// </param>
        /// <returns>
        /// The string with the escape sequences replaced.
        /// </returns>
        public static string ToBinaryString(string input)
        {
            // Null guard.
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(input.Length);
            for (var i = 0; i < input.Length; i++)
            {
                // The bound guarantees that two characters follow "\x". The escape "\x0D" at the
                // very end has i + 3 == Length - 1 and still converts. A shorter tail like "\x0"
                // is copied unchanged.
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    var hi = hexValue(input[i + 2]);
                    var lo = hexValue(input[i + 3]);
                    if (hi >= 0 && lo >= 0)
                    {
                        // For example, "\x41" gives hi 4 and lo 1, so (4 << 4) | 1 = 65, which is
                        // 'A'. The result is always 0 to 255.
                        sb.Append((char)((hi << 4) | lo));
                        // Together with the loop increment, this consumes all four characters of
                        // the escape.
                        i += 3;
                        continue;
                    }
                }
                // An invalid escape copies only the backslash here, and scanning resumes at the
                // 'x', so "\xZG" stays literal. The output is never re-scanned: "\x5Cx41" yields
                // the text "\x41".
                sb.Append(input[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Value of a hexadecimal digit.
        /// </summary>
        /// <param name="c">
        /// Character: The digit to convert.
        /// </param>
        /// <returns>The digit's value, or -1 when it is not a hex digit.</returns>
        private static int hexValue(char c)
        {
            // Both upper and lower case hex digits are accepted.
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
