using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CodeRoam
{
    /// <summary>
    /// CodeRoam's life by the clock: a sync every Config.PollSeconds, off the UI thread, and the
    /// icon's menu to see the chats, sync now, pause, or run setup again.
    /// </summary>
    internal sealed class Tray : ApplicationContext
    {
        readonly AppPaths P;
        readonly Logger log;
        readonly NotifyIcon icon;
        readonly ToolStripMenuItem pauseItem;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly SynchronizationContext ui = new WindowsFormsSynchronizationContext();
        LibraryForm library;
        Task<SyncResult> running;
        string lastError;

        internal SyncState State { get; private set; }

        public Tray(AppPaths paths, Logger log)
        {
            P = paths; this.log = log;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Your chats", null, delegate { ShowLibrary(); });
            menu.Items.Add("Sync now", null, delegate { SyncNow(); });
            // Passes true while not paused, so the one item toggles between pausing and resuming.
            pauseItem = (ToolStripMenuItem)menu.Items.Add("Pause syncing", null, delegate { Pause(State != SyncState.Paused); });
            menu.Items.Add("Set up again...", null, delegate { SetUpAgain(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, delegate { icon.Visible = false; ExitThread(); });

            using (Bitmap b = new Bitmap(Icons.Logo256(), 32, 32))
                icon = new NotifyIcon { Icon = Icon.FromHandle(b.GetHicon()), ContextMenuStrip = menu, Text = "CodeRoam", Visible = true };
            icon.DoubleClick += delegate { ShowLibrary(); };

            // Interval is in milliseconds, so PollSeconds 60 gives 60000. A Windows Forms Timer
            // rejects an interval of zero or less, so PollSeconds must be at least 1.
            timer.Interval = ConfigStore.Load(P).PollSeconds * 1000;
            timer.Tick += delegate { SyncNow(); };
            timer.Start();
            // The first round runs at start-up, not one interval later.
            SyncNow();
        }

        internal void ShowLibrary()
        {
            if (library == null || library.IsDisposed) library = new LibraryForm(P, log);
            library.Show();
            library.Activate();
        }

        /// <summary>Starts one sync round off the UI thread; hands back the round that runs, or null when none can.</summary>
        internal Task<SyncResult> SyncNow()
        {
            // A round that is still running is handed back rather than started twice, so a tick
            // during a slow round joins it.
            if (running != null && !running.IsCompleted) return running;
            if (State == SyncState.Paused) return null;

            Config cfg = ConfigStore.Load(P);
            byte[] key = Secrets.Load(P.KeyFile);
            TokenManager tm = TokenManager.Load(P);
            // Config, key and sign-in are reloaded every round, so what setup saves takes effect
            // on the next round without a restart.
            if (!cfg.Configured || key == null || tm == null)
            {
                Show(SyncState.NotConfigured, "not set up. Right-click, Set up again...");
                return null;
            }
            // Picks up a poll interval changed since start-up.
            timer.Interval = cfg.PollSeconds * 1000;

            // Progress arrives on a pool thread and is posted to the UI thread. While paused it is
            // dropped, so the "paused" text stays.
            SyncEngine engine = new SyncEngine(P, new GitHubStore(new GitHubApi(tm), cfg.Owner, cfg.Repo, cfg.Branch), key, log)
            {
                MapCwd = s => PathMap.Apply(cfg.Mappings, s),
                Progress = t => ui.Post(delegate { if (State != SyncState.Paused) Show(SyncState.Syncing, t); }, null),
            };
            running = Task.Run(() => engine.Run());
            // The continuation runs on a pool thread; posting makes Done touch the icon only on
            // the UI thread.
            running.ContinueWith(t => ui.Post(delegate { Done(t); }, null));
            return running;
        }

        void Done(Task<SyncResult> t)
        {
            Exception ex = t.Exception == null ? null : t.Exception.GetBaseException();
            // A busy round, or one ending after a pause, leaves the state and text as they are.
            if (ex is SyncBusyException || State == SyncState.Paused) return;   // skip this round
            if (ex is RemoteChangedException)
            {
                log.Info("The vault changed during the sync; trying again next round.");
                Show(SyncState.Idle, "the vault changed, syncing again soon");
                return;
            }
            if (ex != null)
            {
                log.Error("Sync: " + ex.Message);
                Show(SyncState.Error, ex.Message);
                // The balloon shows only when the message changes, so a failure that repeats every
                // round pops up once. A success clears lastError.
                if (ex.Message != lastError) icon.ShowBalloonTip(10000, "CodeRoam can't sync", ex.Message, ToolTipIcon.Warning);
                lastError = ex.Message;
                return;
            }
            lastError = null;
            Show(SyncState.Idle, "up to date (" + DateTime.Now.ToString("HH:mm") + ")");
            // Any failed item turns the notes balloon into a warning.
            if (t.Result.Notes.Count > 0)
                icon.ShowBalloonTip(10000, "CodeRoam", string.Join("\r\n", t.Result.Notes), t.Result.Failed > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        void Pause(bool on)
        {
            pauseItem.Text = on ? "Resume syncing" : "Pause syncing";
            if (on) { Show(SyncState.Paused, "paused"); return; }
            // State must leave Paused before SyncNow, which returns null while paused.
            State = SyncState.Idle;
            SyncNow();
        }

        void SetUpAgain()
        {
            // The modal dialog pumps messages, so the timer would keep ticking behind it. After
            // the dialog, a round starts at once with the new settings.
            timer.Stop();
            using (SetupForm f = new SetupForm(P, log, null)) f.ShowDialog();
            timer.Start();
            SyncNow();
        }

        // The icon's text follows the state; Windows allows it 63 characters.
        void Show(SyncState s, string text)
        {
            State = s;
            string t = "CodeRoam: " + text;
            // A 70-character text becomes its first 60 characters plus "...", exactly 63.
            icon.Text = t.Length > 63 ? t.Substring(0, 60) + "..." : t;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); icon.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
