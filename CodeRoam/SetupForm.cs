/*
 * A six-page setup wizard: a welcome page that can also install the app, a guide to creating the
 * vault repository on GitHub, GitHub sign-in, choosing the repository, setting or entering the
 * passphrase, and a first sync. All pages are built once in the constructor and switched by GoTo,
 * which shows one page, moves the step rail and starts that page's own work. OnNext drives the
 * forward path and awaits slow work on background tasks. The fields creds, token, login, tm, api,
 * repo, store, vault, joining and key are filled in that order as the pages are passed, so each
 * later step relies on the earlier ones having run. SetBusy and UpdateButtons keep a second step
 * from starting while one runs, and leaving through Finish, or closing on the sync page, ends in
 * HandOff.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CodeRoam
{
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Opened by the repository-preparation page; the query string asks GitHub's new-repository
        /// form to pre-fill the name, private visibility and description.
        /// </summary>
        const string NewRepoUrl =
            "https://github.com/new?name=coderoam-vault&visibility=private" +
            "&description=Encrypted+CodeRoam+chat+vault";

        /// <summary>
        /// Supplies every on-disk location the wizard reads or writes: the saved token, the key
        /// file, the config and the temp folder handed to the vault and sync code.
        /// </summary>
        readonly AppPaths P;
        readonly Logger log;
        /// <summary>
        /// Null when nothing is to be installed; then the welcome page shows no install line,
        /// InstallNow returns at once, and HandOff neither redirects the startup path nor launches
        /// anything.
        /// </summary>
        readonly InstallPlan plan;

        /// <summary>
        /// Convenience overload that passes a null install plan.
        /// </summary>
        public SetupForm(AppPaths paths, Logger log) : this(paths, log, null) { }

        // It also takes the install plan, so this one window installs,
        // connects, syncs, and hands the running job over to the installed copy.
        public SetupForm(AppPaths paths, Logger log, InstallPlan plan)
        {
            P = paths; this.log = log; this.plan = plan;
            // Theme.Prepare runs before any control is built and Theme.Finish after all of them,
            // so the two bracket the whole construction.
            Theme.Prepare(this);

            Text = "CodeRoam setup"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(940, 640);

            // Brand panel
            var brand = new GradientPanel { Dock = DockStyle.Left, Width = 292 };
            // The brand panel is sent to the back below, which makes WinForms dock it before the
            // footer: it takes the full height on the left, and the footer spans only the area to
            // its right.
            Controls.Add(brand);
            brand.Controls.Add(new PictureBox
            { Left = 34, Top = 36, Width = 52, Height = 52, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = Icons.LogoWhite() });
            Theme.Label(brand, "CodeRoam", 96, 40, 190, 44, Theme.Display(22f), Color.White).TextAlign = ContentAlignment.MiddleLeft;
            Theme.Label(brand, "Your Claude Code chats, wherever you roam.", 36, 106, 230, 60,
                Theme.Regular(10.5f), Color.FromArgb(225, Color.White));
            // The rail lists five steps for six pages, because the welcome page has no step of its
            // own; GoTo maps page n to step n - 1.
            rail.SetBounds(38, 214, 230, 270);
            rail.Steps = new[] { "Create vault repository", "Connect to GitHub", "Choose your vault", "Set your passphrase", "First sync" };
            brand.Controls.Add(rail);
            Theme.Label(brand, AppInfo.VersionLabel, 36, 596, 220, 20,
                Theme.Regular(8.75f), Color.FromArgb(190, Color.White));

            // Footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Theme.Bg };
            Controls.Add(footer);
            cancel = new FlatButton { Text = "Cancel", Kind = ButtonKind.Ghost, Left = 44, Top = 26, Width = 100 };
            back = new FlatButton { Text = "Back", Kind = ButtonKind.Secondary, Left = 308, Top = 26, Width = 100 };
            next = new FlatButton { Text = "Continue", Kind = ButtonKind.Primary, Left = 420, Top = 26, Width = 172 };
            footer.Controls.Add(cancel); footer.Controls.Add(back); footer.Controls.Add(next);
            // Back is ignored while a step runs, on the welcome page, and on the sync page, since
            // by then the key and config are already saved.
            back.Click += delegate { if (!busy && page > 0 && page < 5) GoTo(page - 1); };
            next.Click += OnNext;
            // Closing goes through the FormClosing handler below, so Cancel also stops a GitHub
            // sign-in that is still waiting.
            cancel.Click += delegate { Close(); };

            body.Dock = DockStyle.Fill; body.BackColor = Theme.Bg;
            Controls.Add(body);
            // Bringing body to the front makes the Fill panel dock last, so it takes only the
            // space the brand panel and footer leave.
            body.BringToFront(); brand.BringToFront(); brand.SendToBack();

            // Each NewPage call appends to pages, so this build order fixes the page numbers GoTo
            // and OnNext use: 0 welcome, 1 repository guide, 2 connect, 3 choose, 4 passphrase, 5
            // sync.
            BuildWelcome(); BuildRepoPrep(); BuildConnect();
            BuildChoose(); BuildPass(); BuildSync();
            GoTo(0);

            // Closing cancels any browser sign-in still waiting; closing on the sync page, even
            // with the upload still running, still runs HandOff, which guards itself against
            // running twice.
            FormClosing += delegate { if (connectCts != null) connectCts.Cancel(); if (page == 5) HandOff(); };
            Theme.Finish(this);
        }

        /// <summary>
        /// Hosts all six pages stacked with Dock Fill, of which GoTo keeps only one visible.
        /// </summary>
        Panel body = new Panel();
        readonly List<Panel> pages = new List<Panel>();
        readonly StepRail rail = new StepRail();
        FlatButton back, next, cancel;
        /// <summary>
        /// Index of the visible page, 0 to 5.
        /// </summary>
        int page;
        /// <summary>
        /// busy marks a step in progress; synced turns true once the first sync returns, whether or
        /// not it succeeded; handedOff makes HandOff run only once.
        /// </summary>
        bool busy, synced, handedOff;
        /// <summary>
        /// Created fresh on each Connect click and cancelled from FormClosing, which ends the wait
        /// for the browser.
        /// </summary>
        CancellationTokenSource connectCts;

        // State
        AppCreds creds; TokenSet token; string login; TokenManager tm; GitHubApi api;
        List<RepoInfo> repos = new List<RepoInfo>();
        /// <summary>
        /// repo and store are set by ChooseRepo; vault is read there or created in DoPassphrase;
        /// joining is true when the chosen repository already held a vault; key is the derived key
        /// saved to disk and used by the first sync.
        /// </summary>
        RepoInfo repo;
        GitHubStore store; VaultFile vault; bool joining;
        byte[] key;

        // Controls
        Label connectStatus, repoStatus, passLead, pass2Label, passMeterLabel, syncStatus, syncResult, syncNote;
        SlimProgress connectBar, syncBar, passMeter;
        RepoListBox repoList;
        RoundedTextBox pass1, pass2;
        Toggle showPass, autoStart;
        FlatButton connectBtn;

        // Shared text positions
        const int CX = 56, CW = 548;

        // Page with header
        Panel NewPage(string title, string lead)
        {
            // Pages start hidden and only GoTo shows one; adding the page to pages here is what
            // gives it its index.
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
            body.Controls.Add(p); pages.Add(p);
            Theme.Label(p, title, CX, 40, CW, 46, Theme.Display(25f), Theme.Ink);
            // A null lead leaves the area empty for pages that fill it themselves, as the
            // passphrase page does in PreparePassPage.
            if (lead != null) Theme.Label(p, lead, CX, 94, CW, 62, Theme.Regular(10.5f), Theme.Body);
            return p;
        }

        /// <summary>
        /// Draws a numbered gradient dot with a label to its right; the label is w minus 86 pixels
        /// wide, so with CW (548) it is 462 wide starting at x 62.
        /// </summary>
        static void NumStep(Control parent, int n, string text, int y, int w)
        {
            var dot = new Canvas { Left = 24, Top = y, Width = 26, Height = 26 };
            dot.Paint += delegate(object s, PaintEventArgs e)
            {
                var c = e.Graphics;
                c.SmoothingMode = SmoothingMode.AntiAlias;
                c.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                float u, k; Theme.Design(c, dot.Width, dot.Height, out u, out k);
                // The half-pixel inset keeps the anti-aliased edge of the 25-pixel circle inside
                // the 26-pixel canvas.
                var rect = new RectangleF(0.5f, 0.5f, 25f, 25f);
                using (var b = Theme.Brand(rect, 0))
                    c.FillEllipse(b, rect);
                using (var white = new SolidBrush(Color.White))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    c.DrawString(n.ToString(), Theme.SemiPx(9.5f), white, new RectangleF(0, 0, 26, 27), sf);
            };
            parent.Controls.Add(dot);
            var lb = Theme.Label(parent, text, 62, y, w - 86, 26, Theme.Regular(10f), Theme.Body);
            lb.TextAlign = ContentAlignment.MiddleLeft;
        }

        /// <summary>
        /// Places a card at the shared left edge and width, y pixels down the page and h pixels
        /// tall.
        /// </summary>
        static Card NewCard(Panel p, int y, int h)
        {
            var c = new Card { Left = CX, Top = y, Width = CW, Height = h };
            p.Controls.Add(c);
            return c;
        }

        // Welcome card: a round brand badge holding an icon, then a title and a line of text.
        static void Feature(Panel p, int y, string glyph, string title, string text)
        {
            var card = NewCard(p, y, 78);
            var ic = new Canvas { Left = 18, Top = 16, Width = 46, Height = 46 };
            ic.Paint += delegate(object s, PaintEventArgs e)
            {
                var c = e.Graphics;
                c.SmoothingMode = SmoothingMode.AntiAlias;
                c.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                float u, k; Theme.Design(c, ic.Width, ic.Height, out u, out k);
                var rect = new RectangleF(0, 0, 45, 45);
                using (var b = Theme.Brand(rect, 0)) c.FillEllipse(b, rect);
                // When Theme.HasIcons is false, a plain bullet in the semibold font replaces the
                // glyph, so the glyph is only ever drawn with the icon font.
                using (var w = new SolidBrush(Color.White))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    c.DrawString(Theme.HasIcons ? glyph : "•",
                        Theme.HasIcons ? Theme.IconPx(16f) : Theme.SemiPx(14f), w, rect, sf);
            };
            card.Controls.Add(ic);
            Theme.Label(card, title, 80, 16, 448, 24, Theme.Semibold(11f), Theme.Ink);
            Theme.Label(card, text, 80, 42, 448, 28, Theme.Regular(9.75f), Theme.Muted);
        }

        // ---------------------------------------------------------------- pages

        // Clarify it's not affiliated with Anthropic at the first point a reader can
        // see the name, not in the footer where nobody decides anything.
        void BuildWelcome()
        {
            var p = NewPage("Your chats, on every PC", "CodeRoam keeps your Claude Code conversations in step across your computers, so you can pick one up wherever you sit down.");
            Feature(p, 172, "\uE72E", "Encrypted before it leaves this PC", "Only your passphrase can unlock your chats. Not GitHub, not us.");
            Feature(p, 262, "\uE753", "Stored in your own private repository", "On your GitHub account. There is no CodeRoam server.");
            Feature(p, 352, "\uE772", "Resume any chat, in any folder", "Folders that differ between your PCs are matched for you.");
            // With an install plan, the install status line and a hidden progress bar take the
            // space above the notice, which moves down to make room; without one, the notice sits
            // higher and installStatus and installBar stay null.
            if (plan != null)
            {
                // Shows the target folder on a second line; InstallNow later replaces this text
                // with progress messages and then with "Installed.".
                installStatus = Theme.Label(p,
                    (plan.Updating ? "Updates CodeRoam for your Windows account." : "Installs for your Windows account only. No admin rights needed.")
                    + "\r\n" + plan.Dir,
                    CX, 440, CW, 36, Theme.Regular(9.5f), Theme.Muted);
                installBar = new SlimProgress { Left = CX, Top = 480, Width = CW, Visible = false };
                p.Controls.Add(installBar);
                Theme.Label(p, "CodeRoam is an independent tool. It is not made, endorsed or supported by Anthropic. \"Claude\" and \"Claude Code\" are trademarks of Anthropic and are named here only to describe what CodeRoam works with.",
                    CX, 494, CW, 50, Theme.Regular(8.5f), Theme.Muted);
            }
            else
                Theme.Label(p, "CodeRoam is an independent tool. It is not made, endorsed or supported by Anthropic. \"Claude\" and \"Claude Code\" are trademarks of Anthropic and are named here only to describe what CodeRoam works with.",
                    CX, 454, CW, 60, Theme.Regular(8.5f), Theme.Muted);
        }

        void BuildRepoPrep()
        {
            var p = NewPage("Create your private vault",
                "CodeRoam keeps your encrypted chats in a repository on your GitHub account. Create an empty one first. It takes about ten seconds.");

            var card = NewCard(p, 172, 236);

            NumStep(card, 1, "Click the button. GitHub pre-fills the name and sets it to Private.", 24, CW);
            NumStep(card, 2, "Click “Create repository” on GitHub. Leave everything else as it is.", 62, CW);
            NumStep(card, 3, "Come back here and continue.", 100, CW);

            var go = new FlatButton { Text = "Create repository on GitHub", Kind = ButtonKind.Primary, Left = 24, Top = 150, Width = 252 };
            // Opens the URL through the shell, which hands it to the default browser.
            go.Click += delegate { Process.Start(NewRepoUrl); };
            card.Controls.Add(go);
            Theme.Label(card, "Already have one, for example from another PC? Just continue.", 24, 200, 500, 22, Theme.Regular(9.5f), Theme.Muted);

            Theme.Label(p, "It must be private. Your data is encrypted either way, but private keeps the encrypted files out of public view.",
                CX, 424, CW, 44, Theme.Regular(9.75f), Theme.Warn);
        }

        void BuildConnect()
        {
            var p = NewPage("Connect to GitHub", "CodeRoam needs permission to read and write files in your vault repository, and nothing else.");

            // One card: what GitHub will ask, the button, and its progress.
            var card = NewCard(p, 172, 290);
            Theme.Label(card, "Your browser will open and GitHub will ask you to:", 24, 20, 500, 24, Theme.Semibold(10f), Theme.Ink);
            NumStep(card, 1, "Create a private app on your own account (one click).", 56, CW);
            NumStep(card, 2, "Choose your vault repository, then Install && Authorize.", 94, CW);
            Theme.Label(card, "The app is yours and only used by this PC. You can delete it any time at github.com/settings/apps.",
                24, 138, 500, 42, Theme.Regular(9.5f), Theme.Muted);

            // After a successful sign-in, ConnectClick turns this into a secondary "Reconnect"
            // button, so the same handler serves a second attempt, for example with another GitHub
            // account.
            connectBtn = new FlatButton { Text = "Connect to GitHub", Kind = ButtonKind.Primary, Left = 24, Top = 190, Width = 220 };
            connectBtn.Click += ConnectClick;
            card.Controls.Add(connectBtn);
            connectBar = new SlimProgress { Left = 24, Top = 248, Width = 500, Visible = false };
            card.Controls.Add(connectBar);
            // Sits on the page below the card, so sign-in messages and errors stay in view.
            connectStatus = Theme.Label(p, "", CX, 478, CW, 56, Theme.Regular(10f), Theme.Muted);
        }

        void BuildChoose()
        {
            var p = NewPage("Choose your vault", "Pick the private repository you created for CodeRoam. CodeRoam can only see the repositories you gave it access to.");

            var listCard = NewCard(p, 172, 214);
            repoList = new RepoListBox { Left = 6, Top = 8, Width = 536, Height = 198 };
            listCard.Controls.Add(repoList);

            // Refresh reruns LoadRepos, which the page also runs each time it is shown.
            var refresh = new FlatButton { Text = "Refresh list", Kind = ButtonKind.Ghost, Left = 44, Top = 400, Width = 120 };
            var manage = new FlatButton { Text = "Add or change repositories", Kind = ButtonKind.Ghost, Left = 168, Top = 400, Width = 236 };
            refresh.Click += async delegate { await LoadRepos(); };
            // The app slug is only known after connecting, so before that the button does nothing;
            // the page it opens lets the user choose which repositories the app may reach.
            manage.Click += delegate { if (creds != null) Process.Start("https://github.com/apps/" + creds.slug + "/installations/new"); };
            p.Controls.Add(refresh);
            p.Controls.Add(manage);

            repoStatus = Theme.Label(p, "", CX, 450, CW, 92, Theme.Regular(10f), Theme.Muted);
        }

        void BuildPass()
        {
            var p = NewPage("Set your passphrase", null); // lead set by PreparePassPage
            // Stands in for the lead NewPage would add, at the same position, because its text
            // depends on whether the vault is new or being joined.
            passLead = Theme.Label(p, "", CX, 94, CW, 80, Theme.Regular(10.5f), Theme.Body);

            // One card holds the inputs and the meter.
            var card = NewCard(p, 188, 250);
            Theme.Label(card, "Passphrase", 24, 18, 200, 22, Theme.Semibold(10f), Theme.Ink);
            pass1 = new RoundedTextBox { Left = 24, Top = 44, Width = 500, Password = true, Placeholder = "At least 14 characters" };
            card.Controls.Add(pass1);
            pass2Label = Theme.Label(card, "Type it again", 24, 104, 200, 22, Theme.Semibold(10f), Theme.Ink);
            pass2 = new RoundedTextBox { Left = 24, Top = 130, Width = 500, Password = true };
            card.Controls.Add(pass2);

            passMeter = new SlimProgress { Left = 24, Top = 194, Width = 220 };
            card.Controls.Add(passMeter);
            passMeterLabel = Theme.Label(card, "", 256, 189, 150, 22, Theme.Semibold(9.5f), Theme.Muted);

            showPass = new Toggle { Text = "Show", Left = 418, Top = 188, Width = 110 };
            // One toggle governs both boxes, so they are always masked or shown together.
            showPass.CheckedChanged += delegate { pass1.Password = pass2.Password = !showPass.Checked; };
            card.Controls.Add(showPass);

            // Only the first box drives the meter; the second is compared with it only when
            // Continue is pressed.
            pass1.TextChanged += delegate { UpdateMeter(); };
        }

        /// <summary>
        /// Scores the passphrase from 0 to 100: 3 points per character up to 22 characters, 8 per
        /// character class present (lower, upper, digit, other) and 10 more for a space, capped at
        /// 100, then at 45 when shorter than 14. For "river-lantern-orbit-maple" (25 characters,
        /// lower case and hyphens), 22 × 3 = 66 plus 2 × 8 = 16 gives 82, which is Strong.
        /// </summary>
        void UpdateMeter()
        {
            var t = pass1.Text;
            int sets = (t.Any(char.IsLower) ? 1 : 0) + (t.Any(char.IsUpper) ? 1 : 0)
                     + (t.Any(char.IsDigit) ? 1 : 0) + (t.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            int score = Math.Min(100, Math.Min(t.Length, 22) * 3 + sets * 8 + (t.Contains(' ') ? 10 : 0));
            // The cap keeps a short passphrase in the Too short band however varied it is: 13
            // characters from all four classes would otherwise score 39 + 32 = 71.
            if (t.Length < 14) score = Math.Min(score, 45);
            passMeter.Value = t.Length == 0 ? 0 : score;
            if (t.Length == 0) { passMeterLabel.Text = ""; return; }
            // Only the 14-character boundary matches a rule DoPassphrase enforces; the split
            // between OK and Strong at 70 is advice only.
            passMeterLabel.Text = t.Length < 14 ? "Too short" : (score < 70 ? "OK" : "Strong");
            passMeterLabel.ForeColor = t.Length < 14 ? Theme.Danger : (score < 70 ? Theme.Warn : Theme.Success);
        }

        void BuildSync()
        {
            var p = NewPage("Syncing your chats", null);
            syncStatus = Theme.Label(p, "Getting started...", CX, 98, CW, 26, Theme.Regular(10.5f), Theme.Body);
            // Starts still; GoTo turns on the marquee when the page is shown, and FirstSync stops
            // it and fills the bar when the sync returns.
            syncBar = new SlimProgress { Left = CX, Top = 134, Width = CW, Marquee = false };
            p.Controls.Add(syncBar);

            var resultCard = NewCard(p, 172, 170);
            syncResult = Theme.Label(resultCard, "", 24, 20, 500, 130, Theme.Regular(10.5f), Theme.Body);

            // FirstSync hides this note when the sync returns, and the result text takes its
            // place.
            syncNote = Theme.Label(p, "You can finish now. CodeRoam keeps uploading in the background, and its icon by the clock shows progress.",
                CX, 352, CW, 40, Theme.Regular(9.75f), Theme.Muted);

            // Read only by HandOff, so its state at Finish or close decides whether CodeRoam
            // starts at sign-in.
            autoStart = new Toggle { Text = "Start CodeRoam when I sign in to Windows (recommended)", Left = CX, Top = 402, Width = CW, Checked = true };
            p.Controls.Add(autoStart);
        }

        // ------------------------------------------------------------- navigation

        void GoTo(int n)
        {
            // A page number outside 0 to 5 hides every page; ForShot passes through that state for
            // its n = 6 case before switching to page 5.
            page = n;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == n;
            // Pages 0 and 1 both show step 0 (creating the repository) and page 5 shows step 4;
            // FirstSync sets 5 once the sync ends.
            rail.Current = n == 0 ? 0 : n - 1;
            UpdateButtons();

            // LoadRepos is started without awaiting, so the page appears at once and the list
            // fills in later; it catches its own errors.
            if (n == 3) LoadRepos();
            // The passphrase page is reset on every visit, clearing both boxes, so going back and
            // forward never leaves an old entry in place.
            if (n == 4) PreparePassPage();
            if (n == 5) syncBar.Marquee = true;
        }

        void UpdateButtons()
        {
            // Back shows only on pages 1 to 4 and Cancel on every page before sync; on the sync
            // page the window is left through the main button or the title bar.
            back.Visible = page > 0 && page < 5;
            back.Enabled = !busy;
            cancel.Visible = page < 5;
            // Cancel stays usable during the connect page's busy state, while the wait is in the
            // browser; closing cancels that wait through connectCts.
            cancel.Enabled = !busy || page == 2;
            // On the welcome page the label says install, update or get started, depending on the
            // plan; on the sync page it shows whether the first sync has finished.
            next.Text = page == 0 ? (plan != null ? (plan.Updating ? "Update and continue" : "Install and continue") : "Get started")
                      : page == 5 ? (synced ? "Finish" : "Finish, keep syncing") : "Continue";
            // On the connect page Continue needs a signed-in login; on the sync page it is always
            // enabled, so the user can leave while the upload is still running.
            next.Enabled = page == 5 || (!busy && !(page == 2 && login == null));
            // No wait cursor on the connect page, where the wait is in the browser, or on the sync
            // page, where leaving early is allowed.
            UseWaitCursor = busy && page != 2 && page != 5;
        }

        /// <summary>
        /// Every change to busy goes through here so the buttons are refreshed with it.
        /// </summary>
        void SetBusy(bool b) { busy = b; UpdateButtons(); }

        async void OnNext(object s, EventArgs e)
        {
            // While busy, only the sync page's Finish gets through, so a double click cannot start
            // a step twice.
            if (busy && page != 5) return;
            try
            {
                // GoTo(1) runs only if InstallNow completes. A failed install throws into the
                // catch below and leaves the wizard on the welcome page with installed still
                // false, so Continue retries it. Pages 3 and 4 advance themselves, and only when
                // their checks pass.
                if (page == 0) { await InstallNow(); GoTo(1); }
                else if (page == 1) GoTo(2);
                else if (page == 2) GoTo(3);
                else if (page == 3) await ChooseRepo();
                else if (page == 4) await DoPassphrase();
                else if (page == 5) Finish();
            }
            catch (Exception ex)
            {
                // Steps that set busy and then throw rely on this to clear busy and re-enable the
                // buttons, such as the repository check or a wrong passphrase when joining.
                SetBusy(false);
                log.Error("Setup: " + ex);
                Say.Warn(this, ex.Message);
            }
        }

        // Installs when the welcome page is left, before connecting.
        bool installed;
        /// <summary>
        /// installStatus and installBar exist only when a plan was given; InstallNow returns before
        /// touching them otherwise.
        /// </summary>
        Label installStatus;
        SlimProgress installBar;

        /// <summary>
        /// Runs plan.Install on a worker thread; each progress message is posted to installStatus
        /// through BeginInvoke, since the label may only be touched on the UI thread. Returns at
        /// once without a plan or once installed, so going back to the welcome page and continuing
        /// again does not install twice.
        /// </summary>
        async Task InstallNow()
        {
            if (plan == null || installed) return;
            SetBusy(true);
            installBar.Visible = true; installBar.Marquee = true;
            installStatus.ForeColor = Theme.Muted;
            try
            {
                await Task.Run(delegate
                {
                    plan.Install(delegate(string t)
                    {
                        BeginInvoke(new Action(delegate { installStatus.Text = t; }));
                    });
                });
                // Reached only if Install returned without throwing; otherwise the finally still
                // hides the bar and clears busy before the exception reaches OnNext.
                installed = true;
                installStatus.Text = "Installed.";
                installStatus.ForeColor = Theme.Success;
            }
            finally { installBar.Marquee = false; installBar.Visible = false; SetBusy(false); }
        }

        /// <summary>
        /// Signs in to GitHub in up to three ways, cheapest first. It reuses the saved token if
        /// GitHub still answers /user with it; failing that, it reauthorises the saved private app
        /// in the browser if that app still exists; failing that, it creates a new app through the
        /// browser. Whichever succeeds fills creds, token and login and builds tm and api for the
        /// later pages.
        /// </summary>
        async void ConnectClick(object s, EventArgs e)
        {
            if (busy) return;
            // A new source for each attempt; FormClosing cancels whichever one is current.
            connectCts = new CancellationTokenSource();
            connectBtn.Enabled = false;
            connectBar.Visible = true; connectBar.Marquee = true;
            connectStatus.ForeColor = Theme.Muted;
            connectStatus.Text = "Waiting for you in the browser. Follow the two GitHub pages, then come back here...";
            SetBusy(true);
            try
            {
                var existing = TokenManager.Load(P);
                ConnectResult res = null;
                if (existing != null)
                {
                    connectStatus.Text = "Checking your saved GitHub sign-in...";
                    var saved = await Task.Run(() =>
                    {
                        // Any exception, or a status other than 200, counts as no usable saved
                        // sign-in and yields null, so the next option is tried.
                        try { int st; var u = new GitHubApi(existing).TryCall("GET", "/user", null, out st); return st == 200 && u != null ? Json.Str(u, "login") : null; }
                        catch (Exception) { return null; }
                    });
                    if (!String.IsNullOrEmpty(saved))
                    {
                        res = new ConnectResult { Creds = existing.Creds, Token = existing.Token, Login = saved };
                        log.Info("Reused the saved sign-in for " + saved + " (no browser needed).");
                    }
                    else if (await Task.Run(() => Onboarding.AppExists(existing.Creds)))
                    {
                        connectStatus.Text = "Waiting for you in the browser. Approve the sign-in, then come back here...";
                        // A cancellation is passed on to the outer handler so closing ends the
                        // attempt; any other failure clears res so a new app is created below.
                        try
                        {
                            using (var ob = new Onboarding { Label = Environment.MachineName, Log = delegate(string m) { log.Info(m); } })
                                res = await ob.ReauthorizeAsync(existing.Creds, connectCts.Token);
                            log.Info("Signed in again with this PC's saved private app.");
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { log.Info("Saved app couldn't be used (" + ex.Message + "); creating a new one."); res = null; }
                    }
                    else log.Info("The saved private app no longer exists on GitHub; creating a new one.");
                }
                // Reached when there was no saved sign-in, or when neither way of reusing it
                // worked.
                if (res == null)
                {
                    connectStatus.Text = "Waiting for you in the browser. Follow the two GitHub pages, then come back here...";
                    using (var ob = new Onboarding { Label = Environment.MachineName, Log = delegate(string m) { log.Info(m); } })
                        res = await ob.ConnectAsync(connectCts.Token);
                }

                // tm is built from the new credentials and token but is only saved to disk later,
                // in DoPassphrase, once the vault is set up.
                creds = res.Creds; token = res.Token; login = res.Login;
                tm = new TokenManager(P, creds, token);
                api = new GitHubApi(tm);

                connectStatus.ForeColor = Theme.Success;
                connectStatus.Text = "Connected as " + login + ". Continue when you're ready.";
                connectBtn.Text = "Reconnect"; connectBtn.Kind = ButtonKind.Secondary;
            }
            catch (OperationCanceledException) { connectStatus.Text = ""; }
            catch (Exception ex)
            {
                // Cancellation (the window closing) only clears the status above; on other errors
                // login keeps its earlier value, so Continue stays disabled unless an earlier
                // attempt had already signed in.
                log.Error("Connect: " + ex);
                connectStatus.ForeColor = Theme.Warn;
                connectStatus.Text = "That didn't work: " + ex.Message + "  Click Connect to try again.";
            }
            finally { connectBar.Marquee = false; connectBar.Visible = false; connectBtn.Enabled = true; SetBusy(false); }
        }

        /// <summary>
        /// Lists the repositories the app can reach, shows them in repoList and preselects one.
        /// With no connection yet, it returns without touching the list.
        /// </summary>
        async Task LoadRepos()
        {
            if (api == null) return;
            repoStatus.ForeColor = Theme.Muted;
            repoStatus.Text = "Looking for your repositories...";
            int installations = 0;
            try
            {
                // ListRepos also reports how many app installations it found; that count chooses
                // the message shown when no repository is visible.
                repos = await Task.Run(() => GitHubSetup.ListRepos(api, out installations, delegate(string m) { log.Info("Repos: " + m); }));
            }
            catch (Exception ex) { repoStatus.ForeColor = Theme.Warn; repoStatus.Text = ex.Message; log.Error("ListRepos: " + ex.Message); return; }

            log.Info(String.Format("Signed in as {0}; installations={1}; repositories={2}", login, installations, repos.Count));
            // The list is rebuilt from scratch, so a Refresh after changing the app's repositories
            // shows the new set.
            repoList.Items.Clear();
            foreach (var r in repos) repoList.Items.Add(r);

            if (repos.Count == 0)
            {
                repoStatus.ForeColor = Theme.Warn;
                repoStatus.Text = (installations == 0
                    ? "Signed in as " + login + ", but CodeRoam's private app isn't installed on any repository yet. "
                    : "Signed in as " + login + ". The app is installed, but no repository is ticked for it. ")
                    + "Click “Add or change repositories”, choose “Only select repositories”, tick your vault and Save, then “Refresh list”.\r\n"
                    + "Your vault must belong to " + login + ". If it's on another GitHub account, sign in to that one in your browser and use Reconnect on the previous step.";
                return;
            }

            // Preselects the first private repository whose name starts with "coderoam" in any
            // case, else the first private one, else the first of any kind.
            var pick = repos.FirstOrDefault(r => r.Private && r.Name.StartsWith("coderoam", StringComparison.OrdinalIgnoreCase)) ?? repos.FirstOrDefault(r => r.Private) ?? repos[0];
            repoList.SelectedItem = pick;

            // SelectionAll marks an installation that covers every repository; the warning points
            // it out here, and ChooseRepo refuses to go on while the chosen repository is one of
            // them.
            if (repos.Any(r => r.SelectionAll))
            {
                repoStatus.ForeColor = Theme.Warn;
                repoStatus.Text = "This private app can currently see ALL of your repositories. CodeRoam only needs the vault. Choose your vault and press Continue, and CodeRoam will help you limit it.";
            }
            else repoStatus.Text = "";
        }

        /// <summary>
        /// Checks the chosen repository, then on a background task prepares it and looks for an
        /// existing vault; a repository with no vault but files other than a README is refused. On
        /// success, joining records whether a vault was found and the wizard moves to the
        /// passphrase page. Every refusal returns without moving.
        /// </summary>
        async Task ChooseRepo()
        {
            repo = repoList.SelectedItem as RepoInfo;
            if (repo == null) { Say.Warn(this, "Choose your vault repository from the list first."); return; }
            if (!repo.Private) { Say.Warn(this, repo.FullName + " is public. Choose a private repository."); return; }

            if (repo.SelectionAll)
            {
                // Either answer returns without advancing; the user is expected to limit the app,
                // press Refresh list and then continue again.
                if (Say.Confirm(this, "Limit CodeRoam to just your vault",
                    "This private app was installed on ALL your repositories. CodeRoam only needs the vault, so please limit it.\r\n\r\n"
                  + "On the GitHub page that opens, choose “Only select repositories”, tick your vault, and Save. Then come back and click “Refresh list”.",
                    "Open GitHub", "Not now"))
                    Process.Start("https://github.com/settings/installations/" + repo.InstallationId);
                return;
            }

            SetBusy(true);
            repoStatus.ForeColor = Theme.Muted; repoStatus.Text = "Checking the repository...";
            // Set the repository up, then see whether it already holds a vault.
            await Task.Run(delegate
            {
                // The repository is set up first; then a store on its default branch reads the
                // head and the vault file.
                GitHubSetup.EnsureInitialised(api, repo);
                store = new GitHubStore(api, repo.Owner, repo.Name, repo.DefaultBranch);
                var head = store.GetHead();
                vault = GitHubSetup.ReadVault(store, P.TmpDir);
                // A repository holding only README.md (in any case), or nothing at all, counts as
                // empty and becomes a new vault. The exception reaches OnNext, which clears busy
                // and shows the message.
                if (vault == null && head.Files.Keys.Any(k => !String.Equals(k, "README.md", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(repo.FullName + " already contains other files. Choose an empty private repository.");
            });

            // Decides both the passphrase page's mode and which branch DoPassphrase takes.
            joining = (vault != null);
            SetBusy(false);
            GoTo(4);
        }

        // -------------------------------------------------------------- page 4

        // Changes with the path: joining an existing vault uses the passphrase that's already set,
        // so asking for one to be chosen would just be asking for it twice.
        void PreparePassPage()
        {
            // Clearing the boxes and rerunning UpdateMeter resets the meter bar and its label as
            // well as the text.
            pass1.Text = ""; pass2.Text = "";
            UpdateMeter();
            // Joining hides the second box and the meter, since the passphrase is then checked
            // against the vault instead.
            if (joining)
            {
                passLead.Text = "This vault already has chats in it. Enter the passphrase you chose when you first set CodeRoam up. If you've lost it, the vault can't be opened.";
                pass2.Visible = pass2Label.Visible = false;
                pass1.Placeholder = "Your passphrase";
                passMeter.Visible = passMeterLabel.Visible = false;
            }
            else
            {
                passLead.Text = "This locks your chats before they leave this PC. Use 14 or more characters: four or five random words works well. Save it in your password manager. If you lose it, nobody can recover the vault, including us.";
                pass2.Visible = pass2Label.Visible = true;
                pass1.Placeholder = "At least 14 characters";
                passMeter.Visible = passMeterLabel.Visible = true;
            }
            pass1.Focus();
        }

        /// <summary>
        /// Validates the passphrase, derives the key, then saves key, token and config before the
        /// first sync. A new vault needs 14 or more characters, at least 6 distinct characters and
        /// a matching second entry. Joining only needs a non-empty entry, because a wrong one fails
        /// the verifier check. Invalid input warns and returns before busy is set.
        /// </summary>
        async Task DoPassphrase()
        {
            var pass = pass1.Text;
            if (!joining)
            {
                if (pass.Length < 14) { Say.Warn(this, "Use at least 14 characters. A phrase of four or five random words is easy to remember and strong."); return; }
                // Counts different characters: "abababababababab" is 16 long but has only 2
                // distinct ones, so it is refused.
                if (pass.Distinct().Count() < 6) { Say.Warn(this, "That passphrase is too repetitive. Choose something less predictable."); return; }
                if (pass != pass2.Text) { Say.Warn(this, "The two passphrases don't match."); return; }
            }
            else if (pass.Length == 0) { Say.Warn(this, "Enter your passphrase."); return; }

            SetBusy(true);
            // Key derivation runs 600,000 rounds, so keep it off the UI thread.
            await Task.Run(delegate
            {
                if (joining)
                {
                    // Joining reuses the vault's own salt and round count, so the same passphrase
                    // yields the same key as on the PC that created the vault; a verifier that
                    // differs means the passphrase is wrong.
                    var derived = Vault.DeriveKey(pass, Convert.FromBase64String(vault.salt), vault.iters);
                    if (Vault.Verifier(derived) != vault.verifier)
                        throw new InvalidOperationException("That passphrase doesn't match this vault. Check it and try again.");
                    key = derived;
                }
                else
                {
                    // A new vault gets a fresh 16-byte random salt; the salt, round count and
                    // verifier go into the vault file, which is written to the repository.
                    var salt = Vault.RandomBytes(16);
                    key = Vault.DeriveKey(pass, salt, 600000);
                    vault = new VaultFile { v = 1, salt = Convert.ToBase64String(salt), iters = 600000, verifier = Vault.Verifier(key) };
                    GitHubSetup.CreateVault(store, P.TmpDir, vault);
                }
            });

            // Nothing is stored until the key is derived and, for a new vault, the vault file is
            // written; a failure above throws first.
            Secrets.Save(P.KeyFile, key);
            tm.Save();

            // Configured is set now rather than after the sync, so a setup whose first sync fails
            // or is left early still counts as done; FirstSync sets it again.
            var cfg = ConfigStore.Load(P);
            cfg.Owner = repo.Owner; cfg.Repo = repo.Name; cfg.Branch = repo.DefaultBranch; cfg.Login = login;
            cfg.Configured = true;
            ConfigStore.Save(P, cfg);

            if (joining)
            {
                // For a joined vault, PeekIndex reads the vault's index with the key. The distinct
                // non-empty working folders recorded there go to PathMap.Suggest along with this
                // user's profile folder, the existing mappings and Directory.Exists.
                var idx = await Task.Run(() => SyncEngine.PeekIndex(store, key, P.TmpDir));
                var cwds = idx.files.Values.Select(e => e.cwd).Where(c => !String.IsNullOrEmpty(c)).Distinct().ToList();
                var sugg = PathMap.Suggest(cwds, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), cfg.Mappings, Directory.Exists);
                if (sugg.Count > 0)
                {
                    // busy is cleared around the modal dialog and set again for the sync; if the
                    // dialog is not confirmed with OK, the mappings stay as they were.
                    SetBusy(false);
                    using (var dlg = new MatchFoldersForm(cfg.Mappings, sugg))
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            cfg.Mappings = dlg.Result;
                            ConfigStore.Save(P, cfg);
                        }
                    SetBusy(true);
                }
            }

            // The page changes before the sync starts, so the sync's progress shows on the sync
            // page.
            GoTo(5);
            await FirstSync();
        }

        // ----------------------------------------------------------- page 5

        async Task FirstSync()
        {
            // Runs the sync engine once on a background task with the key and store from the
            // earlier pages; progress lines go to syncStatus, and the outcome, success or failure,
            // goes into the result card.
            SetBusy(true);
            syncStatus.Text = "Syncing. The first time can take a few minutes if you have a lot of chats.";
            syncResult.Text = "Your chats are encrypted on this PC and sent to your private vault in pieces. Nothing leaves this PC unencrypted.\r\n\r\nIf the upload is interrupted, CodeRoam picks up from the last piece that landed.";
            SyncResult res = null;
            Exception fail = null;
            // Loaded before the run so MapCwd can apply any folder mappings chosen in DoPassphrase
            // to each chat's working folder.
            var cfg = ConfigStore.Load(P);
            try
            {
                // Progress is posted through BeginInvoke only while the form has a handle and is
                // not disposed, and is checked again on the UI thread, because the user may finish
                // while the sync is still running; any error from posting is ignored.
                res = await Task.Run(() => new SyncEngine(P, store, key, log)
                {
                    MapCwd = s => PathMap.Apply(cfg.Mappings, s),
                    Progress = t => { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (!IsDisposed) syncStatus.Text = t; })); } catch (Exception) { } },
                }.Run());
            }
            catch (Exception ex) { fail = ex; log.Error("First sync: " + ex); }

            // After Finish, the form may be gone by the time the sync returns; if so, nothing more
            // is touched.
            if (IsDisposed) return;
            syncBar.Marquee = false; syncBar.Value = 100;
            syncNote.Visible = false;

            // Reloaded instead of reusing the copy from before the run, so whatever is on disk now
            // is kept and only Configured is written.
            cfg = ConfigStore.Load(P);
            cfg.Configured = true;
            ConfigStore.Save(P, cfg);

            if (fail == null)
            {
                syncStatus.Text = "All set."; syncStatus.ForeColor = Theme.Success;
                // Counts are pluralised and empty lines are dropped: for Up 1, Down 0 and Failed
                // 2, the text reads "1 chat uploaded." and "2 couldn't sync; CodeRoam will retry."
                // before the closing line.
                syncResult.Text =
                    (res.Up > 0 ? res.Up + (res.Up == 1 ? " chat uploaded.\r\n" : " chats uploaded.\r\n") : "")
                  + (res.Down > 0 ? res.Down + (res.Down == 1 ? " chat downloaded.\r\n" : " chats downloaded.\r\n") : "")
                  + (res.Up == 0 && res.Down == 0 ? "No chats to sync yet. New ones will sync automatically.\r\n" : "")
                  + (res.Failed > 0 ? res.Failed + " couldn't sync; CodeRoam will retry.\r\n" : "")
                  + "\r\nCodeRoam now lives by the clock in the notification area. Right-click its icon to see your chats, pause, or sync.";
            }
            else
            {
                syncStatus.Text = "The first sync hit a problem."; syncStatus.ForeColor = Theme.Warn;
                syncResult.Text = fail.Message + "\r\n\r\nYour setup is saved. CodeRoam will keep trying in the background.";
            }
            // synced turns true even after a failure, so the button reads Finish; rail step 5 lies
            // past the last of its five steps.
            synced = true; rail.Current = 5; SetBusy(false);
        }

        /// <summary>
        /// HandOff runs before Close; the close then fires FormClosing on page 5, whose HandOff
        /// call returns at once because handedOff is already set.
        /// </summary>
        void Finish()
        {
            HandOff();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Puts the form on page n with sample data for screenshots, with no GitHub or vault work.
        /// Page 3's sample list survives because LoadRepos returns while api is null. Page 4's text
        /// is set after GoTo because PreparePassPage clears it. n = 6 shows page 5 mid-sync with
        /// the rail on step 4.
        /// </summary>
        internal void ForShot(int n)
        {
            // Drive the controls into a plausible state so screenshots aren't of empty pages.
            login = "sample-user"; joining = false;
            if (n == 2) { connectStatus.Text = "Connected as sample-user. Continue when you're ready."; connectStatus.ForeColor = Theme.Success; }
            if (n == 3) { repoList.Items.Add(new RepoInfo { FullName = "sample-user/coderoam-vault", Name = "coderoam-vault", Private = true }); repoList.Items.Add(new RepoInfo { FullName = "sample-user/website", Name = "website", Private = false }); repoList.SelectedIndex = 0; }
            GoTo(n);
            if (n == 4) { pass1.Text = "river-lantern-orbit-maple"; pass2.Text = pass1.Text; UpdateMeter(); }
            if (n == 5)
            {
                syncBar.Marquee = false; syncBar.Value = 100; rail.Current = 5;
                syncStatus.Text = "All set."; syncStatus.ForeColor = Theme.Success;
                syncResult.Text = "20 chats uploaded.\r\n\r\nCodeRoam now lives by the clock in the notification area. Right-click its icon to see your chats, pause, or sync.";
                syncNote.Visible = false; synced = true; UpdateButtons();
            }
            if (n == 6) { GoTo(5); syncBar.Marquee = true; rail.Current = 4; syncStatus.Text = "Uploading... 142 of 384 MB (3 of 9 pieces)";
                syncResult.Text = "Your chats are encrypted on this PC and sent to your private vault in pieces. Nothing leaves this PC unencrypted.\r\n\r\nIf the upload is interrupted, CodeRoam picks up from the last piece that landed.";
                synced = false; UpdateButtons(); }
        }

        // Registers start at sign-in (against the installed exe when there is
        // one) and starts the installed copy in the background. Runs only once,
        // from Finish or when the window closes on the sync page.
        void HandOff()
        {
            if (handedOff) return;
            handedOff = true;
            // With a plan, the sign-in entry is pointed at the installed copy's path before
            // Startup.Set records the user's choice.
            if (plan != null) Startup.ExePath = plan.ExePath;
            Startup.Set(autoStart.Checked);
            // The installed copy is launched only when the plan asks for it and InstallNow
            // succeeded; a failure to start it is logged and does not stop the window closing.
            if (plan != null && plan.Launch && installed)
                try { Process.Start(plan.ExePath, "--background"); }
                catch (Exception ex) { log.Error("Couldn't start the installed app: " + ex.Message); }
        }
    }
}
