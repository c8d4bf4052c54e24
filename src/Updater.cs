using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace VL
{
    // Downloads a game from an update server into GameDir.
    //
    // The server names its latest version and serves, per version, a manifest and its
    // signature. Files are made of chunks that are fetched by their hash.
    //
    // Each file is built beside its own path, reusing chunks that files already on the
    // disk hold, and then replaces the old file.
    //
    // Trust comes from the signed manifest file.

    public class Updater
    {
        public string[] Servers = new string[0];
        public string PublicKey = "";
        public string GameDir;
        public LogFile Log;

        // Keeps the server's address and the text of its errors out of the log.
        public bool HideServer;

        /// <summary>
        /// Read by other threads while the update runs. The counters below are changed with
        /// Interlocked from worker threads.
        /// </summary>
        public volatile string Status = "";
        public volatile bool NothingPublished;
        public long Total;            // bytes of the files to bring up to date
        public long Done;             // ... of which are on the disk now
        public long Downloaded;       // ... of which came from the network
        public long ToDownload;       // ... of which are still wanted
        public long WireBytes;        // bytes received over the network
        public volatile bool Cancel;
        public Manifest Latest;       // The newest version on the server
        public Manifest Installed;    // What is on disk (the last installed version)

        private string Base = "";     // The update server we reached

        private string Meta { get { return Path.Combine(GameDir, ".launcher"); } }
        /// <summary>
        /// Manifest paths use '/'.
        /// </summary>
        private string Full(string rel) { return Path.Combine(GameDir, rel.Replace('/', '\\')); }

        // For every file the launcher wrote: its size, its write time when we checked it,
        // and its hash.

        private class Rec { public long Size; public long Time; public string Hash; }
        /// <summary>
        /// Paths compare case-insensitively, as on Windows.
        /// </summary>
        private readonly Dictionary<string, Rec> State = new Dictionary<string, Rec>(StringComparer.OrdinalIgnoreCase);

        private class Src { public string File; public long Offset; }

        // Where a chunk can be found in a file already on the disk.
        private readonly Dictionary<string, Src> Index = new Dictionary<string, Src>();

        // Bytes the files still to install would have to download.
        private readonly Dictionary<string, long> FileDownload = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public void LoadLocal()
        {
            Installed = null;
            State.Clear();
            try
            {
                string m = Path.Combine(Meta, "manifest.txt");
                if (File.Exists(m)) Installed = Manifest.Parse(File.ReadAllText(m));
            }
            catch { Installed = null; }
            try
            {
                string s = Path.Combine(Meta, "state.txt");
                if (File.Exists(s))
                {
                    string[] p;
                    foreach (string l in File.ReadAllLines(s))
                    {
                        p = l.Split('\t');
                        // Lines with the wrong field count or a rejected path are skipped. A
                        // number that fails to parse drops the whole state.
                        if (p.Length == 4 && Helpers.SafeRel(p[0]))
                            State[p[0]] = new Rec { Size = long.Parse(p[1]), Time = long.Parse(p[2]), Hash = p[3] };
                    }
                }
            }
            catch { State.Clear(); }
        }

        private void SaveState()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Rec> kv in State)
                sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t').Append(kv.Value.Time)
                  .Append('\t').Append(kv.Value.Hash).Append('\n');
            Directory.CreateDirectory(Meta);
            string p = Path.Combine(Meta, "state.txt");
            // Writing to a side file and then swapping means a half-written state.txt is never
            // read. Stopping between delete and move leaves no state, and every file is then
            // hashed again.
            File.WriteAllText(p + ".tmp", sb.ToString());
            if (File.Exists(p)) File.Delete(p);
            File.Move(p + ".tmp", p);
        }

        // Forget what is on the disk, so that every file is checked again.
        public void ForgetState()
        {
            State.Clear();
            try { SaveState(); } catch { }
        }

        private bool Matches(string rel, Rec r)
        {
            try
            {
                FileInfo fi = new FileInfo(Full(rel));
                // Any change of size or write time makes the file count as unchecked.
                return fi.Exists && fi.Length == r.Size && fi.LastWriteTimeUtc.Ticks == r.Time;
            }
            catch { return false; }
        }

        private bool IsOk(FileEntry f)
        {
            Rec r;
            // Intact means the record's hash is the manifest's and the file still matches the
            // record.
            return State.TryGetValue(f.Path, out r) && r.Hash == f.Hash && Matches(f.Path, r);
        }

        public bool CanPlay()
        {
            if (Installed == null || Installed.Exe.Length == 0) return false;
            foreach (FileEntry f in Installed.Files) if (!IsOk(f)) return false;
            return File.Exists(Full(Installed.Exe));
        }

        public string ExePath
        {
            get { return Installed == null ? "" : Full(Installed.Exe); }
        }

        // Takes the newest signed version from the first update server that has one.
        // Returns null on success, otherwise the reason for the user.
        public string Check()
        {
            Latest = null;
            NothingPublished = false;
            string reason = "No update server is set in launcher.cfg.";
            foreach (string raw in Servers)
            {
                string s = raw.Trim().TrimEnd('/');
                if (s.Length == 0) continue;
                byte[] mb;
                int code = Net.Send("GET", s + "/latest", null, null, null, out mb, 8000);
                // A 404 still lets later servers be tried.
                if (code == 404) { NothingPublished = true; reason = "No version of the game has been published yet."; continue; }
                if (code != 200) { reason = "Couldn't reach the update server."; Log.Line("No answer from " + (HideServer ? "the update server" : s) + ": " + code + (HideServer ? "" : " " + Net.Text(mb))); continue; }
                string v = Net.Text(mb).Trim();
                // The version goes into later URLs, so it must pass IsVersion first.
                if (!Helpers.IsVersion(v)) { reason = "The update server gave a bad answer."; continue; }
                byte[] body, sig;
                if (Net.Send("GET", s + "/manifest/" + v, null, null, null, out body, 60000) != 200 ||
                    Net.Send("GET", s + "/sig/" + v, null, null, null, out sig, 60000) != 200) { reason = "Couldn't download the list of files from the update server."; continue; }
                // The signature is checked over the raw bytes before anything is parsed.
                if (!Sign.Check(body, sig, PublicKey))
                {
                    reason = "The update on the server is not signed by the game's developer, so it was not installed.";
                    Log.Line("SIGNATURE CHECK FAILED for version " + v + (HideServer ? "" : " from " + s));
                    continue;
                }
                try
                {
                    Manifest m = Manifest.Parse(Encoding.UTF8.GetString(body));
                    // The manifest must name the version that /latest gave, so a signed manifest
                    // of another version is not taken in its place. Its exe must also be among its
                    // files.
                    if (m.Version != v || m.Exe.Length == 0 || m.Find(m.Exe) == null) throw new Exception("incomplete manifest");
                    Latest = m; Base = s; NothingPublished = false;
                    return null;
                }
                catch (Exception e) { reason = "The update server gave a bad list of files (" + e.Message + ")."; }
            }
            return reason;
        }

        public bool NeedsUpdate()
        {
            if (Latest == null) return false;
            if (Installed == null || Installed.Version != Latest.Version) return true;
            foreach (FileEntry f in Latest.Files) if (!IsOk(f)) return true;
            return false;
        }

        // What can be found for this hash in files already on the disk
        private byte[] ReadLocal(string hash, int size)
        {
            Src s;
            if (!Index.TryGetValue(hash, out s)) return null;
            try
            {
                // Share write and delete: the file being built may still be open
                // for writing, and that must not throw off this.
                using (FileStream fs = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // A file shorter than the recorded place no longer holds the chunk.
                    if (fs.Length < s.Offset + size) { Index.Remove(hash); return null; }
                    fs.Seek(s.Offset, SeekOrigin.Begin);
                    byte[] data = new byte[size];
                    int got = 0, n;
                    while (got < size)
                    {
                        n = fs.Read(data, got, size - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    // The rehash catches files changed since they were indexed.
                    if (got == size && Helpers.Sha(data) == hash) return data;
                }
            }
            catch { }
            Index.Remove(hash);   // The chunk is no longer there; do not try it again.
            return null;
        }

        // Fetches one chunk from the update server, retrying with a growing pause
        // until it arrives intact.
        private byte[] Download(string hash, int size)
        {
            string last = "";
            for (int n = 0; n < 6 && !Cancel; n++)
            {
                byte[] body;
                string enc;
                int code = Net.Send("GET", Base + "/chunk/" + hash, null, null, null, out body, out enc, new[] { "X-Accept-Enc: deflate" }, 60000);
                // Measured before inflating, so WireBytes counts the bytes as sent.
                int wire = body.Length;
                if (code == 200 && enc == "deflate")
                {
                    // A bad stream becomes empty and fails the size check, so it is retried.
                    try { body = Helpers.Unpack(body, size); }
                    catch { body = new byte[0]; }
                }
                if (code == 200 && body.Length == size && Helpers.Sha(body) == hash)
                {
                    Interlocked.Add(ref Downloaded, size);
                    Interlocked.Add(ref WireBytes, wire);
                    return body;
                }
                last = code == 200 ? "damaged download" : code == 0 ? Net.Text(body) : ("server answered " + code);
                // Pauses of 600, 1200, 2400, 4800, then 8000 ms, over at most six attempts.
                Thread.Sleep(Math.Min(8000, 600 * (1 << n)));
            }
            if (Cancel) throw new Exception("Cancelled");
            throw new Exception("The download keeps failing (" + last + "). Check your connection and try again.");
        }

        // Every chunk of f that lies wholly within the first upTo bytes of "file".
        private void AddLayout(FileEntry f, string file, long upTo)
        {
            long off = 0;
            foreach (ChunkRef r in f.Chunks)
            {
                // Offsets add up in order, so once one chunk ends past upTo, none after it fits.
                // With chunks of 4, 4, 4 and upTo 10, only the ones at 0 and 4 are indexed.
                if (off + r.Size > upTo) break;
                // The first known place for a hash is kept.
                if (!Index.ContainsKey(r.Hash)) Index[r.Hash] = new Src { File = file, Offset = off };
                off += r.Size;
            }
        }

        public void Update()
        {
            if (Latest == null) throw new Exception("Not connected");
            Directory.CreateDirectory(Meta);
            Status = "Checking files";
            List<FileEntry> todo = new List<FileEntry>();
            foreach (FileEntry f in Latest.Files) if (!IsOk(f)) todo.Add(f);

            // Chunks held by files that are known to be intact can be copied
            // instead of downloaded.
            Index.Clear();
            foreach (KeyValuePair<string, Rec> kv in State)
            {
                // A file changed since it was recorded is not used as a source.
                if (!Matches(kv.Key, kv.Value)) continue;
                FileEntry o = Latest.Find(kv.Key);
                // The record's hash picks which manifest describes the file's layout. A hash that
                // neither Latest nor Installed knows leaves the file unindexed.
                if (o == null || o.Hash != kv.Value.Hash) o = Installed == null ? null : Installed.Find(kv.Key);
                if (o != null && o.Hash == kv.Value.Hash) AddLayout(o, Full(kv.Key), kv.Value.Size);
            }

            FileDownload.Clear();
            long total = 0, biggest = 0;
            long wanted = 0; HashSet<string> got = new HashSet<string>();
            foreach (FileEntry f in todo)
            {
                total += f.Size;
                biggest = Math.Max(biggest, f.Size);
                long here = 0;
                foreach (ChunkRef r in f.Chunks)
                    if (!Index.ContainsKey(r.Hash) && got.Add(r.Hash)) { wanted += r.Size; here += r.Size; }
                FileDownload[f.Path] = here;
            }
            Total = total;
            Done = 0; Downloaded = 0; ToDownload = wanted;

            // Refuse to start without room for the biggest file plus a margin.
            if (todo.Count > 0)
            {
                try
                {
                    DriveInfo d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(GameDir)));
                    // Each file is built beside the old one, so both exist at once. A biggest file
                    // of 1 GiB needs 1.25 GiB free.
                    long need = biggest + 256L * 1024 * 1024;
                    if (d.AvailableFreeSpace < need)
                        throw new Exception("Not enough free disk space: " + Helpers.Size(need) + " is needed on drive " + d.Name + " for this update.");
                }
                catch (ArgumentException) { }
                Log.Line("Updating to " + Latest.Version + ": " + todo.Count + " files to bring up to date (" + Helpers.Size(total) + "), about " + Helpers.Size(wanted) + " to download");
            }

            foreach (FileEntry f in todo)
            {
                // Each finished file saves its state, so a cancelled update keeps the files
                // already done.
                if (Cancel) throw new Exception("Cancelled");
                BuildFile(f);
            }

            // Drop files the new version no longer has.
            if (Installed != null)
            {
                foreach (FileEntry f in Installed.Files)
                {
                    // Only paths that pass SafeRel are deleted.
                    if (Latest.Find(f.Path) != null || !Helpers.SafeRel(f.Path)) continue;
                    try { File.Delete(Full(f.Path)); } catch { }
                    State.Remove(f.Path);
                }
            }
            // The manifest is written last. If the run stops before it, Installed stays the old
            // version and NeedsUpdate still reports work.
            SaveState();
            string mp = Path.Combine(Meta, "manifest.txt");
            File.WriteAllText(mp + ".tmp", Latest.ToText());
            if (File.Exists(mp)) File.Delete(mp);
            File.Move(mp + ".tmp", mp);
            Installed = Latest;
            Status = "Up to date";
            Log.Line("Now on version " + Latest.Version + " (downloaded " + Helpers.Size(Interlocked.Read(ref Downloaded)) + ", " + Helpers.Size(Interlocked.Read(ref WireBytes)) + " over the network)");
        }

        // One file: reuse what can be reused, fetch the rest, check every chunk.
        // The file is built beside its path and then replaces the old one.
        private void BuildFile(FileEntry f)
        {
            string path = Full(f.Path), temp = path + ".vltmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Status = "Updating " + f.Path;

            int n = f.Chunks.Count;
            long[] off = new long[n + 1];
            // off[i] is where chunk i starts and off[n] is the file size. Sizes 3 and 5 give 0, 3,
            // 8.
            for (int i = 0; i < n; i++) off[i + 1] = off[i] + f.Chunks[i].Size;

            // A file with no record but the right size may already be current, and hashing every
            // chunk can spare the whole download.
            if (!State.ContainsKey(f.Path) && File.Exists(path) && new FileInfo(path).Length == f.Size)
            {
                Status = "Checking " + f.Path;
                // Done is rolled back to this mark if any chunk differs, so the progress is not
                // counted twice when the file is rebuilt.
                long mark = Interlocked.Read(ref Done);
                bool same = true;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
                {
                    // Chunk sizes must not exceed this 4 MiB buffer, or Read throws.
                    byte[] b = new byte[Helpers.MaxChunk];
                    for (int i = 0; i < n && same; i++)
                    {
                        int sz = f.Chunks[i].Size, done = 0, k;
                        while (done < sz) { k = fs.Read(b, done, sz - done); if (k <= 0) break; done += k; }
                        same = done == sz && Helpers.Sha(b, 0, sz) == f.Chunks[i].Hash;
                        if (same) Interlocked.Add(ref Done, sz);
                        if (Cancel) throw new Exception("Cancelled");
                    }
                }
                if (same)
                {
                    State[f.Path] = new Rec { Size = f.Size, Time = File.GetLastWriteTimeUtc(path).Ticks, Hash = f.Hash };
                    SaveState();
                    AddLayout(f, path, f.Size);
                    long mine;
                    // The file is complete, so its share of the download estimate is taken back.
                    if (FileDownload.TryGetValue(f.Path, out mine)) Interlocked.Add(ref ToDownload, -mine);
                    return;
                }
                Interlocked.Exchange(ref Done, mark);
                Status = "Updating " + f.Path;
            }

            // A file of unknown state may still hold chunks in their own places.
            if (File.Exists(path) && !State.ContainsKey(f.Path))
                AddLayout(f, path, new FileInfo(path).Length);

            // Keep the progress left by a session that did not finish.
            int p = 0;
            if (File.Exists(temp))
            {
                // Done is rolled back to this mark if the scan fails, as the file is then rebuilt
                // from its start.
                long mark = Interlocked.Read(ref Done);
                try
                {
                    using (FileStream fs = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
                    {
                        byte[] b = new byte[Helpers.MaxChunk];
                        // Only whole chunks from the start whose hashes match are kept. The first
                        // short or mismatched chunk ends the reusable prefix.
                        while (p < n && off[p + 1] <= fs.Length)
                        {
                            int sz = f.Chunks[p].Size, done = 0, k;
                            while (done < sz) { k = fs.Read(b, done, sz - done); if (k <= 0) break; done += k; }
                            if (done != sz || Helpers.Sha(b, 0, sz) != f.Chunks[p].Hash) break;
                            p++; Interlocked.Add(ref Done, sz);
                            if (Cancel) throw new Exception("Cancelled");
                        }
                    }
                }
                catch (IOException) { p = 0; Interlocked.Exchange(ref Done, mark); }
                if (p > 0) Log.Line("Resuming " + f.Path + " at " + Helpers.Size(off[p]));
            }

            // Chunks that have to be downloaded, each hash once.
            List<int> wanted = new List<int>();
            HashSet<string> have = new HashSet<string>();
            HashSet<int> fetch = new HashSet<int>();
            // Hashes in the verified prefix count as present, so their later repeats are copied
            // from the temp file rather than fetched.
            for (int i = 0; i < p; i++) have.Add(f.Chunks[i].Hash);
            for (int i = p; i < n; i++)
            {
                string h = f.Chunks[i].Hash;
                // Only the first occurrence of a missing hash is fetched. Its repeats are copied
                // from the temp file, which holds it by then because each written chunk is
                // indexed.
                if (!Index.ContainsKey(h) && have.Add(h)) { wanted.Add(i); fetch.Add(i); }
            }

            // Worker threads fill a bounded window of downloaded chunks, from which
            // the file is written in order.
            Dictionary<int, byte[]> ready = new Dictionary<int, byte[]>();
            object gate = new object();
            int next = 0;
            string failure = null;
            bool stop = false;
            List<Thread> pool = new List<Thread>();
            for (int i = 0; i < Math.Min(8, wanted.Count); i++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (true)
                    {
                        int ci;
                        lock (gate)
                        {
                            while (ready.Count >= 24 && !stop && failure == null) Monitor.Wait(gate, 500);
                            if (stop || failure != null || next >= wanted.Count) return;
                            ci = wanted[next++];
                        }
                        try
                        {
                            byte[] data = Download(f.Chunks[ci].Hash, f.Chunks[ci].Size);
                            lock (gate) { ready[ci] = data; Monitor.PulseAll(gate); }
                        }
                        catch (Exception e)
                        {
                            lock (gate) { if (failure == null) failure = e.Message; Monitor.PulseAll(gate); }
                            return;
                        }
                    }
                });
                t.IsBackground = true;
                t.Start();
                pool.Add(t);
            }

            try
            {
                using (FileStream outFs = new FileStream(temp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1048576))
                {
                    // Cuts the temp file back to its verified prefix, so a partial or bad tail
                    // from an earlier run is overwritten. With p = 0 it starts empty.
                    outFs.SetLength(off[p]);
                    outFs.Seek(off[p], SeekOrigin.Begin);
                    // Chunks already in the temp file
                    for (int i = 0; i < p; i++)
                        if (!Index.ContainsKey(f.Chunks[i].Hash)) Index[f.Chunks[i].Hash] = new Src { File = temp, Offset = off[i] };
                    for (int i = p; i < n; i++)
                    {
                        ChunkRef r = f.Chunks[i];
                        byte[] data = null;
                        if (fetch.Contains(i))
                        {
                            lock (gate)
                            {
                                while (!ready.ContainsKey(i) && failure == null && !Cancel) Monitor.Wait(gate, 500);
                                if (failure != null) throw new Exception(failure);
                                if (Cancel) throw new Exception("Cancelled");
                                // Wakes workers held back by a full window.
                                data = ready[i]; ready.Remove(i); Monitor.PulseAll(gate);
                            }
                        }
                        else
                        {
                            Src src;
                            // ReadLocal opens its own stream, so bytes still in this writer's
                            // buffer are not yet in the temp file. Without the flush the read
                            // comes up short, the chunk's index entry is dropped and the chunk is
                            // downloaded again.
                            if (Index.TryGetValue(r.Hash, out src) && src.File == temp) outFs.Flush();
                            data = ReadLocal(r.Hash, r.Size);
                            if (data == null) data = Download(r.Hash, r.Size);
                        }
                        outFs.Write(data, 0, data.Length);
                        // Indexing each written chunk lets a repeat of its hash, later in this
                        // file or in a later file, be copied instead of downloaded.
                        if (!Index.ContainsKey(r.Hash)) Index[r.Hash] = new Src { File = temp, Offset = off[i] };
                        Interlocked.Add(ref Done, r.Size);
                        if (Cancel) throw new Exception("Cancelled");
                    }
                }
            }
            finally
            {
                // Runs on success and on error alike, so idle workers exit. They are background
                // threads and cannot keep the process alive.
                lock (gate) { stop = true; Monitor.PulseAll(gate); }
            }

            try
            {
                if (File.Exists(path))
                {
                    // File.Delete throws on a read-only file, so the attribute is cleared first.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                File.Move(temp, path);
            }
            catch (Exception e)
            {
                // A locked or protected file gets a message the user can act on.
                if (e is IOException || e is UnauthorizedAccessException)
                    throw new Exception("Couldn't replace " + f.Path + ". Close the game if it is running, then try again.");
                throw;
            }

            // The temp file is gone after the move, so entries pointing at it are dropped and
            // every chunk of this file is pointed at the final path instead.
            foreach (ChunkRef r in f.Chunks) Index.Remove(r.Hash);
            long at = 0;
            foreach (ChunkRef r in f.Chunks)
            {
                if (!Index.ContainsKey(r.Hash)) Index[r.Hash] = new Src { File = path, Offset = at };
                at += r.Size;
            }
            // Taken after the move, so the record matches the file as it now stands.
            State[f.Path] = new Rec { Size = f.Size, Time = File.GetLastWriteTimeUtc(path).Ticks, Hash = f.Hash };
            SaveState();
        }
    }
}
