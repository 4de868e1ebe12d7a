/*
 * Reads MelvaVia.ini, next to the launcher executable, once during construction into read-only
 * properties: client folder and executable, argument templates, site, update and login URLs,
 * server address, allowed regions, default theme and a link table. Missing entries fall back to
 * built-in defaults. User choices live in a separate launcher.ini in the roaming application-data
 * folder, exposed as Prefs, and Theme and Region combine the two sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MelvaVia
{
    /// Everything the launcher needs to know, from MelvaVia.ini next to the
    /// executable.
    public sealed class Config
    {
        /// <summary>
        /// AppDataDir is under the roaming profile and holds launcher.ini; LocalDataDir is the
        /// machine-local counterpart.
        /// </summary>
        public static readonly string AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORRIRA");
        public static readonly string LocalDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORRIRA");
        /// <summary>
        /// Besides being the update default, this decides whether a built-in mirror is supplied.
        /// </summary>
        public const string DefaultUpdateUrl = "https://dl.game.example/dorrira-maj/";

        public string ExeDir { get; }
        public string ClientDir { get; private set; }
        private string configuredExe;
        /// <summary>
        /// Order matters: ClientExe takes the first name found on disk and falls back to the first
        /// entry.
        /// </summary>
        private static readonly string[] KnownExes = { "BrisaVioRO.exe", "2020-03-04aRagexeRE_dorrira.exe" };

        /// The client executable: the explicit [client] exe= setting, else the known DORRIRA names.
        public string ClientExe
        {
            get
            {
                // A non-empty exe= value wins even if that file does not exist. Otherwise the
                // first known name present is used, and if none is present the first name is
                // returned anyway, so ExeFound reports false.
                if (configuredExe.Length > 0) return configuredExe;
                foreach (string name in KnownExes) if (File.Exists(Path.Combine(ClientDir, name))) return name;
                return KnownExes[0];
            }
        }
        public string ClientArgs { get; private set; }
        public string TokenArgs { get; private set; }
        public string AuthUrl { get; private set; }
        public string FeedUrl { get; private set; }
        public string UpdateUrl { get; private set; }
        public string UpdateMirror { get; private set; }
        public string ServerHost { get; private set; }
        public int ServerPort { get; private set; }
        /// Optional login-server regions; empty = the client's automatic one.
        public List<string> Regions { get; } = new List<string>();
        public string DefaultTheme { get; private set; }
        public Dictionary<string, string> Links { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public IniDoc Prefs { get; }

        /// <summary>
        /// clientOverride, when not null, takes precedence over [client] dossier.
        /// </summary>
        public Config(string exeDir, string clientOverride)
        {
            this.ExeDir = exeDir;
            var ini = new IniDoc(Path.Combine(exeDir, "MelvaVia.ini"));
            string dir = clientOverride ?? ini.Get("client", "dossier", ".");
            // A relative folder is resolved against exeDir ("." is exeDir itself), and GetFullPath
            // makes it absolute for the directory comparison in Client.IsRunning.
            ClientDir = Path.GetFullPath(Path.IsPathRooted(dir) ? dir : Path.Combine(exeDir, dir));
            configuredExe = ini.Get("client", "exe", "");
            ClientArgs = ini.Get("client", "arguments", "");
            TokenArgs = ini.Get("client", "arguments_jeton", "-t:{jeton} {identifiant} server");
            FeedUrl = ini.Get("site", "flux", "https://game.example/launcher/feed.php");
            UpdateUrl = ini.Get("site", "maj", DefaultUpdateUrl);
            // The mirror is empty when updates are off. With the default update URL it defaults to
            // the built-in mirror; with a custom URL it defaults to empty.
            UpdateMirror = UpdateUrl.Length == 0 ? "" : ini.Get("site", "maj_secours", UpdateUrl == DefaultUpdateUrl ? "https://mirror.example/dorrira-maj/" : "");
            AuthUrl = SafeAuthUrl(ini.Get("site", "connexion", ""));
            ServerHost = ini.Get("serveur", "adresse", "");
            ServerPort = ini.GetInt("serveur", "port", 6900);
            // Entries are trimmed, and only those of 1–19 letters, digits, "_" or "-" are kept:
            // "eu, us ,bad region" yields eu and us.
            foreach (string r in ini.Get("serveur", "regions", "").Split(','))
                if (Regex.IsMatch(r.Trim(), @"^[A-Za-z0-9_-]{1,19}$")) Regions.Add(r.Trim());
            DefaultTheme = ini.Get("lanceur", "apparence", "s");
            Links["discord"] = ini.Get("liens", "discord", "https://discord.gg/INVITE_CODE");
            Links["wiki"] = ini.Get("liens", "wiki", "https://game.example/en/guides/");
            Links["site"] = ini.Get("liens", "site", "https://game.example/");
            Links["vote"] = ini.Get("liens", "vote", "https://game.example/en/vote/");
            Links["support"] = ini.Get("liens", "support", "https://game.example/bug-tracker/");
            // The shop link reads "don" first, then "boutique", then the built-in address.
            Links["shop"] = ini.Get("liens", "don", ini.Get("liens", "boutique", "https://game.example/?module=donate"));
            Links["create"] = ini.Get("liens", "inscription", "https://game.example/?module=account&action=create");
            Links["forgot"] = ini.Get("liens", "oubli", "https://game.example/?module=account&action=resetpass");
            Links["news"] = ini.Get("liens", "news", "https://game.example/en/news/");
            // This link is fixed and cannot be changed from the ini.
            Links["webview2"] = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
            Prefs = new IniDoc(Path.Combine(AppDataDir, "launcher.ini"));
        }

        /// <summary>
        /// Only "a", "g" and "h" pass; anything else, including an unknown DefaultTheme, becomes
        /// "s".
        /// </summary>
        public string Theme { get { string t = Prefs.Get("lanceur", "apparence", DefaultTheme); return t == "a" || t == "g" || t == "h" ? t : "s"; } }
        public string Region
        {
            get
            {
                // Returns the configured spelling of a region matching the preference without
                // case, or null for "auto" and any value not listed, which makes Launch add no
                // region argument.
                string r = Prefs.Get("jeu", "region", "auto");
                return Regions.Find(x => string.Equals(x, r, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static string SafeAuthUrl(string url)
        {
            Uri u;
            if (url.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out u)) return "";
            bool local = u.Scheme == "http" && (u.Host == "localhost" || u.Host == "127.0.0.1");
            if (u.Scheme != "https" && !local) { Log.Write("[site] connexion= ignoré : il faut une adresse https:// (" + url + ")"); return ""; }
            return url.EndsWith("/") ? url : url + "/";
        }

        /// True for the site's host and its subdomains, over http or https.
        public static bool IsSiteUrl(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) return false;
            return u.Host == "game.example" || u.Host.EndsWith(".game.example", StringComparison.OrdinalIgnoreCase);
        }
    }
}
