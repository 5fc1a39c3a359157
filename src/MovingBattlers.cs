/*
 * Turns animated GIF battle sprites from a public sprite collection into the game's own
 * sprite-sheet format and wires them into its species index. Install plans one job per index field
 * (index entries for dex 1-649, plus standalone front animations for 650-1025). It downloads the
 * needed GIFs into a cache with a pool of threads, decodes each GIF to full-canvas frames, cuts a
 * bounding box, folds repeated frames into one grid PNG and records frame timing as steps. All
 * conversion is written to a staging folder, so a download or conversion failure leaves the game
 * as it was; only afterwards are files copied in, with replaced originals backed up and new files
 * listed in added.txt. The backup folder also keeps prior-fields.json (what each replaced index
 * field held before) and applied-fields.json (what this mod wrote), which Uninstall uses to
 * restore the index and ReapplyIfInstalled uses to merge the mod's fields back into a restored
 * one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ElvaBex
{
    // Moving Battlers: animated Black/White battle sprites for Pokemon 1-649 (the "anim"/"backAnim"
    // fields and their shiny twins in the sprite index) and animated fronts for 650-1025
    // ("<dex>-front-anim.json"). The GIFs come from PokeAPI/sprites and are downloaded on this PC
    // into a local cache.
    internal static class MovingBattlers
    {
        /// <summary>
        /// Folder under the game root that holds backed-up originals, added.txt and the two field
        /// JSON files; Uninstall treats its absence as "not installed", and Install stages its
        /// output in this name plus ".staging".
        /// </summary>
        public const string BackupDir = "baked.before-moving-battlers";
        public const string Name = "Moving Battlers";
        /// <summary>
        /// Written as "src" into every index entry this mod produces; Uninstall, Merge and
        /// ReapplyIfInstalled recognise the mod's own fields by comparing against it.
        /// </summary>
        public const string Src = "pokeapi-bw";
        /// <summary>
        /// Pins every download to one fixed revision of the sprite collection; its first eight
        /// characters also name the cache folder.
        /// </summary>
        public const string Commit = "d7b009d97244ac1454f6ef44ed808ad5b9f8edab";
        public const string BaseUrl = "https://raw.githubusercontent.com/PokeAPI/sprites/" + Commit +
                                      "/sprites/pokemon/versions/generation-v/black-white/animated/";
        // A download mod: the patcher first gets the sprites from PokeAPI/sprites, then installs from them.
        public static ModPackage Package()
        {
            // Describes this mod as a download mod with no bundled zips, so its files come from
            // Download rather than from a package.
            return new ModPackage
            {
                ModName = Name,
                BackupDir = BackupDir,
                Download = true,
                Dir = "download",
                Zips = new string[0],
            };
        }
        private const string Tag = "pkbw";
        private const string IndexRel = @"ui/battle/species/index.json";
        /// <summary>
        /// Holds the "sprites"/"femaleSprites" → key → field entries Install wrote, so
        /// ReapplyIfInstalled can merge them into a restored index.
        /// </summary>
        private const string AppliedFile = "applied-fields.json";
        /// <summary>
        /// Holds each field's value from before this mod first replaced it, with null meaning the
        /// field did not exist; Uninstall puts these values back.
        /// </summary>
        private const string PriorFile = "prior-fields.json";
        /// <summary>
        /// Upper bound of the derived-front loop in Plan; fronts 650 up to and including this dex
        /// are considered.
        /// </summary>
        private const int DerivedMax = 1025;
        // A field is kept when one of these mods made it.
        private static readonly string[] KeepFrom = { "pokemmo-mod", "hd3d" };
        /// <summary>
        /// GIF file stems that differ from the plain dex number; GifName uses this for normal,
        /// shiny and back paths alike.
        /// </summary>
        private static readonly Dictionary<int, string> Alias =
            new Dictionary<int, string> { { 716, "716-active" } }; // dex -> GIF file stem
        /// <summary>
        /// Sheet width and height limit: Build shrinks the cells per row to fit the width and
        /// rejects a sheet whose rows would exceed the height.
        /// </summary>
        private const int MaxTex = 4096; // what every graphics card handles

        public static string CacheDir
        {
            get
            {
                // An environment variable can redirect the cache, which Install deletes wholesale
                // after a successful run.
                var over = Environment.GetEnvironmentVariable("RALRIFEN_MB_CACHE");
                if (!string.IsNullOrEmpty(over)) return over;
                // One cache folder per sprite commit.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalriFen-DarkGlass", "moving-battlers-cache", Commit.Substring(0, 8));
            }
        }
        private static JavaScriptSerializer Json()
        {
            // The limits are raised so a full species index fits; with this serializer JSON
            // objects come back as Dictionary<string, object> and arrays as ArrayList, which is
            // what OneCell casts to.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
        }
        // The fetch/animate split: the file names are computable without the sprites.
        private sealed class Job
        {
            /// <summary>
            /// Table and Key locate the index record, and Field names the animation entry it fills;
            /// unused by derived jobs.
            /// </summary>
            public string Table, Key, Field;        // "sprites"/"femaleSprites", index key, "anim"/"backAnim"/...
            /// <summary>
            /// Gif is the path relative to the download base and cache; OutFile is the sheet name
            /// written next to the game's sprites.
            /// </summary>
            public string Gif, OutFile;
            public bool Pad80;                      // pad the cut to at least 80 px of height
            /// <summary>
            /// Derived jobs write their own "&lt;dex&gt;-front-anim" PNG and JSON instead of an
            /// index field, and are the only jobs that set ShinyGif.
            /// </summary>
            public int Derived;                     // > 0: dex of a 650..1025 derived front
            public string ShinyGif;
        }
        /// <summary>
        /// One fully composited GIF frame: W and H are the whole canvas size, Px holds ARGB pixels,
        /// Ms the display time in milliseconds.
        /// </summary>
        private sealed class Frame { public int W, H, Ms; public int[] Px; }
        /// <summary>
        /// Imgs has one cell list per input sequence (normal, and shiny for derived fronts), all
        /// indexed alike; each Steps entry is a cell index and its duration in steps.
        /// </summary>
        private sealed class Sheet { public int Cells, W, H, PerRow; public List<int[]>[] Imgs; public List<int[]> Steps = new List<int[]>(); }

        /// <summary>
        /// Builds the job list from the parsed index without touching the network, so the download
        /// list is known before any GIF exists; ours holds the relative paths this mod added on an
        /// earlier install.
        /// </summary>
        private static List<Job> Plan(string speciesDir, Dictionary<string, object> index, HashSet<string> ours)
        {
            var jobs = new List<Job>();
            foreach (var table in new[] { "sprites", "femaleSprites" })
            {
                object t;
                var d = index.TryGetValue(table, out t) ? t as Dictionary<string, object> : null;
                if (d == null) continue;
                var sub = table == "femaleSprites" ? "female/" : "";
                foreach (var kv in d)
                {
                    int dex;
                    // Only numeric keys 1-649 are animated from the index tables; other keys, such
                    // as alternate forms, are left alone.
                    if (!int.TryParse(kv.Key, out dex) || dex < 1 || dex > 649) continue;
                    var rec = kv.Value as Dictionary<string, object>;
                    if (rec == null) continue;
                    // Output names follow the record's own stems when present, e.g. a record with
                    // no "stem" under key "25" gives "25-front-anim-pkbw.png".
                    var stem = rec.ContainsKey("stem") ? Convert.ToString(rec["stem"]) : dex + "-front";
                    var backStem = rec.ContainsKey("backStem") ? Convert.ToString(rec["backStem"]) : dex + "-back";
                    // Entries whose "src" is "bw" get no 80 px padding; all other fronts do, while
                    // backs never do.
                    var bwEntry = rec.ContainsKey("src") && Convert.ToString(rec["src"]) == "bw";
                    foreach (var back in new[] { false, true })
                    {
                        var field = back ? "backAnim" : "anim";
                        var shinyField = back ? "backShinyAnim" : "shinyAnim";
                        // A field made by a mod in KeepFrom is skipped for both the normal job
                        // and, separately, its shiny twin, so a kept shiny field still lets the
                        // normal side be animated.
                        if (Array.IndexOf(KeepFrom, SrcOf(rec, field)) >= 0) continue;   // another mod's
                        var dir = back ? "back/" : "";
                        var sideStem = back ? backStem : stem;
                        var pad80 = !back && !bwEntry;
                        jobs.Add(new Job { Table = table, Key = kv.Key, Field = field,
                            Gif = dir + sub + GifName(dex) + ".gif", OutFile = sideStem + "-anim-pkbw.png", Pad80 = pad80 });
                        if (Array.IndexOf(KeepFrom, SrcOf(rec, shinyField)) < 0)
                            jobs.Add(new Job { Table = table, Key = kv.Key, Field = shinyField,
                                Gif = dir + "shiny/" + sub + GifName(dex) + ".gif", OutFile = sideStem + "-anim-pkbw-shiny.png", Pad80 = pad80 });
                    }
                }
            }
            // Fronts 650-1025: a front-only "<dex>-front-anim.json" next to the baked front, unless
            // the index has the species or someone else's animation file is already there.
            var missing = new HashSet<int>();
            object mh;
            // The index's "missing" list marks species the game lacks a sprite for; its values are
            // parsed leniently, so strings or numbers both count.
            if (index.TryGetValue("missing", out mh) && mh is IEnumerable)
                foreach (var m in (IEnumerable)mh) { int v; if (int.TryParse(Convert.ToString(m), out v)) missing.Add(v); }
            var sprites = index.ContainsKey("sprites") ? index["sprites"] as Dictionary<string, object> : null;
            for (var dex = 650; dex <= DerivedMax; dex++)
            {
                // A species already in the main table is left to the 1-649 style handling and gets
                // no derived front.
                if (sprites != null && sprites.ContainsKey(dex.ToString())) continue;
                // A derived front is only made for species the index lists as missing or whose
                // baked front PNG exists.
                if (!missing.Contains(dex) && !File.Exists(Path.Combine(speciesDir, dex + "-front.png"))) continue;
                var relJson = "ui/battle/species/" + dex + "-front-anim.json";
                // An existing animation JSON is replaced only when added.txt shows this mod
                // created it.
                if (File.Exists(Path.Combine(speciesDir, dex + "-front-anim.json")) && !ours.Contains(relJson))
                    continue;                                             // someone else's animation
                jobs.Add(new Job { Derived = dex, Gif = GifName(dex) + ".gif",
                    ShinyGif = "shiny/" + GifName(dex) + ".gif" });
            }
            return jobs;
        }

        // The sprite download into the cache: files already there are skipped, a 404 is
        // remembered in missing.txt (delete the file to try those again), and a failure stops
        // the install before the game is touched.
        private static HashSet<string> Download(List<string> names, Action<string> log, Action<int> progress)
        {
            // Turns on TLS 1.2 for the HTTPS host; the call is wrapped so a runtime that rejects
            // the flag continues with its defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // The per-host connection limit is raised to at least 16 so the eight workers below
            // are not queued behind a smaller limit.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
            var cache = CacheDir;
            Directory.CreateDirectory(cache);
            var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // missing.txt persists names that returned 404 so later runs do not request them
            // again.
            var missingFile = Path.Combine(cache, "missing.txt");
            if (File.Exists(missingFile))
                foreach (var l in File.ReadAllLines(missingFile)) missing.Add(l);
            // Names already cached or known missing are dropped and duplicates removed; a shared
            // GIF is fetched once even if several jobs use it.
            var todo = names.Where(n => !missing.Contains(n) && !File.Exists(Path.Combine(cache, n.Replace('/', Path.DirectorySeparatorChar))))
                .Distinct().ToList();
            // E.g. 1200 distinct names with 1000 still to fetch reports 200 already here.
            var cached = names.Distinct().Count() - todo.Count;
            if (todo.Count == 0)
            {
                log("Moving Battlers: all " + cached + " sprite files already downloaded.");
                return missing;
            }
            log("Moving Battlers: downloading " + todo.Count + " sprite files from PokeAPI (github.com/PokeAPI/sprites)" +
                (cached > 0 ? ", " + cached + " already here from an earlier try" : "") + "...");
            // Fetch[0] is the canary: a dead connection fails here, before the thread pool.
            Fetch(todo[0], cache, missing, true);
            // done starts at 1 because the canary fetch has already been counted; bytes, failed,
            // last and done are shared and only touched under gate.
            int done = 1, failed = 0; long bytes = 0; Exception last = null; var gate = new object();
            var q = new Queue<string>(todo.Skip(1)); var t0 = DateTime.UtcNow;
            // Eight threads drain one shared queue; a failure is counted and the thread moves on,
            // so every name is attempted before the run is judged.
            var workers = new Thread[8];
            for (var w = 0; w < workers.Length; w++)
                (workers[w] = new Thread(() =>
                {
                    for (;;)
                    {
                        string nm;
                        // Dequeue and the empty check happen under one lock so two threads never
                        // take the same name.
                        lock (gate) { if (q.Count == 0) break; nm = q.Dequeue(); }
                        try { var got = Fetch(nm, cache, missing, false); lock (gate) bytes += got; }
                        catch (Exception ex) { lock (gate) { failed++; last = ex; } }
                        int d; lock (gate) d = ++done;
                        if (d % 40 == 0)
                        {
                            // Download covers 0-60 of the overall progress: e.g. 400 of 1200 done
                            // reports 20, and every 400th file is also logged.
                            progress(d * 60 / todo.Count);
                            var secs = (DateTime.UtcNow - t0).TotalSeconds;
                            if (d % 400 == 0) log("Moving Battlers: " + d + " of " + todo.Count + " downloaded (" + (bytes / 1048576) + " MB, " + (int)secs + " s)");
                        }
                    }
                }) { IsBackground = true }).Start();
            // All workers are joined before missing.txt is written, so the list includes 404s
            // found by every thread.
            foreach (var th in workers) th.Join();
            lock (gate) File.WriteAllLines(missingFile, missing.ToArray());
            // Any failed file aborts before conversion; the files that did arrive stay in the
            // cache for the next attempt.
            if (failed > 0)
                throw new InvalidOperationException("Moving Battlers: " + failed + " of " + todo.Count +
                    " downloads failed (last error: " + last.Message +
                    "). Nothing in the game was changed yet. Run the install again: files already downloaded are kept, so it continues where it stopped.");
            log("Moving Battlers: download finished, " + (bytes / 1048576) + " MB in " + (int)(DateTime.UtcNow - t0).TotalSeconds + " s.");
            return missing;
        }

        // One file: .part + move: a dead connection leaves no truncated file behind.
        private static long Fetch(string name, string cache, HashSet<string> missing, bool probe)
        {
            // Slash-separated names map to subfolders of the cache, which are created on demand.
            var path = Path.Combine(cache, name.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Exception last = null;
            // Up to four attempts, waiting 1, 4 and then 9 seconds before the retries.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                if (attempt > 0) Thread.Sleep(1000 * attempt * attempt);
                try
                {
                    // An environment variable can replace the base URL; the name is appended
                    // as-is.
                    var baseUrl = Environment.GetEnvironmentVariable("RALRIFEN_MB_URL") ?? BaseUrl;
                    var req = (HttpWebRequest)WebRequest.Create(baseUrl + name);
                    req.UserAgent = "RalriFen-DarkGlass-Patcher"; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    using (var r = (HttpWebResponse)req.GetResponse())
                    using (var s = r.GetResponseStream())
                    {
                        var tmp = path + ".part";
                        long len;
                        // The response is copied to a ".part" file first and moved into place only
                        // when complete, so Download's existence check never sees a partial GIF.
                        using (var f = File.Create(tmp)) { s.CopyTo(f); len = f.Length; }
                        // A length mismatch is raised as IOException so it is retried like other
                        // I/O errors; an unknown length (no Content-Length) skips the check.
                        if (r.ContentLength > 0 && len != r.ContentLength) throw new IOException("short download");
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(tmp, path);
                        return len;
                    }
                }
                catch (WebException wex)
                {
                    var resp = wex.Response as HttpWebResponse;
                    // A 404 is recorded in the shared set under its own lock and returns zero
                    // bytes, so the job later lands in the install's gap list instead of failing
                    // it.
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        lock (missing) missing.Add(name);          // remembered, not an error
                        return 0;
                    }
                    // Only the first fetch fails fast on DNS or connect errors, giving one clear
                    // no-internet message instead of eight threads each retrying.
                    if (probe && (wex.Status == WebExceptionStatus.NameResolutionFailure ||
                                  wex.Status == WebExceptionStatus.ConnectFailure ||
                                  wex.Status == WebExceptionStatus.ProxyNameResolutionFailure))
                        throw new InvalidOperationException(
                            "Moving Battlers needs the internet to download its sprites from raw.githubusercontent.com (PokeAPI), and that site can't be reached (" + wex.Status +
                            "). Check your connection and try again. Nothing was changed.");
                    last = wex;
                }
                catch (IOException ioe) { last = ioe; }
            }
            // After four failed attempts the last web or I/O error is rethrown to the caller.
            throw last;
        }

        // GIF file name: the dex number, or the alias stem where the species has one.
        private static string GifName(int dex)
        {
            string s;
            return Alias.TryGetValue(dex, out s) ? s : dex.ToString();
        }

        /// <summary>
        /// Returns the "src" tag of a field's object, or null when the record, the field or its
        /// "src" is absent or the field is not an object.
        /// </summary>
        private static string SrcOf(Dictionary<string, object> rec, string field)
        {
            object v;
            if (rec == null || !rec.TryGetValue(field, out v)) return null;
            var o = v as Dictionary<string, object>;
            object s;
            return o != null && o.TryGetValue("src", out s) ? Convert.ToString(s) : null;
        }

        // ---- GIF reading (89a: global palette, per-frame palettes, 0..3 disposal) ----

        private static List<Frame> ReadGif(string path)
        {
            // Header bytes 6-9 hold the canvas width and height, little-endian.
            var d = File.ReadAllBytes(path);
            if (d.Length < 13 || d[0] != 'G' || d[1] != 'I' || d[2] != 'F') throw new InvalidDataException("not a GIF");
            var W = d[6] | d[7] << 8; var H = d[8] | d[9] << 8;
            var pos = 13; int[] gct = null;
            // Bit 7 of the flags byte marks a global color table of 2 << (low three bits) entries,
            // e.g. low bits 7 give 256 entries and 768 bytes.
            if ((d[10] & 0x80) != 0) { gct = Palette(d, pos, 2 << (d[10] & 7)); pos += 3 * (2 << (d[10] & 7)); }
            // The canvas starts fully transparent (0) and persists across frames, so each frame is
            // drawn over what earlier frames left.
            var canvas = new int[W * H];
            var frames = new List<Frame>();
            // Graphics-control values apply to the next image only and are reset after it; the
            // default delay of 10 is 100 ms.
            int disposal = 0, transp = -1, delay = 10;
            while (pos < d.Length)
            {
                var b = d[pos++];
                // The trailer byte ends the stream; any block type other than extension or image
                // also stops reading, keeping the frames read so far.
                if (b == 0x3B) break;
                if (b == 0x21)
                {
                    var label = d[pos++];
                    // A graphics control extension with a block of at least four bytes gives
                    // disposal (bits 2-4), delay in hundredths of a second, and a transparent
                    // index when bit 0 is set.
                    if (label == 0xF9 && d[pos] >= 4)
                    {
                        var pk = d[pos + 1];
                        disposal = (pk >> 2) & 7;
                        delay = d[pos + 2] | d[pos + 3] << 8;
                        transp = ((pk & 1) != 0) ? d[pos + 4] : -1;
                    }
                    while (d[pos] != 0) pos += d[pos] + 1;
                    // Skips the zero-length terminator after the sub-blocks; every extension,
                    // known or not, is skipped the same way.
                    pos++;
                }
                else if (b == 0x2C)
                {
                    // Image descriptor: left, top, width and height of this frame's rectangle
                    // within the canvas.
                    int l = d[pos] | d[pos+1] << 8, t = d[pos+2] | d[pos+3] << 8;
                    int w = d[pos+4] | d[pos+5] << 8, h = d[pos+6] | d[pos+7] << 8;
                    var fl = d[pos+8]; pos += 9;
                    var pal = gct;
                    // A local color table, when flagged, replaces the global one for this frame
                    // only.
                    if ((fl & 0x80) != 0) { var n = 2 << (fl & 7); pal = Palette(d, pos, n); pos += 3 * n; }
                    // The LZW minimum code size precedes the data sub-blocks, which are
                    // concatenated into one buffer before decoding.
                    int minCode = d[pos++];
                    var blob = new MemoryStream();
                    while (d[pos] != 0) { blob.Write(d, pos + 1, d[pos]); pos += d[pos] + 1; }
                    pos++;
                    // Decoding stops at w * h indices, so extra data is ignored and short data
                    // leaves index 0 in the remaining pixels.
                    var idx = Lzw(blob.ToArray(), minCode, w * h);
                    // Disposal 3 means restore afterwards, so the canvas is snapshotted before
                    // this frame is painted.
                    var before = disposal == 3 ? (int[])canvas.Clone() : null;
                    var interlace = (fl & 0x40) != 0;
                    var rows = new int[h]; int rowCount = 0;
                    if (interlace)
                    {
                        // Interlaced frames store rows in four passes; rows maps the i-th stored
                        // row to its real y, e.g. with h = 10 the order is 0, 8, 4, 2, 6, 1, 3, 5,
                        // 7, 9.
                        foreach (var pass in new[] { new[] { 0, 8 }, new[] { 4, 8 }, new[] { 2, 4 }, new[] { 1, 2 } })
                            for (var y = pass[0]; y < h; y += pass[1]) rows[rowCount++] = y;
                    }
                    else for (var y = 0; y < h; y++) rows[y] = y;
                    for (var i = 0; i < h; i++)
                    {
                        // Pixels that fall outside the canvas are clipped.
                        var cy = t + rows[i]; if (cy >= H) continue;
                        for (var x = 0; x < w; x++)
                        {
                            var cx = l + x; if (cx >= W) continue;
                            var ci = idx[i * w + x];
                            // Transparent or out-of-palette indices leave the canvas pixel as it
                            // was, which is how GIF frames show through to earlier content.
                            if (ci != transp && pal != null && ci < pal.Length) canvas[cy * W + cx] = pal[ci];
                        }
                    }
                    // Each frame stores a copy of the whole canvas; a delay of 0 is read as 100 ms
                    // and otherwise hundredths become milliseconds.
                    frames.Add(new Frame { W = W, H = H, Px = (int[])canvas.Clone(), Ms = delay <= 0 ? 100 : delay * 10 });
                    // Disposal 2 clears only this frame's rectangle back to transparent; disposal
                    // 3 returns to the snapshot; 0 and 1 keep the canvas as drawn.
                    if (disposal == 2) for (var cy = t; cy < Math.Min(H, t + h); cy++) for (var cx = l; cx < Math.Min(W, l + w); cx++) canvas[cy * W + cx] = 0;
                    else if (disposal == 3 && before != null) canvas = before;
                    disposal = 0; transp = -1; delay = 10;
                }
                else break;
            }
            // A file that ends before any image block is rejected, which Install turns into a
            // conversion failure.
            if (frames.Count == 0) throw new InvalidDataException("GIF without frames");
            return frames;
        }

        private static int[] Palette(byte[] d, int pos, int n)
        {
            var pal = new int[n];
            // Colors become opaque ARGB ints; entries beyond the end of the file stay 0 instead of
            // reading past the array.
            for (var i = 0; i < n && pos + 3 * i + 2 < d.Length; i++)
                pal[i] = unchecked((int)0xFF000000) | d[pos + 3 * i] << 16 | d[pos + 3 * i + 1] << 8 | d[pos + 3 * i + 2];
            return pal;
        }

        /// <summary>
        /// Decodes GIF LZW into exactly count color indices.
        /// </summary>
        private static byte[] Lzw(byte[] data, int minCode, int count)
        {
            var res = new byte[count];
            // Codes below clear are literal indices; clear resets the table and eoi ends the data.
            var clear = 1 << minCode; var eoi = clear + 1;
            // Codes start one bit wider than the minimum code size, e.g. 9 bits for a minimum of
            // 8, and new table entries begin right after eoi.
            var size = minCode + 1; var next = eoi + 1;
            // Each entry is stored as a prefix code plus a last byte; stack collects one string in
            // reverse, and 4097 leaves room for a longest chain plus the KwKwK extra byte.
            var prefix = new short[4096]; var suffix = new byte[4096]; var stack = new byte[4097];
            for (var i = 0; i < clear; i++) suffix[i] = (byte)i;
            int bits = 0, acc = 0, prev = -1, first = 0, p = 0, o = 0;
            while (p < data.Length && o < count)
            {
                // Bits are consumed least-significant first, as GIF packs them; leftover bits stay
                // in acc for the next code.
                while (bits < size && p < data.Length) { acc |= data[p++] << bits; bits += 8; }
                if (bits < size) break;
                var code = acc & ((1 << size) - 1); acc >>= size; bits -= size;
                // A clear code resets width and table, and the next code must be a literal.
                if (code == clear) { size = minCode + 1; next = eoi + 1; prev = -1; continue; }
                if (code == eoi) break;
                if (prev == -1)
                {
                    // After a clear the first code must be a literal; anything else ends decoding
                    // with the indices produced so far.
                    if (code >= clear) break;
                    res[o++] = (byte)code; prev = code; first = code; continue;
                }
                int len = 0, c2 = code;
                // A code not yet in the table (the KwKwK case) decodes as the previous string plus
                // its own first byte.
                if (code >= next) { stack[len++] = (byte)first; c2 = prev; }
                // Follows the prefix chain back to a literal, pushing each last byte so the string
                // comes out reversed.
                while (c2 >= clear) { stack[len++] = suffix[c2]; c2 = prefix[c2]; }
                stack[len++] = suffix[c2]; first = suffix[c2];
                while (len > 0 && o < count) res[o++] = stack[--len];
                // The new entry is the previous string plus the first byte of the current one; the
                // code width grows when next reaches the current power of two, capped at 12 bits
                // and 4096 entries.
                if (next < 4096) { prefix[next] = (short)prev; suffix[next] = (byte)first; next++;
                    if (next == (1 << size) && size < 12) size++; }
                prev = code;
            }
            return res;
        }

        // ---- sprite cutting and the game's own sheet format ----

        private static int[] Pixels(System.Drawing.Bitmap bmp)
        {
            var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var res = new int[bmp.Width * bmp.Height];
            for (var y = 0; y < bmp.Height; y++) System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, res, y * bmp.Width, bmp.Width);
            bmp.UnlockBits(bd);
            return res;
        }

        // One shared cut box for a sprite's frames (shiny variants included): the animation
        // must stay exactly in register between normal and shiny colors.
        private static int[] Box(IEnumerable<List<Frame>> seqs)
        {
            // Exclusive bounds of every non-transparent pixel across all given frames; maxX and
            // maxY are one past the last opaque column and row.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            foreach (var seq in seqs) foreach (var f in seq)
                for (var y = 0; y < f.H; y++) for (var x = 0; x < f.W; x++)
                    if (f.Px[y * f.W + x] >> 24 != 0)
                    { if (x < minX) minX = x; if (y < minY) minY = y; if (x >= maxX) maxX = x + 1; if (y >= maxY) maxY = y + 1; }
            // Opaque pixels only in columns 3-10 give minX 3 and maxX 11, a width of 8; with no
            // opaque pixel at all the result is null and the caller writes nothing for that job.
            return maxX < 0 ? null : new[] { minX, minY, maxX, maxY };
        }

        // Cut the box out, bottom-anchored and width-preserved (the foot must not slide).
        // pad80 pads the cell to at least 80 px of height, with the content at the bottom.
        private static int[] Cut(Frame f, int[] box, bool pad80, out int w, out int h)
        {
            var bw = box[2] - box[0]; var bh = box[3] - box[1];
            // E.g. a 60-row box with pad80 gives h = 80 and pad = 20, so content fills rows 20-79
            // and the added rows are at the top.
            w = bw; h = pad80 && bh < 80 ? 80 : bh;
            var pad = h - bh;
            var res = new int[w * h];
            for (var y = 0; y < bh; y++)
            {
                var sy = box[1] + y;
                // The box comes from these same frames, so these guards only stop reads past a
                // frame's edge.
                if (sy >= f.H) break;
                for (var x = 0; x < bw; x++)
                {
                    var sx = box[0] + x;
                    if (sx >= f.W) break;
                    res[(y + pad) * w + x] = f.Px[sy * f.W + sx];
                }
            }
            // Fully transparent pixels are normalised to 0 so equal-looking frames hash alike and
            // share one palette entry in SavePng.
            for (var i = 0; i < res.Length; i++) if (res[i] >> 24 == 0) res[i] = 0;
            return res;
        }

        /// <summary>
        /// All sequences share one box and one cell grid, and a frame's cells across sequences are
        /// deduplicated together, so cell k of every sequence is the same moment of the animation.
        /// </summary>
        private static Sheet Build(List<List<Frame>> seqs, int[] box, bool pad80)
        {
            // Only as many frames as the shortest sequence are used.
            var n = seqs.Min(s => s.Count);
            var sh = new Sheet { Imgs = seqs.Select(_ => new List<int[]>()).ToArray() };
            int w = 0, h = 0;
            var seen = new Dictionary<string, int>();
            using (var md5 = MD5.Create())
            {
                for (var i = 0; i < n; i++)
                {
                    var cells = new int[seqs.Count][];
                    byte[] key = null;
                    for (var s = 0; s < seqs.Count; s++)
                    {
                        // Every cut has the same size because the box is shared, so w and h after
                        // the loop hold the cell size.
                        cells[s] = Cut(seqs[s][i], box, pad80, out w, out h);
                        var raw = new byte[cells[s].Length * 4];
                        Buffer.BlockCopy(cells[s], 0, raw, 0, raw.Length);
                        // The key joins all sequences' pixels for frame i, so a frame is reused
                        // only when it repeats in every sequence at once.
                        key = key == null ? raw : key.Concat(raw).ToArray();
                    }
                    // Identical frames share one cell; consecutive steps on the same cell are merged.
                    var k = Convert.ToBase64String(md5.ComputeHash(key));
                    int cell;
                    // A new combination becomes the next cell in every sequence's list; a seen one
                    // reuses its index.
                    if (!seen.TryGetValue(k, out cell))
                    {
                        cell = sh.Imgs[0].Count; seen[k] = cell;
                        for (var s = 0; s < seqs.Count; s++) sh.Imgs[s].Add(cells[s]);
                    }
                    // Durations become whole steps of 1/60 s taken from the first sequence,
                    // rounding half to even and at least 1: 100 ms gives 6, 25 ms gives 2, 75 ms
                    // gives 4, 10 ms gives 1.
                    var steps = Math.Max(1, (int)Math.Round(seqs[0][i].Ms * 60.0 / 1000.0, MidpointRounding.ToEven));
                    // A frame that resolves to the same cell as the previous step extends that
                    // step, e.g. two 100 ms repeats become one step of 12.
                    if (sh.Steps.Count > 0 && sh.Steps[sh.Steps.Count - 1][0] == cell)
                        sh.Steps[sh.Steps.Count - 1][1] += steps;
                    else sh.Steps.Add(new[] { cell, steps });
                }
            }
            sh.W = w; sh.H = h; sh.Cells = sh.Imgs[0].Count;
            // Cells per row aim at a roughly square sheet: 30 cells of 60x80 give ceil(sqrt(30 *
            // 80 / 60)) = 7 per row, 5 rows, 420x400 px.
            var perRow = Math.Max(1, Math.Min(sh.Cells, (int)Math.Ceiling(Math.Sqrt((double)sh.Cells * h / w))));
            while (perRow * w > MaxTex) perRow--;
            // After narrowing to fit the width, a sheet whose rows still exceed the height limit
            // fails the job and with it the whole install.
            if ((int)Math.Ceiling((double)sh.Cells / perRow) * h > MaxTex) throw new InvalidDataException("too many frames");
            sh.PerRow = perRow;
            return sh;
        }

        private static Dictionary<string, object> Meta(Sheet sh, string file)
        {
            // Entry as stored in the index or in a derived JSON; each step is written as cell,
            // duration and a trailing 0, and "start" is 0.
            return new Dictionary<string, object>
            {
                { "file", file }, { "cells", sh.Cells }, { "w", sh.W }, { "h", sh.H }, { "perRow", sh.PerRow },
                { "src", Src }, { "start", 0 },
                { "steps", sh.Steps.Select(s => (object)new ArrayList { s[0], s[1], 0 }).ToList() }
            };
        }

        private static void SavePng(List<int[]> cells, Sheet sh, string path)
        {
            // Cells fill the grid left to right, top to bottom; the last row may be partly empty
            // and stays transparent.
            var rows = (int)Math.Ceiling((double)cells.Count / sh.PerRow);
            var W = sh.PerRow * sh.W; var H = rows * sh.H;
            var raw = new int[W * H];
            for (var i = 0; i < cells.Count; i++)
            {
                var ox = (i % sh.PerRow) * sh.W; var oy = (i / sh.PerRow) * sh.H;
                for (var y = 0; y < sh.H; y++) Array.Copy(cells[i], y * sh.W, raw, (oy + y) * W + ox, sh.W);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Palette PNG (type 3) when there are at most 256 colors, RGBA otherwise.
            Dictionary<int, int> pal = new Dictionary<int, int>();
            // Colors are numbered in first-seen order; a 257th distinct color drops the palette
            // and the file is written as RGBA instead.
            foreach (var c in raw)
                if (!pal.ContainsKey(c)) { if (pal.Count == 256) { pal = null; break; } pal[c] = pal.Count; }
            using (var fs = File.Create(path))
            {
                // Fixed PNG signature, then IHDR with big-endian width and height, bit depth 8,
                // and color type 3 (indexed) or 6 (RGBA).
                fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new byte[13]; Be(ihdr, 0, W); Be(ihdr, 4, H); ihdr[8] = 8; ihdr[9] = (byte)(pal != null ? 3 : 6);
                Chunk(fs, "IHDR", ihdr);
                var bpp = pal != null ? 1 : 4;
                // One filter byte per row plus 1 or 4 bytes per pixel; filter 0 stores each row
                // unchanged.
                var scanlines = new byte[(W * bpp + 1) * H];
                var o = 0;
                for (var y = 0; y < H; y++)
                {
                    scanlines[o++] = 0;
                    for (var x = 0; x < W; x++)
                    {
                        var c = raw[y * W + x];
                        if (pal != null) scanlines[o++] = (byte)pal[c];
                        else { scanlines[o++] = (byte)(c >> 16); scanlines[o++] = (byte)(c >> 8); scanlines[o++] = (byte)c; scanlines[o++] = (byte)(c >> 24); }
                    }
                }
                if (pal != null)
                {
                    // PLTE holds the RGB of each palette entry and tRNS its alpha, both in palette
                    // index order, so transparent pixels survive indexed mode.
                    var plte = new byte[pal.Count * 3]; var trns = new byte[pal.Count];
                    foreach (var kv in pal) { plte[kv.Value * 3] = (byte)(kv.Key >> 16); plte[kv.Value * 3 + 1] = (byte)(kv.Key >> 8); plte[kv.Value * 3 + 2] = (byte)kv.Key; trns[kv.Value] = (byte)(kv.Key >> 24); }
                    Chunk(fs, "PLTE", plte); Chunk(fs, "tRNS", trns);
                }
                Chunk(fs, "IDAT", Zlib(scanlines));
                Chunk(fs, "IEND", new byte[0]);
            }
        }

        /// <summary>
        /// Writes v as four big-endian bytes, the byte order PNG uses for lengths, sizes and CRCs.
        /// </summary>
        private static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        /// <summary>
        /// Wraps raw deflate output from DeflateStream in a zlib header and Adler-32 trailer, as
        /// PNG's IDAT requires.
        /// </summary>
        private static byte[] Zlib(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                // The stream leaves ms open and is disposed before the trailer is written, which
                // flushes all compressed data first.
                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(raw, 0, raw.Length);
                uint a = 1, b = 0;
                // Adler-32 of the uncompressed bytes, both sums modulo 65521, written big-endian
                // after the data.
                foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
                var adler = b << 16 | a;
                ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }

        private static uint[] crcTable;
        private static void Chunk(Stream s, string type, byte[] data)
        {
            // The CRC-32 table is built on first use and kept for later chunks.
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            // Chunk layout: big-endian data length, four-byte type, data, then a CRC over type and
            // data only.
            var len = new byte[4]; Be(len, 0, data.Length); s.Write(len, 0, 4);
            var tb = Encoding.ASCII.GetBytes(type); s.Write(tb, 0, 4); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var b in tb) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            // The final XOR completes the CRC-32, which Be writes big-endian.
            crc ^= 0xFFFFFFFF;
            var cb = new byte[4]; Be(cb, 0, (int)crc); s.Write(cb, 0, 4);
        }

        // ---- Install / Uninstall / Reapply ----

        public static void Install(string gameRoot, Action<string> log, Action<int> progress)
        {
            // Order matters: plan, sanity-check, download and convert into staging before any game
            // file is touched; only then back up, copy, and rewrite the index.
            var baked = Mods.Baked(gameRoot);
            var speciesDir = Path.Combine(baked, "ui", "battle", "species");
            var idxFile = Path.Combine(speciesDir, "index.json");
            if (!File.Exists(idxFile)) throw new InvalidOperationException("RalriFen game data not found at " + baked);
            var backupDir = Path.Combine(gameRoot, BackupDir);
            var added = Mods.ReadAdded(backupDir);
            // Paths this mod created on an earlier install; they are neither backed up again nor
            // added twice, and Plan may overwrite their animation JSONs.
            var ours = new HashSet<string>(added, StringComparer.OrdinalIgnoreCase);
            var js = Json();
            var index = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(idxFile, Encoding.UTF8));
            var jobs = Plan(speciesDir, index, ours);
            var anim = jobs.Count(j => j.Derived == 0 && j.Field == "anim");
            // Fewer than 500 animatable front fields means the index does not have the expected
            // layout, so the install stops before downloading.
            if (anim < 500)
                throw new InvalidOperationException("Moving Battlers: this game's sprite index has only " + anim +
                    " Pokemon it can animate, so it looks like a different game version. Nothing was changed.");
            // Get the PokeAPI/sprites GIFs on this PC first, then animate into a staging folder:
            // a file missing upstream is skipped and the game is left as is for it.
            var names = new List<string>();
            // Derived jobs need their shiny GIF too; shiny jobs for 1-649 are separate entries
            // already.
            foreach (var j in jobs) { names.Add(j.Gif); if (j.ShinyGif != null) names.Add(j.ShinyGif); }
            var notOnServer = Download(names, log, progress);
            var cache = CacheDir;
            // Maps a GIF name to its cache path, or null when the server returned 404 for it.
            Func<string, string> local = nm => notOnServer.Contains(nm) ? null : Path.Combine(cache, nm.Replace('/', Path.DirectorySeparatorChar));
            var stage = Path.Combine(gameRoot, BackupDir + ".staging");
            // A staging folder left by an interrupted run is discarded so stale sheets are not
            // copied in.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            var applied = new Dictionary<string, object>
            {
                { "sprites", new Dictionary<string, object>() }, { "femaleSprites", new Dictionary<string, object>() }
            };
            var files = new List<string>();
            var gaps = new List<string>();
            // files, gaps, applied, derivedOk, done and fail are shared by the workers and only
            // touched under gate.
            int done = 0, derivedOk = 0; var gate = new object(); Exception fail = null;
            var q = new Queue<Job>(jobs);
            // Conversion is CPU-bound, so the pool is sized to the processor count, between 1 and
            // 8 threads.
            var workers = new Thread[Math.Max(1, Math.Min(8, Environment.ProcessorCount))];
            for (var w = 0; w < workers.Length; w++)
                (workers[w] = new Thread(() =>
                {
                    for (;;)
                    {
                        // Once any job fails, workers stop taking new jobs; jobs already running
                        // still finish.
                        Job j; lock (gate) { if (q.Count == 0 || fail != null) break; j = q.Dequeue(); }
                        try
                        {
                            var gifPath = local(j.Gif);
                            // A GIF not on the server leaves that field as the game had it and is
                            // only reported in the final log.
                            if (gifPath == null || !File.Exists(gifPath))
                            {
                                lock (gate) gaps.Add(j.Gif);
                            }
                            else if (j.Derived > 0)
                            {
                                var frames = ReadGif(gifPath);
                                var shinyPath = local(j.ShinyGif);
                                List<Frame> shiny = shinyPath != null && File.Exists(shinyPath) ? ReadGif(shinyPath) : null;
                                // A shiny GIF with a different frame count is resampled to the
                                // normal count, e.g. 5 shiny frames over 10 normal ones gives 0,
                                // 0, 1, 1, 2, 2, 3, 3, 4, 4.
                                if (shiny != null && shiny.Count != frames.Count)    // resample rather than slide
                                {
                                    var a = new List<Frame>();
                                    for (var i = 0; i < frames.Count; i++) a.Add(shiny[Math.Min(shiny.Count - 1, i * shiny.Count / frames.Count)]);
                                    shiny = a;
                                }
                                // Both colorings go through one Box and Build, so their sheets
                                // share cut, cell order and timing.
                                var seqs = shiny != null ? new List<List<Frame>> { frames, shiny } : new List<List<Frame>> { frames };
                                var box = Box(seqs);
                                if (box != null)
                                {
                                    var sh = Build(seqs, box, false);
                                    var stem = j.Derived + "-front-anim";
                                    SavePng(sh.Imgs[0], sh, Path.Combine(stage, stem + ".png"));
                                    var written = new List<string> { stem + ".png", stem + ".json" };
                                    if (shiny != null) { SavePng(sh.Imgs[1], sh, Path.Combine(stage, stem + "-shiny.png")); written.Add(stem + "-shiny.png"); }
                                    // The JSON names only the normal sheet, while the shiny sheet
                                    // is written under the same stem with "-shiny" added.
                                    File.WriteAllText(Path.Combine(stage, stem + ".json"), js.Serialize(Meta(sh, stem + ".png")), new UTF8Encoding(false));
                                    // Derived fronts add only files; they are never recorded in
                                    // applied and so never enter the index.
                                    lock (gate) { files.AddRange(written); derivedOk++; }
                                }
                            }
                            else
                            {
                                var frames = ReadGif(gifPath);
                                var seqs = new List<List<Frame>> { frames };
                                var box = Box(seqs);
                                if (box != null)
                                {
                                    var sh = Build(seqs, box, j.Pad80);
                                    SavePng(sh.Imgs[0], sh, Path.Combine(stage, j.OutFile));
                                    lock (gate)
                                    {
                                        files.Add(j.OutFile);
                                        // Index-field results are gathered under table, key and
                                        // field, the shape Merge and applied-fields.json expect.
                                        var d = (Dictionary<string, object>)applied[j.Table];
                                        if (!d.ContainsKey(j.Key)) d[j.Key] = new Dictionary<string, object>();
                                        ((Dictionary<string, object>)d[j.Key])[j.Field] = Meta(sh, j.OutFile);
                                    }
                                }
                            }
                        }
                        catch (Exception ex) { lock (gate) { if (fail == null) fail = new InvalidOperationException(j.Gif + ": " + ex.Message, ex); } }
                        int doneNow; lock (gate) doneNow = ++done;
                        // Conversion covers 60-95 of the progress, e.g. 500 of 1000 jobs reports
                        // 77.
                        if (doneNow % 50 == 0) progress(60 + doneNow * 35 / jobs.Count);
                    }
                }) { IsBackground = true }).Start();
            foreach (var th in workers) th.Join();
            // Only the first failure is reported, and the staging folder is removed before any
            // game file was copied.
            if (fail != null) { Directory.Delete(stage, true); throw new InvalidOperationException("Moving Battlers: could not convert a sprite (" + fail.Message + "). Nothing in the game was changed."); }
            Directory.CreateDirectory(backupDir);
            var originals = 0;
            foreach (var f in files)
            {
                var rel = "ui/battle/species/" + f;
                var target = Path.Combine(speciesDir, f);
                // Back up (and restore on Remove) a file that was in the way; a new file is
                // listed in added.txt.
                var keep = Path.Combine(backupDir, "ui", "battle", "species", f);
                // An existing file is backed up once, on the first install that replaces it, and
                // never when this mod created it.
                if (File.Exists(target))
                {
                    if (!File.Exists(keep) && !ours.Contains(rel))
                    { Directory.CreateDirectory(Path.GetDirectoryName(keep)); File.Copy(target, keep); originals++; }
                }
                else if (!ours.Contains(rel)) { added.Add(rel); ours.Add(rel); }
                // Copies are made one at a time, so a failure partway can leave some files already
                // replaced.
                File.Copy(Path.Combine(stage, f), target, true);
            }
            // added.txt is rewritten in full each install, keeping entries from earlier runs.
            File.WriteAllLines(Path.Combine(backupDir, "added.txt"), added.ToArray());
            Directory.Delete(stage, true);
            var priorFile = Path.Combine(backupDir, PriorFile);
            var prior = File.Exists(priorFile)
                ? js.Deserialize<Dictionary<string, object>>(File.ReadAllText(priorFile, Encoding.UTF8))
                : new Dictionary<string, object>();
            // Merge changes the index in memory and records prior values; both are written only
            // after this point.
            var n = Merge(index, applied, prior);
            index["movingBattlers"] = new Dictionary<string, object>
            {
                { "comment", "anim/backAnim (+ shiny strips where no other mod gave one) and <dex>-front-anim.json added by the Dark Glass patcher from PokeAPI/sprites Black/White animated GIFs, downloaded on this PC." },
                { "commit", Commit }
            };
            // prior-fields.json is saved before the index, and applied-fields.json keeps what was
            // written for ReapplyIfInstalled.
            File.WriteAllText(priorFile, js.Serialize(prior), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(backupDir, AppliedFile), js.Serialize(applied), new UTF8Encoding(false));
            File.WriteAllText(idxFile, js.Serialize(index), new UTF8Encoding(false));
            progress(100);
            log("Moving Battlers: animated " + n + " battler sides of Pokemon 1-649 and " + derivedOk +
                " fronts of 650-" + DerivedMax + " (" + files.Count + " files" + (originals > 0 ? ", " + originals + " originals backed up" : "") + ")." +
                (gaps.Count > 0 ? " Not on PokeAPI, kept as before: " + string.Join(", ", gaps.Take(8).ToArray()) + (gaps.Count > 8 ? "..." : "") + "." : ""));
            // The sprites are this mod's own download; keep the user's disk tidy.
            try { Directory.Delete(cache, true); } catch { }
        }

        /// <summary>
        /// Writes each applied field into the current index and returns how many non-shiny sides
        /// (anim and backAnim) it set.
        /// </summary>
        private static int Merge(Dictionary<string, object> cur, Dictionary<string, object> applied, Dictionary<string, object> prior)
        {
            var n = 0;
            foreach (var t in applied)
            {
                object cv;
                var curTable = cur.TryGetValue(t.Key, out cv) ? cv as Dictionary<string, object> : null;
                var appliedTable = t.Value as Dictionary<string, object>;
                // A table missing from either side is skipped, as is a record the current index no
                // longer has.
                if (curTable == null || appliedTable == null) continue;
                // The prior store gains a table and a record the first time they are needed.
                if (!prior.ContainsKey(t.Key)) prior[t.Key] = new Dictionary<string, object>();
                var priorTable = (Dictionary<string, object>)prior[t.Key];
                foreach (var e in appliedTable)
                {
                    object cr;
                    var curRec = curTable.TryGetValue(e.Key, out cr) ? cr as Dictionary<string, object> : null;
                    if (curRec == null) continue;
                    if (!priorTable.ContainsKey(e.Key)) priorTable[e.Key] = new Dictionary<string, object>();
                    var priorRec = (Dictionary<string, object>)priorTable[e.Key];
                    foreach (var f in (Dictionary<string, object>)e.Value)
                    {
                        var src = SrcOf(curRec, f.Key);
                        // A field now made by a mod in KeepFrom is left in place even if this mod
                        // applied one earlier.
                        if (Array.IndexOf(KeepFrom, src) >= 0) continue;          // another mod's
                        // A field's original value is saved only once and only when it is not
                        // already this mod's own, so repeated installs keep the true original; an
                        // absent field is saved as null.
                        if (src != Src && !priorRec.ContainsKey(f.Key)) priorRec[f.Key] = curRec.ContainsKey(f.Key) ? curRec[f.Key] : null;
                        curRec[f.Key] = f.Value;
                        if (f.Key == "anim" || f.Key == "backAnim") n++;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Reverses an install: restores the index fields, deletes files this mod added, copies
        /// back backed-up originals, then removes the backup folder.
        /// </summary>
        public static void Uninstall(string gameRoot, Action<string> log)
        {
            var baked = Mods.Baked(gameRoot);
            var backupDir = Path.Combine(gameRoot, BackupDir);
            // Without the backup folder there is nothing to restore, so the game is left alone.
            if (!Directory.Exists(backupDir)) { log("Moving Battlers: not installed, nothing to undo."); return; }
            var js = Json();
            var idxFile = Path.Combine(baked, "ui", "battle", "species", "index.json");
            var n = 0;
            var priorFile = Path.Combine(backupDir, PriorFile);
            // The index is restored only when both it and prior-fields.json exist; file
            // restoration below runs either way.
            if (File.Exists(idxFile) && File.Exists(priorFile))
            {
                var index = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(idxFile, Encoding.UTF8));
                var prior = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(priorFile, Encoding.UTF8));
                foreach (var table in new[] { "sprites", "femaleSprites" })
                {
                    object a, b;
                    var cur = index.TryGetValue(table, out a) ? a as Dictionary<string, object> : null;
                    var pr = prior.TryGetValue(table, out b) ? b as Dictionary<string, object> : null;
                    if (cur == null) continue;
                    foreach (var kv in cur)
                    {
                        var rec = kv.Value as Dictionary<string, object>;
                        if (rec == null) continue;
                        object c;
                        var orig = pr != null && pr.TryGetValue(kv.Key, out c) ? c as Dictionary<string, object> : null;
                        foreach (var f in new[] { "anim", "backAnim", "shinyAnim", "backShinyAnim" })
                        {
                            // Only fields that still carry this mod's tag are touched, so fields
                            // another mod has since replaced stay.
                            if (SrcOf(rec, f) != Src) continue;
                            object o;
                            // Where another mod gave the shiny animation, the normal side keeps a
                            // one-frame entry instead of being removed.
                            if (orig != null && orig.TryGetValue(f, out o) && o != null) rec[f] = o;
                            else if ((f == "anim" || f == "backAnim")
                                     && Array.IndexOf(KeepFrom, SrcOf(rec, f == "anim" ? "shinyAnim" : "backShinyAnim")) >= 0)
                                rec[f] = OneCell(rec, f == "backAnim", kv.Key);
                            else rec.Remove(f);
                            // The count covers every field reverted, whether restored, replaced by
                            // a single frame or removed.
                            n++;
                        }
                    }
                }
                // The marker added at install is removed with the fields.
                index.Remove("movingBattlers");
                File.WriteAllText(idxFile, js.Serialize(index), new UTF8Encoding(false));
            }
            var dropped = 0;
            foreach (var rel in Mods.ReadAdded(backupDir))
            {
                // Entries containing ".." are skipped, so a listed path cannot reach outside the
                // game data folder.
                if (rel.Contains("..")) continue;
                var target = Path.Combine(baked, rel.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(target)) { File.Delete(target); dropped++; }
            }
            // Put back the files the install backed up.
            var kept = Path.Combine(backupDir, "ui");
            if (Directory.Exists(kept))
            {
                var bprefix = Path.GetFullPath(backupDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var f in Directory.GetFiles(kept, "*", SearchOption.AllDirectories))
                {
                    var dst = Path.Combine(baked, Path.GetFullPath(f).Substring(bprefix.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.Copy(f, dst, true);
                }
            }
            // The whole backup folder, including both field JSONs, is deleted after restoring.
            Directory.Delete(backupDir, true);
            log("Moving Battlers: put back " + n + " sprite settings and removed " + dropped + " added files.");
        }

        // After the game's sprite index was restored, put this mod's fields back into it.
        public static void ReapplyIfInstalled(string gameRoot, Action<string> log)
        {
            // Merges applied-fields.json into an index the game restored, saving any new originals
            // into prior-fields.json.
            var backupDir = Path.Combine(gameRoot, BackupDir);
            var appliedFile = Path.Combine(backupDir, AppliedFile);
            var priorFile = Path.Combine(backupDir, PriorFile);
            var idxFile = Path.Combine(Mods.Baked(gameRoot), "ui", "battle", "species", "index.json");
            // Without an applied-fields record or an index there is nothing to put back.
            if (!File.Exists(appliedFile) || !File.Exists(idxFile)) return;
            var js = Json();
            var cur = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(idxFile, Encoding.UTF8));
            var applied = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(appliedFile, Encoding.UTF8));
            var prior = File.Exists(priorFile)
                ? js.Deserialize<Dictionary<string, object>>(File.ReadAllText(priorFile, Encoding.UTF8))
                : new Dictionary<string, object>();
            // Merge skips fields another mod now owns and saves the restored values as new prior
            // values.
            var n = Merge(cur, applied, prior);
            // A shiny-capable sprite whose normal side is animated by this mod but has no shiny
            // animation gets a one-frame shiny entry.
            var shinyFixed = 0;
            foreach (var table in new[] { "sprites", "femaleSprites" })
            {
                object tv;
                var tbl = cur.TryGetValue(table, out tv) ? tv as Dictionary<string, object> : null;
                if (tbl == null) continue;
                foreach (var kvr in tbl)
                {
                    var r = kvr.Value as Dictionary<string, object>;
                    // Only records marked shiny are checked, so species without shiny support get
                    // no shiny entry.
                    if (r == null || !r.ContainsKey("shiny") || !Convert.ToBoolean(r["shiny"])) continue;
                    foreach (var back in new[] { false, true })
                    {
                        var f = back ? "backAnim" : "anim";
                        var s = back ? "backShinyAnim" : "shinyAnim";
                        // A side animated by this mod that lacks its shiny counterpart gets a
                        // static single-frame shiny entry, so the record has both sides.
                        if (SrcOf(r, f) != Src || r.ContainsKey(s)) continue;
                        var c = OneCell(r, back, kvr.Key);
                        // The still frame points at the record's shiny PNG by inserting "-shiny"
                        // before ".png", and takes this mod's tag so Uninstall will remove it.
                        c["file"] = Convert.ToString(c["file"]).Replace(".png", "-shiny.png");
                        c["src"] = Src;
                        r[s] = c; shinyFixed++;
                    }
                }
            }
            // The marker is replaced with one holding just the commit; prior values are written
            // before the index, as in Install.
            cur["movingBattlers"] = new Dictionary<string, object> { { "commit", Commit } };
            File.WriteAllText(priorFile, js.Serialize(prior), new UTF8Encoding(false));
            File.WriteAllText(idxFile, js.Serialize(cur), new UTF8Encoding(false));
            log("Moving Battlers: kept its animations (" + n + " battler sides) in the restored sprite index." +
                (shinyFixed > 0 ? " " + shinyFixed + " shiny sides now stand still; install Moving Battlers again to animate them." : ""));
        }

        /// <summary>
        /// Builds a single-frame entry showing the record's static sprite, using the same keys as
        /// Meta.
        /// </summary>
        private static Dictionary<string, object> OneCell(Dictionary<string, object> rec, bool back, string key)
        {
            var stem = back
                ? (rec.ContainsKey("backStem") ? Convert.ToString(rec["backStem"]) : key + "-back")
                : (rec.ContainsKey("stem") ? Convert.ToString(rec["stem"]) : key + "-front");
            // Width and height come from the record's "front" or "back" array when it has at least
            // two values, otherwise 80x80.
            var res = rec.ContainsKey(back ? "back" : "front") ? rec[back ? "back" : "front"] as ArrayList : null;
            // Backs take "backSrc" when present, otherwise both sides fall back to "src", and to
            // "?" when neither exists.
            var src = back && rec.ContainsKey("backSrc") ? Convert.ToString(rec["backSrc"]) : (rec.ContainsKey("src") ? Convert.ToString(rec["src"]) : "?");
            return new Dictionary<string, object>
            {
                { "file", stem + ".png" }, { "cells", 1 }, { "w", res != null && res.Count > 1 ? res[0] : 80 }, { "h", res != null && res.Count > 1 ? res[1] : 80 },
                { "perRow", 1 }, { "src", src }, { "start", 0 }, { "steps", new ArrayList { new ArrayList { 0, 60, 0 } } }
            };
        }
    }
}
