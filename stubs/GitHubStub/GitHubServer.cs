// Stands in for GitHub: the REST and Git data API calls and the sign-in pages that CodeRoam uses
// (github.com and api.github.com both reach it, told apart by path), in memory, for one signed-in user.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace GitHubStub
{
    /// <summary>A small working GitHub on HttpListener, with real git object ids.</summary>
    public sealed class GitHubServer : IDisposable
    {
        /// <summary>
        /// Keeps all state in memory: apps with at most one installation each, one-time codes,
        /// tokens, and repositories holding git objects. The HttpListener thread hands each request
        /// to the thread pool, and Serve runs Route inside one lock, so requests never overlap.
        /// Route serves the sign-in pages and the token exchange without credentials; every other
        /// call needs a live bearer token, and that token's app decides through Sees which
        /// repositories exist for the caller. Put stores objects under the SHA-1 of git's own
        /// header and bytes, and trees and commits are written and parsed in git's formats. Unlike
        /// GitHub, commits always carry the server clock and a fixed author and committer.
        /// </summary>
        sealed class App
        {
            public string Name, Slug, ClientId, Secret, RedirectUrl;
            public List<string> Callbacks;
            public long Inst;           // its installation's id, 0 while not installed
            public bool All;            // installed on all the user's repositories, else on Repos
            public HashSet<string> Repos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        sealed class Repo
        {
            public long Id; public string Name; public bool Private;
            public Dictionary<string, KeyValuePair<string, byte[]>> Objects = new Dictionary<string, KeyValuePair<string, byte[]>>();   // id -> type, data
            public Dictionary<string, string> Refs = new Dictionary<string, string>();   // branch -> commit
        }
        sealed class Fail : Exception { public int Status; public Fail(int s, string m) : base(m) { Status = s; } }

        readonly string login;
        readonly object gate = new object();
        readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, Repo> repos = new Dictionary<string, Repo>(StringComparer.OrdinalIgnoreCase);
        readonly List<App> apps = new List<App>();
        readonly Dictionary<string, App> manifestCodes = new Dictionary<string, App>(), codes = new Dictionary<string, App>(), refreshTokens = new Dictionary<string, App>();
        readonly Dictionary<string, KeyValuePair<App, DateTime>> accessTokens = new Dictionary<string, KeyValuePair<App, DateTime>>();
        long ids = 1000;
        HttpListener listener;

        public GitHubServer(string login, int tokenSeconds) { this.login = login; TokenSeconds = tokenSeconds; }

        /// <summary>Lifetime of newly issued access tokens (expires_in).</summary>
        public int TokenSeconds;
        /// <summary>What the app installation page chooses: "All repositories", else "Only select repositories", each one ticked.</summary>
        public bool AllRepos;
        /// <summary>stubs/run's folder of browser entries: the app and installation pages made here get theirs there (stubs/links).</summary>
        public string Links;
        public string BaseUrl { get; private set; }

        public void Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { try { listener.Close(); } catch (Exception) { } }

        /// <summary>What GET /new does: a new repository of the user.</summary>
        public void CreateRepo(string name, bool isPrivate)
        {
            lock (gate) if (!repos.ContainsKey(name)) repos[name] = new Repo { Id = ++ids, Name = name, Private = isPrivate };
        }

        public bool HasRepo(string name) { lock (gate) return repos.ContainsKey(name); }

        /// <summary>
        /// What the sign-in pages do: registers a new app, installs it on these repositories (or on all),
        /// and signs in. The token reply, with client_id, client_secret and slug.
        /// </summary>
        public D Connect(bool allRepos, params string[] repoNames)
        {
            lock (gate)
            {
                App a = NewApp("CodeRoam-test-" + apps.Count, null, Enumerable.Range(47655, 10).Select(p => "http://127.0.0.1:" + p + "/callback").ToList());
                Install(a);
                a.All = allRepos;
                a.Repos.UnionWith(repoNames);
                D t = Tokens(a);
                t["client_id"] = a.ClientId;
                t["client_secret"] = a.Secret;
                t["slug"] = a.Slug;
                return t;
            }
        }

        // ------------------------------------------------------------ HTTP

        void Serve(HttpListenerContext c)
        {
            HttpListenerResponse res = c.Response;
            try
            {
                int status = 200;
                object reply;
                try { lock (gate) reply = Route(c.Request, ref status); }
                catch (Fail f) { status = f.Status; reply = J("message", f.Message, "documentation_url", "https://docs.github.com/rest"); }
                catch (Exception e) { status = 500; reply = J("message", e.Message); }
                res.StatusCode = status;
                if (reply is Uri) { res.Redirect(reply.ToString()); res.Close(); return; }
                string s = reply as string;
                res.ContentType = s == null ? "application/json; charset=utf-8" : s.StartsWith("<") ? "text/html; charset=utf-8" : "application/x-www-form-urlencoded";
                byte[] b = Encoding.UTF8.GetBytes(s ?? js.Serialize(reply));
                res.ContentLength64 = b.Length;
                res.OutputStream.Write(b, 0, b.Length);
                res.Close();
            }
            catch (Exception) { try { res.Abort(); } catch (Exception) { } }
        }

        /// <summary>The reply to one request: JSON (a D), an HTML page, a form-encoded string, or a Uri to redirect to.</summary>
        object Route(HttpListenerRequest q, ref int status)
        {
            string m = q.HttpMethod, path = q.Url.AbsolutePath.TrimEnd('/');
            string[] s = path.Split('/');
            string body = new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd();
            System.Collections.Specialized.NameValueCollection qs = q.QueryString;
            App a;

            // The sign-in pages, and the calls that need no token.
            if (m == "GET" && path == "/new")
            {
                string name = qs["name"], vis = qs["visibility"] == "public" ? "public" : "private";
                if (string.IsNullOrEmpty(name) || repos.ContainsKey(name)) return Page("Create a new repository", "Name it: \"" + name + "\" is empty or taken.");
                CreateRepo(name, vis == "private");
                // GitHub's /new page only fills in a form from these query values; this stub
                // creates the repository on the GET itself, with no commit, and shows a plain
                // confirmation page.
                return Page(login + "/" + name, "Your new " + vis + " repository is created. It is empty.");
            }
            if (m == "POST" && path == "/settings/apps/new")
            {
                D man = js.Deserialize<D>(Form(body)["manifest"]);
                a = NewApp(man["name"].ToString(), man["redirect_url"].ToString(), ((IEnumerable)man["callback_urls"]).Cast<object>().Select(o => o.ToString()).ToList());
                string code = Guid.NewGuid().ToString("N");
                manifestCodes[code] = a;
                return Back(a.RedirectUrl, "code=" + code, qs["state"]);
            }
            if (m == "GET" && s.Length == 5 && s[1] == "apps" && s[3] == "installations" && s[4] == "new")
            {
                a = apps.FirstOrDefault(x => x.Slug == s[2]);
                if (a == null) { status = 404; return Page("Not found", "There is no app " + s[2] + "."); }
                if (a.Inst == 0) Install(a);
                a.All = AllRepos;           // else "Only select repositories", every one ticked
                a.Repos.UnionWith(repos.Keys);
                return Back(a.Callbacks[0], "code=" + Code(a) + "&installation_id=" + a.Inst + "&setup_action=install", qs["state"]);
            }
            if (m == "GET" && s.Length == 4 && s[1] == "settings" && s[2] == "installations")
            {
                a = apps.FirstOrDefault(x => x.Inst != 0 && x.Inst.ToString() == s[3]);
                if (a == null) { status = 404; return Page("Not found", "There is no installation " + s[3] + "."); }
                a.All = false;              // "Only select repositories", every one ticked, Save
                a.Repos.UnionWith(repos.Keys);
                return Page(a.Name, "Saved. The app can see only these repositories: " + string.Join(", ", a.Repos) + ".");
            }
            if (m == "GET" && path == "/login/oauth/authorize")
            {
                a = apps.FirstOrDefault(x => x.ClientId == qs["client_id"]);
                string to = qs["redirect_uri"] ?? (a == null ? null : a.Callbacks[0]);
                if (a == null || !a.Callbacks.Contains(to)) { status = 404; return Page("Not found", "No app with this client_id and redirect_uri."); }
                return Back(to, "code=" + Code(a), qs["state"]);
            }
            if (m == "POST" && path == "/login/oauth/access_token") return AccessToken(Form(body), (q.Headers["Accept"] ?? "").Contains("json"));
            if (m == "POST" && s.Length == 4 && s[1] == "app-manifests" && s[3] == "conversions")
            {
                if (!manifestCodes.TryGetValue(s[2], out a)) throw new Fail(404, "Not Found");
                manifestCodes.Remove(s[2]);
                status = 201;
                // GitHub's manifest conversion also returns the app's private key (pem) and
                // webhook secret; this reply has neither.
                return J("id", apps.IndexOf(a) + 1, "slug", a.Slug, "name", a.Name, "client_id", a.ClientId, "client_secret", a.Secret, "owner", Owner());
            }

            // The API: a bearer token this server issued, still alive.
            string auth = q.Headers["Authorization"] ?? "";
            KeyValuePair<App, DateTime> tok;
            if (!accessTokens.TryGetValue(auth.Substring(auth.IndexOf(' ') + 1), out tok) || tok.Value <= DateTime.UtcNow)
                throw new Fail(401, "Bad credentials");
            a = tok.Key;

            if (m == "GET" && path == "/user") return Owner();
            if (m == "GET" && path == "/user/installations")
            {
                var list = new List<object>();
                if (a.Inst != 0) list.Add(J("id", a.Inst, "app_slug", a.Slug, "repository_selection", a.All ? "all" : "selected"));
                return J("total_count", list.Count, "installations", list);
            }
            if (m == "GET" && s.Length == 5 && s[1] == "user" && s[2] == "installations" && s[4] == "repositories")
            {
                if (a.Inst == 0 || s[3] != a.Inst.ToString()) throw new Fail(404, "Not Found");
                // Every repository is reported with default_branch "main", and the whole list
                // comes in one reply with no paging. GitHub reports each repository's own default
                // branch and splits long lists into pages.
                var list = repos.Values.Where(r => Sees(a, r)).Select(r => (object)J("id", r.Id, "name", r.Name, "full_name", login + "/" + r.Name,
                    "owner", Owner(), "private", r.Private, "default_branch", "main")).ToList();
                return J("total_count", list.Count, "repositories", list);
            }
            Repo repo;
            if (s.Length >= 5 && s[1] == "repos" && string.Equals(s[2], login, StringComparison.OrdinalIgnoreCase) && repos.TryGetValue(s[3], out repo) && Sees(a, repo))
            {
                D d = body.Length > 0 ? js.Deserialize<D>(body) : new D();
                string[] g = string.Join("/", s, 4, s.Length - 4).Split(new[] { '/' }, 3);
                if (m == "PUT" && g[0] == "contents") return PutContents(repo, string.Join("/", s, 5, s.Length - 5), d, ref status);
                if (g[0] == "git" && g.Length > 1)
                {
                    if (repo.Refs.Count == 0) throw new Fail(409, "Git Repository is empty.");
                    string arg = g.Length > 2 ? g[2] : "";
                    if (m == "GET" && g[1] == "ref" && arg.StartsWith("heads/")) return Ref(repo, arg.Substring(6));
                    if (m == "PATCH" && g[1] == "refs" && arg.StartsWith("heads/")) return MoveRef(repo, arg.Substring(6), d);
                    if (m == "GET" && arg != "") return Read(repo, g[1], arg, qs["recursive"] != null);
                    if (m == "POST" && arg == "") { status = 201; return Write(repo, g[1], d); }
                }
            }
            throw new Fail(404, "Not Found");
        }

        // ------------------------------------------------------------ sign-in

        App NewApp(string name, string redirect, List<string> callbacks)
        {
            string slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // GitHub refuses an app name that is already taken; this stub accepts it and adds the
            // app count to the slug, e.g. a second "demo" becomes "demo-1" when one app exists.
            if (apps.Any(x => x.Slug == slug)) slug += "-" + apps.Count;
            var a = new App { Name = name, Slug = slug, RedirectUrl = redirect, Callbacks = callbacks,
                ClientId = "Iv1." + Guid.NewGuid().ToString("N").Substring(0, 16), Secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 8) };
            apps.Add(a);
            Link("https://github.com/apps/" + slug + "/installations/new");
            return a;
        }

        void Install(App a)
        {
            a.Inst = ++ids;
            Link("https://github.com/settings/installations/" + a.Inst);
        }

        /// <summary>Makes the browser entry of this page in Links, when set, before the page can be opened.</summary>
        void Link(string url)
        {
            if (Links == null) return;
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../links");
            using (Process p = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" \"" + Links + "\" \"" + url + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>A one-time OAuth code of this app.</summary>
        string Code(App a)
        {
            string code = Guid.NewGuid().ToString("N").Substring(0, 20);
            codes[code] = a;
            return code;
        }

        static Uri Back(string url, string query, string state)
        {
            return new Uri(url + (url.Contains("?") ? "&" : "?") + query + (state != null ? "&state=" + Uri.EscapeDataString(state) : ""));
        }

        D Tokens(App a)
        {
            string access = "ghu_" + Guid.NewGuid().ToString("N"), refresh = "ghr_" + Guid.NewGuid().ToString("N");
            accessTokens[access] = new KeyValuePair<App, DateTime>(a, DateTime.UtcNow.AddSeconds(TokenSeconds));
            refreshTokens[refresh] = a;
            return J("access_token", access, "expires_in", TokenSeconds, "refresh_token", refresh, "refresh_token_expires_in", 15811200, "token_type", "bearer", "scope", "");
        }

        /// <summary>POST /login/oauth/access_token: a code or a refresh token (each good once) for tokens; errors with status 200.</summary>
        object AccessToken(Dictionary<string, string> f, bool json)
        {
            string v;
            App a = apps.FirstOrDefault(x => f.TryGetValue("client_id", out v) && x.ClientId == v && f.TryGetValue("client_secret", out v) && x.Secret == v), owner;
            bool refresh = f.TryGetValue("grant_type", out v) && v == "refresh_token";
            Dictionary<string, App> pool = refresh ? refreshTokens : codes;
            D r;
            if (a == null)
                r = J("error", "incorrect_client_credentials", "error_description", "The client_id and/or client_secret passed are incorrect.");
            else if (!f.TryGetValue(refresh ? "refresh_token" : "code", out v) || !pool.TryGetValue(v, out owner) || owner != a)
                r = J("error", refresh ? "bad_refresh_token" : "bad_verification_code", "error_description", "The " + (refresh ? "refresh token" : "code") + " passed is incorrect or expired.");
            else
            {
                pool.Remove(v);
                r = Tokens(a);
            }
            return json ? (object)r : string.Join("&", r.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value.ToString())));
        }

        static string Page(string title, string text)
        {
            return "<!doctype html><html><head><meta charset='utf-8'><title>" + WebUtility.HtmlEncode(title) + " - GitHub</title></head><body><h1>" +
                WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
        }

        static Dictionary<string, string> Form(string body)
        {
            var d = new Dictionary<string, string>();
            foreach (string kv in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = kv.IndexOf('=');
                d[WebUtility.UrlDecode(i < 0 ? kv : kv.Substring(0, i))] = i < 0 ? "" : WebUtility.UrlDecode(kv.Substring(i + 1));
            }
            return d;
        }

        /// <summary>A JSON object of these keys and values.</summary>
        static D J(params object[] kv)
        {
            var d = new D();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        D Owner() { return J("login", login, "id", 1); }

        static bool Sees(App a, Repo r) { return a.Inst != 0 && (a.All || a.Repos.Contains(r.Name)); }

        // ------------------------------------------------------------ git data

        D Ref(Repo r, string branch)
        {
            string sha;
            if (!r.Refs.TryGetValue(branch, out sha)) throw new Fail(404, "Not Found");
            return J("ref", "refs/heads/" + branch, "object", J("sha", sha, "type", "commit"));
        }

        D MoveRef(Repo r, string branch, D d)
        {
            if (!r.Refs.ContainsKey(branch)) throw new Fail(422, "Reference does not exist");
            string sha = Str(d, "sha");
            if (Get(r, sha, "commit") == null) throw new Fail(422, "Object does not exist");
            if (!(d.ContainsKey("force") && Convert.ToBoolean(d["force"])) && !Descends(r, sha, r.Refs[branch]))
                throw new Fail(422, "Update is not a fast forward");
            r.Refs[branch] = sha;
            return Ref(r, branch);
        }

        /// <summary>GET git/blobs|trees|commits/{sha}.</summary>
        D Read(Repo r, string kind, string sha, bool recursive)
        {
            byte[] data = Get(r, sha, kind.TrimEnd('s'));
            if (data == null) throw new Fail(404, "Not Found");
            if (kind == "blobs") return J("sha", sha, "size", data.Length, "encoding", "base64", "content", Regex.Replace(Convert.ToBase64String(data), ".{60}", "$0\n"));
            if (kind == "commits")
            {
                string text = Encoding.UTF8.GetString(data);
                // The reply holds only sha, tree, parents and message; GitHub's commit object also
                // has author, committer, url and verification.
                return J("sha", sha, "tree", J("sha", Line(r, sha, "tree ").First()), "parents", Line(r, sha, "parent ").Select(p => (object)J("sha", p)).ToList(),
                    "message", text.Substring(text.IndexOf("\n\n") + 2));
            }
            var list = new List<object>();
            Walk(r, sha, "", recursive, (p, mode, id) => list.Add(mode == "40000" ? J("path", p, "mode", "040000", "type", "tree", "sha", id)
                : J("path", p, "mode", mode, "type", "blob", "sha", id, "size", r.Objects[id].Value.Length)));
            // Always false here; GitHub sets truncated to true when a recursive tree is too large
            // to list in full.
            return J("sha", sha, "truncated", false, "tree", list);
        }

        /// <summary>POST git/blobs|trees|commits.</summary>
        D Write(Repo r, string kind, D d)
        {
            if (kind == "blobs")
            {
                string c = Str(d, "content");
                return J("sha", Put(r, "blob", Str(d, "encoding") == "base64" ? Convert.FromBase64String(c) : Encoding.UTF8.GetBytes(c)));
            }
            if (kind == "trees")
            {
                string baseTree = Str(d, "base_tree");
                if (baseTree != null && Get(r, baseTree, "tree") == null) throw new Fail(422, "Invalid tree info");
                Dictionary<string, string[]> files = Files(r, baseTree);
                foreach (D e in (IEnumerable)d["tree"])
                {
                    string sha = Str(e, "sha"), path = Str(e, "path");
                    // GitHub also accepts an entry with "content" instead of "sha" and creates the
                    // blob for it. Here any entry without a sha deletes that path, and the entry's
                    // "type" is never read.
                    if (sha == null) { files.Remove(path); continue; }
                    if (Get(r, sha, "blob") == null) throw new Fail(422, "Invalid tree info");
                    files[path] = new[] { Str(e, "mode") ?? "100644", sha };
                }
                return J("sha", Tree(r, files));
            }
            if (kind == "commits")
            {
                var parents = ((IEnumerable)d["parents"] ?? new object[0]).Cast<object>().Select(o => o.ToString()).ToList();
                if (Get(r, Str(d, "tree"), "tree") == null) throw new Fail(422, "Tree SHA does not exist");
                if (parents.Any(p => Get(r, p, "commit") == null)) throw new Fail(422, "Parent SHA does not exist or is not a commit object");
                return J("sha", Commit(r, Str(d, "tree"), parents, Str(d, "message")));
            }
            throw new Fail(404, "Not Found");
        }

        /// <summary>PUT contents/{path}: a commit of one file on "main", the first one in an empty repository.</summary>
        D PutContents(Repo r, string path, D d, ref int status)
        {
            string head;
            // The commit always goes to "main" and ignores the body's "branch", "author" and
            // "committer"; GitHub honours all three and defaults to the repository's default
            // branch.
            Dictionary<string, string[]> files = Files(r, r.Refs.TryGetValue("main", out head) ? Line(r, head, "tree ").First() : null);
            status = files.ContainsKey(path) ? 200 : 201;
            if (status == 200 && Str(d, "sha") != files[path][1]) throw new Fail(422, "Invalid request.\n\n\"sha\" wasn't supplied.");
            string blob = Put(r, "blob", Convert.FromBase64String(Str(d, "content")));
            files[path] = new[] { "100644", blob };
            r.Refs["main"] = Commit(r, Tree(r, files), head == null ? new List<string>() : new List<string> { head }, Str(d, "message"));
            return J("content", J("name", path.Split('/').Last(), "path", path, "sha", blob), "commit", J("sha", r.Refs["main"]));
        }

        static string Str(D d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : null; }

        /// <summary>The data of an object of this type, else null.</summary>
        static byte[] Get(Repo r, string sha, string type)
        {
            KeyValuePair<string, byte[]> o;
            return sha != null && r.Objects.TryGetValue(sha, out o) && o.Key == type ? o.Value : null;
        }

        /// <summary>Stores an object under its git id: SHA-1 of "type size\0data".</summary>
        static string Put(Repo r, string type, byte[] data)
        {
            using (var sha1 = SHA1.Create())
            {
                string id = Hex(sha1.ComputeHash(Encoding.ASCII.GetBytes(type + " " + data.Length + "\0").Concat(data).ToArray()), 0);
                r.Objects[id] = new KeyValuePair<string, byte[]>(type, data);
                return id;
            }
        }

        static string Hex(byte[] b, int at) { return BitConverter.ToString(b, at, 20).Replace("-", "").ToLowerInvariant(); }

        /// <summary>The values of a commit's header lines that start with key ("tree ", "parent ").</summary>
        static IEnumerable<string> Line(Repo r, string commit, string key)
        {
            string text = Encoding.UTF8.GetString(r.Objects[commit].Value);
            return text.Substring(0, text.IndexOf("\n\n")).Split('\n').Where(l => l.StartsWith(key)).Select(l => l.Substring(key.Length));
        }

        /// <summary>The files of a tree (none for null): path -> mode, blob.</summary>
        static Dictionary<string, string[]> Files(Repo r, string tree)
        {
            var files = new Dictionary<string, string[]>();
            if (tree != null) Walk(r, tree, "", true, (p, mode, id) => { if (mode != "40000") files[p] = new[] { mode, id }; });
            return files;
        }

        /// <summary>Writes the trees of these files (path -> mode, blob) as git does; the root tree's id.</summary>
        static string Tree(Repo r, Dictionary<string, string[]> files)
        {
            var entries = new List<string[]>();     // name, mode, id
            foreach (var dir in files.Where(f => f.Key.Contains('/')).GroupBy(f => f.Key.Substring(0, f.Key.IndexOf('/'))))
                entries.Add(new[] { dir.Key, "40000", Tree(r, dir.ToDictionary(f => f.Key.Substring(dir.Key.Length + 1), f => f.Value)) });
            entries.AddRange(files.Where(f => !f.Key.Contains('/')).Select(f => new[] { f.Key, f.Value[0], f.Value[1] }));
            // Git's order: by name, a directory's name taken with a trailing '/'.
            entries.Sort((a, b) => string.CompareOrdinal(a[0] + (a[1] == "40000" ? "/" : ""), b[0] + (b[1] == "40000" ? "/" : "")));
            var ms = new MemoryStream();
            foreach (string[] e in entries)
            {
                byte[] name = Encoding.UTF8.GetBytes(e[1] + " " + e[0] + "\0");
                ms.Write(name, 0, name.Length);
                for (int i = 0; i < 40; i += 2) ms.WriteByte(Convert.ToByte(e[2].Substring(i, 2), 16));
            }
            return Put(r, "tree", ms.ToArray());
        }

        /// <summary>Calls each(path, mode, id) for the entries of a tree, a directory before its contents when recursive.</summary>
        static void Walk(Repo r, string tree, string prefix, bool recursive, Action<string, string, string> each)
        {
            byte[] d = r.Objects[tree].Value;
            for (int i = 0; i < d.Length;)
            {
                int sp = Array.IndexOf(d, (byte)' ', i), nul = Array.IndexOf(d, (byte)0, sp);
                string mode = Encoding.ASCII.GetString(d, i, sp - i), path = prefix + Encoding.UTF8.GetString(d, sp + 1, nul - sp - 1), id = Hex(d, nul + 1);
                each(path, mode, id);
                if (recursive && mode == "40000") Walk(r, id, path + "/", true, each);
                i = nul + 21;
            }
        }

        /// <summary>
        /// POST git/commits gets here with no author, committer or signature from the request;
        /// GitHub uses those fields when the body gives them.
        /// </summary>
        string Commit(Repo r, string tree, List<string> parents, string message)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string text = "tree " + tree + "\n" + string.Concat(parents.Select(p => "parent " + p + "\n")) +
                "author " + login + " <" + login + "@users.noreply.github.com> " + now + " +0000\n" +
                "committer GitHub <noreply@github.com> " + now + " +0000\n\n" + message;
            return Put(r, "commit", Encoding.UTF8.GetBytes(text));
        }

        bool Descends(Repo r, string from, string ancestor)
        {
            var todo = new Stack<string>(new[] { from });
            var seen = new HashSet<string>();
            while (todo.Count > 0)
            {
                string c = todo.Pop();
                if (c == ancestor) return true;
                if (seen.Add(c))
                    foreach (string p in Line(r, c, "parent ")) todo.Push(p);
            }
            return false;
        }
    }
}
