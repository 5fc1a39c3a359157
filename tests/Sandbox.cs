using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Some tests put files beside the patcher in this test's own folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElvaBex.Tests {
    /// <summary>
    /// A made game folder (RalriFen/app/RalriFen.cfg, RalriFen/baked/..., RalriFen/RalriFen.exe), a
    /// copy of the patcher in its own folder for the bundled files, and a home folder of its own,
    /// all under one temporary folder.
    /// </summary>
    sealed class Sandbox : IDisposable {
        public const string Cfg = "[Application]\napp.mainclass=ralrifen.Main\napp.classpath=$APPDIR\\game.jar\n";
        public readonly string Dir, Root, App, Baked, Species, Patcher, Home;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Sandbox() {
            Dir = Path.Combine(Path.GetTempPath(), "elvabex-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Dir, "RalriFen");
            App = Path.Combine(Root, "app");
            Baked = Path.Combine(Root, "baked");
            Species = Path.Combine(Baked, "ui", "battle", "species");
            Patcher = Path.Combine(Dir, "patcher");
            Home = Path.Combine(Dir, "home");
            foreach (var d in new[] { App, Species, Patcher, Home }) Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(App, "RalriFen.cfg"), Cfg);
            File.WriteAllText(Path.Combine(Root, "RalriFen.exe"), "made game");
            File.WriteAllText(Path.Combine(Species, "index.json"), "{\"sprites\":{\"1\":{\"stem\":\"1-front\"}}}");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElvaBex.exe"), Path.Combine(Patcher, "ElvaBex.exe"));
            Env["HOME"] = Home;
            Env["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            Env["XDG_CONFIG_HOME"] = Path.Combine(Home, "config");
        }

        /// <summary>Writes a file that the patcher copy carries beside its executable.</summary>
        public void Bundle(string name, string content) { File.WriteAllText(Path.Combine(Patcher, name), content); }

        /// <summary>Runs the patcher copy under mono, as a user starts it, and returns its exit code and output.</summary>
        public int Run(out string output, params string[] args) {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Patcher, "ElvaBex.exe") + "\" " +
                                           string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var kv in Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi)) {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException("patcher did not finish: " + output); }
                output += err.Result;
                return p.ExitCode;
            }
        }

        /// <summary>Every file under the game root with a hash of its content, by relative path.</summary>
        public Dictionary<string, string> Snapshot() {
            return Directory.GetFiles(Root, "*", SearchOption.AllDirectories).ToDictionary(f => f.Substring(Root.Length), Payload.HashFile);
        }

        /// <summary>Writes a package folder: &lt;name&gt;-manifest.json with data.zip holding the given files.</summary>
        public static string Package(string dir, string name, string manifestJson, Dictionary<string, string> zipped) {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name + "-manifest.json"), manifestJson);
            using (var zip = ZipFile.Open(Path.Combine(dir, "data.zip"), ZipArchiveMode.Create))
                foreach (var kv in zipped)
                    using (var w = new StreamWriter(zip.CreateEntry(kv.Key).Open())) w.Write(kv.Value);
            return dir;
        }

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (Exception) { } }
    }

    /// <summary>
    /// Stands in for the sprite host on this machine: answers each GET with what serve returns
    /// for the path, or 404 where it returns null.
    /// </summary>
    sealed class SpriteHost : IDisposable {
        readonly HttpListener listener = new HttpListener();
        readonly Func<string, byte[]> serve;
        public readonly string Url;

        public SpriteHost(Func<string, byte[]> serve) {
            this.serve = serve;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop() {
            for (;;) {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => {
                    var body = serve(c.Request.Url.AbsolutePath.TrimStart('/'));
                    if (body == null) c.Response.StatusCode = 404;
                    else { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
                    c.Response.Close();
                });
            }
        }

        /// <summary>
        /// A 6x6 GIF of the given number of frames, 100 ms each, whose pixels shift colour from
        /// frame to frame. Its LZW data sends a clear code before every two pixels, so every code
        /// stays three bits wide.
        /// </summary>
        public static byte[] Gif(int frames) {
            var g = new List<byte>(Encoding.ASCII.GetBytes("GIF89a")) { 6, 0, 6, 0, 0x81, 0, 0 };
            g.AddRange(new byte[] { 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255 });
            for (var f = 0; f < frames; f++) {
                g.AddRange(new byte[] { 0x21, 0xF9, 4, 0, 10, 0, 0, 0 });
                g.AddRange(new byte[] { 0x2C, 0, 0, 0, 0, 6, 0, 6, 0, 0, 2 });
                var codes = new List<int>();
                for (var i = 0; i < 36; i++) { if (i % 2 == 0) codes.Add(4); codes.Add((i + f) % 3 + 1); }
                codes.Add(5);
                var data = new List<byte>();
                int acc = 0, bits = 0;
                foreach (var c in codes) { acc |= c << bits; bits += 3; while (bits >= 8) { data.Add((byte)acc); acc >>= 8; bits -= 8; } }
                if (bits > 0) data.Add((byte)acc);
                g.Add((byte)data.Count); g.AddRange(data); g.Add(0);
            }
            g.Add(0x3B);
            return g.ToArray();
        }

        public void Dispose() { listener.Close(); }
    }
}
