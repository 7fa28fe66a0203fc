// Stands in for GitHub: the REST and Git data API calls and the sign-in pages that CodeRoam uses
// (github.com and api.github.com both reach it, told apart by path), in memory, for one signed-in user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace GitHubStub
{
    /// <summary>A small working GitHub on HttpListener, with real git object ids.</summary>
    public sealed class GitHubServer : IDisposable
    {
        sealed class App
        {
            public string Name, Slug, ClientId, Secret, RedirectUrl;
            public List<string> Callbacks = new List<string>();
            public long Inst;           // installation id, 0 when not installed
            public bool All;            // repository_selection "all"
            public HashSet<string> Repos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        sealed class Repo
        {
            public long Id; public string Name; public bool Private;
            public Dictionary<string, Obj> Objects = new Dictionary<string, Obj>();
            public Dictionary<string, string> Refs = new Dictionary<string, string>();
        }
        sealed class Obj { public string Type; public byte[] Data; }
        sealed class Fail : Exception { public int Status; public Fail(int s, string m) : base(m) { Status = s; } }

        readonly string login;
        readonly object gate = new object();
        readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, Repo> repos = new Dictionary<string, Repo>(StringComparer.OrdinalIgnoreCase);
        readonly List<App> apps = new List<App>();
        readonly Dictionary<string, App> manifestCodes = new Dictionary<string, App>(), oauthCodes = new Dictionary<string, App>(), refreshTokens = new Dictionary<string, App>();
        readonly Dictionary<string, KeyValuePair<App, DateTime>> accessTokens = new Dictionary<string, KeyValuePair<App, DateTime>>();
        long ids = 1000;
        HttpListener listener;

        public GitHubServer(string login, int tokenSeconds) { this.login = login; TokenSeconds = tokenSeconds; }

        /// <summary>Lifetime of newly issued access tokens (expires_in).</summary>
        public int TokenSeconds;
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
        public Dictionary<string, object> Connect(bool allRepos, params string[] repoNames)
        {
            lock (gate)
            {
                App a = NewApp("CodeRoam-test-" + apps.Count, null, new List<string>());
                a.Inst = ++ids;
                a.All = allRepos;
                a.Repos.UnionWith(repoNames);
                Dictionary<string, object> t = Tokens(a);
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
                catch (Fail f) { status = f.Status; reply = Msg(f.Message); }
                catch (Exception e) { status = 500; reply = Msg(e.Message); }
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

        /// <summary>The reply to one request: a JSON object, an HTML page, a form-encoded string, or a Uri to redirect to.</summary>
        object Route(HttpListenerRequest q, ref int status)
        {
            string m = q.HttpMethod, path = q.Url.AbsolutePath.TrimEnd('/');
            string[] s = path.Split('/');
            string body = new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd();
            System.Collections.Specialized.NameValueCollection qs = q.QueryString;

            // Sign-in pages and the calls that need no token.
            if (m == "GET" && path == "/new") return NewRepoPage(qs["name"], qs["visibility"]);
            if (m == "POST" && path == "/settings/apps/new")
            {
                var man = js.Deserialize<Dictionary<string, object>>(Form(body)["manifest"]);
                var cbs = ((System.Collections.IEnumerable)man["callback_urls"]).Cast<object>().Select(o => o.ToString()).ToList();
                App a = NewApp(man["name"].ToString(), man["redirect_url"].ToString(), cbs);
                string code = Guid.NewGuid().ToString("N");
                manifestCodes[code] = a;
                return Back(a.RedirectUrl, "code=" + code, qs["state"]);
            }
            if (m == "GET" && s.Length == 5 && s[1] == "apps" && s[3] == "installations" && s[4] == "new")
            {
                App a = apps.FirstOrDefault(x => x.Slug == s[2]);
                if (a == null) return Page("Not found", "There is no app " + s[2] + ".", ref status);
                if (a.Inst == 0) a.Inst = ++ids;
                a.All = false;
                a.Repos.UnionWith(repos.Keys);
                return Back(a.Callbacks[0], "code=" + Code(a) + "&installation_id=" + a.Inst + "&setup_action=install", qs["state"]);
            }
            if (m == "GET" && path == "/login/oauth/authorize")
            {
                App a = apps.FirstOrDefault(x => x.ClientId == qs["client_id"]);
                if (a == null) return Page("Not found", "No app has this client_id.", ref status);
                string to = qs["redirect_uri"] ?? a.Callbacks[0];
                if (!a.Callbacks.Contains(to)) return Page("Redirect URI mismatch", "The redirect_uri is not associated with this application.", ref status);
                return Back(to, "code=" + Code(a), qs["state"]);
            }
            if (m == "POST" && path == "/login/oauth/access_token") return AccessToken(Form(body), (q.Headers["Accept"] ?? "").Contains("json"));
            if (m == "POST" && s.Length == 4 && s[1] == "app-manifests" && s[3] == "conversions")
            {
                App a;
                if (!manifestCodes.TryGetValue(s[2], out a)) throw new Fail(404, "Not Found");
                manifestCodes.Remove(s[2]);
                status = 201;
                return new Dictionary<string, object> { { "id", apps.IndexOf(a) + 1 }, { "slug", a.Slug }, { "name", a.Name },
                    { "client_id", a.ClientId }, { "client_secret", a.Secret }, { "owner", Owner() } };
            }

            // The API: a bearer token this server issued, still alive.
            string auth = q.Headers["Authorization"] ?? "";
            KeyValuePair<App, DateTime> tok;
            if (!accessTokens.TryGetValue(auth.Substring(auth.IndexOf(' ') + 1), out tok) || tok.Value <= DateTime.UtcNow)
                throw new Fail(401, "Bad credentials");
            App app = tok.Key;

            if (m == "GET" && path == "/user")
                return new Dictionary<string, object> { { "login", login }, { "id", 1 }, { "type", "User" } };
            if (m == "GET" && path == "/user/installations")
            {
                var list = new List<object>();
                if (app.Inst != 0)
                    list.Add(new Dictionary<string, object> { { "id", app.Inst }, { "app_slug", app.Slug }, { "repository_selection", app.All ? "all" : "selected" }, { "account", Owner() } });
                return new Dictionary<string, object> { { "total_count", list.Count }, { "installations", list } };
            }
            if (m == "GET" && s.Length == 5 && s[1] == "user" && s[2] == "installations" && s[4] == "repositories")
            {
                if (app.Inst == 0 || s[3] != app.Inst.ToString()) throw new Fail(404, "Not Found");
                var list = repos.Values.Where(r => Sees(app, r)).Select(r => (object)new Dictionary<string, object> {
                    { "id", r.Id }, { "name", r.Name }, { "full_name", login + "/" + r.Name }, { "owner", Owner() },
                    { "private", r.Private }, { "default_branch", "main" } }).ToList();
                return new Dictionary<string, object> { { "total_count", list.Count }, { "repositories", list } };
            }
            if (s.Length >= 5 && s[1] == "repos")
            {
                Repo r;
                if (!string.Equals(s[2], login, StringComparison.OrdinalIgnoreCase) || !repos.TryGetValue(s[3], out r) || !Sees(app, r))
                    throw new Fail(404, "Not Found");
                var d = body.Length > 0 ? js.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
                string[] g = string.Join("/", s, 4, s.Length - 4).Split(new[] { '/' }, 3);
                if (m == "PUT" && g[0] == "contents") return PutContents(r, string.Join("/", s, 5, s.Length - 5), d, ref status);
                if (g[0] == "git" && g.Length > 1)
                {
                    if (r.Refs.Count == 0) throw new Fail(409, "Git Repository is empty.");
                    string arg = g.Length > 2 ? g[2] : "";
                    if (m == "GET" && g[1] == "ref" && arg.StartsWith("heads/")) return Ref(r, arg.Substring(6));
                    if (m == "PATCH" && g[1] == "refs" && arg.StartsWith("heads/")) return MoveRef(r, arg.Substring(6), d);
                    if (m == "GET" && arg != "") return Read(r, g[1], arg, qs["recursive"] != null);
                    if (m == "POST" && arg == "") { status = 201; return Write(r, g[1], d); }
                }
            }
            throw new Fail(404, "Not Found");
        }

        // ------------------------------------------------------------ sign-in

        App NewApp(string name, string redirect, List<string> callbacks)
        {
            string slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            if (apps.Any(x => x.Slug == slug)) slug += "-" + apps.Count;
            var a = new App { Name = name, Slug = slug, RedirectUrl = redirect, Callbacks = callbacks,
                ClientId = "Iv1." + Guid.NewGuid().ToString("N").Substring(0, 16), Secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 8) };
            apps.Add(a);
            return a;
        }

        string Code(App a)
        {
            string code = Guid.NewGuid().ToString("N").Substring(0, 20);
            oauthCodes[code] = a;
            return code;
        }

        static Uri Back(string url, string query, string state)
        {
            return new Uri(url + (url.Contains("?") ? "&" : "?") + query + (state != null ? "&state=" + Uri.EscapeDataString(state) : ""));
        }

        Dictionary<string, object> Tokens(App a)
        {
            string access = "ghu_" + Guid.NewGuid().ToString("N"), refresh = "ghr_" + Guid.NewGuid().ToString("N");
            accessTokens[access] = new KeyValuePair<App, DateTime>(a, DateTime.UtcNow.AddSeconds(TokenSeconds));
            refreshTokens[refresh] = a;
            return new Dictionary<string, object> { { "access_token", access }, { "expires_in", TokenSeconds }, { "refresh_token", refresh },
                { "refresh_token_expires_in", 15811200 }, { "token_type", "bearer" }, { "scope", "" } };
        }

        /// <summary>POST /login/oauth/access_token: a code or a (one-time) refresh token for tokens; errors with status 200.</summary>
        object AccessToken(Dictionary<string, string> f, bool json)
        {
            string v;
            App a = apps.FirstOrDefault(x => f.TryGetValue("client_id", out v) && x.ClientId == v && f.TryGetValue("client_secret", out v) && x.Secret == v);
            Dictionary<string, object> r;
            string key = f.TryGetValue("grant_type", out v) && v == "refresh_token" ? "refresh_token" : "code";
            var pool = key == "code" ? oauthCodes : refreshTokens;
            App owner;
            if (a == null)
                r = Error("incorrect_client_credentials", "The client_id and/or client_secret passed are incorrect.");
            else if (!f.TryGetValue(key, out v) || !pool.TryGetValue(v, out owner) || owner != a)
                r = key == "code" ? Error("bad_verification_code", "The code passed is incorrect or expired.")
                                  : Error("bad_refresh_token", "The refresh token passed is incorrect or expired.");
            else
            {
                pool.Remove(v);
                r = Tokens(a);
            }
            return json ? (object)r : string.Join("&", r.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value.ToString())));
        }

        static Dictionary<string, object> Error(string e, string d) { return new Dictionary<string, object> { { "error", e }, { "error_description", d } }; }

        string NewRepoPage(string name, string visibility)
        {
            if (string.IsNullOrEmpty(name)) return Page("Create a new repository", "Give the repository a name.");
            if (repos.ContainsKey(name)) return Page("Create a new repository", "The repository " + name + " already exists on this account.");
            repos[name] = new Repo { Id = ++ids, Name = name, Private = visibility != "public" };
            return Page(login + "/" + name, "Repository created (" + (visibility != "public" ? "private" : "public") + "). Quick setup: it is empty.");
        }

        static string Page(string title, string text, ref int status) { status = 404; return Page(title, text); }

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

        Dictionary<string, object> Owner() { return new Dictionary<string, object> { { "login", login }, { "id", 1 } }; }

        static Dictionary<string, object> Msg(string m) { return new Dictionary<string, object> { { "message", m }, { "documentation_url", "https://docs.github.com/rest" } }; }

        bool Sees(App a, Repo r) { return a.Inst != 0 && (a.All || a.Repos.Contains(r.Name)); }

        // ------------------------------------------------------------ git data

        static Dictionary<string, object> Sha(string sha) { return new Dictionary<string, object> { { "sha", sha } }; }

        Dictionary<string, object> Ref(Repo r, string branch)
        {
            string sha;
            if (!r.Refs.TryGetValue(branch, out sha)) throw new Fail(404, "Not Found");
            return new Dictionary<string, object> { { "ref", "refs/heads/" + branch }, { "object", new Dictionary<string, object> { { "sha", sha }, { "type", "commit" } } } };
        }

        Dictionary<string, object> MoveRef(Repo r, string branch, Dictionary<string, object> d)
        {
            if (!r.Refs.ContainsKey(branch)) throw new Fail(422, "Reference does not exist");
            string sha = Str(d, "sha");
            if (Get(r, sha, "commit") == null) throw new Fail(422, "Object does not exist");
            if (!(d.ContainsKey("force") && Convert.ToBoolean(d["force"])) && !Descends(r, sha, r.Refs[branch]))
                throw new Fail(422, "Update is not a fast forward");
            r.Refs[branch] = sha;
            return Ref(r, branch);
        }

        Dictionary<string, object> Read(Repo r, string kind, string sha, bool recursive)
        {
            Obj o = Get(r, sha, kind.TrimEnd('s'));
            if (o == null) throw new Fail(404, "Not Found");
            var j = Sha(sha);
            if (kind == "blobs")
            {
                j["size"] = o.Data.Length;
                j["encoding"] = "base64";
                j["content"] = Regex.Replace(Convert.ToBase64String(o.Data), ".{60}", "$0\n");
            }
            else if (kind == "trees")
            {
                var list = new List<object>();
                Walk(r, sha, "", recursive, (p, mode, id) =>
                {
                    var e = new Dictionary<string, object> { { "path", p }, { "mode", mode.PadLeft(6, '0') }, { "type", mode == "40000" ? "tree" : "blob" }, { "sha", id } };
                    if (mode != "40000") e["size"] = r.Objects[id].Data.Length;
                    list.Add(e);
                });
                j["tree"] = list;
                j["truncated"] = false;
            }
            else
            {
                string text = Encoding.UTF8.GetString(o.Data);
                j["tree"] = Sha(Line(text, "tree ").First());
                j["parents"] = Line(text, "parent ").Select(p => (object)Sha(p)).ToList();
                j["message"] = text.Substring(text.IndexOf("\n\n") + 2);
            }
            return j;
        }

        Dictionary<string, object> Write(Repo r, string kind, Dictionary<string, object> d)
        {
            if (kind == "blobs")
            {
                string c = Str(d, "content");
                return Sha(Put(r, "blob", Str(d, "encoding") == "base64" ? Convert.FromBase64String(c) : Encoding.UTF8.GetBytes(c)));
            }
            if (kind == "trees")
            {
                var files = new Dictionary<string, string[]>();
                string baseTree = Str(d, "base_tree");
                if (baseTree != null)
                {
                    if (Get(r, baseTree, "tree") == null) throw new Fail(422, "Invalid tree info");
                    Walk(r, baseTree, "", true, (p, mode, id) => { if (mode != "40000") files[p] = new[] { mode, id }; });
                }
                foreach (Dictionary<string, object> e in (System.Collections.IEnumerable)d["tree"])
                {
                    string sha = Str(e, "sha"), path = Str(e, "path");
                    if (sha == null) { files.Remove(path); continue; }
                    if (Get(r, sha, "blob") == null) throw new Fail(422, "Invalid tree info");
                    files[path] = new[] { Str(e, "mode") ?? "100644", sha };
                }
                return Sha(Tree(r, files));
            }
            if (kind == "commits")
            {
                var parents = ((System.Collections.IEnumerable)d["parents"] ?? new object[0]).Cast<object>().Select(o => o.ToString()).ToList();
                if (Get(r, Str(d, "tree"), "tree") == null) throw new Fail(422, "Tree SHA does not exist");
                if (parents.Any(p => Get(r, p, "commit") == null)) throw new Fail(422, "Parent SHA does not exist or is not a commit object");
                return Sha(Commit(r, Str(d, "tree"), parents, Str(d, "message")));
            }
            throw new Fail(404, "Not Found");
        }

        /// <summary>PUT contents/{path}: a commit of one file on "main", the first one in an empty repository.</summary>
        Dictionary<string, object> PutContents(Repo r, string path, Dictionary<string, object> d, ref int status)
        {
            var files = new Dictionary<string, string[]>();
            string head;
            if (r.Refs.TryGetValue("main", out head))
                Walk(r, Line(Encoding.UTF8.GetString(r.Objects[head].Data), "tree ").First(), "", true, (p, mode, id) => { if (mode != "40000") files[p] = new[] { mode, id }; });
            string blob = Put(r, "blob", Convert.FromBase64String(Str(d, "content")));
            status = files.ContainsKey(path) ? 200 : 201;
            if (status == 200 && Str(d, "sha") != files[path][1]) throw new Fail(422, "Invalid request.\n\n\"sha\" wasn't supplied.");
            files[path] = new[] { "100644", blob };
            string commit = Commit(r, Tree(r, files), head == null ? new List<string>() : new List<string> { head }, Str(d, "message"));
            r.Refs["main"] = commit;
            return new Dictionary<string, object> { { "content", new Dictionary<string, object> { { "name", path.Split('/').Last() }, { "path", path }, { "sha", blob } } }, { "commit", Sha(commit) } };
        }

        static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : null; }

        static IEnumerable<string> Line(string commit, string key)
        {
            return commit.Substring(0, commit.IndexOf("\n\n")).Split('\n').Where(l => l.StartsWith(key)).Select(l => l.Substring(key.Length));
        }

        Obj Get(Repo r, string sha, string type)
        {
            Obj o;
            return sha != null && r.Objects.TryGetValue(sha, out o) && o.Type == type ? o : null;
        }

        /// <summary>Stores an object under its git id: SHA-1 of "type size\0data".</summary>
        static string Put(Repo r, string type, byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes(type + " " + data.Length + "\0");
            using (var sha1 = SHA1.Create())
            {
                string id = Hex(sha1.ComputeHash(head.Concat(data).ToArray()), 0, 20);
                r.Objects[id] = new Obj { Type = type, Data = data };
                return id;
            }
        }

        static string Hex(byte[] b, int at, int n) { return BitConverter.ToString(b, at, n).Replace("-", "").ToLowerInvariant(); }

        /// <summary>Writes the trees of these files (path -> mode, blob) as git does; the root tree's id.</summary>
        static string Tree(Repo r, Dictionary<string, string[]> files)
        {
            var entries = new List<string[]>();     // name, mode, sha
            foreach (var dir in files.Where(f => f.Key.Contains('/')).GroupBy(f => f.Key.Substring(0, f.Key.IndexOf('/'))))
                entries.Add(new[] { dir.Key, "40000", Tree(r, dir.ToDictionary(f => f.Key.Substring(dir.Key.Length + 1), f => f.Value)) });
            entries.AddRange(files.Where(f => !f.Key.Contains('/')).Select(f => new[] { f.Key, f.Value[0], f.Value[1] }));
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

        /// <summary>Calls each(path, mode, sha) for the entries of a tree, directories first then their contents when recursive.</summary>
        static void Walk(Repo r, string tree, string prefix, bool recursive, Action<string, string, string> each)
        {
            byte[] d = r.Objects[tree].Data;
            for (int i = 0; i < d.Length;)
            {
                int sp = Array.IndexOf(d, (byte)' ', i), nul = Array.IndexOf(d, (byte)0, sp);
                string mode = Encoding.ASCII.GetString(d, i, sp - i), path = prefix + Encoding.UTF8.GetString(d, sp + 1, nul - sp - 1), id = Hex(d, nul + 1, 20);
                each(path, mode, id);
                if (recursive && mode == "40000") Walk(r, id, path + "/", true, each);
                i = nul + 21;
            }
        }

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
                    foreach (string p in Line(Encoding.UTF8.GetString(r.Objects[c].Data), "parent ")) todo.Push(p);
            }
            return false;
        }
    }
}
