using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CodeRoam
{
    /// <summary>The one HttpClient that every call to GitHub goes through.</summary>
    public static class Http
    {
        public static readonly HttpClient Client = Make();

        static HttpClient Make()
        {
            // A 32 MB piece can take a while on a slow line; the default 100 s is too short for it.
            var c = new HttpClient(new ToStandIn { InnerHandler = new HttpClientHandler() }) { Timeout = TimeSpan.FromMinutes(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("CodeRoam");   // GitHub refuses requests without one
            return c;
        }

        /// <summary>
        /// POST a form, Accept: application/json, and hand back the JSON reply. GitHub's OAuth endpoint answers
        /// its errors with 200 and an "error" field: those come back as they are.
        /// </summary>
        public static Dictionary<string, object> PostForm(string url, IDictionary<string, string> fields)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) };
            req.Headers.Accept.ParseAdd("application/json");
            using (HttpResponseMessage resp = Client.SendAsync(req).GetAwaiter().GetResult())
            {
                string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("GitHub answered HTTP " + (int)resp.StatusCode + ".");
                return Json.Obj(body);
            }
        }

        /// <summary>
        /// When CODEROAM_GITHUB holds a base address, https://github.com/... and https://api.github.com/...
        /// go there instead, same path and query (the GitHub stand-in of stubs/). Unset: nothing changes.
        /// </summary>
        sealed class ToStandIn : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                string to = Environment.GetEnvironmentVariable("CODEROAM_GITHUB");
                Uri u = req.RequestUri;
                if (!string.IsNullOrEmpty(to) && u.Scheme == "https" && (u.Host == "github.com" || u.Host == "api.github.com"))
                    req.RequestUri = new Uri(to.TrimEnd('/') + u.PathAndQuery);
                return base.SendAsync(req, ct);
            }
        }
    }
}
