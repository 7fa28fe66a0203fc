/*
 * Checks that the app starts as it should and that the tray syncs, pauses and reports errors.
 * Program.Start is covered three ways: with no saved config it shows setup and returns null once
 * setup closes; with a Configured config it returns a Tray, and it opens the library window unless
 * "--background" is passed. A separate mono process run with "--shots" must write one PNG per
 * setup page plus the library. The two tray tests run on a fresh PC and vault and use Pump to wait
 * for the tray's state while the message loop keeps running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CodeRoam.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Keeps the message loop running by calling DoEvents every 20 ms, so UI timers and work
        /// posted to the form thread can run. It stops after 60 seconds and then checks the
        /// condition once more, so a timeout fails the test instead of hanging it.
        /// </summary>
        static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(until());
        }

        [Fact]
        public void StartOpensSetupOrTheTrayWithOrWithoutTheLibrary()
        {
            AppPaths p = Hub.NewPc();
            Logger log = new Logger(p.LogFile);
            Hub.OnUi(() =>
            {
                bool setupShown = false;
                // The tick has to fire while Program.Start is still running, because setupShown is
                // checked right after Start returns. Every 200 ms it looks for an open SetupForm
                // and closes it, which acts as the user cancelling setup.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += delegate
                {
                    Form setup = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
                    if (setup != null) { setupShown = true; setup.Close(); }
                };
                timer.Start();
                Assert.Null(Program.Start(p, log, new string[0]));   // setup cancelled: nothing more
                timer.Dispose();
                Assert.True(setupShown);

                // Once the config is saved as Configured, the next Start calls skip setup and go
                // straight to the tray.
                ConfigStore.Save(p, new Config { Configured = true });
                using (Tray tray = Program.Start(p, log, new[] { "--background" }))
                {
                    Assert.Empty(Application.OpenForms.OfType<LibraryForm>());
                    Assert.Equal(SyncState.NotConfigured, tray.State);   // no key or sign-in on this PC
                }
                // Without "--background", Start also opens the library; Single fails if none or
                // more than one is open.
                using (Program.Start(p, log, new string[0]))
                {
                    LibraryForm library = Application.OpenForms.OfType<LibraryForm>().Single();
                    library.Close();
                }
            });
        }

        [Fact]
        public void ShotsWriteEverySetupPageAndTheLibrary()
        {
            // Each run gets its own new folder, so screenshots left by an earlier run can't
            // satisfy the check.
            string home = Path.Combine(Path.GetTempPath(), "coderoam-tests", Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --shots \"" + Path.Combine(home, "shots") + "\"")
            { UseShellExecute = false };
            // HOME is changed only in the child's environment, not in the test process.
            psi.EnvironmentVariables["HOME"] = home;
            // Waits up to 120000 ms, which is two minutes, and fails if the child has not exited
            // by then.
            using (Process p = Process.Start(psi)) Assert.True(p.WaitForExit(120000));
            string[] shots = Directory.GetFiles(Path.Combine(home, "shots"), "*.png").Select(Path.GetFileName).OrderBy(s => s).ToArray();
            // The sorted names must be exactly the library plus setup pages 0 through 6. An extra
            // or missing page fails the test.
            Assert.Equal(new[] { "library.png", "setup-0.png", "setup-1.png", "setup-2.png", "setup-3.png", "setup-4.png", "setup-5.png", "setup-6.png" }, shots);
        }

        [Fact]
        public void TraySyncsARoundThroughGitHub()
        {
            AppPaths p = Hub.NewPc();
            string repo = Hub.NewRepo();
            byte[] key = Vault.RandomBytes(32);
            // The last argument is true, so this PC creates the vault as well as joining it.
            GitHubStore store = Hub.SetUp(p, Hub.SignIn(p, false, repo), repo, key, true);
            Hub.Chat(p, "/home/sample/webshop", "chat-1", "{\"type\":\"user\",\"uuid\":\"u1\",\"cwd\":\"/home/sample/webshop\"}");

            Hub.OnUi(() =>
            {
                using (Tray tray = new Tray(p, new Logger(p.LogFile)))
                {
                    Task<SyncResult> round = tray.SyncNow();   // the round the tray started
                    // The task may finish before the tray's state goes back to Idle, so both must
                    // hold before the result is read.
                    Pump(() => round.IsCompleted && tray.State == SyncState.Idle);
                    Assert.Equal(1, round.Result.Up);
                }
            });
            // Runs after the tray is disposed and reads the vault's index directly with the same
            // key. The index must list exactly one file, and its sid must be the chat written
            // above.
            Assert.Equal("chat-1", SyncEngine.PeekIndex(store, key, p.TmpDir).files.Values.Single().sid);
        }

        [Fact]
        public void TrayShowsErrorsAndPausesUntilResumed()
        {
            AppPaths p = Hub.NewPc();
            string repo = Hub.NewRepo();
            Hub.SetUp(p, Hub.SignIn(p, false, repo), repo, Vault.RandomBytes(32), true);
            Secrets.Save(p.KeyFile, Vault.RandomBytes(32));   // a key that isn't the vault's

            Hub.OnUi(() =>
            {
                using (Tray tray = new Tray(p, new Logger(p.LogFile)))
                {
                    // Tray doesn't expose its NotifyIcon, so reflection reads the private "icon"
                    // field to check its tooltip and menu.
                    var icon = (NotifyIcon)typeof(Tray).GetField("icon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tray);
                    // Nothing has called SyncNow yet, so the tray has to start a round by itself
                    // and reach Error because of the mismatched key.
                    Pump(() => tray.State == SyncState.Error);
                    Assert.Contains("key doesn't match", icon.Text);

                    ToolStripItem pause = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Pause syncing");
                    pause.PerformClick();
                    Assert.Equal(SyncState.Paused, tray.State);
                    // While paused, SyncNow returns null instead of a task.
                    Assert.Null(tray.SyncNow());
                    Assert.Equal("Resume syncing", pause.Text);
                    // The same menu item now resumes. The key is still wrong, so the next round
                    // fails again.
                    pause.PerformClick();
                    Pump(() => tray.State == SyncState.Error);
                }
            });
        }
    }
}
