/*
 * Finds patch packages in configured folders and embedded resources, then installs and undoes them
 * against the game's baked content folder. Scan collects manifests and keeps the first package
 * seen for each backup dir, so the order of roots decides which copy wins. Install extracts each
 * listed file from the package's zips into baked, copying an existing original into the backup dir
 * before its first overwrite and recording newly created paths in added.txt; an index patch is
 * merged into the live index.json instead of replacing it. UninstallPackage deletes the recorded
 * additions, copies every backed-up file back and removes the backup dir. Packages flagged
 * Download are handed to MovingBattlers instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaBex
{
    // Discovery, verification and (un)installation of patch packages.
    //
    // A package is a backup dir name plus a list of game-relative paths (inside the game's content root).
    // Originals are saved under <gameRoot>/<backupDir>/... the first time anything writes them; new paths go in
    // <backupDir>/added.txt so undo deletes them. Because every package has a distinct backup dir and files that
    // are only added get recorded, packages compose, and each one's undo only touches what it recorded.
    internal static class Mods
    {
        /// <summary>
        /// Sentinel compared by value in Scan; passing it as a root selects the embedded resources
        /// rather than a directory on disk.
        /// </summary>
        public const string BuiltInRoot = "<built in>";

        public static bool HasBuiltIn()
        {
            // True when any embedded resource name starts with "mods/", whether or not it is a
            // manifest.
            return Assembly.GetExecutingAssembly().GetManifestResourceNames().Any(n => n.StartsWith("mods/", StringComparison.Ordinal));
        }

        // Every directory the Package list scans, in order. BuiltInRoot yields the embedded packages.
        public static IEnumerable<string> DefaultRoots()
        {
            string custom = Settings.Get("modsDir");
            // A non-empty "modsDir" setting comes first, so its packages win over duplicates found
            // in the later roots.
            if (!string.IsNullOrEmpty(custom)) yield return custom;
            yield return BuiltInRoot;
            yield return Path.Combine(Payload.ExeDir, "mods");
            // Fixed fallback root on the desktop; like any root, it is skipped by Scan when it
            // does not exist.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalriFen 0.2.222 UI Source", "MODS", "converted");
        }

        // Packages in the given directories, deduped by backup dir, ordered by name.
        public static List<ModPackage> Scan(IEnumerable<string> roots, Action<string> warn)
        {
            // Keyed by BackupDir, ignoring case; the first package seen for a key is kept, so root
            // order sets precedence.
            var found = new Dictionary<string, ModPackage>(StringComparer.OrdinalIgnoreCase);
            // Full manifest paths already read, so a folder reached through two overlapping roots
            // is loaded only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                if (root == BuiltInRoot)
                {
                    foreach (string res in Assembly.GetExecutingAssembly().GetManifestResourceNames()
                                .Where(n => n.StartsWith("mods/", StringComparison.Ordinal) && n.EndsWith("-manifest.json", StringComparison.Ordinal)))
                    {
                        try
                        {
                            ModPackage p = ModPackage.LoadEmbedded(res);
                            // Embedded packages get the same rules as disk ones: no zips means not
                            // a patch, and an existing backup dir key is not replaced.
                            if (p.Zips.Length > 0 && !found.ContainsKey(p.BackupDir)) found[p.BackupDir] = p;
                        }
                        catch (Exception ex) { if (warn != null) warn("Skipped built-in " + res + ": " + ex.Message); }
                    }
                    // The moving battlers have no manifest of their own; they come as an in-memory package.
                    if (!found.ContainsKey("baked.before-moving-battlers")) found["baked.before-moving-battlers"] = MovingBattlers.Package();
                    continue;
                }
                // Missing or empty roots are skipped silently, unlike unreadable manifests, which
                // are reported through warn.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                var dirs = new List<string> { root };
                // Searches the root and two levels below it, so root/a/b/x-manifest.json is found
                // but nothing deeper; a failure while listing subfolders is swallowed and the
                // folders collected so far are still scanned.
                try { foreach (string d in Directory.GetDirectories(root)) { dirs.Add(d); dirs.AddRange(Directory.GetDirectories(d)); } } catch (Exception) { }
                foreach (string d in dirs)
                {
                    string[] files;
                    // A folder whose files cannot be listed is skipped.
                    try { files = Directory.GetFiles(d, "*-manifest.json"); } catch (Exception) { continue; }
                    foreach (string mf in files)
                    {
                        if (!seen.Add(Path.GetFullPath(mf))) continue;
                        try
                        {
                            ModPackage p = Load(mf);
                            if (p.Zips.Length == 0) continue;   // not one of our patches
                            if (!found.ContainsKey(p.BackupDir)) found[p.BackupDir] = p;
                        }
                        catch (Exception ex) { if (warn != null) warn("Skipped " + mf + ": " + ex.Message); }
                    }
                }
            }
            // Results are sorted by DisplayName; the dictionary's own order is not used.
            return found.Values.OrderBy(p => p.DisplayName).ToList();
        }

        static ModPackage Load(string mf) { return ModPackage.Load(mf); }

        /// <summary>
        /// Every game-relative path in a package resolves inside this folder.
        /// </summary>
        public static string Baked(string gameRoot) { return Path.Combine(gameRoot, "baked"); }
        public static string LegacyHdBackup(string gameRoot) { return Path.Combine(Baked(gameRoot), "ui", "icons", "item.before-hd"); }

        public static bool IsInstalled(string gameRoot, ModPackage p)
        {
            return Directory.Exists(Path.Combine(gameRoot, p.BackupDir))
                || (p.IsHdItems && Directory.Exists(LegacyHdBackup(gameRoot)));   // old installs kept HD Items' backup inside the game dir
        }

        // HD Items' backup folder from before Undo learned the per-package names.
        public static bool IsLegacy(string gameRoot, ModPackage p)
        {
            // Legacy only while the old folder exists and the new backup dir does not; once
            // adoption creates the new one, this returns false.
            return p.IsHdItems && Directory.Exists(LegacyHdBackup(gameRoot)) && !Directory.Exists(Path.Combine(gameRoot, p.BackupDir));
        }

        static string Rel(string rel)
        {
            // Manifest paths use forward slashes, so "ui/icons/item/a.png" becomes
            // "ui\icons\item\a.png" on Windows.
            return rel.Replace('/', Path.DirectorySeparatorChar);
        }

        // The package's backup folder under the game root; the manifest's name must not lead out of it.
        static string BackupPath(string gameRoot, ModPackage p)
        {
            string bak = Path.Combine(gameRoot, p.BackupDir ?? "");
            // baseDir ends with a separator so a sibling passes no prefix test: with gameRoot
            // C:\g, a BackupDir of "..\gx" resolves to C:\gx, which does not start with "C:\g\"
            // and throws. A rooted BackupDir makes Path.Combine return it unchanged and is caught
            // the same way.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(gameRoot) ? "." : gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (string.IsNullOrEmpty(p.BackupDir) || !Path.GetFullPath(bak).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(p.DisplayName + ": backup folder '" + p.BackupDir + "' is not inside the game folder. Nothing was changed.");
            return bak;
        }

        static string Sha256(string path)
        {
            // Lowercase hex without dashes, the form compared against IndexSha.
            using (SHA256 h = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        internal static List<string> ReadAdded(string bak)
        {
            string f = Path.Combine(bak, "added.txt");
            // Blank lines are dropped; a missing file means nothing has been recorded yet.
            return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        // HD Items from before Undo learned names wrote <game>/baked/ui/icons/item.before-hd instead of
        // <game>/<backupDir>/ui/icons/item. Folding that layout into the current one (all originals back into the
        // item dir, .new icons listed in added.txt) lets the ordinary package undo handle it afterwards.
        static void AdoptLegacyHd(string gameRoot, ModPackage p, Action<string> log)
        {
            string legacy = LegacyHdBackup(gameRoot);
            if (!Directory.Exists(legacy)) return;
            string bak = BackupPath(gameRoot, p);
            string itemDir = Path.Combine(bak, "ui", "icons", "item");
            Directory.CreateDirectory(itemDir);
            // Starting from the existing list keeps entries written by a current-layout install
            // and avoids duplicates.
            var added = ReadAdded(bak);
            int pngs = 0, news = 0;
            foreach (string f in Directory.GetFiles(legacy, "*.png"))
            {
                string dest = Path.Combine(itemDir, Path.GetFileName(f));
                string key = "ui/icons/item/" + Path.GetFileName(f);
                // Copied only when the icon has neither a backed-up original nor an added record,
                // so existing backups are never overwritten.
                if (!File.Exists(dest) && !added.Contains(key)) { File.Copy(f, dest); pngs++; }
            }
            foreach (string f in Directory.GetFiles(legacy, "*.new"))
            {
                // A ".new" marker names an icon the old install added, so "foo.new" records
                // "ui/icons/item/foo.png" as added and undo deletes it rather than restoring it.
                string key = "ui/icons/item/" + Path.GetFileNameWithoutExtension(f) + ".png";
                if (!File.Exists(Path.Combine(itemDir, Path.GetFileNameWithoutExtension(f) + ".png")) && !added.Contains(key)) { added.Add(key); news++; }
            }
            File.WriteAllLines(Path.Combine(bak, "added.txt"), added.ToArray());
            // Deleted only after added.txt is written, so the old folder disappears only once its
            // contents live in the backup dir.
            Directory.Delete(legacy, true);
            log("Took over the old HD Items backup (" + pngs + " original icons, " + news + " added) so it can be undone from here.");
        }

        public static void Install(string gameRoot, ModPackage p, Action<string> log, Action<int> progress)
        {
            if (p.Download) { MovingBattlers.Install(gameRoot, log, progress); return; }
            string bakedDir = Baked(gameRoot);
            string bak = BackupPath(gameRoot, p);
            string indexFile = Path.Combine(bakedDir, "ui", "battle", "species", "index.json");
            // Checked before anything is written; without the species index the folder is not
            // treated as game data.
            if (!File.Exists(indexFile)) throw new InvalidOperationException("RalriFen game data not found at " + bakedDir);

            string newIndexJson = null;
            if (p.IndexPatch != null)
            {
                // The merge is computed before any file changes, so a version mismatch thrown
                // there leaves the game untouched.
                newIndexJson = MergeIndex(p, File.ReadAllText(indexFile, Encoding.UTF8), log);
            }
            else if (!string.IsNullOrEmpty(p.IndexSha))
            {
                // Packages without 'indexPatch' need the exact index they were made against (or an earlier install of it).
                string sOrig = Path.Combine(bak, "ui", "battle", "species", "index.json");
                // A backup of the index that matches IndexSha means an earlier install of this
                // package already replaced it, so the changed live index is accepted.
                bool indexDone = File.Exists(sOrig) && Sha256(sOrig) == p.IndexSha;
                if (Sha256(indexFile) != p.IndexSha && !indexDone)
                    throw new InvalidOperationException(p.DisplayName + ": the game's battle sprite index changed since this package was made (the launcher probably updated the game). Nothing was changed. Convert the .mod again for this game version.");
            }

            // Adopt an old HD Items backup so it gets undone from here, like any other package.
            if (p.IsHdItems) AdoptLegacyHd(gameRoot, p, log);

            Directory.CreateDirectory(bak);
            List<string> added = ReadAdded(bak);
            // Lookup set for the zip scan, ignoring case like the entry map.
            var want = new HashSet<string>(p.Files, StringComparer.OrdinalIgnoreCase);
            var zips = new List<ZipArchive>();
            int files = 0, saved = 0;
            try
            {
                var map = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                // A later zip overrides an earlier one for the same entry name. Every archive
                // stays open until the finally block, because entries are extracted from them
                // afterwards.
                foreach (string dep in p.Zips) { ZipArchive a = p.OpenZip(dep); zips.Add(a); foreach (var e in a.Entries) if (want.Contains(e.FullName)) map[e.FullName] = e; }
                int i = 0;
                foreach (string rel in p.Files)
                {
                    // Progress is reported every 50 files; for example, file 150 of 600 reports
                    // 25.
                    i++; if (i % 50 == 0) progress(i * 100 / p.Files.Count);
                    // When the index was merged, the zip's copy is skipped and the merged text is
                    // written after the loop.
                    if (newIndexJson != null && string.Equals(rel, "ui/battle/species/index.json", StringComparison.OrdinalIgnoreCase)) continue;
                    ZipArchiveEntry e;
                    // Listed paths that no zip contains, or that contain ".." or are rooted, are
                    // skipped without error.
                    if (!map.TryGetValue(rel, out e) || rel.Contains("..") || Path.IsPathRooted(rel)) continue;
                    string dest = Path.Combine(bakedDir, Rel(rel));
                    string sav = Path.Combine(bak, Rel(rel));
                    if (File.Exists(dest))
                    {
                        // The original is saved only on the first write: an existing backup, or a
                        // path this package added itself, means the current file is not an
                        // original, so reinstalling keeps the true original.
                        if (!File.Exists(sav) && !added.Contains(rel)) { Directory.CreateDirectory(Path.GetDirectoryName(sav)); File.Copy(dest, sav); saved++; }
                    }
                    else if (!added.Contains(rel)) added.Add(rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    e.ExtractToFile(dest, true);
                    files++;
                }
            }
            finally { foreach (ZipArchive a in zips) a.Dispose(); File.WriteAllLines(Path.Combine(bak, "added.txt"), added.ToArray()); }

            if (newIndexJson != null)
            {
                string sav = Path.Combine(bak, Rel("ui/battle/species/index.json"));
                // The original index is saved once, like any other overwritten file.
                if (!File.Exists(sav)) { Directory.CreateDirectory(Path.GetDirectoryName(sav)); File.Copy(indexFile, sav); saved++; }
                // Written without a byte order mark.
                File.WriteAllText(indexFile, newIndexJson, new UTF8Encoding(false));
                files++;
            }
            progress(100);
            log(p.DisplayName + ": installed " + files + " files, " + saved + " originals backed up to " + p.BackupDir + ".");
        }

        // Adds an 'indexPatch' package to the game's generated species index. Returns the new file's text.
        //
        // 'sprites'/'femaleSprites' set fields on the game's existing entries ('ifMissing' fields are only set
        // when the game's entry has no value for them), and 'shinyAuraMod' replaces the root's shiny aura setting.
        static string MergeIndex(ModPackage p, string currentJson, Action<string> log)
        {
            // Limits are raised so the whole species index can be read and written back.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
            var root = js.Deserialize<Dictionary<string, object>>(currentJson);
            var patch = js.Deserialize<Dictionary<string, object>>(p.ReadText(p.IndexPatch));
            var ifMissing = new HashSet<string>(StringComparer.Ordinal);
            object im;
            if (patch.TryGetValue("ifMissing", out im) && im is System.Collections.IEnumerable)
                foreach (object s in (System.Collections.IEnumerable)im) ifMissing.Add(Convert.ToString(s));

            int added = 0, total = 0;
            string[] groups = new[] { "sprites", "femaleSprites" };
            foreach (string group in groups)
            {
                object gs;
                if (!patch.TryGetValue(group, out gs)) continue;
                var sprites = gs as Dictionary<string, object>;
                if (sprites == null) continue;
                total += sprites.Count;
                object rs;
                // A group missing from the game's index is skipped, but its species still count
                // toward total and lower the match ratio.
                var dst = root.TryGetValue(group, out rs) ? rs as Dictionary<string, object> : null;
                if (dst == null) continue;
                foreach (var kv in sprites)
                {
                    object r;
                    var entry = dst.TryGetValue(kv.Key, out r) ? r as Dictionary<string, object> : null;
                    var fields = kv.Value as Dictionary<string, object>;
                    // A species the game's index does not have is not counted as added.
                    if (entry == null || fields == null) continue;
                    if (fields.ContainsKey("file")) fields = new Dictionary<string, object> { { "shinyAnim", kv.Value } };   // a bare entry is the shiny animation itself
                    foreach (var f in fields)
                    {
                        // For an ifMissing field, an existing non-null value is kept; a missing or
                        // null one is set.
                        if (ifMissing.Contains(f.Key) && entry.ContainsKey(f.Key) && entry[f.Key] != null) continue;
                        entry[f.Key] = f.Value;
                    }
                    added++;
                }
            }
            // Needs at least 90% matches: 85 of 100 gives 850 < 900 and throws, while 90 of 100
            // passes. A patch with no sprite entries also throws.
            if (total == 0 || added * 10 < total * 9)
                throw new InvalidOperationException(p.DisplayName + ": only " + added + " of " + total + " species in this game's sprite index match the mod, so this looks like a different game version. Nothing was changed. Convert the .mod again for this version.");
            if (patch.ContainsKey("shinyAuraMod") && patch["shinyAuraMod"] != null)
            {
                root["shinyAuraMod"] = patch["shinyAuraMod"];
            }
            log(p.DisplayName + ": added shiny animations to " + added + " of " + total + " species in the game's sprite index.");
            // The whole root is serialized again, so the file's original formatting is not kept.
            return js.Serialize(root);
        }

        public static void Uninstall(string gameRoot, ModPackage p, Action<string> log)
        {
            if (p.Download) { MovingBattlers.Uninstall(gameRoot, log); return; }
            UninstallPackage(gameRoot, p, log);
            // Undoing a package can restore originals over the moving battlers, so put them back if they are installed.
            MovingBattlers.ReapplyIfInstalled(gameRoot, log);
        }

        static void UninstallPackage(string gameRoot, ModPackage p, Action<string> log)
        {
            // The legacy backup is adopted before the backup dir existence check, so an old-style
            // install is undone too.
            if (IsLegacy(gameRoot, p)) AdoptLegacyHd(gameRoot, p, log);
            string bakedDir = Baked(gameRoot);
            string bak = BackupPath(gameRoot, p);
            if (!Directory.Exists(bak)) { log(p.DisplayName + ": no backup found, nothing to undo."); return; }
            int removed = 0, restored = 0;
            foreach (string rel in ReadAdded(bak))
            {
                // Same path rules as Install, so only paths inside baked are deleted.
                if (rel.Contains("..") || Path.IsPathRooted(rel)) continue;
                string f = Path.Combine(bakedDir, Rel(rel));
                if (File.Exists(f)) { File.Delete(f); removed++; }
            }
            // Deleted before the restore loop so added.txt itself is not copied into the game
            // folder.
            File.Delete(Path.Combine(bak, "added.txt"));
            string root = Path.GetFullPath(bak).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string f in Directory.GetFiles(bak, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetFullPath(f).Substring(root.Length);
                string dest = Path.Combine(bakedDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Overwrites whatever the package put there.
                File.Copy(f, dest, true);
                restored++;
            }
            // Removing the backup dir makes IsInstalled false for this package.
            Directory.Delete(bak, true);
            log(p.DisplayName + ": restored " + restored + " original files and removed " + removed + " added ones.");
        }
    }
}
