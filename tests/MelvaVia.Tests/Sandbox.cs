using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaVia.Tests
{
    /// A launcher folder with its MelvaVia.ini and a client folder holding the game stand-in;
    /// the launcher's own data (prefs, accounts, log) goes to a private folder.
    public sealed class Sandbox
    {
        static Sandbox()
        {
            // A new GUID per run keeps separate runs from sharing state.
            string home = Path.Combine(Path.GetTempPath(), "melvavia-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }

        /// <summary>
        /// Each Sandbox gets its own root, so two sandboxes in one test never collide.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "melvavia-" + Guid.NewGuid().ToString("N"));
        public string ExeDir { get { return Path.Combine(Root, "lanceur"); } }
        public string ClientDir { get { return Path.Combine(Root, "client"); } }

        public Sandbox(string ini = "")
        {
            Directory.CreateDirectory(ExeDir);
            Directory.CreateDirectory(ClientDir);
            // The client folder line comes first and the caller's text is appended after it, so
            // keys given without a section header fall into [client].
            File.WriteAllText(Path.Combine(ExeDir, "MelvaVia.ini"), "[client]\r\ndossier=" + ClientDir + "\r\n" + ini);
            foreach (string f in new[] { "launcher.ini", "comptes.dat" })
                if (File.Exists(Path.Combine(MelvaVia.Config.AppDataDir, f))) File.Delete(Path.Combine(MelvaVia.Config.AppDataDir, f));
        }

        public void AddIni(string text) { File.AppendAllText(Path.Combine(ExeDir, "MelvaVia.ini"), text); }

        /// <summary>
        /// A new Config on each call, so a test can see what an earlier Config saved.
        /// </summary>
        public MelvaVia.Config Config() { return new MelvaVia.Config(ExeDir, null); }

        public string Write(string relative, string text)
        {
            string p = Path.Combine(ClientDir, relative);
            // Creates any missing parent folders, so paths like savedata/OptionInfo.lua work on an
            // empty client folder.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        /// <summary>Copies the game stand-in into the client folder.</summary>
        public void AddGame()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrisaVioRO.exe"), Path.Combine(ClientDir, "BrisaVioRO.exe"));
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the caller
            // can bind the port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts the server stand-in on a free port, publishing `published` under /maj/.</summary>
        public static Stubs.Serveur Server(string published, params string[] options)
        {
            var o = new Dictionary<string, string> { ["port"] = FreePort().ToString(), ["maj"] = published };
            // Options come in name-value pairs and may override port or maj. An odd last item is
            // ignored because i + 1 must stay in range.
            for (int i = 0; i + 1 < options.Length; i += 2) o[options[i]] = options[i + 1];
            var server = new Stubs.Serveur(o);
            server.Start();
            return server;
        }

        /// <summary>A folder of files, each given as its path and text.</summary>
        public string Folder(string name, params string[] files)
        {
            string dir = Path.Combine(Root, name);
            // The same pairing as Server: an unpaired last path is ignored, and the folder is only
            // created when at least one file is written.
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                string p = Path.Combine(dir, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, files[i + 1]);
            }
            return dir;
        }

        /// <summary>Runs a copy of MelvaVia.exe from the launcher folder; returns its exit code.</summary>
        public int RunLauncher(string args)
        {
            string exe = Path.Combine(ExeDir, "MelvaVia.exe");
            // The copy is made once per sandbox, so the launcher runs from ExeDir beside its
            // MelvaVia.ini.
            if (!File.Exists(exe)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelvaVia.exe"), exe);
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = ExeDir }))
            {
                // After 60 seconds the process is killed and -1 is returned in place of an exit
                // code.
                if (!p.WaitForExit(60000)) { p.Kill(); return -1; }
                return p.ExitCode;
            }
        }

        /// <summary>Waits for the game stand-in to record a start.</summary>
        public string Launches()
        {
            string p = Path.Combine(ClientDir, "lancements.txt");
            // Polls up to 100 times at 100 ms, about ten seconds, then waits 200 ms more to give
            // the writer time to finish. An empty string means no start was recorded.
            for (int i = 0; i < 100 && !File.Exists(p); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }
    }
}
