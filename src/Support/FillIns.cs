/*
 * Loads key/value substitutions from a JSON array at /user/fillins, named after the calling
 * assembly and an optional paired suffix, and serves them by case-insensitive key. FillInEntry is
 * the shape each array element is deserialised into; the FillIns constructor reads the file once,
 * and getParameter looks values up with a fallback.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;

namespace SOLNOTEC.Support {
    public class FillInEntry {
        string _key;
        string _value;

        public FillInEntry() {
        }

        public string key { get { return _key; } set { _key = value; } }
        public string value { get { return _value; } set { _value = value; } }
    }
    public class FillIns {
        Dictionary<string,string> values = new Dictionary<string,string>(
            StringComparer.OrdinalIgnoreCase
        );

        // paired - rebuilt virtual device option - creates unique set of fillins for paired devices
        public FillIns(System.Reflection.Assembly sender, string paired = "") {
            string fillInFile = string.Empty;
            try {
                string SenderName = sender.GetName().Name;
                string pair = string.IsNullOrEmpty(paired) ? string.Empty : $".{paired}";
                // For example, an assembly named Foo with paired "B" reads
                // /user/fillins/Foo.B.json; with no paired value it reads Foo.json.
                fillInFile = $@"/user/fillins/{SenderName}{pair}.json";

                if(!File.Exists(fillInFile)) return;

                List<FillInEntry> fillInEntries = JsonConvert.DeserializeObject<List<FillInEntry>>(File.ReadAllText(fillInFile));
                if(fillInEntries == null) return;
                foreach(FillInEntry entry in fillInEntries) {
                    string key = entry?.key?.Trim();
                    if (string.IsNullOrEmpty(key)) continue;
                    // Keys are trimmed and compared ignoring case, so " Key" and "key" collide.
                    // The later entry wins, with a warning.
                    if (values.ContainsKey(key)) {
                        ErrorLog.Warn($"{fillInFile} duplicate key {key} overwritten.");
                    }
                    values[key] = entry.value?.Trim();
                }
            } catch (Exception ex) {
                // Any read or parse failure empties the table, so every lookup falls back rather
                // than using a partial set.
                values.Clear();
                ErrorLog.Exception($"Error reading {fillInFile}", ex);
            }
        }

        /// <summary>
        /// Returns useInstead for a null key, a missing key, or a stored null value. The key is
        /// trimmed the same way as when the file was loaded.
        /// </summary>
        public string getParameter(string key, string useInstead = "") {
            if (key == null) return useInstead;
            string value;
            if (!values.TryGetValue(key.Trim(), out value) || value == null) return useInstead;
            return value;
        }
    }
}
