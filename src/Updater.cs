using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelvaVia
{
    /// Tailles lues dans le manifeste, pour le choix du pack HD et l'installation.
    public sealed class HdInfo
    {
        public bool Available { get { return ExtraSize > 0; } }
        public long ExtraSize;       // octets des fichiers HD
        public long ClientSize;      // octets d'un client std dans la langue actuelle
        public long BasicSaving;     // octets des fichiers std, absents d'un client basique
        public bool BasicAvailable { get { return BasicSaving > 0; } }
    }

    /// Erreur de mise à jour : une clé de texte de la page et ses variables.
    public sealed class UpdateException : Exception
    {
        public string Key { get; }
        public Dictionary<string, object> Vars { get; }

        public UpdateException(string key, Dictionary<string, object> vars = null) : base(key)
        {
            Key = key;
            Vars = vars;
        }
    }

    /// Mise à jour du client et du lanceur depuis le serveur de mise à jour.
    public sealed class Updater
    {
        public Updater(Config cfg, Client client) { }

        public string Version { get { throw new NotImplementedException(); } }
        public string Language { get { throw new NotImplementedException(); } }
        public bool RestartNeeded { get { throw new NotImplementedException(); } }
        public bool HasBackground { get { throw new NotImplementedException(); } }
        public Action<HdInfo> OnManifest;

        public Task RunAsync(bool repair, Action<UpdateProgress> report, CancellationToken ct) { throw new NotImplementedException(); }
        public Task RunBackgroundAsync(Action<UpdateProgress> report, CancellationToken ct) { throw new NotImplementedException(); }
        public Task<HdInfo> PeekAsync(CancellationToken ct, bool updateLauncher) { throw new NotImplementedException(); }
        public static bool CanPlay(string dir, out string key) { throw new NotImplementedException(); }
        public static void Recover(string dir, Func<bool> isRunning) { throw new NotImplementedException(); }

        /// <summary>Restes d'un remplacement du lanceur (*.old, *.new) ; un fichier verrouillé attend le prochain passage.</summary>
        public static void CleanLeftovers(string exeDir)
        {
            foreach (string pattern in new[] { "*.old", "*.new" })
            {
                string[] files;
                try { files = Directory.GetFiles(exeDir, pattern); }
                catch (Exception) { return; }
                foreach (string f in files)
                {
                    try { File.Delete(f); }
                    catch (Exception) { }
                }
            }
        }
    }
}
