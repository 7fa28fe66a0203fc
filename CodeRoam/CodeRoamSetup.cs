using System;
using System.Collections.Generic;

namespace CodeRoam
{
    internal enum ButtonKind { Primary, Secondary, Ghost, Danger }
    internal enum DialogKind { Info, Warn, Error, Question }
}

namespace CodeRoam
{
    public enum SyncState { NotConfigured, Idle, Syncing, Error, Paused }

    // 원격 저장소 끝점 추상화.
    public interface IRemoteStore
    {
        string GetHeadSha();
        RemoteHead GetHead();
        void ReadBlobToFile(string blobSha, string destPath); // blob 하나를 destPath에 저장.
        // baseHead: 커밋의 기대부모(=읽은 서버 헤드). 반환: 새 커밋 sha.
        string Commit(RemoteHead baseHead, IDictionary<string, string> files,
                      IList<string> deletes, string message);
    }

    public enum MergeOutcome { LocalContainsRemote, RemoteContainsLocal, Merged }
    public interface IProgressStore { Action<string> Progress { get; set; } }
}
