using System;
using System.Collections.Generic;

namespace CodeRoam
{
    // Plain data the other files share. Lower-case fields are the JSON names on disk.

    public class Config
    {
        public string Owner, Repo, Branch, Login;
        public bool Configured;
        public List<PathMapping> Mappings = new List<PathMapping>();
        public int PollSeconds = 120;
    }

    public class PathMapping
    {
        public string from, to;
    }

    public class IndexEntry
    {
        public string sid, dir, cwd;
        public long len, mtime;
        public string sha;
        public List<string> cs = new List<string>();
    }

    public class VaultFile
    {
        public int v;
        public string salt;
        public int iters;
        public string verifier;
    }

    internal sealed class ChatInfo
    {
        public string Sid, Path, Dir;
        public long Size;
        public DateTime Modified;
        public string Cwd, Title;
        public bool Match;
    }

    internal sealed class ChatRow
    {
        public ChatInfo Chat;
        public string Folder;
        public bool Missing;
    }

    public class AppCreds
    {
        public string clientId, clientSecret, slug, owner;
    }

    public class ConnectResult
    {
        public AppCreds Creds;
        public TokenSet Token;
        public string Login;
    }

    public class SyncException : Exception
    {
        public bool NeedsSetup;
        public SyncException(string message) : base(message) { }
    }

    /// <summary>Another sync holds the lock; this round is skipped.</summary>
    public class SyncBusyException : Exception
    {
        public SyncBusyException() : base("Another sync is running.") { }
    }

    /// <summary>The branch moved under a commit; the next round tries again.</summary>
    public class RemoteChangedException : Exception
    {
        public RemoteChangedException(string message) : base(message) { }
    }

    internal static class AppInfo
    {
        public static string VersionLabel
        {
            get { return "Version " + typeof(AppInfo).Assembly.GetName().Version; }
        }
    }
}
