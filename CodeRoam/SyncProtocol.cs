/*
 * Plain data holders for synchronization: an index and a state record that each pair a sequence
 * number with per-key file entries, a tally of sync outcomes, a snapshot of a remote head, and an
 * exception that carries a numeric status.
 */
using System;
using System.Collections.Generic;

namespace CodeRoam
{
    public class GitHubException : Exception
    {
        public int Status;
        /// <summary>
        /// Stores the numeric status next to the message kept by the base exception.
        /// </summary>
        public GitHubException(int status, string message) : base(message) { Status = status; }
    }

    public class IndexFile
    {
        public long seq;
        public Dictionary<string, IndexEntry> files = new Dictionary<string, IndexEntry>();
    }

    public class LocalState
    {
        public long len;
        public long mtime;
        public string sha;
        public List<string> cs = new List<string>();
    }

    public class StateFile
    {
        public string lastHead;
        public long seq;
        public Dictionary<string, LocalState> files = new Dictionary<string, LocalState>();
    }

    public class SyncResult
    {
        /// <summary>
        /// Each counter starts at zero and Skipped starts false, so a new result reports no work
        /// done.
        /// </summary>
        public int Up, Down, DownNew, Merged, Conflicts, Failed, ChunksUp, ChunksDown;
        public bool Skipped;
        public List<string> Notes = new List<string>();
    }

    public class RemoteHead
    {
        public string CommitSha;
        public string TreeSha;
        public Dictionary<string, string> Files = new Dictionary<string, string>();
    }
}
