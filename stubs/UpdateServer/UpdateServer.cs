// A stand-in for the game's update server, which is not part of this project. It publishes one
// folder as one signed version, with the library's own calls, and serves what Updater asks for:
// /latest, /manifest/<version>, /sig/<version> and /chunk/<hash>. Anything else is a 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VL
{
    public class UpdateServer
    {
        private class Src { public string File; public long Offset; public int Size; }

        public string Version;        // null while nothing is published
        private byte[] ManifestBytes, Sig;
        private readonly Dictionary<string, Src> Chunks = new Dictionary<string, Src>();
        private HttpListener Listener;

        // Publishes every file under folder. The private key is an XML file; when it is missing a
        // new pair is made and the public key is written beside it, with ".pub" added.
        public void Publish(string folder, string version, string exe, string keyFile)
        {
            if (!File.Exists(keyFile))
            {
                string priv, pub;
                Sign.NewKey(out priv, out pub);
                File.WriteAllText(keyFile, priv);
                File.WriteAllText(keyFile + ".pub", pub);
            }
            Version = null;
            Chunks.Clear();
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
            if (files.Length == 0) return;
            Array.Sort(files, StringComparer.Ordinal);
            string root = Path.GetFullPath(folder).TrimEnd('/', '\\') + "/";
            Manifest m = new Manifest { Version = version, Exe = exe, Date = DateTime.UtcNow.ToString("yyyy-MM-dd") };
            foreach (string file in files)
            {
                string full = Path.GetFullPath(file);
                FileEntry f = new FileEntry { Path = full.Substring(root.Length).Replace('\\', '/') };
                using (FileStream fs = File.OpenRead(full))
                    Helpers.ChunkStream(fs, delegate (byte[] buf, int n)
                    {
                        string h = Helpers.Sha(buf, 0, n);
                        f.Chunks.Add(new ChunkRef { Hash = h, Size = n });
                        if (!Chunks.ContainsKey(h)) Chunks[h] = new Src { File = full, Offset = f.Size, Size = n };
                        f.Size += n;
                    });
                f.ComputeHash();
                m.Files.Add(f);
            }
            ManifestBytes = Encoding.UTF8.GetBytes(m.ToText());
            Sig = Sign.Make(ManifestBytes, File.ReadAllText(keyFile));
            Version = version;
        }

        public void Start(int port)
        {
            Listener = new HttpListener();
            Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Listener.Start();
            Thread t = new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = Listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { try { Answer(c); } catch { } });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { Listener.Close(); }

        private void Answer(HttpListenerContext c)
        {
            string p = c.Request.Url.AbsolutePath, v = Version, enc = c.Request.Headers["X-Accept-Enc"] ?? "";
            byte[] body = null;
            Src s;
            if (c.Request.HttpMethod != "GET" || v == null) { }
            else if (p == "/latest") body = Encoding.UTF8.GetBytes(v);
            else if (p == "/manifest/" + v) body = ManifestBytes;
            else if (p == "/sig/" + v) body = Sig;
            else if (p.StartsWith("/chunk/") && Chunks.TryGetValue(p.Substring(7), out s))
            {
                body = new byte[s.Size];
                using (FileStream fs = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { fs.Seek(s.Offset, SeekOrigin.Begin); int got = 0, n; while (got < s.Size && (n = fs.Read(body, got, s.Size - got)) > 0) got += n; }
                byte[] packed = enc.Contains("deflate") ? Helpers.Pack(body) : null;
                if (Helpers.WorthPacking(body, packed)) { body = packed; c.Response.Headers["X-Enc"] = "deflate"; }
            }
            c.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
            c.Response.Close();
        }

        // Command line: port, folder, version, exe path inside the folder, key file.
        public static void Main(string[] a)
        {
            if (a.Length != 5) { Console.WriteLine("Usage: UpdateServer <port> <folder> <version> <exe> <keyfile>"); Environment.Exit(2); }
            UpdateServer u = new UpdateServer();
            u.Publish(a[1], a[2], a[3], a[4]);
            u.Start(int.Parse(a[0]));
            Console.WriteLine(u.Version == null ? "Nothing to publish in " + a[1] : "Serving version " + u.Version + " on http://127.0.0.1:" + a[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
