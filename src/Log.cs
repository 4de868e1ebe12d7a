using System;
using System.IO;
using System.Text;

namespace MelvaVia
{
    /// Journal du lanceur : launcher.log dans les données locales, une ligne datée par message.
    public static class Log
    {
        private static readonly object gate = new object();
        private static readonly string path = Path.Combine(Config.LocalDataDir, "launcher.log");

        /// <summary>Crée le dossier ; au-delà de 1 Mo, le journal devient launcher.log.old et repart de zéro.</summary>
        public static void Init()
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Config.LocalDataDir);
                    if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                    {
                        if (File.Exists(path + ".old")) File.Delete(path + ".old");
                        File.Move(path, path + ".old");
                    }
                }
            }
            catch (Exception) { }
        }

        public static void Write(string message)
        {
            try
            {
                lock (gate)
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
