// Stands in for the user's browser: opens a URL (github.com and api.github.com taken to $CODEROAM_GITHUB),
// follows redirects, submits a page's form, else follows its main link (class 'btn'), until a page has neither,
// as a user who clicks the one button each sign-in page offers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace GitHubStub
{
    /// <summary>
    /// Open runs Walk and turns any exception into a printed message and exit code 1. Walk sends at
    /// most 30 requests through one HttpClient with automatic redirects off, so every Location hop
    /// also passes through Map. Attrs reads tags with regular expressions rather than an HTML
    /// parser. Unlike a real browser, it never runs scripts and submits only a page's first form,
    /// and it returns 0 only when the last page's status is a success.
    /// </summary>
    static class Browser
    {
        static readonly Regex FormRx = new Regex(@"<form\b([^>]*)>(.*?)</form>", RegexOptions.Singleline | RegexOptions.IgnoreCase),
            InputRx = new Regex(@"<input\b[^>]*>", RegexOptions.IgnoreCase),
            LinkRx = new Regex(@"<a\b[^>]*>", RegexOptions.IgnoreCase),
            AttrRx = new Regex(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");

        public static int Open(string url)
        {
            try { return Walk(url); }
            catch (Exception e) { Console.WriteLine("browser: " + e.GetBaseException().Message); return 1; }
        }

        static int Walk(string url)
        {
            var web = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            HttpMethod method = HttpMethod.Get;
            HttpContent form = null;
            for (int step = 0; step < 30; step++)
            {
                Uri u = Map(new Uri(url));
                Console.Error.WriteLine("browser: " + method + " " + u);
                HttpResponseMessage resp = web.SendAsync(new HttpRequestMessage(method, u) { Content = form }).Result;
                string html = resp.Content.ReadAsStringAsync().Result;
                method = HttpMethod.Get;
                form = null;
                if (resp.Headers.Location != null) { url = new Uri(u, resp.Headers.Location).ToString(); continue; }
                Match f = FormRx.Match(html);
                Dictionary<string, string> a;
                if (f.Success)
                {
                    a = Attrs(f.Groups[1].Value);
                    var fields = InputRx.Matches(f.Groups[2].Value).Cast<Match>().Select(i => Attrs(i.Value)).Where(i => i.ContainsKey("name"))
                        .Select(i => new KeyValuePair<string, string>(i["name"], i.ContainsKey("value") ? i["value"] : "")).ToList();
                    url = new Uri(u, a.ContainsKey("action") ? a["action"] : u.ToString()).ToString();
                    if (a.ContainsKey("method") && a["method"].ToLowerInvariant() == "post")
                    {
                        method = HttpMethod.Post;
                        form = new FormUrlEncodedContent(fields);
                    }
                    else url = url.Split('?')[0] + "?" + new FormUrlEncodedContent(fields).ReadAsStringAsync().Result;
                    continue;
                }
                a = LinkRx.Matches(html).Cast<Match>().Select(l => Attrs(l.Value))
                    .FirstOrDefault(l => l.ContainsKey("class") && l["class"].Split(' ').Contains("btn") && l.ContainsKey("href"));
                if (a != null) { url = new Uri(u, a["href"]).ToString(); continue; }
                // The last page: what it says.
                string text = Regex.Replace(html, @"<(style|script|title)\b.*?</\1>|<[^>]+>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Console.WriteLine("browser: HTTP " + (int)resp.StatusCode + ": " + Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim());
                return resp.IsSuccessStatusCode ? 0 : 1;
            }
            return 1;
        }

        /// <summary>github.com and api.github.com go to $CODEROAM_GITHUB when it is set.</summary>
        static Uri Map(Uri u)
        {
            string to = Environment.GetEnvironmentVariable("CODEROAM_GITHUB");
            return string.IsNullOrEmpty(to) || (u.Host != "github.com" && u.Host != "api.github.com") ? u : new Uri(to.TrimEnd('/') + u.PathAndQuery);
        }

        static Dictionary<string, string> Attrs(string tag)
        {
            var d = new Dictionary<string, string>();
            foreach (Match m in AttrRx.Matches(tag))
                d[m.Groups[1].Value.ToLowerInvariant()] = WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
            return d;
        }
    }
}
