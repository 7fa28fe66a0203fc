using System;
using System.Collections.Generic;
using System.Net.Http;

namespace CodeRoam
{
    // SKELETON: owned by the GitHub client helper.
    public static class Http
    {
        public static readonly HttpClient Client = new HttpClient();
        public static Dictionary<string, object> PostForm(string url, IDictionary<string, string> fields) { throw new NotImplementedException(); }
    }
}
