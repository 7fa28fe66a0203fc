using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace CodeRoam
{
    /// <summary>The vault repository, over GitHub's Git data API (blobs, trees, commits, one branch ref).</summary>
    public sealed class GitHubStore : IRemoteStore, IProgressStore
    {
        readonly GitHubApi api;
        readonly string root, branch;

        public GitHubStore(GitHubApi api, string owner, string repo, string branch)
        {
            this.api = api; this.branch = branch;
            root = "/repos/" + owner + "/" + repo + "/git/";
        }

        /// <summary>Upload progress for the UI, set by SyncEngine.</summary>
        public Action<string> Progress { get; set; }

        /// <summary>The branch's commit, or null while the repository (or the branch) has none.</summary>
        public string GetHeadSha()
        {
            try { return Json.Str(Json.Sub(api.Call("GET", root + "ref/heads/" + branch, null), "object"), "sha"); }
            catch (GitHubException e) when (e.Status == 404 || e.Status == 409) { return null; }   // 409: empty repository
        }

        /// <summary>The branch's commit, its tree, and every file in it (path → blob sha).</summary>
        public RemoteHead GetHead()
        {
            var h = new RemoteHead { CommitSha = GetHeadSha() };
            h.TreeSha = Json.Str(Json.Sub(api.Call("GET", root + "commits/" + h.CommitSha, null), "tree"), "sha");
            Dictionary<string, object> t = api.Call("GET", root + "trees/" + h.TreeSha + "?recursive=1", null);
            if (t.ContainsKey("truncated") && Convert.ToBoolean(t["truncated"]))
                throw new InvalidOperationException("The vault holds more files than GitHub lists in one go.");
            foreach (object o in (System.Collections.IEnumerable)t["tree"])
            {
                var e = (Dictionary<string, object>)o;
                if (Json.Str(e, "type") == "blob") h.Files[Json.Str(e, "path")] = Json.Str(e, "sha");
            }
            return h;
        }

        public void ReadBlobToFile(string blobSha, string destPath)
        {
            Dictionary<string, object> j = api.Call("GET", root + "blobs/" + blobSha, null);
            File.WriteAllBytes(destPath, Convert.FromBase64String(Json.Str(j, "content")));   // its line breaks are skipped
        }

        /// <summary>
        /// One commit on baseHead: the files uploaded as blobs, the deletes as null entries of a tree on its tree,
        /// then the branch moved to it, never forced. The new commit's sha; RemoteChangedException when the
        /// branch has moved since baseHead.
        /// </summary>
        public string Commit(RemoteHead baseHead, IDictionary<string, string> files, IList<string> deletes, string message)
        {
            long total = 0, done = 0;
            foreach (string f in files.Values) total += new FileInfo(f).Length;
            var tree = new List<object>();
            int i = 0;
            foreach (var kv in files)
            {
                Say(string.Format("Uploading... {0} of {1} MB ({2} of {3} pieces)", done >> 20, Math.Max(1, (total + (1 << 20) - 1) >> 20), ++i, files.Count));
                string sha = Json.Str(api.Send("POST", root + "blobs", new BlobContent(kv.Value)), "sha");
                tree.Add(new Dictionary<string, object> { { "path", kv.Key }, { "mode", "100644" }, { "type", "blob" }, { "sha", sha } });
                done += new FileInfo(kv.Value).Length;
            }
            foreach (string d in deletes)
                tree.Add(new Dictionary<string, object> { { "path", d }, { "mode", "100644" }, { "type", "blob" }, { "sha", null } });

            string treeSha = Json.Str(api.Call("POST", root + "trees", Json.Write(new Dictionary<string, object>
            {
                { "base_tree", baseHead.TreeSha }, { "tree", tree },
            })), "sha");
            string commit = Json.Str(api.Call("POST", root + "commits", Json.Write(new Dictionary<string, object>
            {
                { "message", message }, { "tree", treeSha }, { "parents", new[] { baseHead.CommitSha } },
            })), "sha");
            try
            {
                api.Call("PATCH", root + "refs/heads/" + branch, Json.Write(new Dictionary<string, object> { { "sha", commit }, { "force", false } }));
            }
            catch (GitHubException e) when (e.Status == 422)
            {
                throw new RemoteChangedException("The vault changed on GitHub during this sync; it will be tried again.");
            }
            return commit;
        }

        void Say(string m) { var p = Progress; if (p != null) p(m); }

        /// <summary>{"content":"(the file in base64)","encoding":"base64"}, written straight from the file.</summary>
        sealed class BlobContent : HttpContent
        {
            static readonly byte[] Head = Encoding.ASCII.GetBytes("{\"content\":\""), Tail = Encoding.ASCII.GetBytes("\",\"encoding\":\"base64\"}");
            readonly string path;

            public BlobContent(string path) { this.path = path; Headers.ContentType = new MediaTypeHeaderValue("application/json"); }

            protected override async Task SerializeToStreamAsync(Stream s, TransportContext ctx)
            {
                // Its callers block on the request: never come back on their thread.
                await s.WriteAsync(Head, 0, Head.Length).ConfigureAwait(false);
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // Whole 3-byte groups at a time, so the pieces of base64 join up without padding between them.
                    byte[] buf = new byte[3 << 15];
                    int n = 0, got;
                    while ((got = f.Read(buf, n, buf.Length - n)) > 0 || n > 0)
                    {
                        n += got;
                        if (n < buf.Length && got > 0) continue;
                        byte[] b = Encoding.ASCII.GetBytes(Convert.ToBase64String(buf, 0, n));
                        await s.WriteAsync(b, 0, b.Length).ConfigureAwait(false);
                        n = 0;
                    }
                }
                await s.WriteAsync(Tail, 0, Tail.Length).ConfigureAwait(false);
            }

            protected override bool TryComputeLength(out long length)
            {
                length = Head.Length + (new FileInfo(path).Length + 2) / 3 * 4 + Tail.Length;
                return true;
            }
        }
    }
}
