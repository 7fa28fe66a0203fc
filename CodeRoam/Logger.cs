/*
 * Appends timestamped, level-tagged lines to one file under a lock. Once the file passes 1 MiB it
 * is rotated to a single .old copy, and each line is optionally passed on to a callback.
 */
using System;
using System.IO;

namespace CodeRoam
{
    /// <summary>Tiny append-only log with size-based rotation (one .old backup).</summary>
    public sealed class Logger
    {
        readonly string path;
        readonly object lk = new object();

        public Logger(string path) { this.path = path; }

        public void Info(string m)  { Write("INFO", m); }
        public void Error(string m) { Write("ERROR", m); }

        /// <summary>Optional mirror of each line written here.</summary>
        public Action<string> Also;

        void Write(string level, string m)
        {
            lock (lk)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var fi = new FileInfo(path);
                    // Rotation is checked before the append, so the file can end slightly over 1
                    // MiB. Any earlier .old file is overwritten.
                    if (fi.Exists && fi.Length > 1024 * 1024)
                    {
                        File.Copy(path, path + ".old", true);
                        File.Delete(path);
                    }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + m + Environment.NewLine);
                }
                catch (Exception) { /* logging must never break sync */ }
            }
            // The mirror callback runs after the lock is released and outside the try block.
            if (Also != null) Also(level + " " + m);
        }
    }
}
