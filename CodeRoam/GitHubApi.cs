using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace CodeRoam
{
    /// <summary>GitHub's REST API as the signed-in user: a path and JSON in, the JSON reply out.</summary>
    public sealed class GitHubApi
    {
        readonly TokenManager tm;

        public GitHubApi(TokenManager tm) { this.tm = tm; }

        /// <summary>The reply's JSON object (null for an empty body); GitHubException on a non-2xx status.</summary>
        public Dictionary<string, object> Call(string method, string path, string jsonBody)
        {
            return Send(method, path, Body(jsonBody));
        }

        /// <summary>As Call, but a non-2xx status comes back in status (and the reply as null).</summary>
        public Dictionary<string, object> TryCall(string method, string path, string jsonBody, out int status)
        {
            string text = Request(method, path, Body(jsonBody), out status);
            return status / 100 == 2 ? Obj(text) : null;
        }

        /// <summary>As Call, with a body of any kind (GitHubStore streams its blobs).</summary>
        internal Dictionary<string, object> Send(string method, string path, HttpContent body)
        {
            int status;
            string text = Request(method, path, body, out status);
            if (status / 100 == 2) return Obj(text);
            string msg = "";
            try { msg = Json.Str(Json.Obj(text), "message"); }
            catch (Exception) { }   // not JSON (a proxy's page, say)
            throw new GitHubException(status, msg.Length > 0 ? msg : "GitHub answered HTTP " + status + ".");
        }

        string Request(string method, string path, HttpContent body, out int status)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), "https://api.github.com" + path) { Content = body };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tm.Access());
            req.Headers.Accept.ParseAdd("application/vnd.github+json");
            using (HttpResponseMessage resp = Http.Client.SendAsync(req).GetAwaiter().GetResult())
            {
                status = (int)resp.StatusCode;
                return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        static HttpContent Body(string json) { return json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"); }

        static Dictionary<string, object> Obj(string text) { return string.IsNullOrWhiteSpace(text) ? null : Json.Obj(text); }
    }
}
