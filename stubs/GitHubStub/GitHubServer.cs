using System;
using System.Collections.Generic;

namespace GitHubStub
{
    // SKELETON: owned by the stubs helper.
    public sealed class GitHubServer : IDisposable
    {
        public GitHubServer(string login, int tokenSeconds) { TokenSeconds = tokenSeconds; }
        public int TokenSeconds;
        public string BaseUrl { get; private set; }
        public void Start(int port) { BaseUrl = "http://127.0.0.1:" + port; }
        public void Dispose() { }
        public void CreateRepo(string name, bool isPrivate) { throw new NotImplementedException(); }
        public bool HasRepo(string name) { throw new NotImplementedException(); }
        public Dictionary<string, object> Connect(bool allRepos, params string[] repos) { throw new NotImplementedException(); }
    }
}
