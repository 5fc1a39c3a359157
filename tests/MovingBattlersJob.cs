using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ElvaBex.Tests {
    public class MovingBattlersJob {
        [Fact]
        public void InstallWritesSheetsAndFieldsSkipsA404AndUninstallBringsBackThePriorFields() {
            using (var s = new Sandbox()) {
                var sprites = Enumerable.Range(1, 500).ToDictionary(d => d.ToString(), d => (object)new Dictionary<string, object> { { "stem", d + "-front" } });
                ((Dictionary<string, object>)sprites["1"])["anim"] = new Dictionary<string, object> { { "file", "1-front-old.png" }, { "src", "game" } };
                var js = new JavaScriptSerializer();
                File.WriteAllText(Path.Combine(s.Species, "index.json"), js.Serialize(new Dictionary<string, object> { { "sprites", sprites }, { "missing", new[] { 650 } } }));
                var requested = new List<string>();
                var gif = SpriteHost.Gif(3);
                using (var host = new SpriteHost(p => { lock (requested) requested.Add(p); return p == "5.gif" ? null : gif; })) {
                    s.Env["RALRIFEN_MB_URL"] = host.Url;
                    s.Env["RALRIFEN_MB_CACHE"] = Path.Combine(s.Dir, "cache");
                    var before = s.Snapshot();
                    string output;
                    Assert.Equal(0, s.Run(out output, "--mod-install", "<built in>:Moving Battlers", "--dir", s.Root));
                    Assert.Contains("Not on PokeAPI, kept as before: 5.gif", output);
                    Assert.Contains("back/shiny/500.gif", requested);
                    Assert.Contains("shiny/650.gif", requested);
                    foreach (var f in new[] { "1-front-anim-pkbw.png", "1-back-anim-pkbw-shiny.png", "650-front-anim.png", "650-front-anim-shiny.png", "650-front-anim.json" })
                        Assert.True(File.Exists(Path.Combine(s.Species, f)), f);
                    var index = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(s.Species, "index.json")));
                    var one = (Dictionary<string, object>)((Dictionary<string, object>)index["sprites"])["1"];
                    var anim = (Dictionary<string, object>)one["anim"];
                    Assert.Equal("1-front-anim-pkbw.png", anim["file"]);
                    Assert.Equal("pokeapi-bw", anim["src"]);
                    var five = (Dictionary<string, object>)((Dictionary<string, object>)index["sprites"])["5"];
                    Assert.False(five.ContainsKey("anim"));
                    Assert.True(five.ContainsKey("shinyAnim"));

                    Assert.Equal(0, s.Run(out output, "--mod-uninstall", "<built in>:Moving Battlers", "--dir", s.Root));
                    Assert.Equal(before, s.Snapshot());
                }
            }
        }
    }
}
