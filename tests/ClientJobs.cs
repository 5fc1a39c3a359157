using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElvaBex.Tests {
    public class ClientJobs {
        [Fact]
        public void InstallCopiesBundledJarsAndRestoreTakesThemBack() {
            using (var s = new Sandbox()) {
                s.Bundle("RalriFen-DarkGlass-Patch.jar", "hud");
                s.Bundle("RalriFen-DarkGlass-Minimap1.jar", "map one");
                s.Bundle("RalriFen-DarkGlass-Minimap2.jar", "map two");
                string output;
                Assert.Equal(0, s.Run(out output, "--install", "--dir", s.Root));
                Assert.Equal("hud", File.ReadAllText(Path.Combine(s.App, "RalriFen-DarkGlass-Patch.jar")));
                Assert.Equal("map two", File.ReadAllText(Path.Combine(s.App, "RalriFen-DarkGlass-Minimap2.jar")));
                Assert.False(File.Exists(Path.Combine(s.App, "RalriFen-DarkGlass-TitleArt.jar")));
                Assert.Equal("[Application]\napp.mainclass=ralrifen.Main\n" +
                             "app.classpath=$APPDIR\\RalriFen-DarkGlass-Patch.jar\n" +
                             "app.classpath=$APPDIR\\RalriFen-DarkGlass-Minimap1.jar\n" +
                             "app.classpath=$APPDIR\\RalriFen-DarkGlass-Minimap2.jar\n" +
                             "app.classpath=$APPDIR\\game.jar\n",
                             File.ReadAllText(Path.Combine(s.App, "RalriFen.cfg")).Replace("\r\n", "\n"));

                Assert.Equal(0, s.Run(out output, "--restore", "--dir", s.App));
                Assert.False(File.Exists(Path.Combine(s.App, "RalriFen-DarkGlass-Patch.jar")));
                Assert.Equal(Sandbox.Cfg, File.ReadAllText(Path.Combine(s.App, "RalriFen.cfg")).Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void NoGameFolderExitsOneAndARememberedOneIsUsed() {
            using (var s = new Sandbox()) {
                string output;
                Assert.Equal(1, s.Run(out output, "--install"));
                Assert.Contains("RalriFen.cfg not found", output);
                Assert.Equal(1, s.Run(out output, "--install", "--dir", s.Baked));

                var settings = Path.Combine(s.Home, "config", "RalriFen DarkGlass Patcher");
                Directory.CreateDirectory(settings);
                File.WriteAllText(Path.Combine(settings, "settings.ini"), "gameDir=" + s.Root + "\n");
                s.Bundle("RalriFen-DarkGlass-Patch.jar", "hud");
                Assert.Equal(0, s.Run(out output, "--install"));
                Assert.True(File.Exists(Path.Combine(s.App, "RalriFen-DarkGlass-Patch.jar")));
            }
        }

        [Fact]
        public void StateTellsPartialInstalledAndUpdateReady() {
            using (var s = new Sandbox()) {
                var minimap = Client.Parts.Single(p => p.Jars.Length == 2);
                var bundled = minimap.Jars.Select(j => Path.Combine(Payload.ExeDir, j)).ToArray();
                try {
                    foreach (var j in minimap.Jars) {
                        File.WriteAllText(Path.Combine(Payload.ExeDir, j), "new " + j);
                        File.WriteAllText(Path.Combine(s.App, j), "new " + j);
                    }
                    Assert.Equal(PartState.NotInstalled, Client.State(s.App, minimap));
                    File.AppendAllText(Path.Combine(s.App, "RalriFen.cfg"), "app.classpath=$APPDIR\\" + minimap.Jars[0] + "\n");
                    Assert.Equal(PartState.Partial, Client.State(s.App, minimap));
                    File.AppendAllText(Path.Combine(s.App, "RalriFen.cfg"), "app.classpath=$APPDIR\\" + minimap.Jars[1] + "\n");
                    Assert.Equal(PartState.Installed, Client.State(s.App, minimap));
                    File.WriteAllText(Path.Combine(s.App, minimap.Jars[1]), "old");
                    Assert.Equal(PartState.UpdateReady, Client.State(s.App, minimap));
                } finally {
                    foreach (var b in bundled) File.Delete(b);
                }
            }
        }

        [Fact]
        public void LauncherInstallCopiesTheBundledLauncherAndRemoveDeletesIt() {
            using (var s = new Sandbox()) {
                s.Bundle("ralrifen-launcher-darkglass.exe", "launcher");
                var installed = Path.Combine(s.Home, "data", "RalriFen Launcher", "ralrifen-launcher-darkglass.exe");
                string output;
                Assert.Equal(0, s.Run(out output, "--launcher-install"));
                Assert.Equal("launcher", File.ReadAllText(installed));
                Assert.Equal(0, s.Run(out output, "--launcher-remove"));
                Assert.False(File.Exists(installed));
            }
        }
    }
}
