using System;
using System.Collections.Generic;

namespace CodeRoam
{
    internal enum ButtonKind { Primary, Secondary, Ghost, Danger }
    internal enum DialogKind { Info, Warn, Error, Question }

    public enum SyncState { NotConfigured, Idle, Syncing, Error, Paused }

    // The remote store's endpoint, abstracted.
    public interface IRemoteStore
    {
        string GetHeadSha();
        RemoteHead GetHead();
        void ReadBlobToFile(string blobSha, string destPath); // Saves one blob to destPath.
        // baseHead: the commit's expected parent (= the server head that was read). Returns the new commit's sha.
        string Commit(RemoteHead baseHead, IDictionary<string, string> files,
                      IList<string> deletes, string message);
    }

    public enum MergeOutcome { LocalContainsRemote, RemoteContainsLocal, Merged }
    public interface IProgressStore { Action<string> Progress { get; set; } }
}
