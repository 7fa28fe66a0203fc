using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CodeRoam.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// A passphrase that meets the rules tested below: 25 characters, with well over 6
        /// different ones.
        /// </summary>
        const string Pass = "river-lantern-orbit-maple";

        /// <summary>The setup window, driven as a user drives it: its buttons clicked, its dialogs answered.</summary>
        sealed class Walk : IDisposable
        {
            /// <summary>
            /// Each walk gets its own fresh PC folders, so no walk sees another's saved sign-in,
            /// key or config.
            /// </summary>
            public readonly AppPaths P = Hub.NewPc();
            public readonly SetupForm Form;
            public readonly List<string> Said = new List<string>();   // the text of each dialog
            /// <summary>
            /// A WinForms timer ticks on this UI thread whenever messages are pumped. That includes
            /// Until's DoEvents loop and the loop of a modal dialog, so a modal box is still
            /// answered.
            /// </summary>
            readonly System.Windows.Forms.Timer dialogs = new System.Windows.Forms.Timer { Interval = 100 };

            public Walk(InstallPlan plan = null)
            {
                // plan stays null for walks that don't install.
                Form = new SetupForm(P, new Logger(P.LogFile), plan);
                Form.Show();
                // Every visible window other than the setup form is treated as a dialog. The texts
                // of all its controls are joined into Said, then OK is clicked, or the window is
                // closed if it has no OK button.
                dialogs.Tick += delegate
                {
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList())
                    {
                        Said.Add(string.Join(" ", All(d).Select(c => c.Text)));
                        Button ok = All(d).OfType<Button>().FirstOrDefault(b => b.Text == "OK");
                        if (ok != null) ok.PerformClick(); else d.Close();
                    }
                };
                dialogs.Start();
            }

            /// <summary>
            /// Returns every descendant, depth first, with each control listed before its children.
            /// </summary>
            static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))); }
            /// <summary>
            /// Looks up a private instance field of SetupForm by name. A wrong name or a wrong type
            /// throws rather than returning a default.
            /// </summary>
            public T Get<T>(string field) { return (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
            public bool Shows(string text) { return All(Form).Any(c => c.Visible && c.Text.Contains(text)); }
            /// <summary>
            /// Said is never cleared, so a dialog heard earlier in the same walk also satisfies
            /// this.
            /// </summary>
            public void Heard(string text) { Until(() => Said.Any(s => s.Contains(text))); }

            public void Until(Func<bool> done)
            {
                // Pumps messages every 20 ms for up to 90 seconds, so the form and its timers keep
                // running. On timeout, the final assert fails the test instead of letting it hang.
                for (DateTime end = DateTime.Now.AddSeconds(90); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
                Assert.True(done());
            }

            public void Click(string text)
            {
                // Waits until such a button is both visible and enabled, then clicks the first
                // visible one.
                Until(() => All(Form).OfType<Button>().Any(b => b.Visible && b.Enabled && b.Text == text));
                All(Form).OfType<Button>().First(b => b.Visible && b.Text == text).PerformClick();
            }

            /// <summary>The footer's main button; then waits for that page, when one is given.</summary>
            public void Next(int page = -1)
            {
                // The main button's caption changes from page to page, so the current one is read
                // from the next field.
                Click(Get<Button>("next").Text);
                // The default of -1 clicks without waiting for a page.
                if (page >= 0) Until(() => Get<int>("page") == page);
            }

            public void Connect()
            {
                // Goes through pages 1 and 2 to the connect button. Shows waits for the visible
                // confirmation before moving on to page 3.
                Next(1); Next(2);
                Click("Connect to GitHub");
                Until(() => Shows("Connected as " + Hub.Login));
                Next(3);
            }

            public void Choose(string repo)
            {
                // The list fills in later, so the walk waits for repo to appear before it selects
                // it and presses the main button.
                ListBox list = All(Form).OfType<RepoListBox>().Single();
                Until(() => list.Items.Cast<RepoInfo>().Any(r => r.Name == repo));
                list.SelectedItem = list.Items.Cast<RepoInfo>().Single(r => r.Name == repo);
                Next();
            }

            /// <summary>Signed in on repo with a saved sign-in, connected, the repository chosen.</summary>
            public void ToPassphrase(string repo)
            {
                // A sign-in saved beforehand for this repository, which Connect then finds.
                Hub.SignIn(P, false, repo).Save();
                Connect();
                Choose(repo);
                // Page 4 is the passphrase page that Type fills in.
                Until(() => Get<int>("page") == 4);
            }

            public void Type(string pass1, string pass2)
            {
                // Fills both boxes directly, then presses the main button. When joining, the
                // second box is passed empty.
                Get<RoundedTextBox>("pass1").Text = pass1;
                Get<RoundedTextBox>("pass2").Text = pass2;
                Next();
            }

            /// <summary>
            /// The timer is disposed first, so no tick can run against a disposed form.
            /// </summary>
            public void Dispose() { dialogs.Dispose(); Form.Dispose(); }
        }

        // Job 3: the button opens github.com/new, and the repository then exists.
        [Fact]
        public void CreateRepositoryOnGitHub()
        {
            Hub.OnUi(() =>
            {
                using (var w = new Walk())
                {
                    w.Next(1);
                    w.Click("Create repository on GitHub");
                    w.Until(() => Hub.Server.HasRepo("coderoam-vault"));
                }
            });
        }

        // Job 4: a private app registered, installed and signed in, through the browser.
        [Fact]
        public void ConnectToGitHub()
        {
            Hub.OnUi(() => { using (var w = new Walk()) w.Connect(); });
        }

        [Fact]
        public void ConnectReusesTheSavedSignInAndSignsInAgainWhenItIsDead()
        {
            Hub.OnUi(() =>
            {
                using (var w = new Walk())
                {
                    // A saved sign-in whose app is installed on no repositories.
                    TokenManager tm = Hub.SignIn(w.P, false);
                    tm.Save();
                    w.Connect();
                    // The log shows that the saved sign-in was used instead of a new one.
                    Assert.Contains("Reused the saved sign-in for " + Hub.Login, File.ReadAllText(w.P.LogFile));

                    new TokenManager(w.P, tm.Creds, new TokenSet { access = "dead", expires = DateTime.UtcNow.AddHours(1) }).Save();
                    // Going back and reconnecting connects again, this time with the dead token
                    // saved.
                    w.Click("Back");
                    w.Click("Reconnect");
                    w.Until(() => File.ReadAllText(w.P.LogFile).Contains("Signed in again with this PC's saved private app."));
                }
            });
        }

        // Job 5: the repositories the app sees; a public one and a non-empty one without a vault are
        // refused; an empty one gets a README.
        [Fact]
        public void ChooseTheVault()
        {
            // Three repositories: the vault, a public one, and a private one that is given a file
            // below.
            string vault = Hub.NewRepo(), open = "open-" + vault, full = "full-" + vault;
            Hub.Server.CreateRepo(open, false);
            Hub.Server.CreateRepo(full, true);
            Hub.OnUi(() =>
            {
                using (var w = new Walk())
                {
                    TokenManager tm = Hub.SignIn(w.P, false, vault, open, full);
                    tm.Save();
                    var api = new GitHubApi(tm);
                    // full is initialised, then given a notes.txt commit, so it holds files of its
                    // own.
                    GitHubSetup.EnsureInitialised(api, new RepoInfo { FullName = Hub.Login + "/" + full, DefaultBranch = "main" });
                    var store = new GitHubStore(api, Hub.Login, full, "main");
                    string notes = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                    File.WriteAllText(notes, "notes");
                    store.Commit(store.GetHead(), new Dictionary<string, string> { { "notes.txt", notes } }, new List<string>(), "notes");

                    w.Connect();
                    w.Choose(open);
                    w.Heard("is public");
                    w.Choose(full);
                    w.Heard("already contains other files");
                    // After both refusals, the list still offers all three repositories.
                    Assert.Equal(3, w.Get<RepoListBox>("repoList").Items.Count);
                    w.Choose(vault);
                    w.Until(() => w.Get<int>("page") == 4);
                    // The empty repository that was chosen now holds only the README.
                    Assert.Equal(new[] { "README.md" }, new GitHubStore(api, Hub.Login, vault, "main").GetHead().Files.Keys);
                }
            });
        }

        [Fact]
        public void ChooseAsksToLimitAnAppOnAllRepositories()
        {
            string vault = Hub.NewRepo();
            Hub.OnUi(() =>
            {
                using (var w = new Walk())
                {
                    // This app is installed on all repositories, not only the vault.
                    Hub.SignIn(w.P, true).Save();
                    w.Connect();
                    w.Choose(vault);
                    w.Heard("Limit CodeRoam to just your vault");
                    // After the question is answered, the window stays on the repository page, 3.
                    Assert.Equal(3, w.Get<int>("page"));
                }
            });
        }

        // Job 6: a new vault's passphrase: 14+ characters, 6+ different ones, typed twice alike; then vault.json.
        [Fact]
        public void PassphraseForANewVault()
        {
            string repo = Hub.NewRepo();
            Hub.OnUi(() =>
            {
                using (var w = new Walk())
                {
                    w.ToPassphrase(repo);
                    // Each bad pair brings a dialog and leaves the window on page 4, so Type can
                    // try again. The checks run in order: length, variety, then the match.
                    w.Type("short phrase", "short phrase");
                    w.Heard("at least 14 characters");
                    // 16 characters long, but only 2 different ones, which is short of 6.
                    w.Type("abababababababab", "abababababababab");
                    w.Heard("too repetitive");
                    w.Type(Pass, Pass + "!");
                    w.Heard("don't match");
                    w.Type(Pass, Pass);
                    w.Until(() => w.Get<int>("page") == 5);
                    // A fresh Load of the saved sign-in, so the vault is read with what the walk
                    // itself saved.
                    var store = new GitHubStore(new GitHubApi(TokenManager.Load(w.P)), Hub.Login, repo, "main");
                    // The saved key reproduces the vault's verifier.
                    Assert.Equal(Vault.Verifier(Secrets.Load(w.P.KeyFile)), GitHubSetup.ReadVault(store, w.P.TmpDir).verifier);
                }
            });
        }

        // Joining: a wrong passphrase is refused; chats from another Windows user's folders ask to match them.
        [Fact]
        public void PassphraseToJoinAVaultAndMatchItsFolders()
        {
            string repo = Hub.NewRepo();
            AppPaths first = Hub.NewPc();
            byte[] key = Vault.DeriveKey(Pass, new byte[16], 1000);   // as Hub.SetUp writes vault.json
            // The first PC creates the vault and records one chat in alice's webshop folder.
            GitHubStore store = Hub.SetUp(first, Hub.SignIn(first, false, repo), repo, key, true);
            Hub.Chat(first, @"C:\Users\alice\webshop", "chat-1", @"{""type"":""user"",""uuid"":""u1"",""cwd"":""C:\\Users\\alice\\webshop""}");
            // One sync run on the first PC, so the repository holds that chat before the second PC
            // joins.
            new SyncEngine(first, store, key, new Logger(first.LogFile)).Run();

            Hub.OnUi(() =>
            {
                using (var w = new Walk())
                {
                    w.ToPassphrase(repo);
                    // When joining, only the first box is used.
                    w.Type("not the passphrase at all", "");
                    w.Heard("doesn't match this vault");
                    w.Type(Pass, "");
                    w.Until(() => w.Get<int>("page") == 5);
                    // The single mapping is for the whole user folder, not the project folder, and
                    // it points at this user's profile.
                    PathMapping m = ConfigStore.Load(w.P).Mappings.Single();
                    Assert.Equal(@"C:\Users\alice", m.from);
                    Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), m.to);
                }
            });
        }

        // Job 7: the first sync shows its counts; Finish sets start at sign-in and starts the installed copy.
        [Fact]
        public void FirstSyncAndFinish()
        {
            string repo = Hub.NewRepo();
            // An install folder under a fresh PC's data folder. plan.ExePath lies inside it.
            var plan = new InstallPlan { Dir = Path.Combine(Hub.NewPc().DataDir, "Programs") };
            Hub.OnUi(() =>
            {
                using (var w = new Walk(plan))
                {
                    // A chat recorded before setup, which the first sync is expected to count.
                    Hub.Chat(w.P, "/home/sample/webshop", "chat-1", "{\"type\":\"user\",\"uuid\":\"u1\"}");
                    w.ToPassphrase(repo);
                    // The installed copy, as Finish starts it, notes its arguments.
                    File.WriteAllText(plan.ExePath, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
                    // Made executable, so the script runs when Finish starts the installed copy.
                    Process.Start("chmod", "+x \"" + plan.ExePath + "\"").WaitForExit();
                    w.Type(Pass, Pass);
                    w.Until(() => w.Shows("1 chat uploaded."));
                    w.Click("Finish");
                    w.Until(() => File.Exists(plan.ExePath + ".args"));
                }
            });
            // The installed copy was started with --background as its only argument.
            Assert.Equal("--background\n", File.ReadAllText(plan.ExePath + ".args"));
            // The Run value points at the installed copy and passes the same argument.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + plan.ExePath + "\" --background", k.GetValue("CodeRoam"));
        }
    }
}
