/*
 * Wraps the game client folder named by Config. It checks whether that folder's executable is
 * running, starts it (plain, with a login token, or in replay mode), and reads and writes settings
 * kept in three files: dorrira.ini in the client folder, dgVoodoo.conf, and
 * savedata/OptionInfo.lua. SetLanguage and ApplySetting call EnsureClosed before writing, so
 * nothing is changed while a copy of the executable from this folder runs. Every launch first runs
 * PrepareDisplay, which aligns the .conf with the Quality preference and replaces fresh-install
 * OptionInfo values with the primary screen's size. Optional DLLs are switched on and off by
 * moving them between the client folder and the _pack_visuel_off subfolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MelvaVia
{
    /// <summary>
    /// Thrown by EnsureClosed when IsRunning reports a matching process; FallbackForm catches it to
    /// show its "running" text instead of a generic error.
    /// </summary>
    public sealed class ClientRunningException : Exception
    {
        public ClientRunningException() { }
    }

    public sealed class Client
    {
        /// <summary>
        /// PackActive needs both of these files in the client folder, while PackAvailable and
        /// SetReshade look only at the first one.
        /// </summary>
        private static readonly string[] PackDlls = { "DDraw.dll", "D3DImm.dll" };
        private const string ReshadeDll = "dxgi.dll";
        /// <summary>
        /// Subfolder of the client folder where MoveOut parks disabled DLLs and from which MoveIn
        /// restores them.
        /// </summary>
        private const string PackOffDir = "_pack_visuel_off";
        /// <summary>
        /// While this text is in OptionInfo.lua the size values count as unset: PrepareDisplay and
        /// ReadSettings test for it, and WriteOptionInfo deletes the line that starts with it.
        /// </summary>
        private const string FreshMarker = "-- DORRIRA : reglages d'origine";

        /// <summary>
        /// Maps the setting keys used by ReadSettings and ApplySetting to dorrira.ini sections,
        /// each holding a boolean "actif" that reads as true when absent.
        /// </summary>
        private static readonly Dictionary<string, string> UiSections = new Dictionary<string, string>
        {
            { "ui.dialogue", "dialogue" }, { "ui.chat", "chat" }, { "ui.statut", "statut" }, { "ui.pluie", "pluie" },
        };
        /// <summary>
        /// Captures the name and signed integer of lines such as OptionInfoList["WIDTH"] = 1920
        /// that start a line; lines whose value is not a plain integer are not matched.
        /// </summary>
        private static readonly Regex OptionLine = new Regex("^OptionInfoList\\[\"(\\w+)\"\\]\\s*=\\s*(-?\\d+)", RegexOptions.Multiline);
        private readonly Config cfg;

        public Client(Config cfg) { this.cfg = cfg; }

        public string Dir { get { return cfg.ClientDir; } }
        public string Exe { get { return cfg.ClientExe; } }
        /// <summary>
        /// Rebuilt on every call, and ClientExe may probe the disk each time, so the result follows
        /// files added or removed since startup.
        /// </summary>
        public string ExePath { get { return Path.Combine(Dir, Exe); } }
        public bool ExeFound { get { return File.Exists(ExePath); } }
        /// <summary>
        /// P builds a path directly in the client folder, Off the same name inside the disabled-DLL
        /// subfolder.
        /// </summary>
        private string P(string name) { return Path.Combine(Dir, name); }
        private string Off(string name) { return Path.Combine(Dir, PackOffDir, name); }

        // -------------------------------------------------- running check
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Gets the full image path of a process through a handle opened with limited query rights.
        /// It returns null if either the open or the query fails, and the handle is closed in
        /// finally on every path.
        /// </summary>
        private static string ProcessPath(Process p)
        {
            const int query = 0x1000; // PROCESS_QUERY_LIMITED_INFORMATION
            IntPtr handle = OpenProcess(query, false, p.Id);
            if (handle == IntPtr.Zero) return null;
            try
            {
                // The buffer holds 1024 characters; size goes in as that capacity and comes back
                // as the written length, and a longer path makes the query fail and return null.
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(handle); }
        }

        /// <summary>
        /// Looks up processes by the executable name without its extension (BrisaVioRO.exe gives
        /// BrisaVioRO), then keeps only those whose image lies directly in Dir, compared without
        /// case. A same-named executable in another folder does not count.
        /// </summary>
        public bool IsRunning()
        {
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
            using (p)
            {
                string path = ProcessPath(p);
                // Also true when the path cannot be read, so a process that cannot be inspected
                // blocks writes just as a confirmed match does.
                if (path == null) return true;   // in doubt, refuse: never patch a running client
                if (string.Equals(Path.GetDirectoryName(path), Dir, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Guard for every write path; IsRunning's process scan runs on each call.
        /// </summary>
        private void EnsureClosed() { if (IsRunning()) throw new ClientRunningException(); }

        // -------------------------------------------------------- launch
        public void Launch(string id = null, string token = null)
        {
            // Throws FileNotFoundException carrying only the executable name. PrepareDisplay runs
            // next and logs its own errors, so display preparation never stops a launch.
            if (!ExeFound) throw new FileNotFoundException(Exe);
            PrepareDisplay();
            string args = cfg.ClientArgs;
            if (token != null)   // a token and its account id go before the other arguments
                args = (cfg.TokenArgs.Replace("{jeton}", token).Replace("{identifiant}", id) + " " + args).Trim();
            // Config.Region is null unless the saved preference names one of the configured
            // regions, so "auto" adds nothing; otherwise, for example, " -region:eu" is appended
            // last.
            if (cfg.Region != null)
                args = (args + " -region:" + cfg.Region).Trim();
            // WorkingDirectory makes paths relative to the client resolve inside its own folder.
            var psi = new ProcessStartInfo(ExePath, args) { WorkingDirectory = Dir, UseShellExecute = true };
            Process.Start(psi);
            // The log records the account id and the fact that a token was used, but not the token
            // itself.
            Log.Write("Jeu lancé : " + ExePath + (token != null ? " (compte " + id + ", avec jeton)" : "") + (cfg.Region != null ? " région " + cfg.Region : ""));
        }

        /// <summary>
        /// Same existence check and display preparation as Launch, but the only argument is
        /// -Replay: no configured arguments, token or region.
        /// </summary>
        public void LaunchReplay()
        {
            if (!ExeFound) throw new FileNotFoundException(Exe);
            PrepareDisplay();
            Process.Start(new ProcessStartInfo(ExePath, "-Replay") { WorkingDirectory = Dir, UseShellExecute = true });
            Log.Write("Replay lancé : " + ExePath);
        }

        /// <summary>
        /// Unlike the launches, this skips PrepareDisplay and the running check, and the exception
        /// carries the full path.
        /// </summary>
        public void OpenSetup()
        {
            string p = P("setup.exe");
            if (!File.Exists(p)) throw new FileNotFoundException(p);
            Process.Start(new ProcessStartInfo(p) { WorkingDirectory = Dir, UseShellExecute = true });
        }

        // ------------------------------------------------------ settings
        public static Size ScreenSize
        {
            // Pixel size of the primary screen only, read fresh on each access.
            get { return Screen.PrimaryScreen.Bounds.Size; }
        }

        private bool PackActive { get { return File.Exists(P(PackDlls[0])) && File.Exists(P(PackDlls[1])); } }

        public string Quality
        {
            get
            {
                // Any missing or unknown stored value is reported as "auto", so the rest of the
                // class sees only the four known names.
                string q = cfg.Prefs.Get("affichage", "qualite", "auto");
                return q == "haute" || q == "normale" || q == "compatible" ? q : "auto";
            }
        }
        /// <summary>
        /// 1920x1080 gives true, 2560x1440 false; this decides what "auto" means in QualityValue.
        /// </summary>
        public static bool AutoIsHigh { get { return ScreenSize.Height <= 1080; } }

        /// <summary>
        /// Turns Quality into the DirectX Resolution value: "haute" is 2x, "normale" and
        /// "compatible" are unforced, and "auto" is 2x up to 1080 pixels high, otherwise max_isf.
        /// </summary>
        private string QualityValue
        {
            get
            {
                if (Quality == "haute") return "2x";
                if (Quality == "normale" || Quality == "compatible") return "unforced";
                return AutoIsHigh ? "2x" : "max_isf";
            }
        }

        /// Before the game starts: bring dgVoodoo.conf in line with the chosen
        /// quality and replace fresh-install display settings by the screen's size.
        private void PrepareDisplay()
        {
            try
            {
                // Leaves every file alone while the client runs; the surrounding catch logs any
                // failure and lets the launch go on.
                if (IsRunning()) return;
                if (PackActive)
                {
                    var conf = new IniDoc(P("dgVoodoo.conf"));
                    bool changed = false;
                    // Applied on every launch while "compatible" is chosen. It pins three .conf
                    // values and parks dxgi.dll, which needs no EnsureClosed here because
                    // IsRunning was checked just above.
                    if (conf.Exists && Quality == "compatible")
                    {
                        conf.Set("General", "OutputAPI", "bestavailable");
                        conf.Set("DirectX", "Antialiasing", "appdriven");
                        conf.Set("DirectXExt", "RTTexturesForceScaleAndMSAA", "false");
                        SetReshade(false);
                        changed = true;
                    }
                    // Resolution is written only when it differs, ignoring case, so the file is
                    // not saved when it already matches.
                    if (conf.Exists && !string.Equals(conf.Get("DirectX", "Resolution", ""), QualityValue, StringComparison.OrdinalIgnoreCase))
                    {
                        conf.Set("DirectX", "Resolution", QualityValue);
                        changed = true;
                        Log.Write("Affichage : dgVoodoo Resolution = " + QualityValue + " (qualité " + Quality + ")");
                    }

                    // fa stays null when the .conf is missing, which skips this step. An empty
                    // value becomes "fake", "x" becomes "x, fake", and any value already
                    // containing "fake" is left as is.
                    string fa = conf.Exists ? conf.Get("GeneralExt", "FullscreenAttributes", "") : null;
                    if (fa != null && fa.IndexOf("fake", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        conf.Set("GeneralExt", "FullscreenAttributes", fa.Length == 0 ? "fake" : fa + ", fake");
                        changed = true;
                        Log.Write("Affichage : dgVoodoo FullscreenAttributes = fake");
                    }
                    // All .conf edits are saved once, together.
                    if (changed) conf.Save();
                }
                // Once WriteOptionInfo removes the marker, this no longer matches, so the screen
                // size is written only on the first launch after a fresh install.
                if (File.Exists(OptionInfoPath) && File.ReadAllText(OptionInfoPath, Encoding.GetEncoding(1252)).Contains(FreshMarker))
                {
                    Size screen = ScreenSize;
                    WriteOptionInfo(new Dictionary<string, int>
                    {
                        { "WIDTH", screen.Width }, { "HEIGHT", screen.Height },
                        { "OLD_WIDTH", screen.Width }, { "OLD_HEIGHT", screen.Height },
                    }, true);
                    Log.Write(string.Format("Affichage : installation neuve, résolution de l'écran {0} × {1}", screen.Width, screen.Height));
                }
            }
            catch (Exception ex) { Log.Write("Affichage avant lancement : " + ex.Message); }
        }

        // ----------------------------------------------------- language
        public string GetLanguage()
        {
            // Lowercases the stored code and returns it only when Lang accepts it; anything else
            // is null, which FallbackForm replaces with the Windows language.
            string v = new IniDoc(P("dorrira.ini")).Get("langue", "code", null);
            return v != null && Lang.IsValid(v.ToLowerInvariant()) ? v.ToLowerInvariant() : null;
        }

        public void SetLanguage(string code)
        {
            // Validates the code before the running check. Choosing the current language returns
            // early without touching files, even while the client runs.
            if (!Lang.IsValid(code)) throw new ArgumentException("langue inconnue : " + code);
            if (code == GetLanguage()) return;
            EnsureClosed();
            var ini = new IniDoc(P("dorrira.ini"));
            ini.Set("langue", "code", code);
            ini.Save();
            Log.Write("Langue : " + code);
        }

        /// <summary>
        /// For each Lang code, true when it is "en" or when System/lang/&lt;code&gt; holds at least
        /// one file directly inside it; subfolders are not searched.
        /// </summary>
        public Dictionary<string, bool> LanguageFiles()
        {
            var files = new Dictionary<string, bool>();
            foreach (string code in Lang.Codes)
            {
                string d = Path.Combine(Dir, "System", "lang", code);
                files[code] = code == "en" || (Directory.Exists(d) && Directory.GetFiles(d).Length > 0);
            }
            return files;
        }

        // ---------------------------------------------- launcher site UI
        public string RememberedId()
        {
            // Reads the "ID" string from the 32-bit view of the local-machine key. Text after the
            // first NUL is dropped and the rest trimmed; an absent, empty or unreadable value
            // gives null.
            try
            {
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var key = root.OpenSubKey(@"SOFTWARE\Gravity Soft\Ragnarok"))
                {
                    string v = (key?.GetValue("ID") as string)?.Split('\0')[0].Trim();
                    return string.IsNullOrEmpty(v) ? null : v;
                }
            }
            catch (Exception) { return null; }
        }

        public string DllDate()
        {
            string p = P("dorrira.dll");
            // Local last-write time as day/month/year hours:minutes, or null when the file is
            // absent.
            return File.Exists(p) ? File.GetLastWriteTime(p).ToString("dd/MM/yyyy HH:mm") : null;
        }

        /// <summary>
        /// True when the first pack DLL is either in the folder or parked in the disabled
        /// subfolder.
        /// </summary>
        public bool PackAvailable { get { return File.Exists(P(PackDlls[0])) || File.Exists(Off(PackDlls[0])); } }

        /// <summary>
        /// Returns one flat map whose keys match those ApplySetting accepts, plus read-only entries
        /// qualityAutoHigh and screen.
        /// </summary>
        public Dictionary<string, object> ReadSettings()
        {
            var s = new Dictionary<string, object>();
            var ini = new IniDoc(P("dorrira.ini"));
            foreach (var e in UiSections) s[e.Key] = ini.GetBool(e.Value, "actif", true);
            s["dlg.police"] = ini.Get("dialogue", "police", "Arial");
            s["dlg.taille"] = ini.GetInt("dialogue", "taille", 13);

            var opt = ReadOptionInfo();
            // Without the file or while the fresh-install marker is there,
            // show the screen's size.
            bool fresh = false;
            // If reading fails, fresh stays false and the stored values are used.
            try { fresh = !File.Exists(OptionInfoPath) || File.ReadAllText(OptionInfoPath, Encoding.GetEncoding(1252)).Contains(FreshMarker); }
            catch (Exception) { }
            Size screen = ScreenSize;
            // A non-fresh file with WIDTH 1280 and HEIGHT 720 gives "1280x720"; if either value is
            // missing, the screen size is shown instead.
            s["res"] = fresh ? screen.Width + "x" + screen.Height
                : opt.ContainsKey("WIDTH") && opt.ContainsKey("HEIGHT") ? opt["WIDTH"] + "x" + opt["HEIGHT"]
                : screen.Width + "x" + screen.Height;
            int full;
            // Fullscreen is on only when the value exists and is non-zero.
            s["fullscreen"] = opt.TryGetValue("ISFULLSCREENMODE", out full) && full != 0;

            var conf = new IniDoc(P("dgVoodoo.conf"));
            s["pack"] = PackActive;
            s["reshade"] = File.Exists(P(ReshadeDll));
            s["aa"] = conf.Get("DirectX", "Antialiasing", "appdriven");
            // True only for exactly "2x", so auto quality on a screen up to 1080 pixels high also
            // shows as on.
            s["ssaa"] = string.Equals(conf.Get("DirectX", "Resolution", ""), "2x", StringComparison.OrdinalIgnoreCase);
            s["quality"] = Quality;
            s["qualityAutoHigh"] = AutoIsHigh;
            s["screen"] = ScreenSize.Width + "x" + ScreenSize.Height;
            s["vsync"] = conf.GetBool("DirectX", "ForceVerticalSync", false);
            return s;
        }

        /// <summary>
        /// EnsureClosed runs before any key check, so even an unknown key throws
        /// ClientRunningException while the client runs. The log line is written only after a
        /// branch succeeds.
        /// </summary>
        public void ApplySetting(string key, object value)
        {
            EnsureClosed();
            string section;
            if (UiSections.TryGetValue(key, out section))
            {
                var ini = new IniDoc(P("dorrira.ini"));
                ini.SetBool(section, "actif", Convert.ToBoolean(value));
                ini.Save();
            }
            else if (key == "dlg.police" || key == "dlg.taille")
            {
                string s = Convert.ToString(value);
                // Size is clamped to 10–18 (25 becomes 18, 7 becomes 10); a font name must be 1–40
                // letters, digits or spaces, or ArgumentException is thrown.
                if (key == "dlg.taille") s = Math.Max(10, Math.Min(18, Convert.ToInt32(value))).ToString();
                else if (!Regex.IsMatch(s, @"^[A-Za-z0-9 ]{1,40}$")) throw new ArgumentException("police");
                var ini = new IniDoc(P("dorrira.ini")); ini.Set("dialogue", key == "dlg.police" ? "police" : "taille", s); ini.Save();
            }
            else if (key == "quality")
            {
                string q = Convert.ToString(value);
                if (q != "auto" && q != "haute" && q != "normale" && q != "compatible") throw new ArgumentException("qualité");
                // The choice is stored in the launcher preferences, and only Resolution is updated
                // now; the "compatible" extras are applied by PrepareDisplay at the next launch.
                cfg.Prefs.Set("affichage", "qualite", q); cfg.Prefs.Save();
                var conf = new IniDoc(P("dgVoodoo.conf"));
                if (conf.Exists) { conf.Set("DirectX", "Resolution", QualityValue); conf.Save(); }
            }
            else if (key == "res")
            {
                // Each side takes 3 or 4 digits, as in "1920x1080", and the OLD_ values are set to
                // the same size.
                var m = Regex.Match(Convert.ToString(value), @"^(\d{3,4})x(\d{3,4})$");
                if (!m.Success) throw new ArgumentException("résolution");
                WriteOptionInfo(new Dictionary<string, int> { { "WIDTH", int.Parse(m.Groups[1].Value) }, { "HEIGHT", int.Parse(m.Groups[2].Value) }, { "OLD_WIDTH", int.Parse(m.Groups[1].Value) }, { "OLD_HEIGHT", int.Parse(m.Groups[2].Value) } }, true);
            }
            else if (key == "fullscreen")
            {
                WriteOptionInfo(new Dictionary<string, int> { { "ISFULLSCREENMODE", Convert.ToBoolean(value) ? 1 : 0 } }, true);
            }
            else if (key == "pack") { SetPack(Convert.ToBoolean(value)); }
            else if (key == "reshade") { SetReshade(Convert.ToBoolean(value)); }
            else if (key == "aa" || key == "ssaa" || key == "vsync")
            {
                var conf = new IniDoc(P("dgVoodoo.conf"));
                // These three keys need the .conf and throw if it is missing; antialiasing accepts
                // only the four listed values.
                if (!conf.Exists) throw new FileNotFoundException("dgVoodoo.conf");
                if (key == "aa")
                {
                    string v = Convert.ToString(value);
                    if (v != "appdriven" && v != "2x" && v != "4x" && v != "8x") throw new ArgumentException("anticrénelage");
                    conf.Set("DirectX", "Antialiasing", v);
                }
                else if (key == "ssaa") conf.Set("DirectX", "Resolution", Convert.ToBoolean(value) ? "2x" : "unforced");
                else conf.Set("DirectX", "ForceVerticalSync", Convert.ToBoolean(value) ? "true" : "false");
                conf.Save();
            }
            else throw new ArgumentException("réglage inconnu : " + key);
            Log.Write(string.Format("Réglage {0} = {1}", key, value));
        }

        private string OptionInfoPath { get { return Path.Combine(Dir, "savedata", "OptionInfo.lua"); } }

        /// <summary>
        /// Returns an empty map when the file is missing; if a name appears twice, the later line
        /// wins.
        /// </summary>
        private Dictionary<string, int> ReadOptionInfo()
        {
            var values = new Dictionary<string, int>();
            if (!File.Exists(OptionInfoPath)) return values;
            var text = File.ReadAllText(OptionInfoPath, Encoding.GetEncoding(1252));
            foreach (Match m in OptionLine.Matches(text)) values[m.Groups[1].Value] = int.Parse(m.Groups[2].Value);
            return values;
        }

        /// Sets OptionInfo.lua values in place (only the named lines), writing
        /// to a temp file then replacing. Removes the "fresh install" marker
        /// line when asked to.
        private void WriteOptionInfo(Dictionary<string, int> values, bool removeFreshMarker = true)
        {
            // Uses code page 1252 for both reading and writing, as ReadOptionInfo does.
            var enc = Encoding.GetEncoding(1252);
            var text = File.Exists(OptionInfoPath) ? File.ReadAllText(OptionInfoPath, enc) : "";
            // Keeps the file's existing line endings; a new or empty file gets CRLF.
            var crlf = text.Contains("\r\n") || text.Length == 0;
            string nl = crlf ? "\r\n" : "\n";
            if (removeFreshMarker)
                text = Regex.Replace(text, "^" + Regex.Escape(FreshMarker) + @".*(\r?\n)?", "", RegexOptions.Multiline);
            foreach (var value in values)
            {
                // The key goes into the pattern unescaped. Replacing once changes only the first
                // matching line: OptionInfoList["WIDTH"] = 800 becomes OptionInfoList["WIDTH"] =
                // 1920, with group 1 keeping the original spacing. A missing key is appended on a
                // new line.
                var line = new Regex("^(OptionInfoList\\[\"" + value.Key + "\"\\]\\s*=\\s*)-?\\d+", RegexOptions.Multiline);
                if (line.IsMatch(text)) text = line.Replace(text, "${1}" + value.Value, 1);
                else text += (text.Length == 0 || text.EndsWith("\n") ? "" : nl) + string.Format("OptionInfoList[\"{0}\"] = {1}", value.Key, value.Value) + nl;
            }
            // The text is written in full to a .tmp file, then swapped over the old file with
            // File.Replace, or moved into place when no file exists yet.
            Directory.CreateDirectory(Path.GetDirectoryName(OptionInfoPath));
            string tmp = OptionInfoPath + ".tmp";
            File.WriteAllText(tmp, text, enc);
            if (File.Exists(OptionInfoPath)) File.Replace(tmp, OptionInfoPath, null);
            else File.Move(tmp, OptionInfoPath);
        }

        /// <summary>
        /// Turning the pack on also restores a parked dxgi.dll; turning it off parks all three
        /// files.
        /// </summary>
        private void SetPack(bool on)
        {
            if (on)
            {
                foreach (string d in PackDlls) MoveIn(d);
                MoveIn(ReshadeDll);
            }
            else
            {
                foreach (string d in PackDlls) MoveOut(d);
                MoveOut(ReshadeDll);
            }
        }

        private void SetReshade(bool on)
        {
            // dxgi.dll may be enabled only while the first pack DLL is in the client folder.
            if (on && !File.Exists(P(PackDlls[0])))
                throw new InvalidOperationException("ReShade demande le pack visuel (dgVoodoo).");
            if (on) MoveIn(ReshadeDll); else MoveOut(ReshadeDll);
        }

        private void MoveOut(string dll)
        {
            // A missing file is ignored; an earlier parked copy is deleted, so the latest file is
            // the one kept.
            if (!File.Exists(P(dll))) return;
            Directory.CreateDirectory(Path.Combine(Dir, PackOffDir));
            if (File.Exists(Off(dll))) File.Delete(Off(dll));
            File.Move(P(dll), Off(dll));
        }

        private void MoveIn(string dll)
        {
            // Restores only when a parked copy exists and the folder has none, so a file already
            // in the folder is never overwritten.
            if (File.Exists(Off(dll)) && !File.Exists(P(dll))) File.Move(Off(dll), P(dll));
        }

    }
}
