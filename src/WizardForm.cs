/*
 * Runs the game patcher, either as a Windows Forms wizard or headless from the command line. Main
 * reads the switches. The launcher, client and mod switches do their work, print to the console
 * and return an exit code; with no such switch it opens the form, and with a screenshot switch it
 * also captures a preview. The form keeps one control list per page, and ShowPage shows one list
 * while hiding the rest. The Refresh methods load install state into option rows, and
 * UpdateButtons enables Next from those rows. OnNext turns the checked rows into Step delegates,
 * and Run executes them on a background thread while the running flag blocks navigation and
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ElvaBex
{
    /// <summary>
    /// The patcher's window: a welcome page with two choices, a client page (Dark Glass game
    /// client patch plus the Dark Glass launcher), and a mod page that lists the converted
    /// mods found in the mod folders.
    /// </summary>
    public sealed class WizardForm : Form
    {
        /// <summary>
        /// Progress is only reached through Run or Preview, never from a card or the Back button.
        /// </summary>
        enum Page { Welcome, Client, Mods, Progress }

        /// <summary>
        /// Native window-attribute call used for the title bar in OnHandleCreated. Its returned
        /// status code is never checked.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// The title and subtitle labels belong to no page list, so ShowPage never hides them; each
        /// page, Run and Preview rewrite their text instead.
        /// </summary>
        readonly Label lblTitle = new Label(), lblSub = new Label();
        /// <summary>
        /// These footer buttons are shared by every page. ShowPage and UpdateButtons change
        /// btnNext's text to match the current page and mode.
        /// </summary>
        readonly GlassButton btnBack = new GlassButton("Go Back", false), btnNext = new GlassButton("Start Patch", true);
        /// <summary>
        /// Stays hidden on every page until a run finishes or the progress preview is shown;
        /// ShowPage hides it again on each page change.
        /// </summary>
        readonly GlassButton btnExtra = new GlassButton("Launch RalriFen", false);

        /// <summary>
        /// Each page's controls are kept in their own list. PageLabel and Add put a control both on the
        /// form and in one list, and ShowPage switches visibility list by list.
        /// </summary>
        readonly List<Control> welcome = new List<Control>();
        readonly List<Control> client = new List<Control>();
        readonly List<Control> mods = new List<Control>();
        readonly List<Control> progress = new List<Control>();
        /// <summary>
        /// Each client part is mapped to its row. RefreshClient, UpdateButtons and ClientSteps all
        /// read checked parts through this map.
        /// </summary>
        readonly Dictionary<ClientPart, OptionRow> partRows = new Dictionary<ClientPart, OptionRow>();
        /// <summary>
        /// These rows are rebuilt on every rescan in RefreshMods, and there are never more than
        /// four because only the first four packages get a row.
        /// </summary>
        readonly List<OptionRow> modRows = new List<OptionRow>();

        /// <summary>
        /// Holds the full scan result, which may be longer than modRows. Each row's Tag points
        /// back to its package.
        /// </summary>
        List<ModPackage> packages = new List<ModPackage>();
        /// <summary>
        /// cameFrom records the page that started the run so Run can pick its title after ShowPage
        /// has already switched page to Progress.
        /// </summary>
        Page page, cameFrom;
        readonly Image art;
        /// <summary>
        /// Stores the folder as chosen, not the resolved app folder. AppDir resolves it again on
        /// each read.
        /// </summary>
        string gameDir;
        /// <summary>
        /// Set on the UI thread before the worker starts and cleared inside the final Ui callback.
        /// While true, Back, Next and closing the window do nothing.
        /// </summary>
        bool running;

        /// <summary>
        /// These fields are filled by the Build methods, so they stay null until the constructor
        /// has called them.
        /// </summary>
        ChoiceCard cardClient, cardMods;
        Label lblGame, lblLauncher;
        GlassButton btnChangeGame;
        OptionRow rClientInstall, rClientRestore, rowLauncher, rowShortcut;
        OptionRow rModInstall, rModUninstall;
        Label lblModsEmpty, lblModsDir;
        GlassButton btnModsDir;
        GlassProgress bar;
        TextBox txtLog;
        Label lblStep;

        /// <summary>
        /// Order matters here. ShowPage(Page.Welcome) must come after all four Build calls, because
        /// it walks the page lists and RefreshWelcome writes to lblGame and lblLauncher.
        /// </summary>
        public WizardForm(string initialDir)
        {
            Text = "The RalriFen Patcher";
            ClientSize = new Size(780, 600);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Ink;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            DoubleBuffered = true;
            // If the icon cannot be extracted, the error is swallowed and the window keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            // GDI+ needs the source stream to stay open for the image's lifetime. The resource is
            // therefore copied into a MemoryStream that outlives the disposed resource stream.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("wizard-bg.jpg"))
                if (s != null) art = Image.FromStream(new MemoryStream(ReadAll(s)));
            if (art == null)
            {
                // When no embedded art exists, a loose file is looked up instead. If neither is
                // found, art stays null and OnPaintBackground draws a gradient.
                string artFile = Payload.FindFile("wizard-bg.jpg");
                if (artFile != null) art = Image.FromFile(artFile);
            }

            // The given folder is kept only if an app folder resolves from it; otherwise the
            // installed location is detected. The raw folder is kept rather than the resolved one.
            gameDir = Client.ResolveAppDir(initialDir) != null ? initialDir : Client.DetectInstallDir();

            Header(lblTitle, Theme.Title, Theme.Text, new Rectangle(36, 26, 700, 40));
            Header(lblSub, Theme.Subtitle, Theme.Muted, new Rectangle(38, 66, 700, 24));

            // All three buttons sit 60 px above the bottom edge, inside the 76 px footer strip
            // painted in OnPaintBackground. btnExtra ends at x 570, just left of btnNext at 580.
            btnBack.Bounds = new Rectangle(30, ClientSize.Height - 60, 140, 44);
            btnNext.Bounds = new Rectangle(ClientSize.Width - 200, ClientSize.Height - 60, 170, 44);
            btnExtra.Bounds = new Rectangle(ClientSize.Width - 360, ClientSize.Height - 60, 150, 44);
            btnBack.Click += OnBack; btnNext.Click += OnNext;
            btnExtra.Click += delegate { LaunchGame(); };
            Controls.Add(btnBack); Controls.Add(btnNext); Controls.Add(btnExtra);

            BuildWelcome();
            BuildClient();
            BuildMods();
            BuildProgress();
            ShowPage(Page.Welcome);
        }

        /// <summary>
        /// Copies the whole stream into a byte array so the caller can release the source stream.
        /// </summary>
        static byte[] ReadAll(Stream s) { using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Asks the window manager for attribute 20 with the int value 1 (4 bytes). Any
            // exception is swallowed and the status is ignored, so a failure only leaves the title
            // bar as it was.
            try { int useDark = 1; DwmSetWindowAttribute(Handle, 20, ref useDark, 4); }
            catch { }
        }

        /// <summary>
        /// Adds the label to the form but to no page list, which keeps it visible on every page.
        /// </summary>
        Label Header(Label l, Font f, Color c, Rectangle r)
        {
            l.Font = f; l.ForeColor = c; l.BackColor = Color.Transparent;
            l.Bounds = r; l.AutoSize = false; l.UseMnemonic = false;
            Controls.Add(l); return l;
        }
        /// <summary>
        /// UseMnemonic is off so an ampersand prints as itself, as in "Launcher &amp; Client
        /// Patch", instead of underlining the next letter.
        /// </summary>
        Label PageLabel(List<Control> pageList, string text, Font f, Color c, Rectangle r)
        {
            var l = new Label { Text = text, Font = f, ForeColor = c, BackColor = Color.Transparent, Bounds = r, AutoSize = false, UseMnemonic = false };
            Controls.Add(l); pageList.Add(l); return l;
        }
        /// <summary>
        /// Returns the control with its own type, so callers can build it inline and keep a typed
        /// field, as with cardClient or bar.
        /// </summary>
        T Add<T>(List<Control> pageList, T c) where T : Control { Controls.Add(c); pageList.Add(c); return c; }

        /// <summary>
        /// Content area between the header and the footer. At the 780x600 client size this is
        /// 24,104 with size 732x416, so its bottom is at 520 and leaves 80 px for the buttons.
        /// </summary>
        Rectangle Panel { get { return new Rectangle(24, 104, ClientSize.Width - 48, ClientSize.Height - 104 - 80); } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            var r = ClientRectangle;
            if (art != null)
            {
                // Taking the larger scale makes the image cover the whole window, cropping
                // whatever overflows. For example, 1920x1080 art gives max(0.406, 0.556) = 0.556,
                // so it is drawn about 1067 px wide and offset about 143 px left.
                float scale = Math.Max((float)r.Width / art.Width, (float)r.Height / art.Height);
                float w = art.Width * scale, h = art.Height * scale;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(art, (r.Width - w) / 2, (r.Height - h) / 2, w, h);
                // The horizontal overlay goes from alpha 236 on the left to 150 on the right, so
                // the art stays darker behind the left-aligned text.
                using (var shade = new LinearGradientBrush(r, Color.FromArgb(236, 8, 10, 18), Color.FromArgb(150, 8, 10, 18), 0f))
                    g.FillRectangle(shade, r);
            }
            else
            {
                using (var bg = new LinearGradientBrush(r, Color.FromArgb(12, 15, 28), Color.FromArgb(22, 28, 52), 60f)) g.FillRectangle(bg, r);
                using (var path = new GraphicsPath())
                {
                    // The glow ellipse starts 360 px from the right edge and 220 px above the top,
                    // so only its lower-left part shows in the corner.
                    path.AddEllipse(r.Width - 360, -220, 640, 520);
                    using (var pg = new PathGradientBrush(path) { CenterColor = Color.FromArgb(60, Theme.Cyan2), SurroundColors = new[] { Color.FromArgb(0, Theme.Cyan2) } })
                        g.FillPath(pg, path);
                }
            }

            // The darkened strip is 76 px tall, matching the footer height left by Panel, and sits
            // behind the three buttons.
            var footer = new Rectangle(0, r.Height - 76, r.Width, 76);
            using (var fb = new SolidBrush(Color.FromArgb(150, 6, 8, 14))) g.FillRectangle(fb, footer);
            using (var fl = new Pen(Theme.Line)) g.DrawLine(fl, 0, footer.Y, r.Width, footer.Y);
            // Short accent line under the title, fading from cyan to transparent over 160 px.
            using (var glow = new LinearGradientBrush(new Rectangle(38, 94, 160, 2), Theme.Cyan, Color.FromArgb(0, Theme.Cyan), 0f))
                g.FillRectangle(glow, 38, 94, 160, 2);

            // The Welcome page's cards sit straight on the background, so the rounded glass panel
            // is drawn only on the other pages. ShowPage's Invalidate(true) repaints it when the
            // page changes.
            if (page != Page.Welcome)
            {
                var panel = (RectangleF)Panel;
                using (var path = Theme.Round(panel, 14f))
                using (var fill = new SolidBrush(Theme.Glass))
                using (var border = new Pen(Theme.Line))
                { g.FillPath(fill, path); g.DrawPath(border, path); }
            }
        }

        // ---------------- Pages ----------------
        void BuildWelcome()
        {
            // Each card is 160 px tall. The second starts at y 284, which leaves an 8 px gap after
            // the first (116 + 160 = 276).
            cardClient = Add(welcome, new ChoiceCard
            {
                Title = "Launcher & Client Patch",
                Description = "Dark Glass HUD, battle UI and Poke Mart, HD minimap, title backgrounds, and the restyled launcher with a working Remember Me.",
                Icon = Glyph.Patch, Bounds = new Rectangle(28, 116, ClientSize.Width - 56, 160)
            });
            cardMods = Add(welcome, new ChoiceCard
            {
                Title = "Install Mods",
                Description = "Add your converted mods, like HD Items and Better Shiny + aura. Every replaced file is backed up and can be undone.",
                Icon = Glyph.Mods, Bounds = new Rectangle(28, 284, ClientSize.Width - 56, 160)
            });
            // Opening a page is all a card does. The install or restore choice is made on that
            // page.
            cardClient.Click += delegate { ShowPage(Page.Client); };
            cardMods.Click += delegate { ShowPage(Page.Mods); };

            // Both status lines start empty and are filled by RefreshWelcome each time Welcome is
            // shown or the folder changes.
            lblGame = PageLabel(welcome, "", Theme.Small, Theme.Muted, new Rectangle(40, 466, ClientSize.Width - 200, 20));
            lblLauncher = PageLabel(welcome, "", Theme.Small, Theme.Muted, new Rectangle(40, 486, ClientSize.Width - 200, 20));
            btnChangeGame = Add(welcome, new GlassButton("Change folder", false) { Bounds = new Rectangle(ClientSize.Width - 170, 462, 140, 42) });
            btnChangeGame.Click += delegate { PickGameDir(); };
        }

        void BuildClient()
        {
            Rectangle p = Panel;
            // y is a running layout cursor. Each section adds its own height, so inserting a row
            // pushes everything below it down.
            int x = p.X + 16, w = p.Width - 32, y = p.Y + 14;

            PageLabel(client, "WHAT TO DO", Theme.Section, Theme.Cyan, new Rectangle(x + 4, y, 200, 16)); y += 20;
            // Both radios share the group "client". Only rClientInstall is wired to RefreshClient,
            // so switching modes refreshes through that row's Checked change.
            rClientInstall = Add(client, new OptionRow { Radio = true, Group = "client", Compact = true,
                Title = "Install / Update", Bounds = new Rectangle(x, y, 200, 38) });
            rClientRestore = Add(client, new OptionRow { Radio = true, Group = "client", Compact = true,
                Title = "Restore originals", Bounds = new Rectangle(x + 212, y, 200, 38) });
            rClientInstall.CheckedChanged += delegate { RefreshClient(); };
            y += 52;

            PageLabel(client, "GAME CLIENT", Theme.Section, Theme.Cyan, new Rectangle(x + 4, y, 200, 16)); y += 18;
            // One row per client part, each 52 px tall with a 2 px gap. Tag keeps the part for
            // later lookups.
            foreach (var part in Client.Parts)
            {
                var row = Add(client, new OptionRow { Title = part.Title, Description = part.Description,
                    Bounds = new Rectangle(x, y, w, 52), Tag = part });
                row.CheckedChanged += delegate { UpdateButtons(); };
                partRows[part] = row;
                y += 54;
            }

            y += 6;
            PageLabel(client, "LAUNCHER", Theme.Section, Theme.Cyan, new Rectangle(x + 4, y, 200, 16)); y += 18;
            rowLauncher = Add(client, new OptionRow { Title = "Dark Glass Launcher",
                Description = "Restyled launcher with art backgrounds and a working Remember Me. Installed beside the original.",
                Bounds = new Rectangle(x, y, w, 52) });
            // The shortcut option can be used only when the launcher is checked and the mode is
            // install. rowShortcut is created two lines below, but this handler only runs after
            // construction.
            rowLauncher.CheckedChanged += delegate { rowShortcut.Enabled = rowLauncher.Checked && rClientInstall.Checked; UpdateButtons(); };
            y += 50;
            rowShortcut = Add(client, new OptionRow { Title = "Add a desktop shortcut", Bounds = new Rectangle(x + 30, y, 300, 30) });
        }

        void BuildMods()
        {
            // Mod rows are not created here. RefreshMods adds them at p.Y + 104, just under the
            // "MODS FOUND" header, which this cursor places at p.Y + 86.
            Rectangle p = Panel;
            int x = p.X + 16, w = p.Width - 32, y = p.Y + 14;

            PageLabel(mods, "WHAT TO DO", Theme.Section, Theme.Cyan, new Rectangle(x + 4, y, 200, 16)); y += 20;
            rModInstall = Add(mods, new OptionRow { Radio = true, Group = "mods", Compact = true,
                Title = "Install", Bounds = new Rectangle(x, y, 200, 38) });
            rModUninstall = Add(mods, new OptionRow { Radio = true, Group = "mods", Compact = true,
                Title = "Uninstall", Bounds = new Rectangle(x + 212, y, 200, 38) });
            rModInstall.CheckedChanged += delegate { RefreshMods(false); };
            y += 52;

            PageLabel(mods, "MODS FOUND", Theme.Section, Theme.Cyan, new Rectangle(x + 4, y, 200, 16));
            // Shown in place of the rows when a scan finds nothing; RefreshMods controls its
            // visibility.
            lblModsEmpty = PageLabel(mods, "No converted mods found yet. Choose the folder that holds them (each mod is a *-manifest.json with its .zip files), for example MODS\\converted.",
                Theme.Body, Theme.Muted, new Rectangle(x + 4, y + 26, w - 8, 60));

            // With the 416 px panel this is p.Y + 362. Four 58 px rows starting at p.Y + 104 end
            // at p.Y + 334, so four is the most that fit above the folder label.
            int bottom = p.Bottom - 54;
            lblModsDir = PageLabel(mods, "", Theme.Small, Theme.Muted, new Rectangle(x + 4, bottom + 2, w - 170, 36));
            btnModsDir = Add(mods, new GlassButton("Mods folder...", false) { Bounds = new Rectangle(p.Right - 172, bottom - 2, 156, 42) });
            btnModsDir.Click += delegate { PickModsDir(); };
        }

        void BuildProgress()
        {
            Rectangle p = Panel;
            lblStep = PageLabel(progress, "", Theme.RowTitle, Theme.Text, new Rectangle(p.X + 20, p.Y + 18, p.Width - 40, 22));
            bar = Add(progress, new GlassProgress { Bounds = new Rectangle(p.X + 20, p.Y + 46, p.Width - 40, 14) });
            // A read-only multi-line box fills the panel below the bar. Log appends a timestamped
            // line to it for each message.
            txtLog = Add(progress, new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(12, 14, 22), ForeColor = Color.FromArgb(196, 206, 232), Font = Theme.Mono,
                Bounds = new Rectangle(p.X + 20, p.Y + 76, p.Width - 40, p.Height - 96)
            });
        }

        /// <summary>
        /// Every control in the four lists is shown or hidden here, but no control is created. Mod
        /// rows added later by RefreshMods set their own visibility.
        /// </summary>
        void ShowPage(Page next)
        {
            page = next;
            foreach (var c in welcome) c.Visible = next == Page.Welcome;
            foreach (var c in client) c.Visible = next == Page.Client;
            foreach (var c in mods) c.Visible = next == Page.Mods;
            foreach (var c in progress) c.Visible = next == Page.Progress;
            // Hidden on every page change and shown again only when a run finishes or in the
            // progress preview.
            btnExtra.Visible = false;

            switch (next)
            {
                case Page.Welcome:
                    lblTitle.Text = "Welcome to The RalriFen Patcher";
                    lblSub.Text = "What would you like to do?";
                    // Welcome has no Next action. The Back button becomes Exit and closes the form
                    // through OnBack.
                    btnBack.Text = "Exit"; btnBack.Enabled = true; btnNext.Visible = false;
                    RefreshWelcome();
                    break;
                case Page.Client:
                    lblTitle.Text = "Launcher & Client Patch";
                    lblSub.Text = "Choose what to install. Originals are backed up first and can be restored any time.";
                    btnBack.Text = "Go Back"; btnNext.Visible = true;
                    // Defaults to install mode the first time the page opens. Later visits keep
                    // whichever radio the user chose.
                    if (!(rClientInstall.Checked || rClientRestore.Checked)) rClientInstall.Checked = true;
                    RefreshClient();
                    break;
                case Page.Mods:
                    lblTitle.Text = "Install Mods";
                    lblSub.Text = "Pick the mods to add. Replaced game files are backed up first and can be undone.";
                    btnBack.Text = "Go Back"; btnNext.Visible = true;
                    if (!(rModInstall.Checked || rModUninstall.Checked)) rModInstall.Checked = true;
                    // Rescans the mod folders on every visit, so packages added since the last
                    // visit appear.
                    RefreshMods(true);
                    break;
                case Page.Progress:
                    // Titles are set by the caller, Run or Preview, not here. btnNext becomes
                    // Close, which OnNext handles by closing the form.
                    btnBack.Text = "Back to Start"; btnNext.Visible = true; btnNext.Text = "Close";
                    break;
            }
            Invalidate(true);
        }

        /// <summary>
        /// Resolved again on every read, so after a new folder is picked, every later read uses it.
        /// </summary>
        string AppDir { get { return Client.ResolveAppDir(gameDir); } }

        void RefreshWelcome()
        {
            string app = AppDir;
            if (app == null)
            {
                lblGame.Text = "Game: not found. Choose your RalriFen folder (the one with RalriFen.exe).";
                lblGame.ForeColor = Theme.Bad;
            }
            else
            {
                // Counts the parts that report installed. For example, two of four parts gives "2
                // of 4 patch parts active" in the OK colour, and zero gives "not patched" in the
                // muted colour.
                int installed = Client.Parts.Count(pt => Client.IsInstalled(app, pt));
                lblGame.Text = "Game: " + Client.GameRoot(app) + "   ("
                    + (installed == 0 ? "not patched" : installed + " of " + Client.Parts.Length + " patch parts active") + ")";
                lblGame.ForeColor = installed == 0 ? Theme.Muted : Theme.Ok;
            }
            lblLauncher.Text = Launcher.Found
                ? "Launcher: " + Launcher.Dir + (Launcher.Installed ? "   (Dark Glass installed)" : "")
                : "Launcher: not found (install the RalriFen Launcher first to use the Dark Glass launcher)";
            lblLauncher.ForeColor = Launcher.Installed ? Theme.Ok : Theme.Muted;

            // Both cards stay clickable even without a game folder. The client card only shows a
            // footer hint, and the pages themselves disable their rows.
            cardClient.Enabled = true;
            cardMods.Enabled = true;
            cardClient.Footer = app == null ? "Pick the game folder first" : null;
            cardMods.Footer = null;
            cardClient.Invalidate();
        }

        /// <summary>
        /// Turns a part state into a label and its colour through the out parameter. The default
        /// branch covers NotInstalled and any other value.
        /// </summary>
        static string StateText(PartState s, out Color c)
        {
            switch (s)
            {
                case PartState.Installed: c = Theme.Ok; return "Installed";
                case PartState.UpdateReady: c = Theme.Warn; return "Update ready";
                case PartState.Partial: c = Theme.Warn; return "Partly installed";
                default: c = Theme.Dim; return "Not installed";
            }
        }

        void RefreshClient()
        {
            string app = AppDir;
            bool install = rClientInstall.Checked;
            foreach (var kv in partRows)
            {
                OptionRow row = kv.Value;
                // Without a game folder every part row is disabled and unchecked, so UpdateButtons
                // can only enable Next through the launcher row.
                if (app == null)
                {
                    row.Status = "Game not found"; row.StatusColor = Theme.Bad; row.Enabled = false; row.Checked = false;
                    continue;
                }
                PartState state = Client.State(app, kv.Key);
                Color c; row.Status = StateText(state, out c); row.StatusColor = c;
                bool havePayload = Client.HasPayload(kv.Key);
                // In install mode a missing payload replaces the state text, even if the part is
                // installed.
                if (install && !havePayload)
                {
                    row.Status = "Not in this patcher"; row.StatusColor = Theme.Dim;
                }
                // In install mode a row is usable only if this patcher carries its payload. In
                // restore mode it is usable only if something is installed. Checked then copies
                // Enabled, so every usable row starts selected.
                row.Enabled = install ? havePayload : state != PartState.NotInstalled;
                row.Checked = row.Enabled;
                row.Invalidate();
            }
            PartState launcherState = Launcher.State();
            Color lc; rowLauncher.Status = StateText(launcherState, out lc); rowLauncher.StatusColor = lc;
            bool launchPayload = Payload.Has(Launcher.PayloadName);
            // A missing launcher takes priority over a missing payload, and either one replaces
            // the state text.
            if (!Launcher.Found) { rowLauncher.Status = "Launcher not found"; rowLauncher.StatusColor = Theme.Bad; }
            else if (install && !launchPayload) { rowLauncher.Status = "Not in this patcher"; rowLauncher.StatusColor = Theme.Dim; }
            rowLauncher.Enabled = Launcher.Found && (install ? launchPayload : Launcher.Installed);
            rowLauncher.Checked = rowLauncher.Enabled;
            rowShortcut.Title = install ? "Add a desktop shortcut" : "Also remove the desktop shortcut";
            // The page check stops this row from showing on other pages when the refresh runs from
            // a radio change elsewhere. In restore mode the row is hidden.
            rowShortcut.Visible = page == Page.Client && install;
            rowShortcut.Enabled = rowLauncher.Checked;
            // Preselected only in install mode and only if the shortcut file does not exist yet.
            rowShortcut.Checked = install && !File.Exists(Launcher.Shortcut);
            rowLauncher.Invalidate();
            UpdateButtons();
        }

        void RefreshMods(bool rescan)
        {
            string app = AppDir;
            if (rescan)
            {
                // Old rows are removed from the form and from the page list before being disposed,
                // so ShowPage never touches a disposed control.
                foreach (var r in modRows) { Controls.Remove(r); mods.Remove(r); r.Dispose(); }
                modRows.Clear();
                // Scans the default roots with no log callback, so scan messages are discarded in
                // the window.
                packages = Mods.Scan(Mods.DefaultRoots(), null);
                Rectangle p = Panel;
                int y = p.Y + 104;
                foreach (var pkg in packages.Take(4))
                {
                    var row = Add(mods, new OptionRow { Title = pkg.DisplayName, Description = pkg.Summary,
                        Bounds = new Rectangle(p.X + 16, y, p.Width - 32, 56), Tag = pkg });
                    row.CheckedChanged += delegate { UpdateButtons(); };
                    modRows.Add(row);
                    y += 58;
                }
                // The new rows were not in the list when ShowPage ran, so they take visibility
                // from the current page here.
                foreach (var r in modRows) r.Visible = page == Page.Mods;
            }
            lblModsEmpty.Visible = page == Page.Mods && modRows.Count == 0;
            // Lists only the roots that exist. The "<built in>" entry is checked with
            // Mods.HasBuiltIn and shown as built into the patcher. When none qualify, the single
            // text "(no mods folder yet)" is shown.
            lblModsDir.Text = "Looking in: " + string.Join("  |  ",
                Mods.DefaultRoots().Where(r => r == Mods.BuiltInRoot ? Mods.HasBuiltIn() : Directory.Exists(r))
                    .Select(r => r == Mods.BuiltInRoot ? "built into the patcher" : r).DefaultIfEmpty("(no mods folder yet)").ToArray());

            bool install = rModInstall.Checked;
            string gameRoot = app == null ? null : Client.GameRoot(app);
            foreach (var row in modRows)
            {
                var pkg = (ModPackage)row.Tag;
                if (gameRoot == null)
                {
                    row.Status = "Game not found"; row.StatusColor = Theme.Bad; row.Enabled = false; row.Checked = false;
                    continue;
                }
                bool installed = Mods.IsInstalled(gameRoot, pkg);
                row.Status = installed ? (Mods.IsLegacy(gameRoot, pkg) ? "Installed (old script)" : "Installed") : "Not installed";
                row.StatusColor = installed ? Theme.Ok : Theme.Dim;
                // Install mode enables every row and preselects those not installed. Uninstall
                // mode enables and preselects only installed ones.
                row.Enabled = install || installed;
                row.Checked = install ? !installed : installed;
                row.Invalidate();
            }
            UpdateButtons();
        }

        void UpdateButtons()
        {
            if (page == Page.Client)
            {
                bool install = rClientInstall.Checked;
                btnNext.Text = install ? "Start Patch" : "Restore Selected";
                // Next is usable if any row is both checked and enabled, part or launcher. A
                // checked but disabled row does not count.
                btnNext.Enabled = partRows.Values.Any(r => r.Checked && r.Enabled) || (rowLauncher.Checked && rowLauncher.Enabled);
                // The null check covers calls made before BuildClient has created rowShortcut.
                if (rowShortcut != null) rowShortcut.Enabled = rowLauncher.Checked && install;
            }
            else if (page == Page.Mods)
            {
                btnNext.Text = rModInstall.Checked ? "Install Mods" : "Uninstall Selected";
                btnNext.Enabled = modRows.Any(r => r.Checked && r.Enabled);
            }
        }

        // ---------------- Folders ----------------
        void PickGameDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select the RalriFen game folder (the one with RalriFen.exe and the app folder)";
                if (!string.IsNullOrEmpty(gameDir) && Directory.Exists(gameDir)) dlg.SelectedPath = gameDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The choice is rejected unless an app folder resolves from it, so gameDir never
                // holds an unusable folder picked here.
                if (Client.ResolveAppDir(dlg.SelectedPath) == null)
                {
                    MessageBox.Show(this, "RalriFen.cfg was not found in that folder or its app subfolder.",
                        "The RalriFen Patcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                gameDir = dlg.SelectedPath;
                // The choice is stored in settings, and only Welcome is refreshed because this
                // picker lives on that page.
                Settings.Set("gameDir", gameDir);
                RefreshWelcome();
            }
        }

        void PickModsDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select the folder that holds your converted mods (for example MODS\\converted)";
                string cur = Settings.Get("modsDir");
                if (!string.IsNullOrEmpty(cur) && Directory.Exists(cur)) dlg.SelectedPath = cur;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Stores the folder, then rescans. The rescan reads its roots from
                // Mods.DefaultRoots() again rather than from this dialog.
                Settings.Set("modsDir", dlg.SelectedPath);
                RefreshMods(true);
            }
        }

        // ---------------- Navigation + running ----------------
        void OnBack(object sender, EventArgs e)
        {
            // Ignored while a run is in progress, even though the button is also disabled then.
            if (running) return;
            if (page == Page.Welcome) { Close(); return; }
            ShowPage(Page.Welcome);
        }

        void OnNext(object sender, EventArgs e)
        {
            if (running) return;
            if (page == Page.Progress) { Close(); return; }
            // Checked before any step is built, so nothing is backed up or replaced while the game
            // is open.
            if (Client.IsRunning())
            {
                MessageBox.Show(this, "RalriFen is running. Close the game first, then press Start again.",
                    "The RalriFen Patcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<Step> steps = page == Page.Client ? ClientSteps() : ModSteps();
            // An empty list, such as mods with no game folder, leaves the page unchanged.
            if (steps.Count == 0) return;
            // Must be set before Run, because Run switches page to Progress and uses cameFrom to
            // pick its title.
            cameFrom = page;
            Run(steps);
        }

        List<Step> ClientSteps()
        {
            var steps = new List<Step>();
            string app = AppDir;
            bool install = rClientInstall.Checked;
            // Only rows that are both checked and enabled are used, the same test UpdateButtons
            // applies.
            var parts = partRows.Where(kv => kv.Value.Checked && kv.Value.Enabled).Select(kv => kv.Key).ToList();
            if (app != null && parts.Count > 0)
            {
                foreach (var part in parts)
                {
                    steps.Add(new Step
                    {
                        Name = (install ? "Installing " : "Removing ") + part.Title,
                        Run = (log, prog) => { if (install) Client.Install(app, part, log); else Client.Remove(app, part, log); }
                    });
                }
                // Added once, after all part steps and only when some part was chosen, so the cfg
                // update sees the final set of installed parts.
                steps.Add(new Step { Name = "Updating RalriFen.cfg", Run = (log, prog) => Client.SyncClasspath(app, log) });
            }
            if (rowLauncher.Checked && rowLauncher.Enabled)
            {
                // Read now on the UI thread, because the step runs on the worker thread and must
                // not read controls.
                bool shortcut = rowShortcut.Checked;
                steps.Add(new Step
                {
                    Name = install ? "Installing the Dark Glass Launcher" : "Removing the Dark Glass Launcher",
                    Run = (log, prog) => { if (install) Launcher.Install(shortcut, log); else Launcher.Remove(log); }
                });
            }
            return steps;
        }

        List<Step> ModSteps()
        {
            var steps = new List<Step>();
            string app = AppDir;
            if (app == null) return steps;
            string gameRoot = Client.GameRoot(app);
            bool install = rModInstall.Checked;
            // Rows keep their on-screen order. For example, picking A then B installs A, then B,
            // and uninstalls B, then A.
            var picked = modRows.Where(r => r.Checked && r.Enabled).ToList();
            if (!install) picked.Reverse();          // undo in reverse so files put back cleanly
            foreach (var row in picked)
            {
                ModPackage pkg = (ModPackage)row.Tag;
                steps.Add(new Step
                {
                    Name = (install ? "Installing " : "Uninstalling ") + pkg.DisplayName,
                    Run = (log, prog) => { if (install) Mods.Install(gameRoot, pkg, log, prog); else Mods.Uninstall(gameRoot, pkg, log); }
                });
            }
            return steps;
        }

        void Log(string msg)
        {
            // Called from the worker thread, the call re-posts itself to the UI thread with
            // BeginInvoke, which does not wait, and returns at once.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), msg); return; }
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
        }

        /// <summary>
        /// Runs the action now on the UI thread, or posts it without waiting when called from
        /// another thread.
        /// </summary>
        void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }

        void Run(List<Step> steps)
        {
            running = true;
            txtLog.Clear();
            bar.Value = 0; bar.Failed = false;
            lblTitle.Text = cameFrom == Page.Mods ? "Working on your mods" : "Patching RalriFen";
            lblSub.Text = "Keep the game and launcher closed until this finishes.";
            ShowPage(Page.Progress);
            // Disabled after ShowPage, because ShowPage makes btnNext visible and sets texts but
            // never disables it.
            btnBack.Enabled = false; btnNext.Enabled = false;

            var t = new Thread(delegate ()
            {
                int failed = 0;
                for (int i = 0; i < steps.Count; i++)
                {
                    Step s = steps[i];
                    // Each step gets an equal share of the bar, using whole numbers. With three
                    // steps, span is 33 and the steps start at 0, 33 and 66; a report of 50 in
                    // step two draws 33 + 16 = 49.
                    int baseP = i * 100 / steps.Count, span = 100 / steps.Count;
                    Ui(delegate { lblStep.Text = s.Name + "..."; bar.Value = baseP; });
                    Log(s.Name + "...");
                    // A failing step is counted and logged, and the loop goes on with the next
                    // one, so one error does not stop later steps.
                    try { s.Run(Log, pct => Ui(delegate { bar.Value = baseP + span * pct / 100; })); }
                    catch (Exception ex) { failed++; Log("ERROR: " + ex.Message); }
                }
                Ui(delegate
                {
                    // Cleared inside the UI callback, so Back, Next and closing are unblocked only
                    // once the final texts are in place.
                    running = false;
                    // Set to 100 explicitly, since the integer shares stop short, at 99 for three
                    // steps.
                    bar.Value = 100; bar.Failed = failed > 0;
                    lblTitle.Text = failed == 0 ? "All done" : "Finished with problems";
                    lblSub.Text = failed == 0
                        ? "Everything you picked is in place. Originals are backed up."
                        : failed + " step(s) failed and were left unchanged. See the log below.";
                    lblStep.Text = failed == 0 ? "Done." : "Done, with errors.";
                    lblStep.ForeColor = failed == 0 ? Theme.Ok : Theme.Bad;
                    btnBack.Enabled = true; btnNext.Enabled = true;
                    btnExtra.Visible = true;
                    btnExtra.Text = Launcher.Installed ? "Open Launcher" : "Launch RalriFen";
                    // Usable if either a launcher or the game executable can be found; LaunchGame
                    // tries them in that order.
                    btnExtra.Enabled = Launcher.Found || Client.FindExe(AppDir) != null;
                    Log(failed == 0 ? "Finished." : "Finished with " + failed + " error(s).");
                    Invalidate(true);
                });
            });
            // Background status keeps the process from waiting on this thread if it exits, though
            // OnFormClosing already refuses to close during a run.
            t.IsBackground = true;
            t.Start();
        }

        void LaunchGame()
        {
            // The launcher takes priority. Otherwise the game executable starts with its own
            // folder as working directory, and with neither, nothing happens.
            if (Launcher.Found) { Launcher.Start(); return; }
            string exe = Client.FindExe(AppDir);
            if (exe != null) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels every close while running, including the title-bar button, so the worker's
            // posted UI updates never reach a disposed form.
            if (running) e.Cancel = true;
            base.OnFormClosing(e);
        }

        // ---------------- Preview support (--shot) ----------------
        /// <summary>Jump straight to a page for offscreen preview captures.</summary>
        internal void Preview(string pageName, bool restore)
        {
            // Any name other than client, mods or progress falls back to Welcome.
            Page p = pageName == "client" ? Page.Client : pageName == "mods" ? Page.Mods : pageName == "progress" ? Page.Progress : Page.Welcome;
            if (p == Page.Progress)
            {
                cameFrom = Page.Client;
                ShowPage(Page.Progress);
                lblTitle.Text = "All done";
                lblSub.Text = "Everything you picked is in place. Originals are backed up.";
                lblStep.Text = "Done.";
                lblStep.ForeColor = Theme.Ok;
                bar.Value = 100;
                btnExtra.Visible = true;
                btnExtra.Text = "Open Launcher";
                string[] sample = {
                    "Installing Dark Glass HUD...",
                    "Copied RalriFen-DarkGlass-Patch.jar (690 KB).",
                    "Installing HD Minimap...","Copied RalriFen-DarkGlass-Minimap1.jar (22710 KB).","Copied RalriFen-DarkGlass-Minimap2.jar (22220 KB).",
                    "Updating RalriFen.cfg...","RalriFen.cfg now loads 4 Dark Glass jar(s).",
                    "Installing the Dark Glass Launcher...","Installed ralrifen-launcher-darkglass.exe (26 MB) beside the original launcher, which is left untouched.",
                    "Finished."};
                foreach (var l in sample) Log(l);
            }
            else
            {
                ShowPage(p);
                // Applied after ShowPage, since ShowPage defaults an unset pair of radios to
                // install. Setting the restore radio then refreshes the rows through the wired
                // handlers.
                if (restore && p == Page.Client) rClientRestore.Checked = true;
                if (restore && p == Page.Mods) rModUninstall.Checked = true;
            }
        }

        /// <summary>
        /// Windows Forms and the folder dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string auto = null, explicitDir = null, shotPage = null, shotOut = null, oneMod = null;
            bool shotRestore = false;
            // A later mode switch overwrites an earlier one. A switch that lacks its following
            // value is skipped, and --shot needs two following values.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--install") auto = "install";
                else if (args[i] == "--restore") auto = "restore";
                else if (args[i] == "--dir" && i + 1 < args.Length) explicitDir = args[++i];
                else if (args[i] == "--shot" && i + 2 < args.Length) { shotPage = args[++i]; shotOut = args[++i]; }
                else if (args[i] == "--shot-restore") { shotRestore = true; }
                else if ((args[i] == "--mod-install" || args[i] == "--mod-uninstall") && i + 1 < args.Length) { auto = args[i]; oneMod = args[++i]; }
                else if (args[i] == "--launcher-install" || args[i] == "--launcher-remove") auto = args[i];
            }

            // Both launcher switches run before any game folder lookup and always return 0.
            if (auto == "--launcher-install")
            {
                Launcher.Install(false, Console.WriteLine);
                return 0;
            }
            if (auto == "--launcher-remove")
            {
                Launcher.Remove(Console.WriteLine);
                return 0;
            }

            if (auto != null)
            {
                string start = explicitDir ?? Client.DetectInstallDir();
                string app = Client.ResolveAppDir(start);
                // Exits with code 1 when no app folder resolves from --dir or the detected
                // location.
                if (app == null) { Console.Error.WriteLine("RalriFen.cfg not found in: " + (start ?? "<none>")); return 1; }
                if (oneMod != null)
                {
                    string only = null;
                    // A value like "<built in>:HD Items" limits the scan to the packages inside
                    // the patcher and keeps only the one whose display name matches "HD Items",
                    // ignoring case. The name starts after the 10 characters of "<built in>" and
                    // the colon.
                    if (oneMod.StartsWith(Mods.BuiltInRoot + ":", StringComparison.Ordinal)) { only = oneMod.Substring(Mods.BuiltInRoot.Length + 1); oneMod = Mods.BuiltInRoot; }
                    var roots = new[] { oneMod };
                    var found = Mods.Scan(roots, Console.Error.WriteLine);
                    if (only != null) found = found.Where(f => string.Equals(f.DisplayName, only, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Reversed so packages are uninstalled in the opposite order to installing, as
                    // ModSteps does.
                    if (auto == "--mod-uninstall") found.Reverse();
                    if (found.Count == 0) { Console.Error.WriteLine("No mod package (*-manifest.json + .zip) in " + oneMod); return 1; }
                    int errs = 0;
                    foreach (var pkg in found)
                        try
                        {
                            // The progress callback is ignored on the console. Each package's
                            // exception is caught and counted, so later packages still run.
                            if (auto == "--mod-install") Mods.Install(Client.GameRoot(app), pkg, Console.WriteLine, pct => { });
                            else Mods.Uninstall(Client.GameRoot(app), pkg, Console.WriteLine);
                        }
                        catch (Exception ex) { Console.Error.WriteLine("ERROR: " + ex.Message); errs++; }
                    // Exit code 1 if any package failed.
                    return errs == 0 ? 0 : 1;
                }
                // --restore removes every part, while --install installs only the parts this
                // patcher carries a payload for. The cfg is updated once afterwards.
                foreach (var part in Client.Parts)
                {
                    if (auto == "restore") Client.Remove(app, part, Console.WriteLine);
                    else if (Client.HasPayload(part)) Client.Install(app, part, Console.WriteLine);
                }
                Client.SyncClasspath(app, Console.WriteLine);
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new WizardForm(explicitDir);
            // With --shot, the form opens a page preview once shown and saves a capture of it.
            if (shotPage != null)
                form.Shown += delegate
                {
                    form.Preview(shotPage, shotRestore);
                    // A Windows Forms timer ticks on the UI thread and gives the window 1.5
                    // seconds to paint before the capture.
                    var timer = new System.Windows.Forms.Timer { Interval = 1500 };
                    timer.Tick += delegate
                    {
                        timer.Stop();
                        using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                        {
                            using (var gr = Graphics.FromImage(bmp))
                                gr.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, form.ClientSize);
                            bmp.Save(shotOut, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        // Closing the form ends Application.Run, and Main returns 0.
                        form.Close();
                    };
                    timer.Start();
                };
            Application.Run(form);
            return 0;
        }
    }
}
