/*
 * Keeps string settings in a dictionary that is read once from settings.ini under the roaming
 * AppData folder and rewritten in full on every Set. Get and Set both call Load first, so
 * whichever runs first fills the cache. Read and write errors are swallowed, and the values in
 * memory stay as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElvaBex {
    // Tiny key=value store so the warning checkbox and the mods folder
    // location are remembered between runs.
    internal static class Settings {
        static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalriFen DarkGlass Patcher");
        static readonly string FilePath = Path.Combine(Dir, "settings.ini");
        static Dictionary<string, string> values;

        public static string Get(string key) {
            Load();
            string v;
            return values.TryGetValue(key, out v) ? v : null;
        }

        public static void Set(string key, string value) {
            Load();
            // A null value is stored as empty text, so Get returns "" for it afterwards, not null.
            values[key] = value ?? "";
            try {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(FilePath,
                    values.Select(kv => kv.Key + "=" + kv.Value).ToArray(),
                    new System.Text.UTF8Encoding(false));
            } catch (Exception) { }
        }

        static void Load() {
            if (values != null) return;
            values = new Dictionary<string, string>();
            try {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath)) {
                    int eq = line.IndexOf('=');
                    // Splits at the first '=', so a value may contain '='. Lines with no '=' or an
                    // empty key (eq is 0) are skipped, and a later duplicate key overwrites an
                    // earlier one.
                    if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            } catch (Exception) { }
        }
    }
}
