/*
 * Runs a shared vault between two simulated PCs, each with its own paths, sign-in and folder
 * mappings but the same key. Every Sync builds a new SyncEngine with 64-byte chunks and
 * QuietSeconds set to 0. Each chat written with Line spans several chunks, so the chunking code is
 * exercised. The tests follow a chat through upload, download into a mapped folder, fast-forwards,
 * merges and conflict backups. They also cover a chat that grows while a sync is running, and
 * check that a wrong key, an altered chunk and an older index are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace CodeRoam.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// The folder every test chat is written under. Mappings are matched against this path.
        /// </summary>
        const string Cwd = @"C:\Users\ann\proj";
        const string Sid = "0b1c2d3e-aaaa-bbbb-cccc-000000000001";
        /// <summary>
        /// Derived once with an all-zero 16-byte salt and 1000 iterations. Both PCs from Two use
        /// it, so they can read each other's uploads.
        /// </summary>
        static readonly byte[] Key = Vault.DeriveKey("correct horse battery staple", new byte[16], 1000);

        /// <summary>A PC as the tray runs it: its own sign-in, key and folder mappings, one vault.</summary>
        sealed class Pc
        {
            /// <summary>
            /// Each instance gets its own fresh PC paths from Hub.NewPc.
            /// </summary>
            public AppPaths P = Hub.NewPc();
            public GitHubStore Store;
            public List<PathMapping> Maps = new List<PathMapping>();
            public byte[] Key;
            public string Repo;

            /// <summary>
            /// Only the first PC passes create as true. The others join the vault already in the
            /// repo.
            /// </summary>
            public Pc(string repo, byte[] key, bool create) { Repo = repo; Key = key; Store = Hub.SetUp(P, Hub.SignIn(P, false, repo), repo, key, create); }

            public SyncResult Sync()
            {
                return new SyncEngine(P, Store, Key, new Logger(P.LogFile))
                { ChunkSize = 64, QuietSeconds = 0, MapCwd = s => PathMap.Apply(Maps, s) }.Run();
            }

            /// <summary>
            /// Returns the chat's path on this PC. Tests keep it so they can append to the file or
            /// compare it later.
            /// </summary>
            public string Chat(string sid, params string[] lines) { return Hub.Chat(P, Cwd, sid, lines); }

            /// <summary>Where the chat is on this PC when its folder isn't mapped.</summary>
            public string File(string sid) { return Path.Combine(P.ProjectsDir, Names.EncodeProjectDir(Cwd), sid + ".jsonl"); }
        }

        /// <summary>
        /// The first PC creates the repo's vault and the second joins it. Both use the shared Key.
        /// </summary>
        static Pc[] Two()
        {
            string repo = Hub.NewRepo();
            return new[] { new Pc(repo, Key, true), new Pc(repo, Key, false) };
        }

        /// <summary>
        /// The backslashes are escaped twice, once for C# and once for JSON, so the decoded cwd
        /// matches Cwd. Each i gives a distinct uuid, so every line counts as a separate entry in a
        /// merge.
        /// </summary>
        static string Line(int i) { return "{\"type\":\"user\",\"uuid\":\"u" + i + "\",\"cwd\":\"C:\\\\Users\\\\ann\\\\proj\",\"message\":{\"content\":\"line " + i + "\"}}"; }

        /// <summary>
        /// Every line ends with "\n", including the last one, so later appends start on a new line.
        /// </summary>
        static void Append(string path, params string[] lines) { File.AppendAllText(path, string.Join("\n", lines) + "\n"); }

        [Fact]
        public void ANewChatGoesUpAndComesDownIntoItsMappedFolder()
        {
            Pc[] pc = Two();
            string a = pc[0].Chat(Sid, Line(1), Line(2));
            Assert.Equal(1, pc[0].Sync().Up);

            // Maps the parent of Cwd to another folder, so PC2 must write the downloaded chat
            // under the mapped project folder. The bytes still have to match PC1's file exactly.
            pc[1].Maps.Add(new PathMapping { from = @"C:\Users\ann", to = @"C:\Users\bob" });
            Assert.Equal(1, pc[1].Sync().DownNew);
            string b = Path.Combine(pc[1].P.ProjectsDir, Names.EncodeProjectDir(@"C:\Users\bob\proj"), Sid + ".jsonl");
            Assert.Equal(File.ReadAllText(a), File.ReadAllText(b));
        }

        [Fact]
        public void AppendsMoveForwardAndChangesOnBothPcsAreMerged()
        {
            Pc[] pc = Two();
            string a = pc[0].Chat(Sid, Line(1), Line(2));
            pc[0].Sync(); pc[1].Sync();
            string b = pc[1].File(Sid);

            Append(b, Line(3), Line(4));     // PC2 ahead: goes up, PC1 moves forward
            pc[1].Sync(); pc[0].Sync();
            Assert.Equal(File.ReadAllText(b), File.ReadAllText(a));
            Append(a, Line(5));              // and the other way
            pc[0].Sync(); pc[1].Sync();
            Assert.Equal(File.ReadAllText(a), File.ReadAllText(b));

            Append(a, Line(6)); Append(b, Line(7));   // both changed: merged, originals kept
            pc[0].Sync();
            Assert.Equal(1, pc[1].Sync().Merged);
            pc[0].Sync();
            Assert.Equal(File.ReadAllText(a), File.ReadAllText(b));
            Assert.Contains(Line(6), File.ReadAllText(b));
            Assert.Contains(Line(7), File.ReadAllText(b));
            // The kept originals land on PC2, the PC that merged: exactly two files under its
            // conflicts folder.
            Assert.Equal(2, Directory.GetFiles(pc[1].P.ConflictsDir, "*", SearchOption.AllDirectories).Length);
        }

        /// <summary>The vault, while Claude Code goes on writing a chat as the engine reads a blob.</summary>
        sealed class Writing : IRemoteStore
        {
            /// <summary>
            /// Every call is passed to Inner. After a blob has been read to its file, OnRead gets
            /// that blob's sha, so the test can change the chat partway through a sync.
            /// </summary>
            public GitHubStore Inner; public Action<string> OnRead;
            public string GetHeadSha() { return Inner.GetHeadSha(); }
            public RemoteHead GetHead() { return Inner.GetHead(); }
            public void ReadBlobToFile(string sha, string dest) { Inner.ReadBlobToFile(sha, dest); OnRead(sha); }
            public string Commit(RemoteHead h, IDictionary<string, string> files, IList<string> deletes, string message) { return Inner.Commit(h, files, deletes, message); }
        }

        [Fact]
        public void AChatWrittenToAfterItWasHashedGoesUpOnTheNextSync()
        {
            Pc[] pc = Two();
            string a = pc[0].Chat(Sid, Line(1), Line(2));
            pc[0].Sync();
            Append(a, Line(3));
            // Line 4 is written after the engine hashed the chat, while it reads the vault's last piece of it.
            List<string> chunks = pc[0].Store.GetHead().Files.Where(f => f.Key.StartsWith("data/")).Select(f => f.Value).ToList();
            var store = new Writing { Inner = pc[0].Store, OnRead = sha => { if (chunks.Remove(sha)) Append(a, Line(4)); } };
            // A run with the wrapping store. It doesn't set MapCwd, which doesn't matter here
            // because no mappings are used.
            new SyncEngine(pc[0].P, store, Key, new Logger(pc[0].P.LogFile)) { ChunkSize = 64, QuietSeconds = 0 }.Run();
            pc[0].Sync(); pc[1].Sync();
            Assert.EndsWith(Line(3) + "\n" + Line(4) + "\n", File.ReadAllText(pc[1].File(Sid)));
        }

        [Fact]
        public void AnUnmergeableChatKeepsTheNewerCopyAndBacksUpTheOther()
        {
            Pc[] pc = Two();
            string a = pc[0].Chat(Sid, Line(1), Line(2));
            pc[0].Sync(); pc[1].Sync();
            string b = pc[1].File(Sid);

            // Overwrites PC1's copy instead of appending to it.
            File.WriteAllText(a, Line(3) + "\n");    // no line in common with the vault's copy
            // Moves PC1's copy a minute into the past, so PC2's copy is the newer one when the two
            // are compared.
            File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddMinutes(-1));
            File.WriteAllText(b, Line(4) + "\n");    // newer: kept over the vault's copy, which is backed up
            Assert.Equal(1, pc[1].Sync().Conflicts);
            Assert.Equal(1, pc[0].Sync().Conflicts);  // the vault's is newer here: PC1's own is backed up
            Assert.Equal(Line(4) + "\n", File.ReadAllText(a));
            // PC1's old copy is backed up with a ".local.jsonl" suffix, and PC2's backup of the
            // vault's earlier copy has ".remote.jsonl". Each must be the only backup with that
            // name.
            Assert.Equal(Line(3) + "\n", File.ReadAllText(Directory.GetFiles(pc[0].P.ConflictsDir, Sid + ".local.jsonl", SearchOption.AllDirectories).Single()));
            Assert.Equal(Line(1) + "\n" + Line(2) + "\n", File.ReadAllText(Directory.GetFiles(pc[1].P.ConflictsDir, Sid + ".remote.jsonl", SearchOption.AllDirectories).Single()));
        }

        [Fact]
        public void AWrongKeyARolledBackIndexAndAnAlteredChunkAreRefused()
        {
            Pc[] pc = Two();
            var wrong = new Pc(pc[0].Repo, Vault.DeriveKey("another passphrase entirely", new byte[16], 1000), false);
            // A different passphrase gives a different key. The engine refuses it with NeedsSetup
            // set, so the user has to go through setup again.
            Assert.True(Assert.Throws<SyncException>(() => wrong.Sync()).NeedsSetup);

            pc[0].Chat(Sid, Line(1));
            pc[0].Sync();
            // This head's index is restored later to roll the vault back.
            RemoteHead first = pc[0].Store.GetHead();
            pc[0].Chat(Sid.Replace('1', '2'), Line(2));
            pc[0].Sync(); pc[1].Sync();

            // A chunk altered in the vault: its chat doesn't come down.
            string sid3 = Sid.Replace('1', '3');
            pc[0].Chat(sid3, Line(3));
            pc[0].Sync();
            // Names the first chunk (".0.bin") of the third chat, then downloads its sealed bytes
            // into a temporary file.
            string chunk = "data/" + Vault.Name(Key, sid3) + ".0.bin", tmp = Path.Combine(pc[0].P.TmpDir, "chunk");
            pc[0].Store.ReadBlobToFile(pc[0].Store.GetHead().Files[chunk], tmp);
            byte[] bytes = File.ReadAllBytes(tmp);
            // Flips the lowest bit of the last byte. The blob is still complete, but it no longer
            // passes the integrity check.
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(tmp, bytes);
            pc[0].Store.Commit(pc[0].Store.GetHead(), new Dictionary<string, string> { { chunk, tmp } }, new List<string>(), "altered");
            // The failed check stops the sync with a CryptographicException, and no file for that
            // chat is written on PC2.
            Assert.ThrowsAny<CryptographicException>(() => pc[1].Sync());
            Assert.False(File.Exists(pc[1].File(sid3)));

            // The index put back to an older one: refused, nothing changed.
            pc[0].Store.ReadBlobToFile(first.Files["index.bin"], tmp);
            pc[0].Store.Commit(pc[0].Store.GetHead(), new Dictionary<string, string> { { "index.bin", tmp } }, new List<string>(), "rolled back");
            // NeedsSetup is false here, so an older index is reported differently from a wrong
            // key.
            Assert.False(Assert.Throws<SyncException>(() => pc[1].Sync()).NeedsSetup);
        }
    }
}
