/*
 * Installs a second launcher executable from the bundled payload into the local RalriFen Launcher
 * folder, optionally with a desktop shortcut made through Windows Script Host, and removes both
 * again. Installed and State look only at the Dark Glass file, while Found also accepts the
 * original launcher. Start runs the Dark Glass copy when it exists, otherwise the original.
 * Install and Remove first kill any process with either launcher name.
 */
using System;
using System.IO;

namespace ElvaBex {
    // ralrifen-launcher.exe is a standalone program, so the Dark Glass launcher is
    // a whole separate executable placed beside it; the real ralrifen-launcher.exe
    // is never touched.
    internal static class Launcher {
        public const string PayloadName = "ralrifen-launcher-darkglass.exe";
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriFen Launcher");
        public static readonly string Original = Path.Combine(Dir, "ralrifen-launcher.exe");
        public static readonly string DarkGlass = Path.Combine(Dir, PayloadName);
        public static readonly string Shortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalriFen Dark Glass.lnk");

        public static bool Found { get { return File.Exists(Original) || File.Exists(DarkGlass); } }
        public static bool Installed { get { return File.Exists(DarkGlass); } }

        public static PartState State() {
            if (!Installed) return PartState.NotInstalled;
            try {
                // UpdateReady needs the payload to be bundled and its hash to differ. A hashing
                // error leaves the state as Installed.
                if (Payload.Has(PayloadName) && Payload.Hash(PayloadName) != Payload.HashFile(DarkGlass))
                    return PartState.UpdateReady;
            } catch (Exception) { }
            return PartState.Installed;
        }

        static void CloseRunning(Action<string> log) {
            // Only one launcher may run at a time, so stop both before install/remove.
            foreach (string n in new[] { "ralrifen-launcher", "ralrifen-launcher-darkglass" }) {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(n)) {
                    // Waits up to five seconds for each process. If the kill or wait fails for one
                    // process, the error is ignored and the loop moves on.
                    try { p.Kill(); p.WaitForExit(5000); log("Closed the running " + n + " (only one launcher may run at a time).");
                    } catch (Exception) { }
                }
            }
        }

        public static void Install(bool shortcut, Action<string> log) {
            // The folder is created first so the copy has a destination even when the original
            // launcher is absent.
            Directory.CreateDirectory(Dir);
            CloseRunning(log);
            long n = Payload.CopyTo(PayloadName, DarkGlass);
            // The size is whole MB rounded down.
            log("Installed " + PayloadName + " (" + (n / 1024 / 1024) + " MB) beside the original launcher, which is left untouched.");
            if (shortcut) {
                // A shortcut failure is only logged; the copied launcher stays installed.
                try { CreateShortcut(Shortcut, DarkGlass, Dir); log("Created desktop shortcut \"RalriFen Dark Glass\".");
                } catch (Exception ex) { log("Note: the launcher is installed, but the desktop shortcut could not be made (" + ex.Message + ")."); }
            }
        }

        public static void Remove(Action<string> log) {
            CloseRunning(log);
            // Only the Dark Glass copy and the shortcut are deleted, and each only if it exists.
            if (File.Exists(DarkGlass)) { File.Delete(DarkGlass); log("Removed " + PayloadName + ". The original launcher is unchanged."); }
            if (File.Exists(Shortcut)) { File.Delete(Shortcut); log("Removed the desktop shortcut."); }
        }

        // Late-bound Windows Script Host, so no COM interop assembly has to ship with us.
        static void CreateShortcut(string lnk, string target, string workDir) {
            Type wsh = Type.GetTypeFromProgID("WScript.Shell");
            // Install catches this exception and reports it as a shortcut note.
            if (wsh == null) throw new InvalidOperationException("Windows Script Host is not available to make the shortcut.");
            object shell = Activator.CreateInstance(wsh);
            object sc = wsh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                                         null, shell, new object[] { lnk });
            Type t = sc.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
            // ",0" selects the first icon inside the target executable.
            t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "RalriFen Launcher (Dark Glass)" });
            t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            // Releases both COM objects explicitly, without waiting for garbage collection.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }

        public static void Start() {
            // Nothing starts if neither executable exists. The working directory is always the
            // launcher folder.
            string exe = Installed ? DarkGlass : Original;
            if (File.Exists(exe))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = Dir });
        }
    }
}
