/*
 * Static parsers for setting-style text: a trimmed invariant-culture time span, a string with \xHH
 * escapes, and a comma-separated list of numbers and inclusive ranges. Each returns null for null
 * input, and toString also returns null on a malformed escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLNOTEC.Support
{
    #region SOLNOTECString

    public static class SOLNOTECString
    {
        #region API: toTimeSpan

        /// <summary>
        /// Example: " 01:30 " trims and parses to 1 hour 30 minutes; anything TimeSpan.TryParse
        /// rejects yields null instead of throwing.
        /// </summary>
        public static TimeSpan? toTimeSpan(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) 
                return null;

            if (!TimeSpan.TryParse(input.Trim(), CultureInfo.InvariantCulture, out TimeSpan result))
                return null;

            return result;
        }

        #endregion // API: toTimeSpan

        #region API: toString

        /// <summary>
        /// Each backslash, x and two hex digits become one char from 0 to 255, e.g. \x0D becomes a
        /// carriage return; a backslash not followed by x is copied as is. One bad or truncated
        /// escape makes the whole result null, e.g. "ab\x4" fails because index i+3 lies past the
        /// end.
        /// </summary>
        public static string toString(string input)
        {
            if (input == null)
                return null;

            var output = new StringBuilder(input.Length);

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '\\' && i + 1 < input.Length && input[i + 1] == 'x')
                {
                    if (i + 3 >= input.Length)
                        return null; // Incomplete escape sequence

                    int hi = hexValue(input[i + 2]);
                    int lo = hexValue(input[i + 3]);

                    if (hi < 0 || lo < 0)
                        return null; // Invalid hex digit

                    output.Append((char)((hi << 4) | lo));
                    i += 3;
                }
                else
                    output.Append(input[i]); // Any other char passes through
            }

            return output.ToString();
        }

        static int hexValue(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';

            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;

            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;

            return -1;
        }

        #endregion // API: toString

        #region API: toEvents 

        public static List<int> toEvents(string input)
        {
            if (input == null) 
                return null;

            // Format: "?0-845,1-5,20" — leading '?' and whitespace tolerated
            var events = new List<int>();

            // Traced: "?0-3,7" gives 0,1,2,3,7. A token with more than one dash, a bound outside
            // Int16, or a negative number (its leading dash splits off an empty part) is skipped;
            // "5-1" yields nothing, and duplicates are kept.
            foreach (var token in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(token)) continue;

                var range = token.Split('-');

                if (range.Length > 2 ||
                    !Int16.TryParse(range[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lo))
                    continue;

                Int16 hi;

                if (range.Length == 1)
                    hi = lo;
                else
                if (!Int16.TryParse(range[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out hi))
                    continue;

                // event_i is an int, so hi = 32767 ends the loop instead of overflowing.
                for (int event_i = lo; event_i <= hi; event_i++)
                    events.Add(event_i); // Ascending as written; no clamping

            }

            return events;
        }

        #endregion // API: toEvents 
    }

    #endregion // SOLNOTECString
}
