using System;
using System.Collections.Generic;

namespace CodeRoam
{
    // SKELETON: owned by the GitHub client helper.
    public sealed class GitHubStore : IRemoteStore, IProgressStore
    {
        public GitHubStore(GitHubApi api, string owner, string repo, string branch) { }
        public Action<string> Progress { get; set; }
        public string GetHeadSha() { throw new NotImplementedException(); }
        public RemoteHead GetHead() { throw new NotImplementedException(); }
        public void ReadBlobToFile(string blobSha, string destPath) { throw new NotImplementedException(); }
        public string Commit(RemoteHead baseHead, IDictionary<string, string> files, IList<string> deletes, string message) { throw new NotImplementedException(); }
    }
}
