using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CodeRoam
{
    /// <summary>
    /// Wraps secret material with Windows DPAPI (CurrentUser scope). Files are useless on another
    /// machine or another Windows account.
    /// </summary>
    public static class Secrets
    {
        /// <summary>
        /// Must stay byte-identical, or existing files stop decrypting.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CodeRoam.v1");

        public static void Save(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }

        public static byte[] Load(string path)
        {
            // A missing file and an undecryptable file both return null. Callers cannot tell them
            // apart.
            if (!File.Exists(path)) return null;
            try
            {
                return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;   // different machine/user, or file corrupted
            }
        }

        public static void SaveText(string path, string text) { Save(path, Encoding.UTF8.GetBytes(text)); }

        public static string LoadText(string path)
        {
            byte[] b = Load(path);
            // UTF-8 here must match SaveText. A null from Load passes through as null.
            return b == null ? null : Encoding.UTF8.GetString(b);
        }
    }
}
