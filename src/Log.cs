using System;
using System.IO;
using System.Text;

namespace MelvaVia
{
    /// Journal du lanceur : launcher.log dans les données locales, une ligne datée par message.
    public static class Log
    {
        private static readonly object gate = new object();
        private static string path;

        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(Config.LocalDataDir);
                string file = Path.Combine(Config.LocalDataDir, "launcher.log");
                // Au-delà de 1 Mo, le journal repart de zéro et l'ancien devient launcher.log.old.
                if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024)
                {
                    if (File.Exists(file + ".old")) File.Delete(file + ".old");
                    File.Move(file, file + ".old");
                }
                lock (gate) path = file;
            }
            catch (Exception) { }
        }

        public static void Write(string message)
        {
            try
            {
                lock (gate)
                {
                    if (path == null) return;
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }
    }
}
