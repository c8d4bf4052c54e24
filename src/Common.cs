/*
 * Defines the shared file formats and helpers for a launcher that downloads files in pieces.
 * ChunkStream cuts a stream into content-defined chunks using FindCut, and Sha hashes each chunk.
 * The results are stored as ChunkRef lists inside FileEntry, whose ComputeHash hashes that list,
 * and Manifest writes and re-reads these entries as line-based text that Parse validates with
 * IsHash, SafeRel and IsVersion. LauncherInfo is a smaller record of the same kind. Config, Sign,
 * Net and LogFile handle settings files, RSA signatures, HTTP calls and logging. The gear table is
 * static and read-only, and each thread keeps its own SHA-256 instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace VL
{
    /// <summary>
    /// Parse accepts only a Hash of 64 lowercase hex characters and a Size from 1 to MaxChunk.
    /// </summary>
    public class ChunkRef { public string Hash; public int Size; }

    /// <summary>
    /// Path is relative with '/' separators, as SafeRel requires, and Parse requires Size to equal
    /// the sum of the chunk sizes.
    /// </summary>
    public class FileEntry
    {
        public string Path; public long Size; public string Hash;
        public List<ChunkRef> Chunks = new List<ChunkRef>();
        /// <summary>
        /// Hashes the ordered chunk list, not the file bytes: each chunk adds "hash:size\n", so the
        /// same chunks in another order give a different Hash. It must run after Chunks is filled.
        /// Parse does not call it and keeps the hash written in the text.
        /// </summary>
        public void ComputeHash()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ChunkRef c in Chunks) sb.Append(c.Hash).Append(':').Append(c.Size).Append('\n');
            Hash = Helpers.Sha(Encoding.ASCII.GetBytes(sb.ToString()));
        }
    }

    public class Manifest
    {
        /// <summary>
        /// These fields start as empty strings, so ToText writes empty values rather than failing;
        /// Parse rejects an empty Version.
        /// </summary>
        public string Version = "", Exe = "", Notes = "", Date = "";
        public List<FileEntry> Files = new List<FileEntry>();
        /// <summary>
        /// Recomputed by summing on every read.
        /// </summary>
        public long TotalSize { get { long s = 0; foreach (FileEntry f in Files) s += f.Size; return s; } }

        public FileEntry Find(string path)
        {
            // Linear scan with ordinal case-insensitive matching, returning null if nothing
            // matches. Parse refuses paths that differ only in case, so a parsed manifest has at
            // most one match.
            foreach (FileEntry f in Files) if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public string ToText()
        {
            // Notes is stored as Base64 of UTF-8, so line breaks in notes cannot split the format.
            // Version, Exe, Date and paths are written as they are and must stay on one line for
            // Parse to read them back.
            StringBuilder sb = new StringBuilder();
            sb.Append("VANTAGE-MANIFEST 1\n");
            sb.Append("version ").Append(Version).Append('\n');
            sb.Append("exe ").Append(Exe).Append('\n');
            sb.Append("date ").Append(Date).Append('\n');
            sb.Append("notes ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(Notes ?? ""))).Append('\n');
            foreach (FileEntry f in Files)
            {
                // The path comes last so it may contain spaces; Parse splits this line into at
                // most four parts.
                sb.Append("file ").Append(f.Size).Append(' ').Append(f.Hash).Append(' ').Append(f.Path).Append('\n');
                foreach (ChunkRef c in f.Chunks) sb.Append("c ").Append(c.Hash).Append(' ').Append(c.Size).Append('\n');
            }
            sb.Append("end\n");
            return sb.ToString();
        }

        public static Manifest Parse(string text)
        {
            // Chunk lines attach to the most recent file line, and the other keyword lines may
            // come in any order. Bad numbers or Base64 make int.Parse, long.Parse or
            // FromBase64String throw their own exceptions.
            Manifest m = new Manifest();
            string[] lines = text.Split('\n');
            if (lines.Length < 2 || lines[0].Trim() != "VANTAGE-MANIFEST 1") throw new Exception("Not a Vantage manifest");
            FileEntry cur = null;
            bool ended = false;
            // Starts at index 1 because the header line has already been checked.
            for (int i = 1; i < lines.Length; i++)
            {
                // Dropping '\r' lets text saved with CRLF line endings parse the same way.
                string l = lines[i].TrimEnd('\r');
                if (l.Length == 0) continue;
                // Text written by ToText ends in "end\n", which splits into a final empty string;
                // that is skipped above, so only non-blank lines after "end" are refused.
                if (ended) throw new Exception("Data after end of manifest");
                if (l.StartsWith("c ")) {
                    if (cur == null) throw new Exception("Chunk before file");
                    // An unlimited split means doubled spaces create empty parts, and the line
                    // then fails the three-part check.
                    string[] p = l.Split(' ');
                    if (p.Length != 3 || !Helpers.IsHash(p[1])) throw new Exception("Bad chunk line " + i);
                    int csz = int.Parse(p[2]);
                    if (csz <= 0 || csz > Helpers.MaxChunk) throw new Exception("Bad chunk size line " + i);
                    cur.Chunks.Add(new ChunkRef { Hash = p[1], Size = csz });
                }
                else if (l.StartsWith("file "))
                {
                    // A limit of four keeps spaces in the path: "file 10 <hash> My Maps/a b.txt"
                    // gives p[3] = "My Maps/a b.txt".
                    string[] p = l.Split(new[] { ' ' }, 4);
                    if (p.Length != 4 || !Helpers.IsHash(p[2]) || !Helpers.SafeRel(p[3])) throw new Exception("Bad file line " + i);
                    cur = new FileEntry { Size = long.Parse(p[1]), Hash = p[2], Path = p[3] };
                    if (cur.Size < 0) throw new Exception("Bad file size line " + i);
                    m.Files.Add(cur);
                }
                else if (l.StartsWith("version ")) m.Version = l.Substring(8);
                else if (l.StartsWith("exe ")) m.Exe = l.Substring(4);
                else if (l.StartsWith("date ")) m.Date = l.Substring(5);
                else if (l.StartsWith("notes ")) m.Notes = Encoding.UTF8.GetString(Convert.FromBase64String(l.Substring(6)));
                else if (l == "end") ended = true;
                else throw new Exception("Unknown manifest line " + i);
            }
            // Requiring the "end" line makes truncated text fail instead of loading a partial file
            // list.
            if (!ended) throw new Exception("Manifest is cut short");
            if (!Helpers.IsVersion(m.Version)) throw new Exception("Bad version in manifest");
            if (m.Exe.Length > 0 && !Helpers.SafeRel(m.Exe)) throw new Exception("Bad exe path in manifest");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry f in m.Files)
            {
                // The duplicate test ignores case, matching Find.
                if (!seen.Add(f.Path)) throw new Exception("File listed twice: " + f.Path);
                long sum = 0;
                foreach (ChunkRef c in f.Chunks) sum += c.Size;
                // Example: chunks of 524288 and 1000 bytes require the file line to say 525288. A
                // file of size 0 must have no chunk lines.
                if (sum != f.Size) throw new Exception("Chunk sizes do not add up for " + f.Path);
            }
            return m;
        }
    }

    /// <summary>
    /// Holds build number, SHA-256, size and an optional server list for one executable; Kind
    /// selects which header the text uses.
    /// </summary>
    public class LauncherInfo
    {
        public int Build;
        public string Sha = "";
        public long Size;
        public string Servers = "";
        /// <summary>"launcher", "dedicated" or "mapmaker".</summary>
        public string Kind = "launcher";

        private static string Header(string kind)
        {
            // Any unknown kind falls back to the launcher header.
            if (kind == "dedicated") return "VANTAGE-DEDICATED 1";
            if (kind == "mapmaker") return "VANTAGE-MAPMAKER 1";
            return "VANTAGE-LAUNCHER 1";
        }

        public static string MapMakerVersion(int build)
        {
            // The build is raised to at least 1, then 111 is added, and the digits are split as
            // major.minor.patch. Build 1 gives 112, shown as "1.1.2"; build 900 gives 1011, shown
            // as "10.1.1".
            int v = Math.Max(1, build) + 111;
            return (v / 100) + "." + (v / 10) % 10 + "." + v % 10;
        }

        public string ToText()
        {
            // Parse reads the first four lines by position, so their order here must not change.
            // The servers line is left out when the list is empty.
            return Header(Kind) + "\nbuild " + Build + "\nsha256 " + Sha + "\nsize " + Size + "\n" +
                (Servers.Length > 0 ? "servers " + Servers + "\n" : "");
        }

        public static string Display(int build)
        {
            // The build plus 27, kept at 0 or more, is shown as tens.units. Build 5 gives 32,
            // shown as "3.2"; build 100 gives "12.7"; builds below -27 give "0.0".
            int v = Math.Max(0, build + 27);
            return (v / 10) + "." + (v % 10);
        }

        public static bool GoodServers(string list)
        {
            // Accepts a ';'-separated list of absolute http or https URLs, up to 1000 characters
            // in total.
            if (string.IsNullOrEmpty(list) || list.Length > 1000) return false;
            foreach (string part in list.Split(';'))
            {
                string s = part.Trim();
                // Empty entries such as in "a;;b" are skipped, but the final check needs at least
                // one character besides ';' and space.
                if (s.Length == 0) continue;
                Uri u;
                if (!Uri.TryCreate(s, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https")) return false;
                // This checks the trimmed entry, so spaces around an entry are allowed but spaces
                // or control characters inside it are refused.
                foreach (char c in s) if (c < 33 || c > 126) return false;
            }
            return list.Trim(';', ' ').Length > 0;
        }

        public static LauncherInfo Parse(string text) { return Parse(text, "launcher"); }
        public static LauncherInfo Parse(string text, string kind)
        {
            string[] lines = text.Split('\n');
            // The header must match the requested kind, so a dedicated record fails when parsed as
            // a launcher record.
            if (lines.Length < 4 || lines[0].Trim() != Header(kind) ||
                !lines[1].StartsWith("build ") || !lines[2].StartsWith("sha256 ") || !lines[3].StartsWith("size "))
                throw new Exception("Not launcher info");
            LauncherInfo li = new LauncherInfo { Kind = kind, Build = int.Parse(lines[1].Substring(6).Trim()), Sha = lines[2].Substring(7).Trim(), Size = long.Parse(lines[3].Substring(5).Trim()) };
            // The build must be positive, the hash well formed, and the size between 1 byte and 64
            // MiB.
            if (li.Build <= 0 || !Helpers.IsHash(li.Sha) || li.Size <= 0 || li.Size > 64 * 1024 * 1024) throw new Exception("Bad launcher info");
            for (int i = 4; i < lines.Length; i++)
                if (lines[i].StartsWith("servers ")) { li.Servers = lines[i].Substring(8).Trim(); if (!GoodServers(li.Servers)) throw new Exception("Bad address list in launcher info"); }
            return li;
        }

        public static int BuildOf(string exe) { try { return FileVersionInfo.GetVersionInfo(exe).FileBuildPart; } catch { return 0; } }
    }

    public static class Helpers
    {
        /// <summary>
        /// Every chunk except the last one from a stream is longer than MinChunk and no longer than
        /// MaxChunk.
        /// </summary>
        public const int MinChunk = 512 * 1024, MaxChunk = 4 * 1024 * 1024;
        /// <summary>
        /// ThreadStatic fields are null on each new thread until Sha creates an instance there, so
        /// an instance is never shared between threads.
        /// </summary>
        [ThreadStatic] private static SHA256 TlsSha;

        public static byte[] Pack(byte[] data)
        {
            // The DeflateStream is opened with leaveOpen true and disposed before ToArray so its
            // final block is flushed into m. The starting capacity is only a guess, and the stream
            // grows as needed.
            using (MemoryStream m = new MemoryStream(data.Length / 2 + 64))
            using (DeflateStream d = new DeflateStream(m, CompressionLevel.Optimal, true)) { d.Write(data, 0, data.Length); d.Dispose(); return m.ToArray(); }
        }
        /// <summary>
        /// Packing pays only if it saves more than 1/25 (4%): for 1000 raw bytes the packed form
        /// must be under 960 bytes.
        /// </summary>
        public static bool WorthPacking(byte[] raw, byte[] packed) { return packed != null && packed.Length < raw.Length - raw.Length / 25; }
        public static byte[] Unpack(byte[] packed, int max)
        {
            // Decompresses in 80 KiB reads and throws as soon as the output passes max. Because
            // the check follows each write, at most one block past max is held before the throw.
            using (MemoryStream m = new MemoryStream(packed))
            using (DeflateStream d = new DeflateStream(m, CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream()) { byte[] b = new byte[81920]; int n; while ((n = d.Read(b, 0, b.Length)) > 0) { o.Write(b, 0, n); if (o.Length > max) throw new Exception("unpacked piece too large"); } return o.ToArray(); }
        }

        // Content-defined chunking with a "gear" rolling hash: chunk borders sit wherever
        // the CONTENT turns, so inserting or removing data anywhere moves borders only
        // locally — shifted files still share almost all their chunks with the old copy.
        private static readonly ulong[] Gear = MakeGear();
        /// <summary>
        /// About one position in 2^20 passes this test on random-looking data, so cuts tend to land
        /// roughly a mebibyte past MinChunk, with MaxChunk as the cap.
        /// </summary>
        private const ulong CutMask = 0xFFFFF00000000000UL; // the top 20 bits of the hash must be 0 at a cut

        private static ulong[] MakeGear()
        {
            // Builds one value per byte from a fixed seed with an add-and-mix step. The table is
            // identical on every run and machine, which chunks need in order to match between
            // copies.
            ulong[] g = new ulong[256];
            ulong s = 24278652673935173UL;
            for (int i = 0; i < 256; i++)
            {
                s += 0x9E3779B97F4A7C15UL;
                ulong z = s; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                g[i] = z ^ (z >> 31);
            }
            return g;
        }

        /// <summary>How many bytes the next chunk takes, given what is in the buffer. The borders depend only on the bytes themselves.</summary>
        private static int FindCut(byte[] buf, int len)
        {
            // ChunkStream fills the buffer to MaxChunk before each call, so len is at most
            // MinChunk only at the end of the stream, and those bytes become the last chunk.
            if (len <= MinChunk) return len;
            ulong h = 0;
            // h shifts left once per byte, so a byte's gear value leaves the 64-bit hash after 64
            // steps. The cut test therefore depends only on recent bytes, which lets borders line
            // up again after an insert.
            for (int i = MinChunk; i < len; i++)
            {
                h = (h << 1) + Gear[buf[i]];
                // The cut falls after byte i, so the chunk is at least MinChunk + 1 bytes long.
                if ((h & CutMask) == 0) return i + 1;
            }
            // If no position qualifies, the whole buffer is one chunk of at most MaxChunk bytes.
            return len;
        }

        /// <summary>Feeds the stream through onChunk one chunk at a time, without holding the whole file in memory.</summary>
        public static void ChunkStream(Stream s, Action<byte[], int> onChunk)
        {
            // onChunk receives this shared buffer with the chunk starting at index 0. The callback
            // must finish with those bytes before returning, because the leftover data is then
            // moved over them.
            byte[] buf = new byte[MaxChunk];
            int len = 0;
            bool eof = false;
            while (true)
            {
                while (!eof && len < buf.Length)
                {
                    // Read may return fewer bytes than asked, so the loop keeps reading until the
                    // buffer is full or the stream ends.
                    int n = s.Read(buf, len, buf.Length - len);
                    if (n <= 0) { eof = true; break; }
                    len += n;
                }
                // An empty stream produces no callbacks, which fits a size-0 FileEntry with no
                // chunks.
                if (len == 0) break;
                int cut = FindCut(buf, len);
                onChunk(buf, cut);
                // Leftover bytes move to the front so the next chunk also starts at index 0.
                if (cut < len) Buffer.BlockCopy(buf, cut, buf, 0, len - cut);
                len -= cut;
            }
        }

        public static string Sha(byte[] data) { return Sha(data, 0, data.Length); }

        /// <summary>Hashing once per file, then once per chunk it makes adds up; the same instance is reused on each thread.</summary>
        public static string Sha(byte[] data, int offset, int count)
        {
            // Output is 64 lowercase hex characters, exactly the form IsHash accepts.
            if (TlsSha == null) TlsSha = new SHA256Cng();
            return Hex(TlsSha.ComputeHash(data, offset, count));
        }
        /// <summary>
        /// Writes two lowercase hex digits per byte, high nibble first.
        /// </summary>
        public static string Hex(byte[] b) { char[] c = new char[b.Length * 2]; for (int i = 0; i < b.Length; i++) { c[i * 2] = "0123456789abcdef"[b[i] >> 4]; c[i * 2 + 1] = "0123456789abcdef"[b[i] & 15]; } return new string(c); }
        /// <summary>
        /// Uppercase hex is refused, so hashes can be compared as plain strings.
        /// </summary>
        public static bool IsHash(string s) { if (s == null || s.Length != 64) return false; foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
        /// <summary>
        /// Allows 1 to 32 letters, digits, '.', '-' or '_', not starting with '.' or '-':
        /// "1.4.0-beta" passes, ".1" does not.
        /// </summary>
        public static bool IsVersion(string s) { if (string.IsNullOrEmpty(s) || s.Length > 32 || s[0] == '.' || s[0] == '-') return false; foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '.' || c == '-' || c == '_')) return false; return true; }

        /// <summary>A relative path the launcher may create. Traversal and invalid names are refused.</summary>
        public static bool SafeRel(string p)
        {
            // Backslashes, colons and a leading '/' are refused, so a path can only use '/'
            // separators and cannot name a drive or start at a root.
            if (string.IsNullOrEmpty(p) || p.Length > 400) return false;
            if (p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0 || p[0] == '/') return false;
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (string seg in p.Split('/'))
            {
                // Windows strips trailing spaces and dots from names, so such segments are refused
                // along with empty segments, "." and "..". For example, "maps//a.txt" fails on its
                // empty segment.
                if (seg.Length == 0 || seg == "." || seg == ".." || seg.EndsWith(" ") || seg.EndsWith(".")) return false;
                if (seg.IndexOfAny(bad) >= 0) return false;
            }
            // Only a top-level ".launcher" is reserved, in any letter case; "sub/.launcher/x" is
            // still allowed.
            return !p.StartsWith(".launcher/", StringComparison.OrdinalIgnoreCase) && !p.Equals(".launcher", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses 1024-based units and the current culture's number format: 5.5 MiB shows as "5.5
        /// MB", and 1600 bytes shows as "2 KB".
        /// </summary>
        public static string Size(long b) { if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB"; if (b >= 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.0") + " MB"; if (b >= 1024) return (b / 1024.0).ToString("0") + " KB"; return b + " B"; }

        public static bool SameText(string a, string b)
        {
            if (a == null || b == null) return false;
            // Differences in length and in each character are ORed together without an early exit,
            // so the loop runs to the end of the shorter string whatever the first mismatch is.
            // Null gives false.
            int d = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        public static string RandomToken(int bytes)
        {
            // Bytes come from the cryptographic random generator, and the hex result is twice as
            // long: 16 bytes give 32 characters.
            byte[] r = new byte[bytes];
            using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(r);
            return Hex(r);
        }

        /// <summary>
        /// The trailing separator is removed, so callers add their own before a file name.
        /// </summary>
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); } }
    }

    // Settings are kept as "key=value" lines, saved in the order the keys were first set.
    public class Config
    {
        public string File;
        /// <summary>
        /// Keys ignore case; a key set as "Port" and later as "port" keeps one entry.
        /// </summary>
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps each key's first spelling and position for Save.
        /// </summary>
        private readonly List<string> Order = new List<string>();

        public static Config Load(string file)
        {
            Config c = new Config { File = file };
            // A missing file leaves the config empty with File set, so Save creates the file.
            if (System.IO.File.Exists(file))
                foreach (string line in System.IO.File.ReadAllLines(file))
                {
                    string l = line.Trim();
                    int eq = l.IndexOf('=');
                    // Blank lines, lines starting with '#' or ';', and lines with no key before
                    // '=' are skipped. Save does not write them back.
                    if (l.Length == 0 || l[0] == '#' || l[0] == ';' || eq <= 0) continue;
                    // A repeated key keeps the later value but its first position.
                    c.Set(l.Substring(0, eq).Trim(), l.Substring(eq + 1).Trim());
                }
            return c;
        }

        public string Get(string key, string def) { string v; return Values.TryGetValue(key, out v) ? v : def; }
        /// <summary>
        /// Null is stored as "", so Save never writes "null".
        /// </summary>
        public void Set(string key, string value) { if (!Values.ContainsKey(key)) Order.Add(key); Values[key] = value ?? ""; }

        public void Save()
        {
            StringBuilder b = new StringBuilder();
            // Writes CRLF lines in first-set order and replaces the whole file.
            foreach (string k in Order) b.Append(k).Append('=').Append(Values[k]).Append("\r\n");
            System.IO.File.WriteAllText(File, b.ToString());
        }
    }
    /// <summary>
    /// Keys travel as RSA XML strings. Signatures use SHA-256 with PKCS#1 v1.5 padding.
    /// </summary>
    public static class Sign
    {
        /// <summary>A new 3072-bit key pair, as XML strings.</summary>
        public static void NewKey(out string privXml, out string pubXml)
        {
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider(3072))
            { r.PersistKeyInCsp = false; privXml = r.ToXmlString(true); pubXml = r.ToXmlString(false); }
        }
        public static byte[] Make(byte[] data, string privXml)
        {
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider())
            { r.PersistKeyInCsp = false; r.FromXmlString(privXml); return r.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        }
        public static bool Check(byte[] data, byte[] sig, string pubXml)
        {
            // Any failure, such as bad XML or a malformed signature, gives false, so callers see
            // only a yes or no.
            try { using (RSACryptoServiceProvider r = new RSACryptoServiceProvider()) { r.PersistKeyInCsp = false; r.FromXmlString(pubXml); return r.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); } }
            catch { return false; }
        }
    }
    public static class Net
    {
        public static void Setup()
        {
            // These are process-wide settings that apply to later requests, so Setup belongs
            // before the first call to Send. Turning off Expect100Continue sends bodies without
            // waiting for a 100 reply.
            ServicePointManager.DefaultConnectionLimit = 24;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>Returns the HTTP status code, 0 if the host did not answer, and writes the full reply (good or bad) to <paramref name="reply"/>.</summary>
        public static int Send(string method, string url, byte[] body, string password, string sig, out byte[] reply, int timeoutMs = 60000)
        {
            string encOut;
            // Ignores the X-Enc reply header and adds no extra headers.
            return Send(method, url, body, password, sig, out reply, out encOut, null, timeoutMs);
        }

        public static int Send(string method, string url, byte[] body, string password, string sig, out byte[] reply, out string replyEnc, string[] headers, int timeoutMs = 60000)
        {
            // reply and replyEnc get values up front, so every return path leaves them non-null.
            reply = new byte[0];
            replyEnc = "";
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = method;
                r.Proxy = null; // talk to the host directly; never tunnel the password through a system proxy
                // Timeout covers getting the streams and the response; ReadWriteTimeout covers
                // each read and write.
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                r.KeepAlive = true;
                // A 3xx reply goes back to the caller as its status code and is not followed.
                r.AllowAutoRedirect = false;
                r.UserAgent = "VantageLauncher/1";
                if (!string.IsNullOrEmpty(password)) r.Headers["X-Auth"] = password;
                if (!string.IsNullOrEmpty(sig)) r.Headers["X-Sig"] = sig;
                // Each entry is "Name: value", split at the first colon; entries without a colon
                // are skipped. Because these are set after X-Auth and X-Sig, they can replace
                // them. Headers that the Headers indexer refuses throw, which the final catch
                // turns into 0.
                if (headers != null) foreach (string h in headers) { int c = h.IndexOf(':'); if (c > 0) r.Headers[h.Substring(0, c).Trim()] = h.Substring(c + 1).Trim(); }
                if (body != null)
                {
                    // An empty body array still sends Content-Length 0, while a null body sends
                    // none.
                    r.ContentLength = body.Length;
                    r.ContentType = "application/octet-stream";
                    using (Stream o = r.GetRequestStream()) o.Write(body, 0, body.Length);
                }
                using (HttpWebResponse rs = (HttpWebResponse)r.GetResponse())
                {
                    replyEnc = rs.Headers["X-Enc"] ?? "";
                    reply = ReadAll(rs);
                    return (int)rs.StatusCode;
                }
            }
            catch (WebException wx)
            {
                HttpWebResponse rs = wx.Response as HttpWebResponse;
                // If reading the error body fails, reply stays empty but the status code is still
                // returned.
                if (rs != null) { try { reply = ReadAll(rs); } catch { } int code = (int)rs.StatusCode; rs.Close(); return code; }
                reply = Encoding.UTF8.GetBytes(wx.Message);
                return 0;
            }
            catch (Exception ex) { reply = Encoding.UTF8.GetBytes(ex.Message); return 0; }
        }

        /// <summary>
        /// Caps replies at 96 MiB, checked after each 80 KiB read.
        /// </summary>
        private static byte[] ReadAll(HttpWebResponse rs) { using (Stream s = rs.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { byte[] b = new byte[81920]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { m.Write(b, 0, n); if (m.Length > 96L * 1024 * 1024) throw new Exception("Reply too large"); } return m.ToArray(); } }

        /// <summary>
        /// Null is decoded as an empty string.
        /// </summary>
        public static string Text(byte[] b) { return Encoding.UTF8.GetString(b ?? new byte[0]); }
    }

    // One log file; new lines are appended as the launcher runs.
    public class LogFile
    {
        private readonly string File;
        public Action<string> Also;//a second place to write each line to, called on the writing thread
        private readonly object Lock = new object();
        /// <summary>
        /// A log over 4 MiB is deleted on opening, so it restarts instead of growing forever.
        /// Errors here are ignored.
        /// </summary>
        public LogFile(string file) { File = file; try { if (System.IO.File.Exists(file) && new FileInfo(file).Length > 4 * 1024 * 1024) System.IO.File.Delete(file); } catch { } }
        public void Line(string s)
        {
            // Local time, then two spaces, then the message.
            string l = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s;
            // The lock keeps appends from threads sharing this instance from interleaving, and
            // failed writes are dropped.
            lock (Lock) { try { System.IO.File.AppendAllText(File, l + "\r\n"); } catch { } }
            if (Also != null) try { Also(l); } catch { }//must never get in the way of the writer
        }
    }
}
