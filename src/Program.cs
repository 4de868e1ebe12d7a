/*
 * Entry point and startup decisions for the launcher. Main installs a resolver for the embedded
 * WebView2 assemblies before Run, the method that uses them, is compiled. Run parses options,
 * cleans update leftovers, builds Config and Client, recovers an interrupted update and extracts
 * the loader DLL. It then picks one path: open an existing install elsewhere, run a headless
 * update, do a windowless --start launch, or show the UI. A mutex named from the client folder
 * allows one UI per folder; a second instance brings the first window forward instead. The UI is
 * MainForm when a WebView2 runtime exists and --simple is absent, otherwise FallbackForm.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace MelvaVia
{
    /// <summary>
    /// Plain data holder; the shown code has no logic in it.
    /// </summary>
    public sealed class UpdateProgress
    {
        public string Phase;     public double Percent;    public string Detail;    public string ErrorKey;
    }
    public sealed class Options
    {
        public string Client;
        public string Lang;
        public bool Start;
        public bool Simple;
        public bool Dev;
        public string DevScript;
        public string DevCapture;
        public bool AfterUpdate;
        public bool Installation;    public bool Headless;
        public string Dossier;
        /// <summary>
        /// Unknown arguments are ignored and a later repeat overwrites an earlier one. A value flag
        /// takes the next argument only when one exists: ["--client","D:\Jeu","--start"] gives
        /// Client "D:\Jeu" and Start true, while a trailing "--client" is skipped.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
                if (a.StartsWith("--lang=")) o.Lang = a.Substring(7).ToLowerInvariant();
                else if (a == "--client" && v != null) { o.Client = v; i++; }
                else if (a == "--start") o.Start = true;
                else if (a == "--simple") o.Simple = true;
                else if (a == "--apres-maj") o.AfterUpdate = true;
                else if (a == "--installation") o.Installation = true;
                else if (a == "--maj-sans-fenetre") o.Headless = true;
                else if (a == "--dev") o.Dev = true;
                else if (a.StartsWith("--dossier=")) o.Dossier = a.Substring(10);
                else if (a == "--dev-script" && v != null) { o.DevScript = v; i++; }
                else if (a == "--dev-capture" && v != null) { o.DevCapture = v; i++; }
            }
            return o;
        }
    }
    static class Program
    {
        /// <summary>
        /// Kept so the WebView2 crash handler can restart the launcher with the same arguments.
        /// </summary>
        public static string[] Args = new string[0];
        public static Options Opts = new Options();
        public const string WindowTitle = "Lanceur DORRIRA";
        [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
        /// <summary>Mode installation d'un jeu neuf : l'exe est dans le dossier à installer,
        /// sans client dessous, sans instance, avant toute première page web.</summary>
        public static bool InstallMode;
        /// <summary>
        /// Set when the folder holds an old client; it forces install mode and makes a headless
        /// update refuse to run.
        /// </summary>
        public static string OldClientDir;
        /// <summary>Dossier d'une installation commencée : proposée, jamais imposée.</summary>
        public static string ResumeDir;
        [STAThread]
        static int Main(string[] args)
        {
            // The handler must exist before any WebView2 type is loaded, which is why Run is a
            // separate method.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            return Run(args);
        }
        // Les assemblies WebView2 sont embarquées : Main n'en touche aucun type, Run est compilé après l'abonnement.
        static Assembly ResolveEmbedded(object sender, ResolveEventArgs e)
        {
            // Only WebView2 assemblies are served, from resources named "lib/<name>.dll";
            // returning null lets normal resolution failure continue.
            string name = new AssemblyName(e.Name).Name;
            if (!name.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal)) return null;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lib/" + name + ".dll"))
            {
                if (s == null) return null;
                // The whole resource is buffered and the assembly is loaded from those bytes.
                byte[] data = new byte[s.Length];
                s.Read(data, 0, data.Length);
                return Assembly.Load(data);
            }
        }
        // Sans WebView2Loader.dll à côté de l'exe, la copie embarquée est extraite dans les données locales.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void PrepareLoader(string exeDir)
        {
            // A loader DLL beside the executable takes priority, and nothing is extracted.
            if (File.Exists(Path.Combine(exeDir, "WebView2Loader.dll"))) return;
            try
            {
                string dir = Path.Combine(Config.LocalDataDir, "bin");
                string target = Path.Combine(dir, "WebView2Loader.dll");
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lib/WebView2Loader.dll"))
                {
                    if (s == null) return;
                    // Extraction happens only when the file is missing or its size differs;
                    // writing to ".tmp" and then moving means the final name never holds a partial
                    // copy.
                    if (!File.Exists(target) || new FileInfo(target).Length != s.Length)
                    {
                        Directory.CreateDirectory(dir);
                        using (FileStream fs = File.Create(target + ".tmp")) s.CopyTo(fs);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(target + ".tmp", target);
                    }
                }
                // Set even when the existing copy was already up to date; any failure is only
                // logged.
                CoreWebView2Environment.SetLoaderDllFolderPath(dir);
            }
            catch (Exception ex) { Log.Write("WebView2Loader : " + ex.Message); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            Args = args;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Init();
            // Both handlers only log; they do not stop the process.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("Erreur non gérée : " + e.ExceptionObject);
            Application.ThreadException += (s, e) => Log.Write("Erreur non gérée : " + e.Exception);
            Options opts = Options.Parse(args);
            Opts = opts;
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            // Restes d'une mise à jour précédente (nettoyage immédiat + après le démarrage du jeu)
            Updater.CleanLeftovers(exeDir);
            // The delayed second pass runs on a pool thread and is not awaited.
            Task.Delay(8000).ContinueWith(_ => Updater.CleanLeftovers(exeDir));
            Config cfg = new Config(exeDir, opts.Client);
            Client client = new Client(cfg);
            Log.Write("Démarrage " + Bridge.Version + " : client " + cfg.ClientDir + ", exe " + cfg.ClientExe);
            // Recovery gets a callback telling it whether the game is running; a failure is logged
            // and startup continues.
            try { Updater.Recover(cfg.ClientDir, () => client.IsRunning()); }
            catch (Exception ex) { Log.Write("Reprise de la mise à jour : " + ex.Message); }
            PrepareLoader(exeDir);
            // Full paths without trailing backslashes are compared case-insensitively, so
            // "C:\Jeu\" and "c:\jeu" count as the same folder.
            bool exeHere = string.Equals(Path.GetFullPath(cfg.ClientDir).TrimEnd('\\'),
                Path.GetFullPath(exeDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            // Fresh install: an update URL is set, no client executable and no IxriNex.ini exist,
            // --installation is absent, and the client folder is the executable's own folder.
            InstallMode = cfg.UpdateUrl.Length > 0 && !client.ExeFound && !File.Exists(Path.Combine(cfg.ClientDir, "IxriNex.ini"))
                && !opts.Installation && exeHere;
            // An old client in this folder forces install mode even when the other install
            // conditions fail.
            if (cfg.UpdateUrl.Length > 0 && !opts.Installation && exeHere && Installer.IsOldClient(cfg.ClientDir))
            {
                OldClientDir = Path.GetFullPath(cfg.ClientDir).TrimEnd('\\');
                InstallMode = true;
                Log.Write("Ancien client (patcheur Thor) dans " + OldClientDir + " : installation du nouveau client dans un autre dossier");
            }
            // Only for a plain fresh install outside dev mode; the folder of an earlier install
            // comes from the saved preferences.
            if (InstallMode && !opts.Dev && OldClientDir == null)
            {
                // Déjà installé ailleurs : on ouvre ce lanceur-là au lieu d'installer un doublon.
                // Un installateur non fini (clic accidentel pendant la copie) se reprend, pas autre chose.
                string remembered = cfg.Prefs.Get("lanceur", "dossier_jeu", "");
                string other = remembered.Length > 0 ? Path.Combine(remembered, "MelvaVia.exe") : null;
                // The remembered folder counts only if its launcher exists and it is not this
                // client folder.
                bool valid = other != null && File.Exists(other)
                    && !string.Equals(Path.GetFullPath(remembered).TrimEnd('\\'), cfg.ClientDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                if (valid && !Installer.IsComplete(remembered))
                {
                    // Jamais à l'aveugle : l'installateur propose, l'utilisateur décide.
                    ResumeDir = Path.GetFullPath(remembered).TrimEnd('\\');
                    Log.Write("Installation pas finie dans " + ResumeDir + " : proposée, pas imposée");
                    valid = false;
                }
                if (valid)
                {
                    Log.Write("Déjà installé dans " + remembered + " : on ouvre ce lanceur");
                    // This process exits without any UI once the other launcher is started.
                    Process.Start(new ProcessStartInfo(other) { WorkingDirectory = remembered, UseShellExecute = false });
                    return 0;
                }
            }
            // A failure to set the language is logged and not fatal.
            if (opts.Lang != null)
            {
                try { client.SetLanguage(opts.Lang); }
                catch (Exception ex) { Log.Write("Langue " + opts.Lang + " : " + ex.Message); }
            }
            // Exit codes here: 3 refused for an old client, 1 on failure, 0 when no restart is
            // needed, otherwise the relayed launcher's code.
            if (opts.Headless)
            {
                // Mise à jour automatique au démarrage : aucune fenêtre WebView2.
                if (OldClientDir != null)
                {
                    Log.Write("Mise à jour sans fenêtre refusée : ancien client, il faut installer le nouveau ailleurs");
                    return 3;
                }
                try
                {
                    Updater u = new Updater(cfg, client);
                    // The update runs synchronously on the main thread, and its progress reports
                    // are discarded.
                    u.RunAsync(false, _ => { }, CancellationToken.None).GetAwaiter().GetResult();
                    if (!u.RestartNeeded) return 0;
                    // Lanceur remplacé : celui-ci passe le relais au nouveau qui poursuit le jeu.
                    Log.Write("Mise à jour sans fenêtre : nouveau lanceur, il prend la suite");
                    // The new launcher gets the same quoted arguments; waiting for it passes its
                    // exit code on to whoever started this process.
                    Process relay = Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                        string.Join(" ", Array.ConvertAll(args, Quote)))
                    { UseShellExecute = false, WorkingDirectory = exeDir });
                    relay.WaitForExit();
                    return relay.ExitCode;
                }
                catch (Exception ex) { Log.Write("Mise à jour sans fenêtre : " + ex.Message); return 1; }
            }
            // If the launch returns false or throws, startup falls through to the UI.
            if (opts.Start)
            {
                // MelvaVia.exe --start : le dernier compte se reconnecte, le jeu se lance, sans fenêtre
                try { if (LaunchRemembered(cfg, client)) return 0; }
                catch (Exception ex) { Log.Write("Lancement : " + ex.Message); }
            }
            // The name is the lower-cased folder's hash as eight hex digits, so a hash of -1 gives
            // "MelvaVia-ffffffff"; owner says whether this process got the mutex.
            using (Mutex mutex = new Mutex(true, "MelvaVia-"
                + cfg.ClientDir.ToLowerInvariant().GetHashCode().ToString("x8"), out bool owner))
            {
                // A relaunch after an update waits up to 15 s for the previous instance to release
                // the mutex; one that exited without releasing it leaves it abandoned, and ours.
                if (!owner && opts.AfterUpdate)   // relais de mise à jour
                    try { owner = mutex.WaitOne(15000); } catch (AbandonedMutexException) { owner = true; }
                // Another instance owns the folder: its window is restored and brought forward,
                // and this process exits with 0.
                if (!owner)
                {
                    IntPtr hwnd = IntPtr.Zero;
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath)))
                    {
                        try
                        {
                            // Reading another process's main module can throw; such processes are
                            // skipped.
                            if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero
                                && string.Equals(p.MainModule.FileName, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                            { hwnd = p.MainWindowHandle; break; }
                        }
                        catch (Exception) { }
                    }
                    // Without a matching process window, the window is looked up by its title.
                    if (hwnd == IntPtr.Zero) hwnd = FindWindow(null, WindowTitle);
                    if (hwnd != IntPtr.Zero) { ShowWindow(hwnd, 9 /*SW_RESTORE*/); SetForegroundWindow(hwnd); }
                    return 0;
                }
                // Null means no WebView2 runtime was found, which selects FallbackForm.
                string wv = WebView2Version();
                Log.Write("WebView2 : " + (wv ?? "absent"));
                if (wv == null || opts.Simple) Application.Run(new FallbackForm(cfg, client, opts));
                else Application.Run(new MainForm(cfg, client, wv, opts));
                // Released only after the form's message loop ends; the using block then disposes
                // the mutex.
                mutex.ReleaseMutex();
            }
            return 0;
        }
        /// <summary>
        /// Quotes one argument for a command line; its trailing backslashes are doubled so that
        /// they do not escape the closing quote.
        /// </summary>
        internal static string Quote(string a)
        {
            // Example: C:\Jeu\ becomes "C:\Jeu\\", its one trailing backslash doubled before the
            // closing quote.
            return "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"";
        }
        /// <summary>--start : reconnexion au dernier compte et lancement, sans interface.</summary>
        static bool LaunchRemembered(Config cfg, Client client)
        {
            // Pas de jeu par-dessus une mise à jour inachevée, quitte à ouvrir le lanceur.
            string why;
            // With an unfinished update the game is not started, and false sends startup on to the
            // UI.
            if (cfg.UpdateUrl.Length > 0 && !Updater.CanPlay(cfg.ClientDir, out why))
            {
                Log.Write("--start : mise à jour inachevée, ouverture du lanceur");
                return false;
            }
            AccountManager accounts = new AccountManager(cfg.AuthUrl);
            // Without an account system the game starts with no name and no token.
            if (!accounts.Enabled)
            {
                client.Launch(null, null);
                return true;
            }
            // No remembered account means no token, so the UI opens instead.
            if (accounts.Store.Current == null) return false;
            // A failed resume yields null; otherwise the first item of LaunchToken's result is the
            // token.
            Task<string> resume = Task.Run(async () =>
                (await accounts.Resume(accounts.Store.Current)).Ok ? (await accounts.LaunchToken(null)).Item1 : null);
            // Waits at most 20 s; a timeout or a null token opens the UI, and a faulted task
            // throws into Run's catch.
            if (!resume.Wait(20000) || resume.Result == null)
            {
                Log.Write("--start : pas de jeton, ouverture du lanceur");
                return false;
            }
            client.Launch(accounts.Name, resume.Result);
            return true;
        }
        static string WebView2Version()
        {
            // Any exception maps to null, treated as no runtime installed.
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Exception) { return null; }
        }
    }
}
