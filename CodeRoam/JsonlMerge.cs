using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CodeRoam
{
    /// <summary>
    /// Joins two copies of one chat that both changed. A chat is one JSON object a line; a line is
    /// known by its "uuid" value, else by its whole text. Blank lines are dropped.
    /// </summary>
    public static class JsonlMerge
    {
        /// <summary>
        /// LocalContainsRemote / RemoteContainsLocal when one copy holds every line of the other;
        /// otherwise mergedPath gets each line once, the local ones in order, then the remote-only ones.
        /// Throws InvalidOperationException when a copy is over maxBytes or the two share no line.
        /// </summary>
        public static MergeOutcome Merge(string localPath, string remotePath, string mergedPath, long maxBytes)
        {
            if (new FileInfo(localPath).Length > maxBytes || new FileInfo(remotePath).Length > maxBytes)
                throw new InvalidOperationException("The chat is too large to merge.");
            var local = Ids(localPath);
            var remote = Ids(remotePath);
            if (!local.Overlaps(remote)) throw new InvalidOperationException("The two copies have no line in common.");
            if (local.IsSupersetOf(remote)) return MergeOutcome.LocalContainsRemote;
            if (remote.IsSupersetOf(local)) return MergeOutcome.RemoteContainsLocal;

            var seen = new HashSet<string>();
            using (var w = new StreamWriter(mergedPath, false, new UTF8Encoding(false)))
            {
                foreach (string line in Lines(localPath)) if (seen.Add(Id(line))) w.Write(line + "\n");
                foreach (string line in Lines(remotePath)) if (seen.Add(Id(line))) w.Write(line + "\n");
            }
            return MergeOutcome.Merged;
        }

        static HashSet<string> Ids(string path)
        {
            var s = new HashSet<string>();
            foreach (string line in Lines(path)) s.Add(Id(line));
            return s;
        }

        static IEnumerable<string> Lines(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs, Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                    if (line.Trim().Length > 0) yield return line;
            }
        }

        static string Id(string line)
        {
            try
            {
                string u = Json.Str(Json.Parse(line) as Dictionary<string, object>, "uuid");
                if (u.Length > 0) return u;
            }
            catch (Exception) { }   // a torn or non-JSON line is known by its text
            return line;
        }
    }
}
