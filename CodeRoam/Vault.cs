using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CodeRoam
{
    /// <summary>
    /// The vault's cryptography: the key from the passphrase, keyed names, file hashes, and
    /// authenticated, streamed encryption of files (AES-256-CBC, then HMAC-SHA256). Blob layout:
    /// IV (16) | ciphertext | HMAC (32) over the context, the IV and the ciphertext.
    /// </summary>
    public static class Vault
    {
        /// <summary>
        /// 64 KiB per read or write.
        /// </summary>
        const int Buf = 1 << 16;
        static readonly byte[] b0 = new byte[0];

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        /// <summary>PBKDF2 with HMAC-SHA256: the 32-byte vault key.</summary>
        public static byte[] DeriveKey(string passphrase, byte[] salt, int iters)
        {
            // 32 bytes is the AES-256 key size. The encryption and MAC keys are derived from this
            // key under separate labels (see Cipher and Tag).
            using (var d = new Rfc2898DeriveBytes(passphrase, salt, iters, HashAlgorithmName.SHA256)) return d.GetBytes(32);
        }

        /// <summary>Kept in the plain vault.json: recognises the key without revealing it.</summary>
        public static string Verifier(byte[] key) { return Hex(Mac(key, "CodeRoam/verifier")); }

        /// <summary>The chat's name in the vault, so the repository never shows session ids.</summary>
        public static string Name(byte[] key, string sid) { return Hex(Mac(key, "CodeRoam/name/" + sid)); }

        /// <summary>
        /// For example, name "ab" and i 3 give "ab/3". The index in the MAC context makes a chunk
        /// swapped with another fail its check.
        /// </summary>
        public static string ChunkContext(string name, int i) { return name + "/" + i; }

        /// <summary>SHA-256 of the first len bytes, and of each chunkSize piece of them, in one pass.</summary>
        public static void HashFile(string path, int chunkSize, long len, out string sha, out List<string> cs)
        {
            var list = new List<string>();
            using (var all = SHA256.Create())
            using (var f = OpenRead(path))
            {
                // Only the first len bytes count, even if the file has grown since. With len
                // 150000 and chunkSize 65536 the chunks are 65536, 65536 and 18928 bytes. With len
                // 0 the list is empty and sha is the hash of no bytes.
                for (long off = 0; off < len; off += chunkSize)
                    using (var part = SHA256.Create())
                    {
                        Pump(f, Math.Min(chunkSize, len - off), (b, n) =>
                        {
                            all.TransformBlock(b, 0, n, null, 0);
                            part.TransformBlock(b, 0, n, null, 0);
                        });
                        part.TransformFinalBlock(b0, 0, 0);
                        list.Add(Hex(part.Hash));
                    }
                all.TransformFinalBlock(b0, 0, 0);
                sha = Hex(all.Hash);
            }
            cs = list;
        }

        public static string Sha256File(string path)
        {
            using (var h = SHA256.Create())
            using (var f = OpenRead(path)) return Hex(h.ComputeHash(f));
        }

        public static bool RangeEqual(string pathA, long offA, string pathB, long offB, long count)
        {
            using (var a = OpenRead(pathA))
            using (var b = OpenRead(pathB))
            {
                a.Position = offA; b.Position = offB;
                byte[] x = new byte[Buf], y = new byte[Buf];
                while (count > 0)
                {
                    int n = (int)Math.Min(Buf, count);
                    // A range running past the end of either file gives false instead of throwing.
                    if (Fill(a, x, n) != n || Fill(b, y, n) != n) return false;
                    for (int i = 0; i < n; i++) if (x[i] != y[i]) return false;
                    count -= n;
                }
                return true;
            }
        }

        /// <summary>Encrypt count bytes of src from offset into dest, bound to context.</summary>
        public static void EncryptRange(string src, long offset, long count, string dest, byte[] key, string context)
        {
            // A fresh random IV for every blob, so equal plaintexts give different blobs.
            byte[] iv = RandomBytes(16);
            using (var i = OpenRead(src))
            using (var o = new FileStream(dest, FileMode.Create, FileAccess.ReadWrite))
            {
                i.Position = offset;
                o.Write(iv, 0, iv.Length);
                using (var aes = Cipher(key))
                using (var c = new CryptoStream(o, aes.CreateEncryptor(aes.Key, iv), CryptoStreamMode.Write, true))
                    Pump(i, count, (b, n) => c.Write(b, 0, n));
                // Tag reads the whole file from the start and leaves the position at the end,
                // where the tag is then appended.
                o.Position = 0;
                byte[] tag = Tag(o, o.Length, key, context);
                o.Write(tag, 0, tag.Length);
            }
        }

        public static void EncryptFile(string src, string dest, byte[] key, string context)
        {
            EncryptRange(src, 0, new FileInfo(src).Length, dest, key, context);
        }

        /// <summary>
        /// Check the MAC over the whole blob first, then decrypt into dest. A wrong key, an altered
        /// blob or one moved to another chat or chunk throws CryptographicException and writes nothing.
        /// </summary>
        public static void DecryptToFile(string src, string dest, byte[] key, string context)
        {
            using (var i = OpenRead(src))
            {
                // body is the IV plus the ciphertext.
                long body = i.Length - 32;
                // At least the 16-byte IV plus one 16-byte block, since padding always adds a
                // block. Blobs under 64 bytes are rejected.
                if (body < 32) throw new CryptographicException("The vault data is truncated.");
                byte[] want = Tag(i, body, key, context), tag = new byte[32], iv = new byte[16];
                // Tag read exactly body bytes, so the stream now sits at the stored tag.
                Fill(i, tag, 32);
                int diff = 0;
                // OR of XORs with no early exit, so the time taken does not depend on where the
                // tags differ.
                for (int k = 0; k < 32; k++) diff |= want[k] ^ tag[k];
                if (diff != 0)
                    throw new CryptographicException("The vault data failed its authenticity check (wrong key, or altered or moved data).");
                i.Position = 0;
                Fill(i, iv, 16);
                using (var aes = Cipher(key))
                using (var o = new FileStream(dest, FileMode.Create, FileAccess.Write))
                using (var c = new CryptoStream(o, aes.CreateDecryptor(aes.Key, iv), CryptoStreamMode.Write))
                    Pump(i, body - 16, (b, n) => c.Write(b, 0, n));
            }
        }

        // ------------------------------------------------------------- helpers

        /// <summary>A subkey or keyed hash: HMAC-SHA256 of a label under key.</summary>
        static byte[] Mac(byte[] key, string label)
        {
            using (var h = new HMACSHA256(key)) return h.ComputeHash(Encoding.UTF8.GetBytes(label));
        }

        static Aes Cipher(byte[] key)
        {
            var a = Aes.Create();
            a.Mode = CipherMode.CBC;
            a.Padding = PaddingMode.PKCS7;
            // The AES key is derived from the vault key under its own label, never the vault key
            // itself.
            a.Key = Mac(key, "CodeRoam/enc");
            return a;
        }

        /// <summary>HMAC over the context (NUL-ended, so it can't run into the IV) and count bytes of s.</summary>
        static byte[] Tag(Stream s, long count, byte[] key, string context)
        {
            using (var h = new HMACSHA256(Mac(key, "CodeRoam/mac")))
            {
                // The UTF-8 context plus NUL comes first, then the IV and ciphertext.
                byte[] c = Encoding.UTF8.GetBytes(context + "\0");
                h.TransformBlock(c, 0, c.Length, null, 0);
                Pump(s, count, (b, n) => h.TransformBlock(b, 0, n, null, 0));
                h.TransformFinalBlock(b0, 0, 0);
                return h.Hash;
            }
        }

        // chat files are open for writing by Claude Code while we read them
        static FileStream OpenRead(string path)
        {
            // Sharing ReadWrite and Delete lets Claude Code keep appending to, or delete, a file
            // while it is read here.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>Feed exactly count bytes of s to sink, a buffer at a time.</summary>
        static void Pump(Stream s, long count, Action<byte[], int> sink)
        {
            byte[] b = new byte[Buf];
            while (count > 0)
            {
                int n = Fill(s, b, (int)Math.Min(Buf, count));
                // The stream ended before count bytes, for example because the file shrank after
                // its length was taken.
                if (n == 0) throw new EndOfStreamException();
                sink(b, n);
                count -= n;
            }
        }

        static int Fill(Stream s, byte[] b, int n)
        {
            int got = 0, r;
            while (got < n && (r = s.Read(b, got, n - got)) > 0) got += r;
            return got;
        }
    }
}
