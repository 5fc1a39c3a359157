/*
 * Describes one mod package read from a JSON manifest, either a file on disk or a resource
 * embedded in this assembly, together with its zip archives. Load and LoadEmbedded both go through
 * Parse and then set Dir and Zips. LoadEmbedded also sets the resource prefix, and ReadText and
 * OpenZip use that prefix to choose between resources and the file system. DisplayName and Summary
 * build the text shown to the user from Download, backupDir and the files count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Web.Script.Serialization;

namespace ElvaBex {
    internal sealed class ModPackage {
        /// <summary>
        /// The manifest's folder, or the literal "built in" for embedded packages.
        /// </summary>
        public string Dir;
        public string ModName;
        public string BackupDir;
        /// <summary>
        /// Taken from indexBaseSha256, and null when the manifest has no such key.
        /// </summary>
        public string IndexSha;
        public List<string> Files = new List<string>();
        public string IndexPatch;           // file name of the index patch, game root only
        public bool Download;               // data is fetched at install time
        public string[] Zips;               // data archives of the package
        public string Embedded;             // resource prefix inside this assembly

        public string ReadText(string fileName) {
            if (BuiltIn) {
                // The resource name is the prefix followed by fileName. A missing resource becomes
                // a FileNotFoundException.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Embedded + fileName)) {
                    if (s == null) throw new FileNotFoundException("Missing built-in " + Embedded + fileName);
                    using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            return File.ReadAllText(Path.Combine(Dir, fileName), Encoding.UTF8);
        }
        public bool BuiltIn { get { return Embedded != null; } }

        /// <summary>
        /// For built-in packages, zip is a full resource name taken from Zips; otherwise it is a
        /// file path. The caller must dispose the returned archive.
        /// </summary>
        public ZipArchive OpenZip(string zip) {
            if (BuiltIn)
                return new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream(zip), ZipArchiveMode.Read);
            return ZipFile.OpenRead(zip);
        }

        /// <summary>
        /// A case-insensitive substring test. BackupDir is never empty here because Parse rejects
        /// that.
        /// </summary>
        public bool IsHdItems { get { return BackupDir.IndexOf("hd-items", StringComparison.OrdinalIgnoreCase) >= 0; } }

        public string DisplayName {
            get {
                // The checks run in order, so Download wins over an hd-items or shiny backupDir.
                if (Download) return "Moving Battlers";
                if (IsHdItems) return "HD Items";
                if (BackupDir.IndexOf("shiny", StringComparison.OrdinalIgnoreCase) >= 0) return "Better Shiny + aura";
                return Path.GetFileNameWithoutExtension(ModName);
            }
        }

        public string Summary {
            get {
                if (Download)
                    return "Animated battle sprites for every Pokémon, downloaded from PokeAPI on GitHub while installing (110-180 MB).";
                string what = IsHdItems ? Files.Count + " high resolution item icons"
                            : BackupDir.IndexOf("shiny", StringComparison.OrdinalIgnoreCase) >= 0
                              ? Files.Count + " shiny sprites with aura, battle and overworld" : Files.Count + " files";
                // Trims a trailing separator so GetFileName returns the folder name, not empty
                // text.
                return what + ". From " + ModName + (BuiltIn ? ", built into the patcher." : ", in " + Path.GetFileName(Dir.TrimEnd(Path.DirectorySeparatorChar)) + ".");
            }
        }

        public static ModPackage LoadEmbedded(string resource) {
            var asm = Assembly.GetExecutingAssembly();
            string json;
            using (var r = new StreamReader(asm.GetManifestResourceStream(resource), Encoding.UTF8)) json = r.ReadToEnd();
            // Keeps everything up to and including the last '/'. For example, "a/b/manifest.json"
            // gives "a/b/", and a name with no '/' gives an empty prefix.
            string prefix = resource.Substring(0, resource.LastIndexOf('/') + 1);
            ModPackage pkg = Parse(json, resource);
            pkg.Embedded = prefix;
            pkg.Dir = "built in";
            // The zips are the resources under the same prefix that end in .zip, sorted
            // case-insensitively like the on-disk ones.
            pkg.Zips = asm.GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix, StringComparison.Ordinal) && n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            return pkg;
        }

        public static ModPackage Load(string manifestPath) {
            ModPackage pkg = Parse(File.ReadAllText(manifestPath, Encoding.UTF8), manifestPath);
            pkg.Dir = Path.GetDirectoryName(manifestPath);
            // Sorted so the zip order is stable.
            pkg.Zips = Directory.GetFiles(pkg.Dir, "*.zip").OrderBy(z => z, StringComparer.OrdinalIgnoreCase).ToArray();
            return pkg;
        }

        static ModPackage Parse(string json, string manifestPath) {
            // The length limit is raised so manifests with long files lists still deserialize.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var obj = ser.Deserialize<Dictionary<string, object>>(json);
            var pkg = new ModPackage();
            // Without a mod key, the name falls back to the manifest's file name.
            pkg.ModName = obj.ContainsKey("mod") ? Convert.ToString(obj["mod"]) : Path.GetFileName(manifestPath);
            // Indexing throws when the key is absent, so backupDir and files are required keys.
            pkg.BackupDir = Convert.ToString(obj["backupDir"]);
            pkg.IndexSha = obj.ContainsKey("indexBaseSha256") ? Convert.ToString(obj["indexBaseSha256"]) : null;
            pkg.Download = obj.ContainsKey("download") && Convert.ToBoolean(obj["download"]);
            pkg.IndexPatch = obj.ContainsKey("indexPatch") ? Convert.ToString(obj["indexPatch"]) : null;
            // indexPatch lives in the game root only; no nested paths allowed.
            if (pkg.IndexPatch != null) {
                if (pkg.IndexPatch.Contains("/") || pkg.IndexPatch.Contains("\\") || pkg.IndexPatch.Contains(".."))
                    throw new InvalidDataException("Bad indexPatch in " + manifestPath);
            }
            // files is read as a JSON array, and each entry is converted to a string.
            foreach (object f in (System.Collections.IEnumerable)obj["files"]) pkg.Files.Add(Convert.ToString(f));
            // backupDir must be a non-empty relative path without "..". It is checked only after
            // files has been read.
            if (string.IsNullOrEmpty(pkg.BackupDir) || pkg.BackupDir.Contains("..") || Path.IsPathRooted(pkg.BackupDir))
                throw new InvalidDataException("Bad backupDir in " + manifestPath);
            return pkg;
        }
    }
}
