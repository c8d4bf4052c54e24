/*
 * Unit tests for the manifest text format, content-defined chunking, signatures, deflate packing,
 * launcher info, the config and log files, and the path, version, hash and size helpers. Most
 * tests build a valid value, round-trip it through text, and then break one rule at a time to
 * check that parsing throws or a check returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace VL.Tests
{
    public class FormatTests
    {
        /// <summary>
        /// Gives a 64-character string of one character, which IsHash accepts only for a lowercase
        /// hex digit such as 'a', not 'A' or 'g'.
        /// </summary>
        internal static string H(char c) { return new string(c, 64); }

        /// <summary>
        /// One file whose two chunks of 2 and 3 bytes add up to its size of 5, one empty file with
        /// no chunks and a path with spaces, and notes that hold a newline, so the round trip
        /// covers each of these cases.
        /// </summary>
        private static Manifest Sample()
        {
            Manifest m = new Manifest { Version = "1.2", Exe = "bin/game.exe", Date = "2026-12-15", Notes = "line one\nline two" };
            m.Files.Add(new FileEntry { Path = "bin/game.exe", Size = 5, Hash = H('a'), Chunks = { new ChunkRef { Hash = H('b'), Size = 2 }, new ChunkRef { Hash = H('c'), Size = 3 } } });
            m.Files.Add(new FileEntry { Path = "my maps/a b.txt", Size = 0, Hash = H('d') });
            return m;
        }

        [Fact]
        public void ManifestRoundTrip()
        {
            string text = Sample().ToText();
            // CRLF endings and trailing blank lines are accepted, and ToText writes the same text
            // back, so parsing normalizes them away.
            Manifest m = Manifest.Parse(text.Replace("\n", "\r\n") + "\n\n");
            Assert.Equal(text, m.ToText());
            Assert.Equal("line one\nline two", m.Notes);
            Assert.Equal("my maps/a b.txt", m.Files[1].Path);
            // Find matches the whole path without regard to case, so a bare file name finds
            // nothing.
            Assert.Same(m.Files[0], m.Find("BIN/Game.exe"));
            Assert.Null(m.Find("game.exe"));
            Assert.Equal(5, m.TotalSize);
        }

        [Theory]
        [InlineData("\nc b", "\nc B")]                    // a bad hash
        [InlineData("my maps/", "../")]                   // an unsafe path
        [InlineData("my maps/a b.txt", "BIN/GAME.EXE")]   // a path listed twice, in another case
        [InlineData("file 5 ", "file 6 ")]                // chunk sizes that don't add up
        [InlineData("end\n", "")]                         // cut short
        [InlineData("end\n", "end\n\nexe x\n")]           // a line after end
        [InlineData("version 1.2", "version .2")]         // a bad version
        public void ManifestParseRefuses(string line, string instead)
        {
            string text = Sample().ToText();
            Assert.Contains(line, text);
            // Each case swaps one substring of otherwise valid text; the Contains check above
            // makes sure the substring is really there, so a case can't pass without changing
            // anything.
            Assert.ThrowsAny<Exception>(() => Manifest.Parse(text.Replace(line, instead)));
        }

        /// <summary>
        /// Collects the hash of each chunk ChunkStream hands out and appends its length to the
        /// caller's sizes list.
        /// </summary>
        private static List<string> Cut(byte[] data, List<int> sizes)
        {
            List<string> hashes = new List<string>();
            Helpers.ChunkStream(new MemoryStream(data), delegate (byte[] b, int n) { hashes.Add(Helpers.Sha(b, 0, n)); sizes.Add(n); });
            return hashes;
        }

        [Fact]
        public void ChunkBordersFollowTheContent()
        {
            // 12 MiB of seeded random bytes, so the chunk borders are the same on every run.
            byte[] a = new byte[12 << 20];
            new Random(7).NextBytes(a);
            List<int> sizes = new List<int>();
            List<string> before = Cut(a, sizes);
            long sum = 0;
            // Every chunk but the last must lie between MinChunk and MaxChunk; the last may be as
            // short as 1 byte.
            for (int i = 0; i < sizes.Count; i++) { sum += sizes[i]; Assert.InRange(sizes[i], i == sizes.Count - 1 ? 1 : Helpers.MinChunk, Helpers.MaxChunk); }
            Assert.Equal(a.Length, sum);
            Assert.True(sizes.Count > 4);

            // b is a with 5 zero bytes inserted at the 6 MiB mark, because a fresh array starts
            // zeroed.
            byte[] b = new byte[a.Length + 5];
            Buffer.BlockCopy(a, 0, b, 0, 6 << 20);
            Buffer.BlockCopy(a, 6 << 20, b, (6 << 20) + 5, a.Length - (6 << 20));
            List<string> after = Cut(b, new List<int>());
            // Because borders follow content, chunking falls back in step after the insert, so
            // only the one or two chunks around it are new.
            Assert.InRange(after.FindAll(before.Contains).Count, after.Count - 2, after.Count - 1);

            FileEntry empty = new FileEntry();
            empty.ComputeHash();
            Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", empty.Hash);
            FileEntry one = new FileEntry { Chunks = { new ChunkRef { Hash = H('a'), Size = 3 } } };
            one.ComputeHash();
            // The file hash is SHA over a line of chunk hash, colon and size for each chunk, so
            // one 3-byte chunk hashes the ASCII text of its hash followed by ":3" and a newline.
            Assert.Equal(Helpers.Sha(Encoding.ASCII.GetBytes(H('a') + ":3\n")), one.Hash);
        }

        [Fact]
        public void SignCheck()
        {
            string priv, pub, priv2, pub2;
            Sign.NewKey(out priv, out pub);
            Sign.NewKey(out priv2, out pub2);
            byte[] data = Encoding.UTF8.GetBytes("the list"), sig = Sign.Make(data, priv);
            Assert.True(Sign.Check(data, sig, pub));
            Assert.False(Sign.Check(Encoding.UTF8.GetBytes("the lisT"), sig, pub));
            Assert.False(Sign.Check(data, Sign.Make(data, priv2), pub));
            // Check gives false instead of throwing for an unreadable public key or for a
            // signature of the wrong length.
            Assert.False(Sign.Check(data, sig, "<RSAKeyValue>"));
            Assert.False(Sign.Check(data, new byte[3], pub));
        }

        [Fact]
        public void PackAndUnpack()
        {
            byte[] x = Encoding.ASCII.GetBytes(new string('a', 5000) + "b"), p = Helpers.Pack(x);
            // 5000 equal bytes deflate far smaller, so packing pays off here.
            Assert.True(Helpers.WorthPacking(x, p));
            Assert.Equal(x, Helpers.Unpack(p, x.Length));
            // Unpack checks the unpacked length against the one it is given and throws a plain
            // Exception when they differ, which Assert.Throws requires exactly.
            Assert.Throws<Exception>(() => Helpers.Unpack(p, x.Length - 1));
            byte[] r = new byte[5000];
            new Random(1).NextBytes(r);
            // Random bytes don't shrink, so WorthPacking refuses them and a sender keeps the raw
            // bytes.
            Assert.False(Helpers.WorthPacking(r, Helpers.Pack(r)));
        }

        [Theory]
        [InlineData("launcher")]
        [InlineData("dedicated")]
        [InlineData("mapmaker")]
        public void LauncherInfoRoundTrip(string kind)
        {
            LauncherInfo li = new LauncherInfo { Kind = kind, Build = 7, Sha = H('a'), Size = 100, Servers = "http://a.example/;https://b.example:8080" };
            LauncherInfo back = LauncherInfo.Parse(li.ToText(), kind);
            Assert.Equal(li.ToText(), back.ToText());
            // Parse is told which kind it expects and refuses text of another kind, and refuses a
            // server list with a scheme other than http or https.
            Assert.Throws<Exception>(() => LauncherInfo.Parse(li.ToText(), kind == "launcher" ? "dedicated" : "launcher"));
            Assert.Throws<Exception>(() => LauncherInfo.Parse(li.ToText().Replace("servers http:", "servers ftp:"), kind));
        }

        [Fact]
        public void LauncherInfoRules()
        {
            Assert.True(LauncherInfo.GoodServers("http://a;https://b:8080/x;"));
            // Servers are separated by semicolons and a trailing empty entry is allowed, but a
            // blank-only list, a missing scheme, ftp, or a space inside a URL is refused.
            foreach (string s in new[] { null, "", "; ;", "ftp://a", "http://a/b c", "a" }) Assert.False(LauncherInfo.GoodServers(s), s);
            Assert.Equal("1.1.6", LauncherInfo.MapMakerVersion(5));
            Assert.Equal("10.1.1", LauncherInfo.MapMakerVersion(900));
            Assert.Equal("4.2", LauncherInfo.Display(15));
            Assert.Equal("0.0", LauncherInfo.Display(-30));
            // A file that doesn't exist gives build 0 instead of an exception.
            Assert.Equal(0, LauncherInfo.BuildOf(Path.Combine(Path.GetTempPath(), "no-such-file.exe")));
        }

        [Fact]
        public void ConfigLoadAndSave()
        {
            string f = Path.GetTempFileName();
            // Comment lines starting with # or ;, a line with no key and a line with no '=' are
            // dropped. Keys and values are trimmed and split at the first '=' only, so " b = x=y "
            // becomes key b with value "x=y".
            File.WriteAllText(f, "# a comment\n; another\n=novalue\nnoequals\n b = x=y \nA=1\n");
            Config c = Config.Load(f);
            Assert.Equal(2, c.Values.Count);
            Assert.Equal("x=y", c.Get("B", null));
            Assert.Equal("none", c.Get("c", "none"));
            // Setting null stores an empty value. Setting an existing key keeps its place and its
            // original spelling, and a new key goes at the end, as the saved CRLF text shows.
            c.Set("z", null);
            c.Set("b", "2");
            c.Save();
            Assert.Equal("b=2\r\nA=1\r\nz=\r\n", File.ReadAllText(f));
            File.Delete(f);
        }

        [Fact]
        public void LogFileAppendsAndStartsOverPastFourMiB()
        {
            string f = Path.GetTempFileName();
            // A log just over 4 MiB is deleted when the LogFile is made, so writing starts over in
            // a fresh file.
            File.WriteAllBytes(f, new byte[4 * 1024 * 1024 + 1]);
            LogFile log = new LogFile(f);
            Assert.False(File.Exists(f));
            List<string> seen = new List<string>();
            log.Also = seen.Add;
            log.Line("one");
            log.Line("two");
            string[] lines = File.ReadAllLines(f);
            Assert.Equal(lines, seen.ToArray());
            // Also gets exactly the lines written to the file, each of which has a prefix and two
            // spaces before the text.
            Assert.EndsWith("  two", lines[1]);
            File.Delete(f);
        }

        [Fact]
        public void SafeRel()
        {
            foreach (string p in new[] { "data/my maps/a.b", ".launcherx/a" }) Assert.True(Helpers.SafeRel(p), p);
            // A path must be relative and use forward slashes only. It may not contain empty, "."
            // or ".." segments, a drive, a segment ending in a dot or space, or the .launcher
            // folder in any case; .launcherx is still allowed. This keeps a manifest from naming
            // the folder where state.txt lives.
            foreach (string p in new[] { null, "", "../a", "a/../b", "a/./b", "a//b", "c:/a", "a\\b", "/a", "a./b", "a /b", ".launcher", ".Launcher/state.txt" })
                Assert.False(Helpers.SafeRel(p), p);
        }

        [Fact]
        public void ChecksAndFormats()
        {
            Assert.True(Helpers.IsVersion("1.0-beta_2"));
            // Dots, dashes and underscores are allowed but not first, spaces and slashes are
            // refused, and 33 characters is too long.
            foreach (string v in new[] { null, "", ".1", "-1", "1 0", "1/2", new string('1', 33) }) Assert.False(Helpers.IsVersion(v), v);
            Assert.True(Helpers.IsHash(H('a')));
            // Only exactly 64 lowercase hex characters pass.
            foreach (string h in new[] { null, H('A'), H('g'), H('a').Substring(1) }) Assert.False(Helpers.IsHash(h), h);
            Assert.Equal("1023 B", Helpers.Size(1023));
            Assert.Equal("1 KB", Helpers.Size(1024));
            // The expected text is built with ToString, so the decimal separator follows the
            // current culture just as Size does: whole KB, one decimal for MB, and two decimals
            // for GB.
            Assert.Equal(1.5.ToString("0.0") + " MB", Helpers.Size(1572864));
            Assert.Equal(3.0.ToString("0.00") + " GB", Helpers.Size(3L << 30));
            Assert.True(Helpers.SameText("ab", "ab"));
            Assert.False(Helpers.SameText("ab", "abc"));
            Assert.False(Helpers.SameText("ab", "ac"));
            // Null never counts as equal, not even to another null.
            Assert.False(Helpers.SameText(null, null));
            string t = Helpers.RandomToken(16);
            // 16 random bytes give 32 lowercase hex characters, two for each byte.
            Assert.Matches("^[0-9a-f]{32}$", t);
            Assert.NotEqual(t, Helpers.RandomToken(16));
            Assert.Equal("0fa0", Helpers.Hex(new byte[] { 0x0f, 0xa0 }));
            Assert.True(Directory.Exists(Helpers.AppDir) && !Helpers.AppDir.EndsWith("/"));
        }
    }
}
