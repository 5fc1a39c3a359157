/*
 * The files this patcher carries: a resource embedded under the file's own name, or else a loose
 * file of that name beside the executable. Has, Hash and CopyTo read the embedded copy first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ElvaBex {
    internal static class Payload {
        public static readonly string ExeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Opens the bundled file, embedded before loose, or returns null when it has neither.
        /// </summary>
        static Stream Open(string name) {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s != null) return s;
            string f = FindFile(name);
            return f == null ? null : File.OpenRead(f);
        }

        static Stream OpenOrThrow(string name) {
            Stream s = Open(name);
            if (s == null) throw new FileNotFoundException("This patcher does not carry " + name + ".");
            return s;
        }

        public static bool Has(string name) {
            using (Stream s = Open(name)) return s != null;
        }

        public static string FindFile(string name) {
            string p = Path.Combine(ExeDir, name);
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// SHA-256 as lowercase hex, the same for a bundled file and its copy on disk.
        /// </summary>
        static string Hash(Stream s) {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public static string Hash(string name) {
            using (Stream s = OpenOrThrow(name)) return Hash(s);
        }

        public static string HashFile(string path) {
            using (Stream s = File.OpenRead(path)) return Hash(s);
        }

        public static long CopyTo(string name, string destPath) {
            using (Stream s = OpenOrThrow(name))
            using (FileStream d = File.Create(destPath)) {
                s.CopyTo(d);
                return d.Length;
            }
        }
    }
}
