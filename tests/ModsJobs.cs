using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace ElvaBex.Tests {
    public class ModsJobs {
        static readonly Dictionary<string, string> Icons = new Dictionary<string, string> {
            { "ui/icons/item/potion.png", "hd potion" }, { "ui/icons/item/new.png", "hd new" }
        };
        const string IconsManifest = "{\"mod\":\"Icons.mod\",\"backupDir\":\"baked.before-icons\",\"files\":[\"ui/icons/item/potion.png\",\"ui/icons/item/new.png\"]";

        [Fact]
        public void FolderPackageInstallThenUninstallLeavesTheGameAsItWas() {
            using (var s = new Sandbox()) {
                var potion = Path.Combine(s.Baked, "ui", "icons", "item", "potion.png");
                Directory.CreateDirectory(Path.GetDirectoryName(potion));
                File.WriteAllText(potion, "potion");
                var mods = Path.Combine(s.Dir, "mods");
                var outside = Path.Combine(s.Dir, "outside.txt").Replace('\\', '/');
                var zipped = new Dictionary<string, string>(Icons) { { outside, "not game data" } };
                Sandbox.Package(Path.Combine(mods, "icons"), "icons", IconsManifest.Replace("\"files\":[", "\"files\":[\"" + outside + "\",") + ",\"indexBaseSha256\":\"" + Payload.HashFile(Path.Combine(s.Species, "index.json")) + "\"}", zipped);
                var before = s.Snapshot();
                string output;
                Assert.Equal(0, s.Run(out output, "--mod-install", mods, "--dir", s.Root));
                Assert.Equal("hd potion", File.ReadAllText(potion));
                Assert.Equal("hd new", File.ReadAllText(Path.Combine(s.Baked, "ui", "icons", "item", "new.png")));
                Assert.Equal("potion", File.ReadAllText(Path.Combine(s.Root, "baked.before-icons", "ui", "icons", "item", "potion.png")));
                Assert.False(File.Exists(outside));

                Assert.Equal(0, s.Run(out output, "--mod-uninstall", mods, "--dir", s.Root));
                Assert.Equal(before, s.Snapshot());

                var download = Sandbox.Package(Path.Combine(s.Dir, "download"), "mb", "{\"mod\":\"MB.mod\",\"backupDir\":\"baked.before-mb\",\"download\":true,\"files\":[]}", Icons);
                Assert.Equal(0, s.Run(out output, "--mod-uninstall", download, "--dir", s.Root));
                Assert.Contains("Moving Battlers: not installed", output);
            }
        }

        [Fact]
        public void PackageErrorsExitOneAndLeaveTheGameAlone() {
            using (var s = new Sandbox()) {
                var empty = Path.Combine(s.Dir, "empty");
                Directory.CreateDirectory(empty);
                string output;
                Assert.Equal(1, s.Run(out output, "--mod-install", empty, "--dir", s.Root));
                Assert.Contains("No mod package", output);

                var stale = Sandbox.Package(Path.Combine(s.Dir, "stale"), "icons", IconsManifest + ",\"indexBaseSha256\":\"" + new string('0', 64) + "\"}", Icons);
                var before = s.Snapshot();
                Assert.Equal(1, s.Run(out output, "--mod-install", stale, "--dir", s.Root));
                Assert.Contains("index changed", output);
                Assert.Equal(before, s.Snapshot());
            }
        }

        [Fact]
        public void IndexPatchMergesFieldsAndRefusesWhenTooFewSpeciesMatch() {
            using (var s = new Sandbox()) {
                File.WriteAllText(Path.Combine(s.Species, "index.json"),
                    "{\"sprites\":{\"1\":{\"stem\":\"1-front\",\"shiny\":true},\"2\":{\"stem\":\"2-front\",\"aura\":\"old\"}}}");
                const string manifest = "{\"mod\":\"Shiny.mod\",\"backupDir\":\"baked.before-shiny\",\"files\":[\"ui/battle/species/index.json\"],\"indexPatch\":\"patch.json\"}";
                var good = Sandbox.Package(Path.Combine(s.Dir, "good"), "shiny", manifest, new Dictionary<string, string> { { "x", "" } });
                File.WriteAllText(Path.Combine(good, "patch.json"),
                    "{\"ifMissing\":[\"aura\"],\"shinyAuraMod\":\"glow\",\"sprites\":{\"1\":{\"file\":\"1-shiny.png\"},\"2\":{\"aura\":\"new\",\"shiny\":true}}}");
                var before = s.Snapshot();
                string output;
                Assert.Equal(0, s.Run(out output, "--mod-install", good, "--dir", s.Root));
                var index = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(s.Species, "index.json")));
                var sprites = (Dictionary<string, object>)index["sprites"];
                Assert.Equal("1-shiny.png", ((Dictionary<string, object>)((Dictionary<string, object>)sprites["1"])["shinyAnim"])["file"]);
                Assert.Equal("old", ((Dictionary<string, object>)sprites["2"])["aura"]);
                Assert.Equal(true, ((Dictionary<string, object>)sprites["2"])["shiny"]);
                Assert.Equal("glow", index["shinyAuraMod"]);
                Assert.Equal(0, s.Run(out output, "--mod-uninstall", good, "--dir", s.Root));
                Assert.Equal(before, s.Snapshot());

                var other = Sandbox.Package(Path.Combine(s.Dir, "other"), "shiny", manifest, new Dictionary<string, string> { { "x", "" } });
                File.WriteAllText(Path.Combine(other, "patch.json"), "{\"sprites\":{\"1\":{\"a\":1},\"7\":{\"a\":1},\"8\":{\"a\":1}}}");
                Assert.Equal(1, s.Run(out output, "--mod-install", other, "--dir", s.Root));
                Assert.Contains("only 1 of 3 species", output);
                Assert.Equal(before, s.Snapshot());
            }
        }
    }
}
