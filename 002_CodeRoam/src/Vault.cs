using System;
using System.Collections.Generic;

namespace CodeRoam
{
    // SKELETON: owned by the Vault/JsonlMerge helper.
    public static class Vault
    {
        public static string Hex(byte[] b) { throw new NotImplementedException(); }
        public static byte[] RandomBytes(int n) { throw new NotImplementedException(); }
        public static byte[] DeriveKey(string passphrase, byte[] salt, int iters) { throw new NotImplementedException(); }
        public static string Verifier(byte[] key) { throw new NotImplementedException(); }
        public static string Name(byte[] key, string sid) { throw new NotImplementedException(); }
        public static string ChunkContext(string name, int i) { throw new NotImplementedException(); }
        public static void HashFile(string path, int chunkSize, long len, out string sha, out List<string> cs) { throw new NotImplementedException(); }
        public static string Sha256File(string path) { throw new NotImplementedException(); }
        public static bool RangeEqual(string pathA, long offA, string pathB, long offB, long count) { throw new NotImplementedException(); }
        public static void EncryptRange(string src, long offset, long count, string dest, byte[] key, string context) { throw new NotImplementedException(); }
        public static void EncryptFile(string src, string dest, byte[] key, string context) { throw new NotImplementedException(); }
        public static void DecryptToFile(string src, string dest, byte[] key, string context) { throw new NotImplementedException(); }
    }
}
