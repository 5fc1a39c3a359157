/*
 * Describes the add-on bundles as groups of jar files and manages them in the game's app folder,
 * the folder that holds RalriFen.cfg. DetectInstallDir finds that folder from the remembered gameDir
 * setting or a few likely paths. Install and Remove copy or delete a part's jars, and
 * SyncClasspath then rewrites RalriFen.cfg to list exactly the prefixed jars found on disk. A jar
 * counts only when it is on disk and also named in the cfg, so State shows no change after a copy
 * or delete until SyncClasspath has run. State also compares payload hashes to find outdated
 * parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ElvaBex {
    // A toggleable bundle inside the RalriFen client; each bundle is made of its
    // own jars that can be added or removed.
    internal sealed class ClientPart {
        public string Id, Title, Description;
        /// <summary>
        /// Every jar name starts with JarPrefix, and SyncClasspath relies on that to strip the cfg
        /// lines it added.
        /// </summary>
        public string[] Jars;
    }

    internal static class Client {
        public const string JarPrefix = "RalriFen-DarkGlass-";

        public static readonly ClientPart[] Parts = new ClientPart[] {
            new ClientPart { Id = "hud",      Title = "Dark Glass HUD",
                Description = "Battle UI, Poke Mart, Link Party bar, Encounter Tracker and the glass skin.",
                Jars = new[] { "RalriFen-DarkGlass-Patch.jar" } },
            new ClientPart { Id = "titleart", Title = "Title screen backgrounds",
                Description = "Your custom title and login art, shown every boot.",
                Jars = new[] { "RalriFen-DarkGlass-TitleArt.jar" } },
            new ClientPart { Id = "minimap",  Title = "HD Minimap",
                Description = "High resolution minimap with NPC, trainer and item markers.",
                Jars = new[] { "RalriFen-DarkGlass-Minimap1.jar", "RalriFen-DarkGlass-Minimap2.jar" } }
        };

        /// <summary>
        /// Flattens the jars of each part in Parts order, four names in all, because the minimap
        /// has two.
        /// </summary>
        public static IEnumerable<string> AllJars {
            get { return Parts.SelectMany(p => p.Jars); }
        }

        /// <summary>
        /// Returns the root that was found, not the resolved app folder. A remembered gameDir wins
        /// over the guesses. The guesses are tried in order, the first that resolves is returned,
        /// and null means none did.
        /// </summary>
        public static string DetectInstallDir() {
            string remembered = Settings.Get("gameDir");
            if (ResolveAppDir(remembered) != null) return remembered;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string[] guesses = new[] {
                Path.Combine(local, "RalriFen", "game", "RalriFen"),
                Path.Combine(local, "RalriFen", "game"),
                Path.Combine(local, "RalriFen"),
                Path.Combine(desktop, "RALRIFEN")
            };
            foreach (string g in guesses) if (ResolveAppDir(g) != null) return g;
            return null;
        }

        // Install dir may be the app folder itself, the RalriFen folder, or a
        // root above it; the app folder is wherever RalriFen.cfg lives.
        public static string ResolveAppDir(string root) {
            if (string.IsNullOrWhiteSpace(root)) return null;
            string r = root.Trim();
            // For a root of C:\Games the candidates are C:\Games, C:\Games\app and
            // C:\Games\RalriFen\app, tried in that order.
            string[] cands = new[] { r, Path.Combine(r, "app"), Path.Combine(r, "RalriFen", "app") };
            foreach (string c in cands) {
                if (File.Exists(Path.Combine(c, "RalriFen.cfg"))) return c;
            }
            return null;
        }

        public static string GameRoot(string appDir) {
            // Trailing separators are trimmed first so GetDirectoryName gives the parent of the
            // app folder. For example, ...\RalriFen\app\ becomes ...\RalriFen, not ...\RalriFen\app.
            return Path.GetDirectoryName(appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        public static string FindExe(string appDir) {
            if (appDir == null) return null;
            // The executable sits in the parent of the app folder, not inside it.
            string exe = Path.Combine(GameRoot(appDir), "RalriFen.exe");
            return File.Exists(exe) ? exe : null;
        }

        public static bool IsRunning() {
            try {
                return System.Diagnostics.Process.GetProcessesByName("RalriFen").Length > 0;
            } catch (Exception) {
                // A failed process lookup counts as not running.
                return false;
            }
        }

        /// <summary>
        /// Matches jar names as case-insensitive substrings anywhere in a line, so commented or
        /// differently prefixed lines also count.
        /// </summary>
        static List<string> CfgJars(string appDir) {
            List<string> names = new List<string>();
            foreach (string line in File.ReadAllLines(Path.Combine(appDir, "RalriFen.cfg"), Encoding.UTF8)) {
                foreach (string jar in AllJars)
                    if (line.IndexOf(jar, StringComparison.OrdinalIgnoreCase) >= 0) names.Add(jar);
            }
            return names;
        }

        public static bool IsInstalled(string appDir, ClientPart part) {
            var cfg = CfgJars(appDir);
            return part.Jars.All(j => cfg.Contains(j) && File.Exists(Path.Combine(appDir, j)));
        }

        public static PartState State(string appDir, ClientPart part) {
            var cfg = CfgJars(appDir);
            // Counts jars that are both listed and on disk. For the minimap, 0 of 2 gives
            // NotInstalled, 1 of 2 gives Partial, and 2 of 2 goes on to the hash check.
            int have = part.Jars.Count(j => cfg.Contains(j) && File.Exists(Path.Combine(appDir, j)));
            if (have == 0) return PartState.NotInstalled;
            if (have < part.Jars.Length) return PartState.Partial;
            // Hashes are compared only when the patcher bundles every jar of the part. The first
            // mismatch gives UpdateReady, and a hashing error falls through to Installed.
            if (part.Jars.All(Payload.Has)) {
                try {
                    foreach (string j in part.Jars) {
                        string installed = Path.Combine(appDir, j);
                        if (Payload.Hash(j) != Payload.HashFile(installed)) return PartState.UpdateReady;
                    }
                } catch (Exception) { }
            }
            return PartState.Installed;
        }

        public static bool HasPayload(ClientPart part) {
            return part.Jars.All(Payload.Has);
        }

        public static void Install(string appDir, ClientPart part, Action<string> log) {
            foreach (string jar in part.Jars) {
                long n = Payload.CopyTo(jar, Path.Combine(appDir, jar));
                // The size is whole KB rounded down, so 1,500,000 bytes shows as 1464 KB.
                log("Copied " + jar + " (" + (n / 1024) + " KB).");
            }
        }

        public static void Remove(string appDir, ClientPart part, Action<string> log) {
            foreach (string jar in part.Jars) {
                string installed = Path.Combine(appDir, jar);
                // Jars that are already gone are skipped without a log line.
                if (File.Exists(installed)) {
                    File.Delete(installed);
                    log("Removed " + jar + ".");
                }
            }
        }

        // RalriFen.cfg holds the classpath; keep a pristine copy first so the HUD
        // can always be turned back off (the saved lines are never ours).
        public static void SyncClasspath(string appDir, Action<string> log) {
            string cfg = Path.Combine(appDir, "RalriFen.cfg");
            string bak = Path.Combine(appDir, "RalriFen.cfg.bak");
            string[] all = File.ReadAllLines(cfg, Encoding.UTF8);

            // Every line that mentions the prefix is dropped, so repeated syncs never pile up
            // duplicate entries.
            List<string> kept = all.Where(l => l.IndexOf(JarPrefix, StringComparison.OrdinalIgnoreCase) < 0).ToList();
            // The backup is written only once, from the prefix-free lines, so later syncs never
            // overwrite it.
            if (!File.Exists(bak)) {
                File.WriteAllLines(bak, kept.ToArray(), new UTF8Encoding(false));
                log("Saved the original RalriFen.cfg as RalriFen.cfg.bak.");
            }

            // Each jar present on disk becomes one app.classpath line relative to $APPDIR, in
            // AllJars order. An empty list restores the original classpath.
            var adds = AllJars.Where(j => File.Exists(Path.Combine(appDir, j)))
                              .Select(j => "app.classpath=$APPDIR\\" + j).ToList();

            // New lines go just before the first existing app.classpath line. Without one they go
            // right after an [Application] header, for example at index 3 when the header is at
            // index 2. Without a header they go at the top.
            int cp = kept.FindIndex(l => l.StartsWith("app.classpath=", StringComparison.OrdinalIgnoreCase));
            if (cp < 0) {
                int app = kept.FindIndex(l => l.Trim().Equals("[Application]", StringComparison.OrdinalIgnoreCase));
                cp = (app < 0 ? 0 : app + 1);
            }
            kept.InsertRange(cp, adds);

            File.WriteAllLines(cfg, kept.ToArray(), new UTF8Encoding(false));
            log(adds.Count == 0
                ? "RalriFen.cfg is back to the original classpath."
                : "RalriFen.cfg now loads " + adds.Count + " Dark Glass jar(s).");
        }
    }
}
