/*
 * Loads launcher.cfg and builds one Updater from its servers, public key and game folder. It then
 * calls LoadLocal, Check, Update (only when NeedsUpdate is true) and CanPlay, in that order. The
 * exit code is 0 when the game can start and 1 otherwise.
 */
using System;
using System.IO;
using System.Threading;

namespace VL
{
    // One short console launcher: brings the game folder named in launcher.cfg up to date from the
    // update server, then says whether the game can be played.
    public static class Program
    {
        public static int Main()
        {
            Config cfg = Config.Load("launcher.cfg");
            Net.Setup();
            LogFile log = new LogFile("launcher.log");
            log.Also = Console.WriteLine;
            Updater u = new Updater { Servers = cfg.Get("servers", "").Split(';'), PublicKey = cfg.Get("publickey", ""), GameDir = Path.GetFullPath(cfg.Get("gamedir", "game")), Log = log };
            // Setting e.Cancel keeps Ctrl+C from ending the process, and only the Cancel flag is
            // raised, so Update stops by itself and the installed version stays.
            Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; u.Cancel = true; };
            u.LoadLocal();
            string reason = u.Check();
            Console.WriteLine(reason ?? "Version " + u.Latest.Version + " is on the server.");
            if (u.NeedsUpdate())
            {
                Thread t = new Thread(delegate () { try { u.Update(); } catch (Exception e) { Console.WriteLine(reason = e.Message); } });
                // Join(1000) returns false while the worker runs, so progress prints once a
                // second; Done is read with Interlocked.Read because the worker thread writes it.
                t.Start();
                while (!t.Join(1000)) Console.WriteLine(u.Status + ": " + Helpers.Size(Interlocked.Read(ref u.Done)) + " of " + Helpers.Size(u.Total));
            }
            if (u.CanPlay()) { Console.WriteLine("Ready to play: " + u.ExePath); return 0; }
            Console.WriteLine("Can't play: " + (reason ?? "the game is not installed."));
            return 1;
        }
    }
}
