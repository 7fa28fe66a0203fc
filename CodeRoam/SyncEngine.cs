/*
 * Runs one two-way sync of local chat .jsonl files against an encrypted remote store. Run takes a
 * named mutex. RunLocked then skips early when no local file changed and the remote head matches
 * the last one seen. Otherwise it checks the vault key, loads the encrypted index and calls
 * Process for each session id found locally or in the index. Process chooses among upload,
 * download, fast-forward in either direction, and merge. Uploads queue encrypted chunks, and
 * FlushCommit writes them in one commit together with the re-encrypted index. The fields state,
 * idx, head, res, runTmp and the pending lists hold per-run state that every method shares, so
 * those methods only work inside RunLocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CodeRoam
{
    /// <summary>Engine knobs, overridable before use (and by tests).</summary>
    public class SyncEngine
    {
        /// <summary>
        /// Relate and FirstDiff compare chunk hash lists position by position. That only works when
        /// both sides were chunked with this same size.
        /// </summary>
        public int  ChunkSize    = 32 << 20;   // 32 MB uploaded and decrypted at a time (never the whole file)
        /// <summary>
        /// Process skips a local file written less than this many seconds ago; a later run picks it
        /// up.
        /// </summary>
        public int  QuietSeconds = 15;     // ignore files still being written by Claude Code
        /// <summary>
        /// Once the queued encrypted bytes exceed this, UploadChunks flushes a commit in the middle
        /// of the run.
        /// </summary>
        public long BatchBytes   = 64L << 20;  // cap chunk bundling per commit
        /// <summary>
        /// Passed to JsonlMerge.Merge as its limit. When Merge throws InvalidOperationException,
        /// ResolveDiverged keeps the newer copy instead.
        /// </summary>
        public long MaxMergeBytes = 400L << 20; // whole-file merge ceiling
        /// <summary>
        /// DirFor applies this to a remote cwd before encoding it into a folder name. The default
        /// returns the cwd unchanged.
        /// </summary>
        public Func<string, string> MapCwd = s => s;   // local path for a remote cwd
        public string LockName = @"Local\CodeRoam.Sync";

        /// <summary>Optional short status line for the UI ("Checking the vault...").</summary>
        public Action<string> Progress;

        /// <summary>
        /// The delegate is read once into a local, so a change to Progress between the null check
        /// and the call cannot cause a null call.
        /// </summary>
        void Say(string m) { var p = Progress; if (p != null) p(m); }

        readonly AppPaths P;
        readonly IRemoteStore store;
        readonly byte[] key;
        readonly Logger log;

        /// <summary>
        /// Per-run fields. state is the local cache saved at the end, idx is the decrypted index,
        /// head is the remote snapshot that commits build on, and res is the tally returned to the
        /// caller. runTmp is a fresh folder for each run, and tmpCounter keeps temp names unique
        /// within it.
        /// </summary>
        StateFile state;
        IndexFile idx;
        RemoteHead head;
        SyncResult res;
        string runTmp;
        int tmpCounter;

        // Chunks accumulate here and flush together as one ref update (another one each time
        // BatchBytes is exceeded), so a large first sync costs a few commits, not one per chunk.
        Dictionary<string, string> pendingFiles;
        List<string> pendingDeletes;
        long pendingBytes;

        public SyncEngine(AppPaths paths, IRemoteStore store, byte[] key, Logger log)
        {
            P = paths; this.store = store; this.key = key; this.log = log;
        }

        /// <summary>Run one full sync cycle under a machine-wide mutex.</summary>
        public SyncResult Run()
        {
            // WaitOne(0) does not wait. If any other holder has the mutex, Run throws
            // SyncBusyException at once. An abandoned mutex, left by a holder that exited without
            // releasing it, counts as acquired.
            using (var mutex = new Mutex(false, LockName))
            {
                bool owned = false;
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new SyncBusyException();
                try { return RunLocked(); }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        SyncResult RunLocked()
        {
            res = new SyncResult();
            state = LoadState();

            // Cheap pre-check: nothing on disk differs from state AND remote head unchanged → no work.
            var local = Scan();
            // A local file is dirty if state has no record of it or if its length or last-write
            // ticks differ from the record. Files that vanished locally do not set this flag.
            bool localDirty = false;
            foreach (var p in local)
            {
                LocalState ls;
                if (state.files.TryGetValue(p.Key, out ls) && ls.len == p.Value.Length &&
                    ls.mtime == p.Value.LastWriteTimeUtc.Ticks) continue;
                localDirty = true; break;
            }

            // A null sha means the repository has no commits, which is a setup problem that sync
            // cannot repair.
            string headSha = store.GetHeadSha();
            if (headSha == null)
                throw new SyncException("The vault repository has no commits yet. Run setup again.") { NeedsSetup = true };
            // The skip needs both a clean disk and the exact head sha saved by the last run that
            // had no failures.
            if (!localDirty && headSha == state.lastHead)
            {
                res.Skipped = true;
                return res;
            }

            // A store that implements IProgressStore reports its own progress through the same Say
            // callback.
            var prog = store as IProgressStore;
            if (prog != null) prog.Progress = Say;
            Say("Checking the vault...");
            head = store.GetHead();
            // Each run gets its own GUID-named folder under TmpDir. The finally block below
            // deletes it whether the run returns or throws.
            runTmp = Path.Combine(P.TmpDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runTmp);
            pendingFiles = new Dictionary<string, string>();
            pendingDeletes = new List<string>();
            pendingBytes = 0;

            try
            {
                CheckVault();
                LoadIndex();

                // The set is case-insensitive, like Scan's dictionary, so a sid known both locally
                // and in the index is processed once. Index entries whose sid is invalid are
                // ignored.
                var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in local.Keys) union.Add(k);
                foreach (var e in idx.files.Values)
                    if (Names.ValidSid(e.sid)) union.Add(e.sid);

                int n = 0;
                foreach (string sid in union)
                {
                    n++;
                    // Errors for one chat are counted and logged, and the loop moves on.
                    // RemoteChangedException and CryptographicException abort the whole run
                    // instead. VerifyFile's integrity failure is also a CryptographicException, so
                    // it aborts the run too.
                    try { Process(sid, local); }
                    catch (RemoteChangedException) { throw; }
                    catch (CryptographicException) { throw; } // wrong key: abort loudly
                    catch (Exception ex)
                    {
                        res.Failed++;
                        res.Notes.Add(sid + ": " + ex.Message);
                        log.Error("Chat " + sid + ": " + ex.Message);
                    }
                    Say("Syncing chats (" + n + " of " + union.Count + ")");
                }

                // Commits whatever is still queued below BatchBytes, along with the updated index.
                FlushCommit();
                // The head is stored only when no chat failed, so the next run cannot take the
                // quick skip and tries the failed chats again.
                if (res.Failed == 0) state.lastHead = head.CommitSha;
                // seq only moves up. LoadIndex compares the remote index against it on later runs.
                state.seq = Math.Max(state.seq, idx.seq);
                SaveState();
                return res;
            }
            finally
            {
                try { Directory.Delete(runTmp, true); } catch (Exception) { }
            }
        }

        /// <summary>The vault must be one of ours, on this key, before anything is uploaded.</summary>
        void CheckVault()
        {
            string vaultEnc;
            if (!head.Files.TryGetValue("vault.json", out vaultEnc))
                throw new SyncException("The vault repository isn't set up (no vault.json). Run setup again.") { NeedsSetup = true };
            // vault.json is read as plain JSON with no decryption. Its verifier is compared with
            // one derived from the local key, and a mismatch stops the run before anything is
            // queued.
            string tmp = Tmp("vault");
            store.ReadBlobToFile(vaultEnc, tmp);
            var v = Json.Read<VaultFile>(File.ReadAllText(tmp));
            if (Vault.Verifier(key) != v.verifier)
                throw new SyncException("This PC's key doesn't match the vault. Run setup again and enter the passphrase.") { NeedsSetup = true };
        }

        void LoadIndex()
        {
            // A head without index.bin gives an empty index with seq 0. That passes the check
            // below only while state.seq is also 0.
            idx = new IndexFile();
            string enc;
            if (head.Files.TryGetValue("index.bin", out enc))
            {
                string tmpEnc = Tmp("index.enc"), tmp = Tmp("index.json");
                store.ReadBlobToFile(enc, tmpEnc);
                Vault.DecryptToFile(tmpEnc, tmp, key, "index");
                idx = Json.Read<IndexFile>(File.ReadAllText(tmp));
                if (idx.files == null) idx.files = new Dictionary<string, IndexEntry>();
            }
            // Example: state.seq is 12 from an earlier run and the remote index is at seq 9, so
            // this throws. No chunk has been queued or written yet at this point.
            if (idx.seq < state.seq)
                throw new SyncException("The vault is older than what this PC saw before (seq " + idx.seq +
                    " < " + state.seq + "). Someone may have restored or tampered with it. Nothing was changed.");
        }

        /// <summary>
        /// Compare remote against the PC: upload or download when only one side has the chat,
        /// move forward when one copy is a strict prefix of the other, otherwise merge.
        /// </summary>
        void Process(string sid, Dictionary<string, FileInfo> local)
        {
            // Remote entries and chunk paths are keyed by this name, which is derived from the key
            // and the sid, not by the sid itself.
            string name = Vault.Name(key, sid);
            IndexEntry e;
            idx.files.TryGetValue(name, out e);
            if (e != null && !ChunksPresent(name, e)) e = null;   // index entry points at data that's gone: treat as absent
            FileInfo li;
            local.TryGetValue(sid, out li);

            if (li != null)
            {
                // Scan read this FileInfo at the start of the run. Refresh picks up growth or
                // writes that happened since.
                li.Refresh();
                // An empty local file is left alone in both directions, even when the index has
                // the chat.
                if (li.Length == 0) return;
                if ((DateTime.UtcNow - li.LastWriteTimeUtc).TotalSeconds < QuietSeconds) return; // still being written right now
            }

            if (li != null && e == null) { UploadNew(sid, name, li); return; }
            if (e != null && li == null) { DownloadNew(sid, name, e); return; }
            // Only reached when neither side has the chat, for example an index entry dropped by
            // ChunksPresent with no local file.
            if (li == null) return;

            long ll = li.Length;
            string lsha; List<string> lcs;
            LocalState cached;
            // The cached hashes are reused only when both length and last-write ticks match the
            // record. Otherwise the file is hashed again in ChunkSize pieces.
            if (state.files.TryGetValue(sid, out cached) && cached.len == ll && cached.mtime == li.LastWriteTimeUtc.Ticks)
            {
                lsha = cached.sha; lcs = cached.cs;     // unchanged since we hashed it → free
            }
            else
            {
                Vault.HashFile(li.FullName, ChunkSize, ll, out lsha, out lcs);
            }

            // Equal whole-file hashes mean there is nothing to transfer; only the local state
            // record is refreshed.
            if (string.Equals(lsha, e.sha, StringComparison.OrdinalIgnoreCase))
            {
                SetState(sid, li, ll, lsha, lcs);
                return;
            }

            // A result of 1 pulls the remote tail, 2 pushes local chunks from the first differing
            // one, and 0 falls through to a merge.
            int rel = Relate(li.FullName, ll, lcs, name, e);
            if (rel == 1) { ApplyRemoteAhead(sid, name, li, ll, lcs, e); return; }
            // Example: lcs [a,b,c] against e.cs [a,b] gives FirstDiff 2, so only chunk 2 is
            // encrypted and queued.
            if (rel == 2) { UploadChunks(sid, name, li, ll, lsha, lcs, e, FirstDiff(lcs, e.cs)); return; }
            // Neither copy is a prefix of the other (this includes same-length copies that differ).
            ResolveDiverged(sid, name, li, ll, lsha, lcs, e);
        }

        /// <summary>
        /// True history order: is either side a strict prefix of the other, and are their bytes the same
        /// over the overlap? Chunk hashes identify identical chunks. A byte check avoids trusting a crash-time
        /// file size or mtime as proof of history.
        /// </summary>
        /// <returns>0 overlapped / different; 1 remote has local as a prefix (pull forward); 2 local has remote as a prefix (push forward).</returns>
        int Relate(string localPath, long ll, List<string> lcs, string name, IndexEntry e)
        {
            long CS = ChunkSize, rl = e.len;
            // Only full chunks are compared by hash. A shorter side's partial last chunk hashes
            // differently from the longer side's chunk at the same index even when its bytes are a
            // prefix of it.
            long fullL = ll / CS, fullR = rl / CS;
            long m = Math.Min(fullL, fullR);
            int i;
            for (i = 0; i < m; i++) if (!string.Equals(lcs[i], e.cs[i], StringComparison.OrdinalIgnoreCase)) return 0;
            if (ll == rl) return 0;                 // equal lengths but different hashes → overlapped
            // Example with ChunkSize 32 MB: ll 70 MB, rl 40 MB gives m 1 and rem 8 MB. The
            // decrypted remote chunk 1 is fetched and its first 8 MB are compared with local bytes
            // 32 to 40 MB. If they match, the result is 2. With ll 64 MB and rl 96 MB, rem is 0,
            // nothing is fetched, and the result is 1.
            long cmp = Math.Min(ll, rl), rem = cmp - m * CS;
            if (rem > 0)
            {
                string rc = FetchChunk(name, (int)m);
                if (!Vault.RangeEqual(localPath, m * CS, rc, 0, rem)) return 0;
            }
            // Equal lengths already returned above, so this branch means the local file is
            // strictly longer.
            if (ll >= rl) return 2;
            return 1;
        }

        static int FirstDiff(List<string> a, List<string> b)
        {
            // Returns the number of leading equal hashes, which is the first chunk index to
            // upload. Identical lists return their shared length.
            int m = Math.Min(a.Count, b.Count), i = 0;
            while (i < m && string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) i++;
            return i;
        }

        // ----------------------------------------------------------------- upload

        void UploadNew(string sid, string name, FileInfo li)
        {
            // The whole file is hashed and every chunk from 0 is uploaded. With no old entry,
            // nothing is queued for deletion.
            long ll = li.Length;
            string sha; List<string> cs;
            Vault.HashFile(li.FullName, ChunkSize, ll, out sha, out cs);
            UploadChunks(sid, name, li, ll, sha, cs, null, 0);
        }

        /// <summary>
        /// Encrypt chunks [start..] and recommit.
        /// </summary>
        void UploadChunks(string sid, string name, FileInfo li, long ll, string sha, List<string> cs, IndexEntry old, int start)
        {
            // Each chunk is encrypted straight from its byte range of the local file into a temp
            // file, with ChunkContext(name, i) as context. Only one chunk's range is read per
            // step.
            for (int i = start; i < cs.Count; i++)
            {
                string rp = ChunkPath(name, i);
                string enc = Tmp(name + "." + i + ".enc");
                // The last chunk is shorter. With ll 70 MB and ChunkSize 32 MB, chunk 2 starts at
                // 64 MB and holds 6 MB.
                long off = (long)i * ChunkSize, cnt = Math.Min(ChunkSize, ll - off);
                Vault.EncryptRange(li.FullName, off, cnt, enc, key, Vault.ChunkContext(name, i));
                // The dictionary is keyed by remote path, so queuing the same chunk twice in one
                // batch keeps only the later temp file.
                pendingFiles[rp] = enc;
                pendingBytes += new FileInfo(enc).Length;
                res.ChunksUp++;
            }
            // chunks the index no longer references get removed in the same commit
            if (old != null)
                for (int i = cs.Count; i < old.cs.Count; i++) pendingDeletes.Add(ChunkPath(name, i));

            // The cwd is read from the local file on every upload and stored in the index. DirFor
            // uses it on other PCs to choose the target folder.
            string cwd = ExtractCwd(li.FullName);
            idx.files[name] = new IndexEntry {
                sid = sid, dir = li.Directory.Name, cwd = cwd, len = ll,
                mtime = li.LastWriteTimeUtc.Ticks, sha = sha, cs = cs
            };
            // State records the length and mtime read now, so the next pre-check sees this file as
            // clean.
            SetState(sid, li, ll, sha, cs);
            res.Up++;
            log.Info("Uploaded " + sid + " (" + (cs.Count - start) + " chunk(s) of " + cs.Count + ")");

            // Flushing here bounds how much encrypted data waits in temp per commit. The flushed
            // index includes every entry changed so far in the run.
            if (pendingBytes > BatchBytes) FlushCommit();
        }

        /// <summary>Write the index and advance the remote ref.</summary>
        void FlushCommit()
        {
            // Returns early when nothing is queued, so seq is only bumped when a commit actually
            // happens.
            if (pendingFiles.Count == 0 && pendingDeletes.Count == 0) return;
            Say("Uploading...");
            // seq is raised before encryption, so the committed index carries the new value.
            idx.seq++;
            string json = Tmp("index.out.json"), enc = Tmp("index.out.enc");
            File.WriteAllText(json, Json.Write(idx));
            Vault.EncryptFile(json, enc, key, "index");
            pendingFiles["index.bin"] = enc;
            // The commit is built on the head snapshot this run holds. Temp files are removed only
            // after Commit returns; if it throws, RunLocked's finally removes them with runTmp.
            store.Commit(head, pendingFiles, pendingDeletes, "sync");
            foreach (var f in pendingFiles.Values) { try { File.Delete(f); } catch (Exception) { } }
            pendingFiles.Clear(); pendingDeletes.Clear(); pendingBytes = 0;
            head = store.GetHead();   // the ref we now sit on, for any further commits
        }

        // ---------------------------------------------------------------- download

        void DownloadNew(string sid, string name, IndexEntry e)
        {
            // The folder comes from the entry's cwd, else its dir, else unsorted. The file name is
            // the sid plus .jsonl.
            string dest = Path.Combine(DirFor(e), sid + ".jsonl");
            string tmp = DownloadFullTemp(name, e);
            // Install sets the remote mtime, and SetState then reads that mtime back from disk, so
            // the next pre-check treats the file as unchanged.
            Install(tmp, dest, e.mtime);
            FileInfo fi = new FileInfo(dest);
            SetState(sid, fi, e.len, e.sha, new List<string>(e.cs));
            res.Down++; res.DownNew++;
            log.Info("Downloaded " + sid);
        }

        void ApplyRemoteAhead(string sid, string name, FileInfo li, long ll, List<string> lcs, IndexEntry e)
        {
            // Keep the in-order prefix; append the remote tail.
            long CS = ChunkSize;
            // Relate has already matched the full chunks before m, and the local file's bytes are
            // a prefix of the remote. Example: ll 40 MB, e.len 100 MB, ChunkSize 32 MB gives m 1.
            // The first 32 MB are copied locally, and remote chunks 1 to 3 are appended, with
            // chunk 1 reused from the copy Relate already decrypted.
            long m = Math.Min(ll / CS, e.len / CS);
            string tmp = Tmp(sid + ".new");
            using (var sink = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                CopyRange(li.FullName, 0, m * CS, sink);
                for (int i = (int)m; i < e.cs.Count; i++) AppendChunk(name, i, sink);
            }
            // The assembled file must match the index length and sha before it replaces the local
            // copy. A mismatch throws and leaves the local file untouched.
            VerifyFile(tmp, e);
            Install(tmp, li.FullName, e.mtime);
            SetState(sid, new FileInfo(li.FullName), e.len, e.sha, new List<string>(e.cs));
            res.Down++;
            log.Info("Updated " + sid + " from the vault");
        }

        /// <summary>Fetch chunks in index order, verify, and hand back a temp file.</summary>
        string DownloadFullTemp(string name, IndexEntry e)
        {
            string tmp = Tmp(name + ".full");
            using (var sink = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                for (int i = 0; i < e.cs.Count; i++) AppendChunk(name, i, sink);
            VerifyFile(tmp, e);
            return tmp;
        }

        void AppendChunk(string name, int i, Stream dest)
        {
            string plain = FetchChunk(name, i);
            CopyRange(plain, 0, new FileInfo(plain).Length, dest);
            // The plain chunk is deleted once copied, so a later FetchChunk for the same index
            // downloads and decrypts it again.
            try { File.Delete(plain); } catch (Exception) { }
        }

        /// <summary>
        /// Download + decrypt one remote chunk into runTmp, reusing it if it is already there.
        /// </summary>
        string FetchChunk(string name, int i)
        {
            string plain = Path.Combine(runTmp, name + "." + i + ".plain");
            // A decrypted chunk already in runTmp is reused, which covers Relate decrypting chunk
            // m before ApplyRemoteAhead appends it.
            if (File.Exists(plain)) return plain;
            string enc = Tmp(name + "." + i + ".dl");
            store.ReadBlobToFile(head.Files[ChunkPath(name, i)], enc);
            Vault.DecryptToFile(enc, plain, key, Vault.ChunkContext(name, i));
            try { File.Delete(enc); } catch (Exception) { }
            res.ChunksDown++;
            return plain;
        }

        void VerifyFile(string path, IndexEntry e)
        {
            // The length is compared before the file is hashed. A failure throws
            // CryptographicException, which RunLocked turns into an abort of the whole run, not
            // one failed chat.
            if (new FileInfo(path).Length != e.len || !string.Equals(Vault.Sha256File(path), e.sha, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("Downloaded chat failed its integrity check; not applied.");
        }

        // ------------------------------------------------------------- divergence

        void ResolveDiverged(string sid, string name, FileInfo li, long ll, string lsha, List<string> lcs, IndexEntry e)
        {
            // The full remote copy is downloaded and verified before JsonlMerge sees it together
            // with the local file.
            string remotePlain = DownloadFullTemp(name, e);
            string merged = Tmp(sid + ".merged");
            MergeOutcome outcome;
            try
            {
                outcome = JsonlMerge.Merge(li.FullName, remotePlain, merged, MaxMergeBytes);
            }
            catch (InvalidOperationException)
            {
                // Can't merge: keep the newer copy and back up the other one.
                res.Conflicts++;
                // Local last-write ticks are compared with the index mtime, and a tie keeps the
                // local copy.
                if (li.LastWriteTimeUtc.Ticks >= e.mtime)
                {
                    Backup(remotePlain, sid, "remote");
                    // The old entry is passed in, so any remote chunks beyond the local chunk
                    // count are deleted in the same commit.
                    UploadChunks(sid, name, li, ll, lsha, lcs, e, FirstDiff(lcs, e.cs));
                }
                else
                {
                    Backup(li.FullName, sid, "local");
                    Install(remotePlain, li.FullName, e.mtime);
                    SetState(sid, new FileInfo(li.FullName), e.len, e.sha, new List<string>(e.cs));
                    res.Down++;
                }
                res.Notes.Add(sid + ": copies were too different to merge; kept the newer one and saved the other in the conflicts folder.");
                return;
            }

            // Both containment outcomes reuse an existing copy and make no backups.
            if (outcome == MergeOutcome.LocalContainsRemote)
            {
                UploadChunks(sid, name, li, ll, lsha, lcs, e, FirstDiff(lcs, e.cs));
                return;
            }
            if (outcome == MergeOutcome.RemoteContainsLocal)
            {
                Install(remotePlain, li.FullName, e.mtime);
                SetState(sid, new FileInfo(li.FullName), e.len, e.sha, new List<string>(e.cs));
                res.Down++;
                return;
            }

            // A real merge: back up both originals, then install and upload the merged file.
            Backup(li.FullName, sid, "local");
            Backup(remotePlain, sid, "remote");
            // The merged file gets the current time as its mtime and is rehashed, since its bytes
            // match neither side's chunk list.
            Install(merged, li.FullName, DateTime.UtcNow.Ticks);
            FileInfo mfi = new FileInfo(li.FullName);
            string mSha; List<string> mCs;
            Vault.HashFile(mfi.FullName, ChunkSize, mfi.Length, out mSha, out mCs);
            UploadChunks(sid, name, mfi, mfi.Length, mSha, mCs, e, FirstDiff(mCs, e.cs));
            res.Merged++;
            res.Notes.Add(sid + ": changed on two PCs; merged both versions into one chat.");
            log.Info("Merged " + sid);
        }

        void Backup(string path, string sid, string label)
        {
            // Backups go into a folder named by local time to the second. Two backups of the same
            // sid and label within one second overwrite each other.
            string dir = Path.Combine(P.ConflictsDir, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(dir);
            File.Copy(path, Path.Combine(dir, sid + "." + label + ".jsonl"), true);
        }

        // -------------------------------------------------------------- helpers

        string ChunkPath(string name, int i) { return "data/" + name + "." + i + ".bin"; }

        bool ChunksPresent(string name, IndexEntry e)
        {
            // A missing or empty chunk list counts as absent, so Process treats the entry as if
            // the index lacked it.
            if (e.cs == null || e.cs.Count == 0) return false;
            for (int i = 0; i < e.cs.Count; i++)
                if (!head.Files.ContainsKey(ChunkPath(name, i))) return false;
            return true;
        }

        /// <summary>
        /// The counter prefix keeps names unique within runTmp even for repeated labels. Characters
        /// other than letters, digits, dot, underscore and hyphen become underscores.
        /// </summary>
        string Tmp(string label) { return Path.Combine(runTmp, (tmpCounter++) + "-" + Regex.Replace(label, "[^A-Za-z0-9._-]", "_")); }

        static void CopyRange(string path, long offset, long count, Stream dest)
        {
            // ReadWrite and Delete sharing lets a file that its writer still holds open be read.
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                src.Seek(offset, SeekOrigin.Begin);
                byte[] buf = new byte[81920];
                long left = count;
                while (left > 0)
                {
                    int got = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    // A source shorter than offset plus count throws instead of writing fewer
                    // bytes.
                    if (got <= 0) throw new IOException("Unexpected end of file: " + path);
                    dest.Write(buf, 0, got);
                    left -= got;
                }
            }
        }

        /// <summary>Move a verified temp file into place, with its timestamp preserved for equality checks.</summary>
        static void Install(string tmp, string dest, long mtimeTicks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // File.Move does not overwrite, so an existing destination is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
            // Restoring the index mtime lets the pre-check's length-and-ticks comparison match
            // after the write.
            File.SetLastWriteTimeUtc(dest, new DateTime(mtimeTicks, DateTimeKind.Utc));
        }

        string DirFor(IndexEntry e)
        {
            string d;
            // Example: cwd C:\src\app passes through MapCwd and encodes to C--src-app. The result
            // is checked again below, because a long cwd can exceed SafeDir's 200-character limit
            // and an empty one fails it.
            if (!string.IsNullOrEmpty(e.cwd)) d = Names.EncodeProjectDir(MapCwd(e.cwd));
            else if (Names.SafeDir(e.dir)) d = e.dir;
            else d = "unsorted";
            if (!Names.SafeDir(d)) d = "unsorted";
            return Path.Combine(P.ProjectsDir, d);
        }

        void SetState(string sid, FileInfo fi, long len, string sha, List<string> cs)
        {
            // Refresh makes the recorded mtime the one on disk now, after Install or
            // SetLastWriteTimeUtc.
            fi.Refresh();
            state.files[sid] = new LocalState { len = len, mtime = fi.LastWriteTimeUtc.Ticks, sha = sha, cs = cs };
        }

        // ------------------------------------------------------- local scanning

        /// <summary>Read-only fetch of the remote index (for showing conversation names).</summary>
        public static IndexFile PeekIndex(IRemoteStore store, byte[] key, string tmpDir)
        {
            // Works outside Run's mutex and per-run fields. It uses its own GUID temp names in
            // tmpDir, deletes them in finally, and returns an empty index when the head has no
            // index.bin.
            RemoteHead h = store.GetHead();
            string enc;
            if (!h.Files.TryGetValue("index.bin", out enc)) return new IndexFile();
            Directory.CreateDirectory(tmpDir);
            string encP = Path.Combine(tmpDir, "peek-" + Guid.NewGuid().ToString("N") + ".enc"), json = encP + ".json";
            try
            {
                store.ReadBlobToFile(enc, encP);
                Vault.DecryptToFile(encP, json, key, "index");
                IndexFile x = Json.Read<IndexFile>(File.ReadAllText(json));
                if (x.files == null) x.files = new Dictionary<string, IndexEntry>();
                return x;
            }
            finally { try { File.Delete(encP); } catch (Exception) { } try { File.Delete(json); } catch (Exception) { } }
        }

        /// <summary>sid → newest local .jsonl across all project folders.</summary>
        public Dictionary<string, FileInfo> Scan()
        {
            var map = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(P.ProjectsDir)) return map;
            // Only files directly inside each project folder are read, and a folder that cannot be
            // listed is skipped. When a sid appears in several folders, the most recently written
            // file wins.
            foreach (var d in new DirectoryInfo(P.ProjectsDir).GetDirectories())
            {
                FileInfo[] fs;
                try { fs = d.GetFiles("*.jsonl", SearchOption.TopDirectoryOnly); }
                catch (Exception) { continue; }
                foreach (var f in fs)
                {
                    string sid = Path.GetFileNameWithoutExtension(f.Name);
                    if (!Names.ValidSid(sid)) continue;
                    FileInfo cur;
                    if (!map.TryGetValue(sid, out cur) || f.LastWriteTimeUtc > cur.LastWriteTimeUtc) map[sid] = f;
                }
            }
            return map;
        }

        /// <summary>
        /// Captures the quoted value after a "cwd" key anywhere on a line, backslash escapes
        /// included. ExtractCwd wraps the capture in quotes again and deserializes it to undo the
        /// escapes.
        /// </summary>
        static readonly Regex CwdRx = new Regex(@"""cwd""\s*:\s*""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled);

        /// <summary>First cwd recorded in the chat's opening 400 lines, or null.</summary>
        public static string ExtractCwd(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs, Encoding.UTF8))
                {
                    for (int ln = 0; ln < 400; ln++)
                    {
                        string line = r.ReadLine();
                        if (line == null) break;
                        var m = CwdRx.Match(line);
                        if (m.Success) return Json.Read<string>("\"" + m.Groups[1].Value + "\"");
                    }
                }
            }
            catch (Exception) { }
            // Any read or parse error also ends here, and DirFor treats null like a missing cwd.
            return null;
        }

        StateFile LoadState()
        {
            // A fresh StateFile has lastHead unset and seq 0. The next run therefore cannot skip,
            // rehashes every local file, and accepts any index seq.
            try { if (File.Exists(P.StateFile)) { var s = Json.Read<StateFile>(File.ReadAllText(P.StateFile)); if (s != null && s.files != null) return s; } }
            catch (Exception) { }
            return new StateFile();   // corrupt/missing state → rebuild from remote
        }

        void SaveState()
        {
            Directory.CreateDirectory(P.DataDir);
            // Written only at the end of RunLocked, after the final commit. A run that throws
            // before this point keeps the previous state file.
            File.WriteAllText(P.StateFile, Json.Write(state));
        }
    }
}
