using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CodeRoam.Tests
{
    public class GitHubTests
    {
        [Fact]
        public void CommitOnABranchThatMovedThrowsRemoteChanged()
        {
            string repo = Hub.NewRepo();
            AppPaths p = Hub.NewPc();
            TokenManager tm = Hub.SignIn(p, false, repo);
            GitHubStore one = Hub.SetUp(p, tm, repo, new byte[32], false), two = new GitHubStore(new GitHubApi(tm), Hub.Login, repo, "main");
            // Both stores keep this one head. When one commits, the branch moves on, so two's
            // commit from the same head is stale.
            RemoteHead head = one.GetHead();

            // A piece larger than one buffer of the streamed upload, and not a multiple of 3 bytes.
            var bytes = new byte[300001];
            // Seed 1 gives the same bytes on every run, so a failure can be repeated.
            new Random(1).NextBytes(bytes);
            string file = Path.Combine(p.DataDir, "piece");
            File.WriteAllBytes(file, bytes);
            // The round trip through ReadBlobToFile shows that the streamed piece arrives whole,
            // before the stale commit is tried.
            one.Commit(head, new Dictionary<string, string> { { "data/a.bin", file } }, new List<string>(), "one");
            one.ReadBlobToFile(one.GetHead().Files["data/a.bin"], file + ".back");
            Assert.Equal(bytes, File.ReadAllBytes(file + ".back"));

            Assert.Throws<RemoteChangedException>(() => two.Commit(head, new Dictionary<string, string> { { "data/b.bin", file } }, new List<string>(), "two"));
        }

        [Fact]
        public void AnExpiredTokenIsRefreshedBeforeACall()
        {
            string repo = Hub.NewRepo();
            AppPaths p = Hub.NewPc();
            TokenManager tm;
            // Tokens issued during this sign-in expire at once. The finally puts back the hour
            // that the other tests rely on, even if the sign-in throws.
            Hub.Server.TokenSeconds = 0;
            try { tm = Hub.SignIn(p, false, repo); }
            finally { Hub.Server.TokenSeconds = 3600; }
            string old = tm.Token.access;

            Assert.Equal(Hub.Login, Json.Str(new GitHubApi(tm).Call("GET", "/user", null), "login"));
            Assert.NotEqual(old, tm.Token.access);
            // A fresh Load reads the file, so this shows that the renewed token was saved as well
            // as held in memory.
            Assert.Equal(tm.Token.access, TokenManager.Load(p).Token.access);
        }
    }
}
