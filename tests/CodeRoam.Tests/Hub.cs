using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CodeRoam;
using GitHubStub;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeRoam.Tests
{
    /// <summary>
    /// The GitHub stand-in, hosted in this test process for every test, and the PCs that use it.
    /// CODEROAM_GITHUB points Http.Client at it, as stubs/run does for the program.
    /// </summary>
    internal static class Hub
    {
        public static readonly GitHubServer Server;
        public const string Login = "sample-user";
        static int repos;

        static Hub()
        {
            // Tokens from this server last 3600 seconds unless a test changes TokenSeconds.
            Server = new GitHubServer(Login, 3600);
            Server.Start(FreePort());
            // Set in the static constructor, so it is in place before any member of Hub hands out
            // a PC or a sign-in.
            Environment.SetEnvironmentVariable("CODEROAM_GITHUB", Server.BaseUrl);
            // Mono keeps HKCU under $HOME/.mono/registry, reading HOME once per process: point its
            // store at a temp folder so that start-at-sign-in leaves the real home alone.
            FieldInfo store = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static);
            // The field is looked up by reflection and is null outside Mono, where nothing is
            // changed.
            if (store != null) store.SetValue(null, Path.Combine(NewPc().DataDir, "registry"));
            // The browser stand-in's entries (stubs/links) first on PATH, as stubs/run puts them.
            string root = AppDomain.CurrentDomain.BaseDirectory, links = Path.Combine(NewPc().DataDir, "links");
            while (!File.Exists(Path.Combine(root, "CodeRoam.sln"))) root = Path.GetDirectoryName(root);
            // WaitForExit, so the entries exist before PATH points at them.
            Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "links") + "\" \"" + links + "\"") { UseShellExecute = false }).WaitForExit();
            // Prepended, so these entries are found before any real program of the same name.
            Environment.SetEnvironmentVariable("PATH", links + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // One STA thread runs the posted actions for the whole process. Being a background
            // thread, it does not keep the process alive after the tests.
            var t = new Thread(() => { foreach (Action a in ui.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so the server can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A new PC: its own Claude folder and CodeRoam data folder.</summary>
        public static AppPaths NewPc()
        {
            // A fresh Guid per call, so PCs never share folders, even within one test.
            string root = Path.Combine(Path.GetTempPath(), "coderoam-tests", Guid.NewGuid().ToString("N"));
            return new AppPaths(Path.Combine(root, "claude"), Path.Combine(root, "data"));
        }

        /// <summary>A new private repository of the signed-in user, on the stand-in.</summary>
        public static string NewRepo()
        {
            // The counter plus six characters of a Guid keep the names of repositories unique,
            // e.g. "vault-3-" followed by six hex digits.
            string repo = "vault-" + Interlocked.Increment(ref repos) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Server.CreateRepo(repo, true);
            return repo;
        }

        /// <summary>A new app of this PC, installed on these repositories (or on all), and its sign-in.</summary>
        public static TokenManager SignIn(AppPaths p, bool allRepos, params string[] repos)
        {
            Dictionary<string, object> r = Server.Connect(allRepos, repos);
            var creds = new AppCreds { clientId = Json.Str(r, "client_id"), clientSecret = Json.Str(r, "client_secret"), slug = Json.Str(r, "slug"), owner = Login };
            return new TokenManager(p, creds, TokenManager.FromResponse(r));
        }

        /// <summary>
        /// A PC as the setup window leaves it: the repository initialised, the vault created with this key
        /// (or joined), and the sign-in, key and config saved.
        /// </summary>
        public static GitHubStore SetUp(AppPaths p, TokenManager tm, string repo, byte[] key, bool create)
        {
            var api = new GitHubApi(tm);
            GitHubSetup.EnsureInitialised(api, new RepoInfo { FullName = Login + "/" + repo, Owner = Login, Name = repo, DefaultBranch = "main", Private = true });
            var store = new GitHubStore(api, Login, repo, "main");
            if (create)
                GitHubSetup.CreateVault(store, p.TmpDir, new VaultFile { v = 1, salt = Convert.ToBase64String(new byte[16]), iters = 1000, verifier = Vault.Verifier(key) });
            Secrets.Save(p.KeyFile, key);
            tm.Save();
            ConfigStore.Save(p, new Config { Owner = Login, Repo = repo, Branch = "main", Login = Login, Configured = true });
            return store;
        }

        /// <summary>A chat of Claude Code on this PC, recorded in cwd; its file.</summary>
        public static string Chat(AppPaths p, string cwd, string sid, params string[] lines)
        {
            string dir = Path.Combine(p.ProjectsDir, Names.EncodeProjectDir(cwd));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, sid + ".jsonl");
            File.WriteAllText(path, string.Join("\n", lines) + "\n");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-5));   // past SyncEngine.QuietSeconds
            return path;
        }

        // Mono's WindowsFormsSynchronizationContext posts to the first thread that used WinForms,
        // so all UI code runs on one STA thread, as in the program.
        static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();

        /// <summary>Runs UI code on the tests' one UI thread.</summary>
        public static void OnUi(Action a)
        {
            Exception fail = null;
            var done = new ManualResetEventSlim();
            // An exception is caught on the UI thread and rethrown on the test's thread. done is
            // set in finally, so the wait always ends.
            ui.Add(() => { try { a(); } catch (Exception e) { fail = e; } finally { done.Set(); } });
            // 180000 ms is three minutes.
            if (!done.Wait(180000)) throw new TimeoutException("The UI didn't finish (a dialog left open?).");
            // The original exception is kept as the inner exception.
            if (fail != null) throw new Exception("UI thread failed: " + fail.Message, fail);
        }
    }
}
