/*
 * Connects the app to GitHub and prepares its vault repository. Onboarding runs a loopback HTTP
 * server that walks the browser through three steps: creating a private GitHub App from a
 * manifest, installing it, and signing in through OAuth. It then completes a task with the app's
 * credentials, token and login. GitHubSetup lists the repositories reachable through the user's
 * installations, makes sure the chosen one has a commit on its default branch, and reads or writes
 * vault.json through an IRemoteStore. ConfigStore saves settings through a temporary file, and
 * PathMap rewrites working directories under another user's profile folder so they resolve on this
 * machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CodeRoam
{
    // ------------------------ GitHub onboarding ------------------------
    public class RepoInfo
    {
        /// <summary>
        /// FullName is GitHub's owner/name form and is pasted directly into API paths by
        /// EnsureInitialised.
        /// </summary>
        public string FullName, Owner, Name, DefaultBranch;
        public bool Private;
        public long Id;
        /// <summary>
        /// Held as a string because ListRepos converts the installation id with Convert.ToString
        /// before using it in URLs.
        /// </summary>
        public string InstallationId;
        /// <summary>
        /// True when the installation covers all of the account's repositories rather than a chosen
        /// few.
        /// </summary>
        public bool SelectionAll;
        public override string ToString()
        {
            // Public repositories stay in the list but carry a visible marker, so callers can show
            // them and reject them.
            return FullName + (Private ? "" : "  (PUBLIC - not allowed)");
        }
    }

    /// <summary>
    /// One instance drives one flow. Begin opens the listener and returns the task, Loop serves the
    /// browser on a background thread, and the first of success, failure, cancellation or timeout
    /// settles the task.
    /// </summary>
    public sealed class Onboarding : IDisposable
    {
        // Fixed loopback ports. Each CodeRoam app is registered with all of them
        // as callback URLs, and the browser returns to the SAME listener that
        // started the flow, so several CodeRoam copies can sign in at once
        // without clobbering one another.
        static readonly int[] Ports = { 47655, 47656, 47657, 47658, 47659, 47660, 47661, 47662, 47663, 47664 };

        HttpListener listener;
        int port;
        /// <summary>
        /// Per-instance value sent with every GitHub redirect and compared on return, so a page
        /// left open from an earlier attempt is routed to Stale instead of being acted on.
        /// </summary>
        readonly string state = Vault.Hex(Vault.RandomBytes(16)).ToLowerInvariant();
        /// <summary>
        /// Null for a new connection until Registered fills it in; ReauthorizeAsync supplies it up
        /// front.
        /// </summary>
        AppCreds creds;
        /// <summary>
        /// Completed only through TrySet calls, so whichever outcome arrives first wins and later
        /// attempts are ignored.
        /// </summary>
        TaskCompletionSource<ConnectResult> done;
        /// <summary>
        /// Volatile because Dispose sets it from other threads while Loop reads it on the listener
        /// thread.
        /// </summary>
        volatile bool stopped;
        /// <summary>
        /// Only its letters and digits, up to 14 of them, go into the app name.
        /// </summary>
        public string Label = "PC";
        public Action<string> Log = delegate { };

        /// <summary>
        /// Depends on the port Begin picked, so it is meaningless before Begin runs.
        /// </summary>
        string Callback { get { return "http://127.0.0.1:" + port + "/callback"; } }
        string Url(string path) { return "http://127.0.0.1:" + port + path; }

        public Task<ConnectResult> ConnectAsync(CancellationToken ct)
        {
            // A new connection opens /start, which creates a fresh app before signing in.
            return Begin(null, ct);
        }

        public Task<ConnectResult> ReauthorizeAsync(AppCreds existing, CancellationToken ct)
        {
            // Reuses an existing app and goes straight to the OAuth sign-in at /authorize.
            return Begin(existing, ct);
        }

        Task<ConnectResult> Begin(AppCreds existing, CancellationToken ct)
        {
            creds = existing;
            done = new TaskCompletionSource<ConnectResult>();

            // Ports are tried in order and the first listener that starts is kept. If another
            // running copy holds 47655, this one gets 47656; a listener that fails is closed.
            foreach (int p in Ports)
            {
                HttpListener l = new HttpListener();
                try
                {
                    l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                    l.Start();
                    listener = l;
                    port = p;
                    break;
                }
                catch (HttpListenerException) { l.Close(); }
            }
            // Reached only when every port in Ports failed to start.
            if (listener == null) throw new InvalidOperationException("CodeRoam couldn't open a local port (47655-47664) for GitHub's redirect. Close other programs using them and try again.");

            // Stopping the listener makes GetContext throw, which ends Loop.
            ct.Register(delegate { done.TrySetCanceled(); Dispose(); });
            // Disposes only if the timeout was what settled the task. After a success
            // TrySetException returns false, and the delayed Dispose in CallbackPage handles
            // shutdown instead.
            Task.Delay(TimeSpan.FromMinutes(20)).ContinueWith(delegate
            {
                if (done.TrySetException(new TimeoutException("Timed out waiting for GitHub (20 minutes).")))
                    Dispose();
            });

            // Background thread, so an unfinished flow doesn't keep the process alive.
            Thread t = new Thread(Loop);
            t.IsBackground = true;
            t.Start();

            // The browser is pointed at this same listener, whose handler for that path starts the
            // real GitHub redirect.
            Process.Start(Url(existing == null ? "/start" : "/authorize"));
            // Settled later from the listener thread, the cancellation callback or the timer.
            return done.Task;
        }

        /// <summary>
        /// Serves requests one at a time until stopped or until GetContext throws after Stop. Any
        /// exception from a handler ends the whole flow: an error page is shown, the task faults
        /// and the listener closes.
        /// </summary>
        void Loop()
        {
            while (!stopped)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { break; }
                try { Handle(ctx); }
                catch (Exception e)
                {
                    Log("Onboarding error: " + e.Message);
                    // The response may already be closed or broken, so a failure here is swallowed
                    // to let the original error still reach the task.
                    try { Reply(ctx, "Something went wrong", "<p>" + WebUtility.HtmlEncode(e.Message) + "</p><p>Go back to CodeRoam and try again.</p>"); }
                    catch (Exception) { }
                    done.TrySetException(e);
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Routes purely on the path. Query values are null when absent, and each handler deals
        /// with that itself.
        /// </summary>
        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            System.Collections.Specialized.NameValueCollection q = ctx.Request.QueryString;

            // The normal order is /start, GitHub's app creation, /registered, GitHub's install
            // page, then /callback. /authorize serves reauthorization and the sign-in link on the
            // callback page.
            if (path == "/start") { StartPage(ctx); return; }
            if (path == "/registered") { Registered(ctx, q["code"], q["state"]); return; }
            if (path == "/authorize") { Authorize(ctx); return; }
            if (path == "/callback") { CallbackPage(ctx, q["code"], q["state"], q["error"]); return; }

            // Anything else, such as a browser's favicon request, gets an empty 404.
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }

        void StartPage(HttpListenerContext ctx)
        {
            // This listener's callback comes first, then every other port's, each once. On port
            // 47657 the list is 47657 followed by 47655, 47656, 47658 and so on. The app therefore
            // accepts a callback to whichever port a later run ends up on.
            List<string> callbacks = new List<string> { Callback };
            foreach (int p in Ports)
            {
                string cb = "http://127.0.0.1:" + p + "/callback";
                if (!callbacks.Contains(cb)) callbacks.Add(cb);
            }

            // For example, a Label of "Work PC #2" becomes "WorkPC2".
            string safe = new string(Array.FindAll(Label.ToCharArray(), char.IsLetterOrDigit));
            if (safe.Length > 14) safe = safe.Substring(0, 14);

            Dictionary<string, object> manifest = new Dictionary<string, object>();
            // Two random bytes as four hex characters keep repeated registrations from the same PC
            // from reusing a name.
            manifest["name"] = "CodeRoam-" + safe + "-" + Vault.Hex(Vault.RandomBytes(2)).ToLowerInvariant();
            manifest["url"] = "https://github.com/";
            manifest["description"] = "Private app that lets CodeRoam on one PC read and write your encrypted chat vault repository.";
            // The webhook is inactive and default_events is empty, so the app receives no event
            // deliveries.
            manifest["hook_attributes"] = new Dictionary<string, object> { { "url", "https://example.com/unused" }, { "active", false } };
            // After the app is created, GitHub sends the browser back here with a one-time code
            // and the state.
            manifest["redirect_url"] = Url("/registered");
            manifest["callback_urls"] = callbacks;
            manifest["public"] = false;
            // Makes GitHub continue from installation into user authorization, which returns to
            // one of the callback URLs.
            manifest["request_oauth_on_install"] = true;
            // The only permission requested is write access to repository contents.
            manifest["default_permissions"] = new Dictionary<string, object> { { "contents", "write" } };
            manifest["default_events"] = new List<string>();

            // The manifest JSON is HTML-encoded because it sits inside a double-quoted attribute.
            // A script submits the form after 1.2 seconds, and the noscript button covers browsers
            // without scripts.
            Reply(ctx, "Connect CodeRoam to GitHub",
                "<p>Step 1 of 2: GitHub is about to ask you to create a <b>private app on your own account</b>. It can only touch repositories you give it, and only their files. Click <b>Create GitHub App</b> on the next page.</p>" +
                "<form id='f' method='post' action='https://github.com/settings/apps/new?state=" + state + "'>" +
                "<input type='hidden' name='manifest' value=\"" + WebUtility.HtmlEncode(Json.Write(manifest)) + "\">" +
                "<noscript><button>Continue to GitHub</button></noscript></form>" +
                "<script>setTimeout(function(){document.getElementById('f').submit()},1200)</script>" +
                "<p class='muted'>Taking you to GitHub...</p>");
        }

        /// <summary>
        /// Runs on the listener thread, so the blocking waits on HttpClient only hold up this
        /// flow's requests.
        /// </summary>
        void Registered(HttpListenerContext ctx, string code, string st)
        {
            // On a mismatch nothing is sent to GitHub and the task keeps waiting.
            if (st != state) { Stale(ctx); return; }

            // The conversions endpoint turns the one-time manifest code into the new app's client
            // id, secret, slug and owner.
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "https://api.github.com/app-manifests/" + code + "/conversions");
            req.Headers.Accept.ParseAdd("application/vnd.github+json");
            req.Content = new StringContent("");
            HttpResponseMessage resp = Http.Client.SendAsync(req).GetAwaiter().GetResult();
            string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Throwing here lets Loop show the error page and fault the task.
            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("GitHub couldn't create the app (HTTP " + (int)resp.StatusCode + ").");
            Dictionary<string, object> j = Json.Obj(body);

            creds = new AppCreds
            {
                clientId = Json.Str(j, "client_id"),
                clientSecret = Json.Str(j, "client_secret"),
                slug = Json.Str(j, "slug"),
                owner = Json.Str(Json.Sub(j, "owner"), "login"),
            };
            // All three values are needed later: the id and secret for the token exchange, the
            // slug for the install URL.
            if (creds.clientId.Length == 0 || creds.clientSecret.Length == 0 || creds.slug.Length == 0)
                throw new InvalidOperationException("GitHub's reply was missing the app details.");

            // Carries the same state so the callback that follows installation passes the state
            // check.
            string install = "https://github.com/apps/" + creds.slug + "/installations/new?state=" + state;

            Reply(ctx, "Connect CodeRoam to GitHub",
                "<p><b>Your private app is created.</b> One more click: on the next GitHub page choose <b>Only select repositories</b>, tick the vault repository you already made, then click <b>Install &amp; Authorize</b>.</p>" +
                "<p><a class='btn' href='" + install + "'>Continue to GitHub</a></p>" +
                "<p class='muted'>Can't see your vault in GitHub's list? It may not exist yet. <a target='_blank' href='https://github.com/new?name=coderoam-vault&amp;visibility=private&amp;description=Encrypted+CodeRoam+chat+vault'>Create a private repository</a> first, then reload GitHub's page.</p>");
        }

        void Authorize(HttpListenerContext ctx)
        {
            // Creds come either from ReauthorizeAsync or from Registered earlier in this flow; a
            // direct visit before that fails the flow.
            if (creds == null) throw new InvalidOperationException("No app to sign in with yet.");
            // redirect_uri names this listener's own callback, so GitHub returns to the copy that
            // started the sign-in.
            string url = "https://github.com/login/oauth/authorize?client_id=" + Uri.EscapeDataString(creds.clientId) +
                         "&redirect_uri=" + Uri.EscapeDataString(Callback) + "&state=" + state;
            ctx.Response.Redirect(url);
            ctx.Response.Close();
        }

        void CallbackPage(HttpListenerContext ctx, string code, string st, string error)
        {
            // A GitHub-reported error, such as the user denying access, fails the whole flow.
            if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException("GitHub reported: " + error);
            // When GitHub returns here without a code, the user is offered a link to /authorize
            // instead of failing.
            if (string.IsNullOrEmpty(code))
            {
                Reply(ctx, "Almost there", "<p>Sign in to finish.</p><p><a class='btn' href='/authorize'>Sign in with GitHub</a></p>");
                return;
            }
            if (st != state)
            {
                Stale(ctx);
                return;
            }

            // The redirect_uri repeats the one used in the authorize request alongside the code.
            Dictionary<string, object> tokenJ = Http.PostForm("https://github.com/login/oauth/access_token",
                new Dictionary<string, string> { { "client_id", creds.clientId }, { "client_secret", creds.clientSecret }, { "code", code }, { "redirect_uri", Callback } });
            TokenSet tok = TokenManager.FromResponse(tokenJ);

            // The login only adds a name to the page and result; if this request fails, login
            // stays empty and the name is left out.
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/user");
            req.Headers.Accept.ParseAdd("application/vnd.github+json");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok.access);
            HttpResponseMessage resp = Http.Client.SendAsync(req).GetAwaiter().GetResult();
            string login = "";
            if (resp.IsSuccessStatusCode)
                login = Json.Str(Json.Obj(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()), "login");

            Reply(ctx, "You're connected", "<p><b>Done.</b> CodeRoam is connected" +
                (login.Length > 0 ? " as <b>" + WebUtility.HtmlEncode(login) + "</b>" : "") + ". You can close this tab and go back to CodeRoam.</p>");
            // If a timeout or cancellation already settled the task, this does nothing, but the
            // page still reports success.
            done.TrySetResult(new ConnectResult { Creds = creds, Token = tok, Login = login });
            // Let the browser finish loading the success page before the listener closes.
            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(20000); Dispose(); });
        }

        /// <summary>
        /// Only answers the browser; the task is untouched, so the newest tab can still finish the
        /// flow.
        /// </summary>
        static void Stale(HttpListenerContext ctx)
        {
            Reply(ctx, "That is an old link", "<p>This page belongs to an earlier attempt, so CodeRoam ignored it. Close this tab and use the newest GitHub tab, or go back to CodeRoam and click <b>Connect to GitHub</b> again.</p>");
        }

        /// <summary>
        /// Checks whether a saved app still exists by trying a token exchange with a made-up code.
        /// Only incorrect_client_credentials yields false; any thrown exception counts as existing.
        /// </summary>
        public static bool AppExists(AppCreds c)
        {
            try
            {
                Dictionary<string, object> j = Http.PostForm("https://github.com/login/oauth/access_token",
                    new Dictionary<string, string> { { "client_id", c.clientId }, { "client_secret", c.clientSecret }, { "code", "coderoam-probe" } });
                // bad_verification_code means the client credentials were accepted - the App exists.
                return Json.Str(j, "error") != "incorrect_client_credentials";
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// The title is encoded but bodyHtml is inserted as given, so callers encode any values
        /// they put into it. ContentLength64 is the UTF-8 byte count, not the character count.
        /// </summary>
        static void Reply(HttpListenerContext ctx, string title, string bodyHtml)
        {
            string page = "<!doctype html><html><head><meta charset='utf-8'><title>" + WebUtility.HtmlEncode(title) + " - CodeRoam</title>" +
                "<style>body{margin:0;font-family:'Segoe UI',Inter,sans-serif;background:#E9F5F3;color:#1B1F24}" +
                ".bar{background:linear-gradient(135deg,#12B5A0,#2E78D2);color:#fff;padding:18px 28px;font-size:22px;font-weight:600;letter-spacing:-.3px}" +
                ".card{max-width:620px;margin:36px auto;background:#fff;border-radius:12px;padding:28px 32px;box-shadow:0 2px 14px rgba(14,42,63,.12);line-height:1.55}" +
                "h2{margin-top:0;color:#0E2A3F}.muted{color:#6b7480}.warn{background:#FFF6E0;border-radius:8px;padding:10px 14px;color:#7a5200}" +
                ".btn{display:inline-block;background:#12B5A0;color:#fff;text-decoration:none;padding:11px 22px;border-radius:8px;font-weight:600}" +
                "a{color:#2E78D2}</style></head><body><div class='bar'>CodeRoam</div><div class='card'>" +
                "<h2>" + WebUtility.HtmlEncode(title) + "</h2>" + bodyHtml + "</div></body></html>";
            byte[] b = System.Text.Encoding.UTF8.GetBytes(page);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Safe to call more than once and from any thread. It doesn't settle the task; callers do
        /// that first.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            try { if (listener != null) listener.Stop(); } catch (Exception) { }
        }
    }

    // ------------------------ Installation discovery & init ------------------------
    public static class GitHubSetup
    {
        /// <summary>
        /// Makes one request for the installations and one per installation for its repositories.
        /// With per_page=100 and no further pages, at most 100 repositories per installation are
        /// returned. installationCount includes installations whose repository list came back empty
        /// or failed.
        /// </summary>
        public static List<RepoInfo> ListRepos(GitHubApi api, out int installationCount, Action<string> log = null)
        {
            List<RepoInfo> found = new List<RepoInfo>();
            installationCount = 0;

            Dictionary<string, object> j = api.Call("GET", "/user/installations", null);
            if (j == null || !j.ContainsKey("installations"))
            {
                if (log != null) log("GitHub returned no installations list.");
                return found;
            }
            foreach (object o in (System.Collections.IEnumerable)j["installations"])
            {
                Dictionary<string, object> inst = o as Dictionary<string, object>;
                if (inst == null) continue;
                installationCount++;

                // The id may arrive as a number, so it is converted to a string before going into
                // the URL.
                string instId = Convert.ToString(inst["id"]);
                Dictionary<string, object> rj = api.Call("GET", "/user/installations/" + instId + "/repositories?per_page=100", null);
                if (log != null)
                    log("Installation " + instId + ": selection=" + Json.Str(inst, "repository_selection") +
                        ", repositories visible=" + (rj != null && rj.ContainsKey("total_count") ? Convert.ToString(rj["total_count"]) : "?"));
                // An installation whose repository call failed is logged above and skipped, while
                // its count stays.
                if (rj == null || !rj.ContainsKey("repositories")) continue;

                foreach (object ro in (System.Collections.IEnumerable)rj["repositories"])
                {
                    Dictionary<string, object> r = ro as Dictionary<string, object>;
                    if (r == null) continue;
                    Dictionary<string, object> owner = Json.Sub(r, "owner");
                    found.Add(new RepoInfo
                    {
                        FullName = Json.Str(r, "full_name"),
                        Owner = Json.Str(owner, "login"),
                        Name = Json.Str(r, "name"),
                        DefaultBranch = Json.Str(r, "default_branch").Length > 0 ? Json.Str(r, "default_branch") : "main",
                        Private = r.ContainsKey("private") && Convert.ToBoolean(r["private"]),
                        Id = Json.Long(r, "id"),
                        InstallationId = instId,
                        SelectionAll = Json.Str(inst, "repository_selection") == "all",
                    });
                }
            }
            return found;
        }

        /// <summary>
        /// A 200 on the branch ref means the repository already has commits. Any other status leads
        /// to creating README.md through the contents API, which makes the first commit.
        /// </summary>
        public static void EnsureInitialised(GitHubApi api, RepoInfo r)
        {
            int c;
            api.TryCall("GET", "/repos/" + r.FullName + "/git/ref/heads/" + r.DefaultBranch, null, out c);
            if (c == 200) return;

            string content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                "# CodeRoam vault\n\nThis repository holds encrypted chat data for CodeRoam. It is unreadable without the passphrase. Don't edit it by hand.\n"));
            api.Call("PUT", "/repos/" + r.FullName + "/contents/README.md", Json.Write(new Dictionary<string, object>
            {
                { "message", "Initialise vault" },
                { "content", content },
            }));
        }

        /// <summary>
        /// Returns null when vault.json isn't in the head's file list. Otherwise the blob is
        /// downloaded to a uniquely named temp file and parsed.
        /// </summary>
        public static VaultFile ReadVault(IRemoteStore store, string tmpDir)
        {
            RemoteHead head = store.GetHead();
            string sha;
            if (!head.Files.TryGetValue("vault.json", out sha)) return null;
            Directory.CreateDirectory(tmpDir);
            string tmp = Path.Combine(tmpDir, "vault-" + Guid.NewGuid().ToString("N") + ".json");
            VaultFile v;
            try
            {
                store.ReadBlobToFile(sha, tmp);
                v = Json.Read<VaultFile>(File.ReadAllText(tmp));
            }
            finally { try { File.Delete(tmp); } catch (Exception) { } }
            return v;
        }

        /// <summary>
        /// The vault is written to a temp file, then committed on top of the current head as
        /// vault.json with an empty second list and a fixed message.
        /// </summary>
        public static void CreateVault(IRemoteStore store, string tmpDir, VaultFile v)
        {
            Directory.CreateDirectory(tmpDir);
            string tmp = Path.Combine(tmpDir, "vault-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                File.WriteAllText(tmp, Json.Write(v));
                RemoteHead head = store.GetHead();
                store.Commit(head, new Dictionary<string, string> { { "vault.json", tmp } }, new List<string>(), "Initialise vault");
            }
            finally { try { File.Delete(tmp); } catch (Exception) { } }
        }
    }

    // ------------------------ Configuration persistence ------------------------
    public static class ConfigStore
    {
        /// <summary>
        /// A missing, unreadable or unparsable file, or one that reads as null, yields a new
        /// default Config.
        /// </summary>
        public static Config Load(AppPaths p)
        {
            try
            {
                if (File.Exists(p.ConfigFile))
                {
                    Config c = Json.Read<Config>(File.ReadAllText(p.ConfigFile));
                    if (c != null)
                    {
                        if (c.Mappings == null) c.Mappings = new List<PathMapping>();
                        // Values under 30 become 120: 10 gives 120, 30 stays 30.
                        if (c.PollSeconds < 30) c.PollSeconds = 120;
                        return c;
                    }
                }
            }
            catch (Exception) { }
            return new Config();
        }
        /// <summary>
        /// Writing to a .tmp file first and then swapping it in means a failed write leaves the
        /// previous config intact. File.Replace is used when a file exists and File.Move when none
        /// does.
        /// </summary>
        public static void Save(AppPaths p, Config c)
        {
            Directory.CreateDirectory(p.DataDir);
            string tmp = p.ConfigFile + ".tmp";
            File.WriteAllText(tmp, Json.Write(c));
            if (File.Exists(p.ConfigFile)) File.Replace(tmp, p.ConfigFile, null);
            else File.Move(tmp, p.ConfigFile);
        }
    }

    // ------------------------ Path mapping ------------------------
    // Rewrites the start of a session's working directory so that sessions
    // recorded on one computer can open on another.
    public static class PathMap
    {
        /// <summary>
        /// Group 1 is the drive plus "\Users\" and group 2 the profile folder name. For
        /// "C:\Users\dev\repo" these are "C:\Users\" and "dev".
        /// </summary>
        static readonly Regex UserRx =
            new Regex(@"^([A-Za-z]:\\Users\\)([^\\]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Null becomes empty, and trailing slashes or backslashes are removed so prefixes compare
        /// cleanly.
        /// </summary>
        static string Trim(string s) { return (s ?? "").TrimEnd('\\', '/'); }

        /// <summary>
        /// The first mapping that matches in list order wins. With from "C:\Users\dev" and to
        /// "D:\home", "C:\Users\dev\repo" becomes "D:\home\repo". "C:\Users\devx" is left alone
        /// because the prefix must end at a separator. Entries with an empty from or to are
        /// skipped.
        /// </summary>
        public static string Apply(IList<PathMapping> maps, string cwd)
        {
            if (maps == null || string.IsNullOrEmpty(cwd)) return cwd;
            foreach (PathMapping m in maps)
            {
                string from = Trim(m.from);
                if (from.Length == 0 || string.IsNullOrEmpty(m.to)) continue;
                if (string.Equals(cwd, from, StringComparison.OrdinalIgnoreCase)) return Trim(m.to);
                if (cwd.Length > from.Length && cwd.StartsWith(from, StringComparison.OrdinalIgnoreCase) &&
                    (cwd[from.Length] == '\\' || cwd[from.Length] == '/'))
                    return Trim(m.to) + cwd.Substring(from.Length);
            }
            return cwd;
        }

        /// <summary>
        /// Proposes a mapping from each other user's profile folder to this user's profile. Only
        /// folders whose paths exist neither raw nor after the existing mappings, under the exists
        /// callback, are proposed.
        /// </summary>
        public static List<PathMapping> Suggest(IEnumerable<string> cwds, string userProfile, IList<PathMapping> existing, Func<string, bool> exists)
        {
            List<PathMapping> output = new List<PathMapping>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The last segment of the profile path is this machine's user name; directories under
            // it need no mapping.
            string mine = Path.GetFileName(Trim(userProfile));
            foreach (string cwd in cwds)
            {
                if (string.IsNullOrEmpty(cwd)) continue;
                Match m = UserRx.Match(cwd);
                if (!m.Success) continue;
                string user = m.Groups[2].Value;
                if (string.Equals(user, mine, StringComparison.OrdinalIgnoreCase)) continue;
                if (exists(Apply(existing, cwd)) || exists(cwd)) continue;
                string from = m.Groups[1].Value + user;
                // Each profile prefix is proposed only once, whatever the letter case.
                if (!seen.Add(from)) continue;
                string to = Trim(userProfile);
                // A probe path under the prefix shows whether an existing mapping already rewrites
                // it. If "C:\Users\dev\x" changes under Apply, the prefix is already covered.
                if (Apply(existing, from + @"\x") != from + @"\x") continue;
                output.Add(new PathMapping { from = from, to = to });
            }
            return output;
        }
    }
}
