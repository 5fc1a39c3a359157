/*
 * Tests the wizard form by driving it on its own STA thread through reflection: private fields are
 * read by name, and clicks are raised by invoking the protected Control.OnClick directly. One test
 * seeds a sandbox with a client jar and a classpath line in the config. It then picks the restore
 * path, toggles a part row and runs the steps. It checks that the jar is deleted and the config
 * text equals Sandbox.Cfg. The other test runs the program with the shot option and checks the
 * saved image size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElvaBex.Tests {
    public class WizardPages {
        /// <summary>
        /// Looks up a non-public instance field by name and casts its value; a wrong name makes
        /// GetField return null, so GetValue throws.
        /// </summary>
        static T Field<T>(object o, string name) {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Raises the Click event through OnClick, so no real mouse input or visible focus is
        /// needed.
        /// </summary>
        static void Click(Control c) {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void CardOpensTheClientPageRestoreRadioSwitchesItsRowsAndNextRunsTheSteps() {
            using (var s = new Sandbox()) {
                var jar = Client.Parts[0].Jars[0];
                File.WriteAllText(Path.Combine(s.App, jar), "hud");
                File.AppendAllText(Path.Combine(s.App, "RalriFen.cfg"), "app.classpath=$APPDIR\\" + jar + "\n");
                Exception failure = null;
                var ui = new Thread(() => {
                    try {
                        using (var form = new WizardForm(s.Root)) {
                            form.Show();
                            Click(Field<ChoiceCard>(form, "cardClient"));
                            Assert.Equal("Client", Field<object>(form, "page").ToString());
                            var row = Field<Dictionary<ClientPart, OptionRow>>(form, "partRows")[Client.Parts[0]];
                            var next = Field<GlassButton>(form, "btnNext");
                            // Before restore is chosen, the part row stays disabled and the Next
                            // button offers patching.
                            Assert.False(row.Enabled);
                            Assert.Equal("Start Patch", next.Text);

                            Click(Field<OptionRow>(form, "rClientRestore"));
                            Assert.False(Field<OptionRow>(form, "rClientInstall").Checked);
                            Assert.True(row.Enabled && row.Checked);
                            Assert.Equal("Restore Selected", next.Text);
                            Assert.True(next.Enabled);
                            // Unchecking the row leaves Next disabled, so the row is checked again
                            // before Next is clicked.
                            Click(row);
                            Assert.False(row.Checked);
                            Assert.False(next.Enabled);

                            Click(row);
                            Click(next);
                            // Pumps messages while the form's running flag is set, for at most 60
                            // seconds; on timeout the loop ends and the title assertion reports
                            // the failure.
                            var until = DateTime.UtcNow.AddSeconds(60);
                            while (Field<bool>(form, "running") && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
                            Assert.Equal("All done", Field<Label>(form, "lblTitle").Text);
                            Assert.False(File.Exists(Path.Combine(s.App, jar)));
                            // CRLF is normalized to LF so the comparison does not depend on how
                            // the file was written.
                            Assert.Equal(Sandbox.Cfg, File.ReadAllText(Path.Combine(s.App, "RalriFen.cfg")).Replace("\r\n", "\n"));
                        }
                    } catch (Exception ex) { failure = ex; }
                });
                // WinForms needs an STA thread. Assertion failures are caught inside the thread
                // and rethrown here, so they fail the test.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ui.Join();
                if (failure != null) throw new Exception(failure.Message, failure);
            }
        }

        [Fact]
        public void ShotSavesACaptureOfThePage() {
            using (var s = new Sandbox()) {
                var png = Path.Combine(s.Dir, "client.png");
                string output;
                // Expects exit code 0; the 780 by 600 size checked below is the size of the saved
                // capture.
                Assert.Equal(0, s.Run(out output, "--shot", "client", png, "--dir", s.Root));
                using (var bmp = new Bitmap(png)) Assert.Equal(new Size(780, 600), bmp.Size);
            }
        }
    }
}
