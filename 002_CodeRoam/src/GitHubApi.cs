using System;
using System.Collections.Generic;

namespace CodeRoam
{
    // SKELETON: owned by the GitHub client helper.
    public sealed class GitHubApi
    {
        public GitHubApi(TokenManager tm) { }
        public Dictionary<string, object> Call(string method, string path, string jsonBody) { throw new NotImplementedException(); }
        public Dictionary<string, object> TryCall(string method, string path, string jsonBody, out int status) { throw new NotImplementedException(); }
    }
}
