using System;
using System.IO;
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
            string home = Path.Combine(Path.GetTempPath(), "melvavia-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }

        public readonly string Root = Path.Combine(Path.GetTempPath(), "melvavia-" + Guid.NewGuid().ToString("N"));
        public string ExeDir { get { return Path.Combine(Root, "lanceur"); } }
        public string ClientDir { get { return Path.Combine(Root, "client"); } }

        public Sandbox(string ini = "")
        {
            Directory.CreateDirectory(ExeDir);
            Directory.CreateDirectory(ClientDir);
            File.WriteAllText(Path.Combine(ExeDir, "MelvaVia.ini"), "[client]\r\ndossier=" + ClientDir + "\r\n" + ini);
            if (File.Exists(Path.Combine(MelvaVia.Config.AppDataDir, "launcher.ini"))) File.Delete(Path.Combine(MelvaVia.Config.AppDataDir, "launcher.ini"));
        }

        public MelvaVia.Config Config() { return new MelvaVia.Config(ExeDir, null); }

        public string Write(string relative, string text)
        {
            string p = Path.Combine(ClientDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        /// <summary>Copies the game stand-in into the client folder.</summary>
        public void AddGame()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrisaVioRO.exe"), Path.Combine(ClientDir, "BrisaVioRO.exe"));
        }

        /// <summary>Waits for the game stand-in to record a start.</summary>
        public string Launches()
        {
            string p = Path.Combine(ClientDir, "lancements.txt");
            for (int i = 0; i < 100 && !File.Exists(p); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }
    }
}
