/*
 * Tests the building blocks of the vault. Chunks sealed with Vault open only under the key and
 * context they were sealed with, and any altered byte is refused. HashFile hashes a prefix of a
 * file and each fixed-size piece of it. JsonlMerge matches lines by uuid and reports which copy
 * contains the other, merges them, or throws. Every file is a fresh temp path from Tmp.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CodeRoam;
using Xunit;

namespace CodeRoam.Tests
{
    /// <summary>The rules the sync job rests on: sealed chunks, chunk hashes, and the merge of two copies.</summary>
    public class VaultTests
    {
        /// <summary>
        /// Only builds a unique path. Nothing is created until something writes to it.
        /// </summary>
        static string Tmp() { return Path.Combine(Path.GetTempPath(), "coderoam-vault-" + Guid.NewGuid().ToString("N")); }

        static string Chat(params string[] lines)
        {
            string p = Tmp();
            // Each line is followed by "\n", and an empty call writes an empty file.
            File.WriteAllText(p, string.Join("", lines.Select(l => l + "\n")));
            return p;
        }

        /// <summary>
        /// A minimal JSON line that has just a uuid and some text.
        /// </summary>
        static string L(string uuid, string text) { return "{\"uuid\":\"" + uuid + "\",\"text\":\"" + text + "\"}"; }

        [Fact]
        public void ChunkOpensOnlyUnderItsKeyNameAndIndex()
        {
            byte[] key = Vault.RandomBytes(32), other = Vault.RandomBytes(32);
            string src = Tmp(), enc = Tmp(), dec = Tmp();
            File.WriteAllBytes(src, Vault.RandomBytes(5000));
            string name = Vault.Name(key, "sid-a");
            // Seals 3000 bytes of the source starting at offset 1000. The context ties the chunk
            // to the chat's name and to chunk index 1.
            Vault.EncryptRange(src, 1000, 3000, enc, key, Vault.ChunkContext(name, 1));

            Action<byte[], string> refused = (k, ctx) =>
            {
                Assert.Throws<CryptographicException>(() => Vault.DecryptToFile(enc, dec, k, ctx));
                // If a check fails, the output file must not exist, so no partly decrypted data is
                // left behind.
                Assert.False(File.Exists(dec));   // no plaintext before the check
            };
            refused(key, Vault.ChunkContext(name, 2));
            refused(key, Vault.ChunkContext(Vault.Name(key, "sid-b"), 1));
            refused(key, "index");
            refused(other, Vault.ChunkContext(name, 1));
            byte[] blob = File.ReadAllBytes(enc);
            // The bit is flipped in a copy, so the untouched file can still be decrypted below.
            blob[40] ^= 1;
            File.WriteAllBytes(enc + ".x", blob);
            Assert.Throws<CryptographicException>(() => Vault.DecryptToFile(enc + ".x", dec, key, Vault.ChunkContext(name, 1)));

            Vault.DecryptToFile(enc, dec, key, Vault.ChunkContext(name, 1));
            Assert.Equal(3000, new FileInfo(dec).Length);
            Assert.True(Vault.RangeEqual(src, 1000, dec, 0, 3000));
            // Shifting the source offset by one byte makes the same 3000 bytes compare unequal.
            Assert.False(Vault.RangeEqual(src, 999, dec, 0, 3000));
        }

        [Fact]
        public void HashFileHashesTheFirstLenBytesAndEachChunk()
        {
            string p = Tmp();
            byte[] data = Vault.RandomBytes(2600);
            File.WriteAllBytes(p, data);
            string sha; System.Collections.Generic.List<string> cs;
            // With 1000 as the chunk size and 2500 as the length, the 2600-byte file gives pieces
            // of 1000, 1000 and 500 bytes. The last 100 bytes are left out of both the whole-file
            // hash and the chunk hashes.
            Vault.HashFile(p, 1000, 2500, out sha, out cs);
            Func<int, int, string> h = (off, n) => { using (var s = SHA256.Create()) return Vault.Hex(s.ComputeHash(data, off, n)); };
            // Compared without regard to case, so hex in either case passes.
            Assert.Equal(h(0, 2500), sha, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { h(0, 1000), h(1000, 1000), h(2000, 500) }, cs.ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void MergeKnowsLinesByUuidAndRefusesWhatItCannotJoin()
        {
            string a = L("a", "hi"), b = L("b", "yo"), m = Tmp();
            // a line is known by its uuid, even when its text differs
            Assert.Equal(MergeOutcome.LocalContainsRemote, JsonlMerge.Merge(Chat(a, b, L("c", "x")), Chat(L("a", "edited"), b), m, 1 << 20));
            Assert.Equal(MergeOutcome.RemoteContainsLocal, JsonlMerge.Merge(Chat(a, b), Chat(a, b, L("c", "x")), m, 1 << 20));

            // "plain" has no uuid, yet it appears in both copies, and the result is local's a, x
            // and plain followed by the remote-only b and y.
            Assert.Equal(MergeOutcome.Merged, JsonlMerge.Merge(Chat(a, L("x", "1"), "plain"), Chat(a, b, "plain", L("y", "2")), m, 1 << 20));
            Assert.Equal(a + "\n" + L("x", "1") + "\n" + "plain\n" + b + "\n" + L("y", "2") + "\n", File.ReadAllText(m));

            // Two copies with no line in common cannot be joined, so Merge throws.
            Assert.Throws<InvalidOperationException>(() => JsonlMerge.Merge(Chat(a), Chat(b), m, 1 << 20));
            // These copies would otherwise merge, but with 20 as the last argument instead of 1 <<
            // 20 (1048576) Merge throws.
            Assert.Throws<InvalidOperationException>(() => JsonlMerge.Merge(Chat(a, b), Chat(a, L("c", "x")), m, 20));
        }
    }
}
