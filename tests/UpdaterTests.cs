using System;
using System.IO;
using System.Text;
using Xunit;

namespace VL.Tests
{
    // Runs Updater as the example does, against the update server's stand-in on a free loopback port.
    public class UpdaterTests : IDisposable
    {
        // Made by the stand-in on first use and kept, as key generation is slow.
        private static readonly string KeyFile = Path.Combine(Path.GetTempPath(), "vl-tests-key.xml");
        private readonly string Dir = Path.Combine(Path.GetTempPath(), "vl-tests-" + Helpers.RandomToken(6));
        private readonly UpdateServer Server = new UpdateServer();
        private readonly int Port = NetTests.FreePort();
        private string Game { get { return Path.Combine(Dir, "game"); } }

        /// <summary>
        /// The server starts with nothing published and answers 404 to every request until a test
        /// calls Publish.
        /// </summary>
        public UpdaterTests() { Directory.CreateDirectory(Dir); Server.Start(Port); }
        public void Dispose() { Server.Stop(); try { Directory.Delete(Dir, true); } catch { } }

        private static readonly byte[] Big = MakeBig();
        /// <summary>
        /// One shared 16 MiB random file, large enough for many chunks, made once for all tests.
        /// </summary>
        private static byte[] MakeBig() { byte[] b = new byte[16 << 20]; new Random(1).NextBytes(b); return b; }

        // Publishes a version made of the given path and content pairs.
        private void Publish(string version, params object[] files)
        {
            string pub = Path.Combine(Dir, "pub-" + version);
            Directory.CreateDirectory(pub);
            for (int i = 0; i < files.Length; i += 2)
            {
                string full = Path.Combine(pub, (string)files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, (byte[])files[i + 1]);
            }
            Server.Publish(pub, version, "game.exe", KeyFile);
        }

        private static readonly byte[] Exe = Encoding.ASCII.GetBytes(new string('x', 20000));
        private void PublishFirst() { Publish("1", "game.exe", Exe, "data/big.bin", Big, "empty.txt", new byte[0], "old.txt", Encoding.ASCII.GetBytes("old")); }

        private Updater Connect()
        {
            // Every helper that connects expects Check to return null, meaning the signed latest
            // version was read.
            Updater u = new Updater { Servers = new[] { "http://127.0.0.1:" + Port }, PublicKey = File.ReadAllText(KeyFile + ".pub"), GameDir = Game, Log = new LogFile(Path.Combine(Dir, "log.txt")) };
            u.LoadLocal();
            Assert.Null(u.Check());
            return u;
        }

        private Updater Run() { Updater u = Connect(); u.Update(); return u; }

        private void AssertSame(string version, string path) { Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "pub-" + version, path)), File.ReadAllBytes(Path.Combine(Game, path))); }

        [Fact]
        public void UpdateInstallsThenFetchesOnlyChangedChunks()
        {
            PublishFirst();
            Updater u = Run();
            foreach (string p in new[] { "game.exe", "data/big.bin", "empty.txt", "old.txt" }) AssertSame("1", p);
            Assert.True(u.CanPlay());
            Assert.Equal(Path.Combine(Game, "game.exe"), u.ExePath);
            Assert.Equal("1", u.Installed.Version);
            // The 20000 'x' bytes of game.exe deflate well, so fewer bytes cross the wire than are
            // written.
            Assert.True(u.WireBytes < u.Downloaded);
            Assert.True(File.Exists(Path.Combine(Game, ".launcher/state.txt")));

            // Version 2 inserts 5 bytes at 8 MiB into big.bin and leaves out old.txt.
            byte[] b2 = new byte[Big.Length + 5];
            Buffer.BlockCopy(Big, 0, b2, 0, 8 << 20);
            Buffer.BlockCopy(Big, 8 << 20, b2, (8 << 20) + 5, Big.Length - (8 << 20));
            Publish("2", "game.exe", Exe, "data/big.bin", b2, "empty.txt", new byte[0]);
            u = Connect();
            Assert.True(u.NeedsUpdate());
            u.Update();
            AssertSame("2", "data/big.bin");
            Assert.False(File.Exists(Path.Combine(Game, "old.txt")));
            // Only the chunks around the insert are fetched, well under half of the total.
            Assert.True(u.Downloaded > 0 && u.Downloaded < u.Total / 2, u.Downloaded + " of " + u.Total);
            u = Connect();
            Assert.Equal("2", u.Installed.Version);
            Assert.True(u.CanPlay() && !u.NeedsUpdate());
        }

        [Fact]
        public void CheckGivesEachReason()
        {
            Updater u = new Updater { Log = new LogFile(Path.Combine(Dir, "log.txt")) };
            Assert.Equal("No update server is set in launcher.cfg.", u.Check());

            Publish("0");
            u.Servers = new[] { "http://127.0.0.1:" + Port };
            Assert.Equal("No version of the game has been published yet.", u.Check());
            Assert.True(u.NothingPublished);

            // A fresh free port has no listener, so no server can be reached.
            u.Servers = new[] { "http://127.0.0.1:" + NetTests.FreePort() };
            Assert.Equal("Couldn't reach the update server.", u.Check());

            PublishFirst();
            string priv, pub;
            Sign.NewKey(out priv, out pub);
            // The unreachable first server is passed over for the second; the wrong key fails the
            // signature, and Latest stays null.
            u.Servers = new[] { "http://127.0.0.1:" + NetTests.FreePort(), "http://127.0.0.1:" + Port };
            u.PublicKey = pub;
            Assert.Contains("not signed", u.Check());
            Assert.Null(u.Latest);
            u.PublicKey = File.ReadAllText(KeyFile + ".pub");
            Assert.Null(u.Check());
            Assert.Equal("1", u.Latest.Version);
        }

        [Fact]
        public void DamagedFileIsRebuilt()
        {
            PublishFirst();
            Run();
            // One extra byte makes the file differ from the manifest, so it no longer counts as
            // installed.
            File.AppendAllText(Path.Combine(Game, "game.exe"), "!");
            Updater u = Connect();
            Assert.False(u.CanPlay());
            Assert.True(u.NeedsUpdate());
            u.Update();
            AssertSame("1", "game.exe");
            Assert.True(u.CanPlay());
        }

        [Fact]
        public void ForgetStateKeepsRightFilesByHashing()
        {
            PublishFirst();
            Run().ForgetState();
            string big = Path.Combine(Game, "data/big.bin");
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Downloaded staying 0 and the old write time surviving show the file was kept after
            // hashing its content, not rewritten.
            File.SetLastWriteTimeUtc(big, old);
            Updater u = Connect();
            Assert.True(u.NeedsUpdate());
            u.Update();
            Assert.Equal(0, u.Downloaded);
            Assert.Equal(old, File.GetLastWriteTimeUtc(big));
            Assert.True(u.CanPlay());
        }

        [Fact]
        public void CutShortTempFileIsResumed()
        {
            PublishFirst();
            Directory.CreateDirectory(Path.Combine(Game, "data"));
            // A leftover .vltmp holding the first 6 MiB of big.bin.
            using (FileStream fs = File.Create(Path.Combine(Game, "data/big.bin.vltmp"))) fs.Write(Big, 0, 6 << 20);
            Updater u = Connect();
            long kept = 0;
            // Adds up the chunks that lie wholly inside the 6 MiB, which are the ones Update can
            // reuse from the temp file.
            foreach (ChunkRef c in u.Latest.Find("data/big.bin").Chunks) { if (kept + c.Size > 6 << 20) break; kept += c.Size; }
            u.Update();
            AssertSame("1", "data/big.bin");
            Assert.False(File.Exists(Path.Combine(Game, "data/big.bin.vltmp")));
            Assert.Equal(u.Total - kept, u.Downloaded);
        }

        [Fact]
        public void CancelKeepsTheOldVersion()
        {
            PublishFirst();
            Run();
            Publish("2", "game.exe", Encoding.ASCII.GetBytes("new"));
            Updater u = Connect();
            // Cancel set before Update makes it throw "Cancelled" at once, and version 1 stays
            // installed, also when the state is read again from disk.
            u.Cancel = true;
            Assert.Equal("Cancelled", Assert.Throws<Exception>(() => u.Update()).Message);
            Assert.Equal("1", u.Installed.Version);
            Assert.Equal("1", Connect().Installed.Version);
        }
    }
}
