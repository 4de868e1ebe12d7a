/*
 * Receives JSON command messages from the embedded web page, dispatches each by its "cmd" field,
 * and answers by serializing dictionaries tagged with a "type" field and passing them to the
 * form's PostJson. Slow work runs on thread-pool tasks: account calls, updates, install size
 * lookups, old client deletion, optional pack files, ping and feed. Most results come back to the
 * UI thread through form.BeginInvoke before they touch bridge fields or post to the page. Flags
 * such as accountBusy, updating and oldDeleting keep requests from overlapping: a second account
 * action is dropped, a Play is queued, and a second update is recorded and rerun once the first
 * ends. Preferences are saved right after each change, and most handlers end with SendState so the
 * page redraws from a full snapshot. In install mode, the ready message proposes a folder and
 * sizes, and Install then either continues in place or copies the launcher and restarts it with
 * --installation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MelvaVia
{
    /// <summary>
    /// Pont entre l'interface web et le lanceur. L'interface envoie de petits messages JSON via
    /// window.chrome.webview.postMessage ; on les lit ici et on répond par PostWebMessageAsJson.
    /// </summary>
    public sealed class Bridge
    {
        private readonly MainForm form;
        private readonly Config cfg;
        private readonly Client client;
        private readonly AccountManager accounts;
        private readonly string webview;
        /// <summary>
        /// The one serializer parses every incoming message in Handle and serializes every outgoing
        /// message in Post.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// True while a RunAccount task runs. It is set and cleared on the UI thread, and while it
        /// is set, new account actions, Forget, ShowForm and SSO starts are refused.
        /// </summary>
        private bool accountBusy;
        /// <summary>
        /// Set by the "ssoCancel" message on the UI thread and read by the SSO and link polling
        /// loops on a pool thread. RunAccount resets it, so an old cancel cannot end a new attempt.
        /// </summary>
        private bool ssoCancel;
        /// <summary>
        /// Records a Play pressed while an account action was running. RunAccount replays it once,
        /// with no password, after that action finishes.
        /// </summary>
        private bool playQueued;
        /// <summary>
        /// A code typed on the page is handed to the SSO polling loop here. It is written with
        /// Volatile.Write and taken with Interlocked.Exchange, so each code is sent to the server
        /// once.
        /// </summary>
        private string ssoCode;
        private Task updateTask;
        /// <summary>
        /// While an update runs, a new request only sets rerun. rerunRepair is OR-ed in, so a
        /// repair asked for during a plain update is still done on the rerun.
        /// </summary>
        private bool updating;
        private bool rerun;
        private bool rerunRepair;
        /// <summary>
        /// Sizes read from the server manifest in install mode. PostInstallInfo and Install reuse
        /// them for the space checks, and "installRetry" clears them to force a new read.
        /// </summary>
        private HdInfo installSizes;
        /// <summary>
        /// The folder last shown to the page. PeekInstall prefers it to its own argument, so a
        /// folder picked while sizes load stays on screen, and RestartAfterUpdate passes it on with
        /// --dossier=.
        /// </summary>
        private string installDir;
        private bool shortcutWanted = true;
        /// <summary>
        /// Makes FinishInstall run at most once per launcher run, even when updates rerun.
        /// </summary>
        private bool installDone;
        /// <summary>
        /// oldOffered limits the old-client offer to once per run; oldDeleting refuses a second
        /// deletion while one is running.
        /// </summary>
        private bool oldOffered;
        private bool oldDeleting;
        /// <summary>
        /// Latest pack information, from either an update manifest or an install peek. HdState
        /// returns null until it is set.
        /// </summary>
        private HdInfo hdInfo;
        /// <summary>
        /// Keeps the "hdAsk" message to one per run, even if several manifests arrive.
        /// </summary>
        private bool hdAsked;        // la question du choix du pack a déjà été posée
        /// <summary>
        /// The token source and task of the optional pack work. StartUpdate cancels that work and
        /// awaits it before it touches files.
        /// </summary>
        private CancellationTokenSource backgroundCts;
        private Task backgroundTask;
        private Timer pingTimer;
        private Timer feedTimer;
        /// <summary>
        /// Set after the first feed that loads, so later failed reloads keep the news already on
        /// screen.
        /// </summary>
        private bool feedShown;

        /// <summary>
        /// The first three parts of the assembly version, e.g. "1.4.2" for 1.4.2.0. It goes out in
        /// the state message and in progress details.
        /// </summary>
        public static readonly string Version =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public Bridge(MainForm form, Config cfg, Client client, string webview)
        {
            this.form = form;
            this.cfg = cfg;
            this.client = client;
            this.webview = webview;
            // accounts.Enabled, which comes from this manager, gates every account feature below.
            accounts = new AccountManager(cfg.AuthUrl);
        }

        // --- Messages venant de l'interface ---------------------------------

        private static bool Flag(Dictionary<string, object> m, string key)
        {
            // True only when the key exists and holds the boolean true. A missing key, a string
            // "true" or a number all give false.
            return m.TryGetValue(key, out object v) && v is bool b && b;
        }

        private static string Text(Dictionary<string, object> m, string key)
        {
            // Returns the value only when it is a string. A missing key, a number or a boolean all
            // give null.
            return m.TryGetValue(key, out object v) ? v as string : null;
        }

        /// <summary>
        /// Entry point for every page message, called with the raw JSON text. An unknown or missing
        /// cmd matches no case and does nothing. Exceptions thrown synchronously by a handler
        /// become toasts below, but work inside RunAccount or other tasks reports its own errors.
        /// </summary>
        public void Handle(string message)
        {
            Dictionary<string, object> m;
            // Malformed JSON is dropped without any reply to the page.
            try { m = json.Deserialize<Dictionary<string, object>>(message); }
            catch (Exception) { return; }
            // cmd is null when the key is missing or not a string, and switching on null matches
            // no case.
            string cmd = m.TryGetValue("cmd", out object c) ? c as string : null;

            try
            {
                switch (cmd)
                {
                    case "ready":
                        // Install mode: the first PostInstallInfo uses whatever sizes are cached,
                        // so sizes may go out as null. It also sets installDir, and PeekInstall
                        // then reads the manifest and posts again with real sizes.
                        if (Program.InstallMode) { SendState(); string dir = InstallProposal(); PostInstallInfo(dir); PeekInstall(dir); SendFeed(); }
                        else
                        {
                            // Normal mode: ping starts, then a saved current account is resumed
                            // quietly. A "reseau" or "reponse" failure shows no toast, so an
                            // offline start is not reported as a bad session.
                            StartPing(); SendState();
                            if (accounts.Enabled && accounts.Store.Current != null)
                                RunAccount(() => accounts.Resume(accounts.Store.Current),
                                    r => { if (!r.Ok && r.Error != "reseau" && r.Error != "reponse") Toast("l_err_session"); });
                            // An empty UpdateUrl means there is no update server, so SendProgress
                            // only reports whether the game executable is present.
                            if (cfg.UpdateUrl.Length > 0) StartUpdate(false);
                            else SendProgress();
                            SendFeed();
                        }
                        break;
                    case "lang":
                        // A message with no "code" key throws KeyNotFoundException here, which the
                        // generic catch turns into a t_error toast.
                        string lang = Convert.ToString(m["code"]);
                        client.SetLanguage(lang);
                        SendState();
                        // Install mode only resends state. With an update server, the update
                        // restarts; a running update will rerun, since its end compares languages.
                        // Without a server, the player is warned when files for the language are
                        // missing.
                        if (Program.InstallMode) { }
                        else if (cfg.UpdateUrl.Length > 0) StartUpdate(false);
                        else if (!client.LanguageFiles()[lang]) Toast("t_lang_files");
                        break;
                    case "firstRunDone":
                        // Once this pref is "1", SendState reports firstRun as false.
                        cfg.Prefs.Set("lanceur", "langue_choisie", "1"); cfg.Prefs.Save();
                        break;
                    case "set":
                        // A missing "key" or "value" throws, and the generic catch shows the
                        // error.
                        Set(Convert.ToString(m["key"]), m["value"]);
                        break;
                    case "play":
                        Play(Text(m, "pw"));
                        break;
                    case "playGuest":
                        // Launches with no name and no token, and skips the update and account
                        // checks that Play makes.
                        client.Launch(null, null); AfterLaunch();
                        break;
                    case "login":
                        Login(Text(m, "id"), Text(m, "pw"), Flag(m, "remember"));
                        break;
                    case "logout":
                        // Read before the lambda, because the result callback runs later on the UI
                        // thread.
                        bool everywhere = Flag(m, "everywhere");
                        // On failure the toast key is built from the error code, e.g.
                        // "l_err_reseau".
                        RunAccount(() => accounts.Logout(everywhere), r => Toast(
                            r.Ok ? (everywhere ? "t_all_out" : "t_logged_out") : "l_err_" + r.Error));
                        break;
                    case "switchAccount":
                        string who = Text(m, "name");
                        RunAccount(() => accounts.Resume(who), r =>
                        {
                            // Filters errors the same way as the resume at startup.
                            if (!r.Ok && r.Error != "reseau" && r.Error != "reponse") Toast("l_err_session");
                        });
                        break;
                    case "forget":
                        // Skipped while an account action runs, but state is resent either way so
                        // the page's view stays in step.
                        if (!accountBusy) accounts.Forget(Text(m, "name"));
                        SendState();
                        break;
                    case "addAccount":
                        if (!accountBusy) accounts.ShowForm();
                        SendState();
                        break;
                    case "sso":
                        Sso(Text(m, "provider"), Flag(m, "remember"));
                        break;
                    case "ssoCancel":
                        // Only sets the flag. A polling loop in Sso or Link sees it on its next
                        // pass and ends with Fail("annule").
                        ssoCancel = true;
                        break;
                    case "ssoCode":
                        // CleanCode normalizes the code, e.g. " ab-12 cd " becomes "AB12CD". A
                        // malformed code gets a "format" error and leaves any pending code
                        // untouched.
                        string sso = CleanCode(Text(m, "code"));
                        if (sso == null) Post(new Dictionary<string, object>
                            {["type"] = "ssoCode", ["error"] = "format"});
                        else Volatile.Write(ref ssoCode, sso);
                        break;
                    case "link":
                        Link(Text(m, "provider"));
                        break;
                    case "unlink":
                        string which = Text(m, "provider");
                        // Only these two providers are accepted; any other value is ignored
                        // without a reply.
                        if (which == "steam" || which == "discord")
                            RunAccount(async () =>
                            {
                                var r = await accounts.Auth.Unlink(accounts.CurrentSession, which);
                                // Refreshed after a successful unlink so the next SendState shows
                                // the link gone. The unlink result, not the refresh result,
                                // decides the toast.
                                if (r.Ok) await accounts.Refresh();
                                return r;
                            }, r => Toast(r.Ok ? "t_unlinked" : "l_err_" + r.Error));
                        break;
                    case "open":
                        Open(m);
                        break;
                    case "installRetry":
                        // Clearing the cache forces PeekInstall to read the manifest again. The
                        // folder is the page's choice, else the last one shown, else a fresh
                        // proposal.
                        installSizes = null;
                        PeekInstall(Text(m, "dir") ?? installDir ?? InstallProposal());
                        break;
                    case "pickFolder":
                        PickFolder(Text(m, "dir"));
                        break;
                    case "install":
                        Install(Text(m, "dir"), Flag(m, "hd"),
                            !m.ContainsKey("shortcut") || Flag(m, "shortcut"), Flag(m, "basique"));
                        break;
                    case "oldClientKeep":
                        // With the pref cleared, OfferOldClient finds no old folder and never asks
                        // again.
                        cfg.Prefs.Set("lanceur", "ancien_client", ""); cfg.Prefs.Save();
                        Log.Write("Ancien client gardé à la demande du joueur");
                        break;
                    case "oldClientDelete":
                        DeleteOldClient(Text(m, "dir"));
                        break;
                    case "openFolder":
                        // The folder path is quoted so paths with spaces reach Explorer as one
                        // argument.
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + client.Dir + "\"")
                        { UseShellExecute = true });
                        break;
                    case "replay":
                        client.LaunchReplay(); AfterLaunch();
                        break;
                    case "setup":
                        client.OpenSetup();
                        break;
                    case "repair":
                        // Repair needs the update server; without one, only a toast is shown.
                        if (cfg.UpdateUrl.Length > 0) StartUpdate(true);
                        else Toast("t_repair");
                        break;
                    case "min":
                        form.WindowState = FormWindowState.Minimized;
                        break;
                    case "close":
                        form.Close();
                        break;
                    case "drag":
                        form.BeginDrag();
                        break;
                }
            }
            catch (ClientRunningException)
            {
                // State is resent so the page reflects that the game is already running.
                Toast("t_running");
                SendState();
            }
            catch (FileNotFoundException e) when (cmd == "play" || cmd == "playGuest")
            {
                Toast("t_exe", e.Message);
            }
            catch (System.ComponentModel.Win32Exception e)
                when ((cmd == "play" || cmd == "playGuest") && e.NativeErrorCode == 1223)
            {
                // 1223 : l'utilisateur a refusé la demande d'élévation UAC, c'est un choix, pas un bug.
                Toast("t_uac");
            }
            catch (FileNotFoundException e) when (cmd == "setup" || cmd == "replay")
            {
                // L'outil demandé n'est pas présent sur cette machine : rien de corrompu, pas d'écran rouge.
                Log.Write("Commande " + cmd + " : " + e.Message + " absent");
                Toast("t_not_yet");
            }
            catch (Exception e)
            {
                // The full exception goes to the log, only its message goes to the toast, and
                // state is resent so the page drops any half-applied change.
                Log.Write($"Commande {cmd} : {e}");
                Toast("t_error", e.Message);
                SendState();
            }
        }

        /// <summary>
        /// Known keys are checked and stored in prefs. A value outside its allowed set returns
        /// silently with no state resend, and unknown keys are passed to client.ApplySetting.
        /// </summary>
        private void Set(string key, object value)
        {
            if (key == "theme")
            {
                string t = Convert.ToString(value);
                // Only these four letters are accepted. LoadTheme re-reads the theme once the pref
                // is saved.
                if (t != "a" && t != "g" && t != "h" && t != "s") return;
                cfg.Prefs.Set("lanceur", "apparence", t); cfg.Prefs.Save();
                form.LoadTheme();
                return;
            }
            // Any value that is not boolean true counts as false.
            if (key == "askPassword") { accounts.SetAskPassword(value is bool b && b); SendState(); return; }
            if (key == "ssoAllowed")
            {
                // Stored as "1" or "0". SsoAllowed reads a missing pref as allowed.
                cfg.Prefs.Set("compte", "steam_discord", value is bool d && d ? "1" : "0"); cfg.Prefs.Save();
                SendState();
                return;
            }
            if (key == "region")
            {
                string r = Convert.ToString(value);
                // The region must be "auto" or one of cfg.Regions, compared exactly.
                if (r != "auto" && !cfg.Regions.Exists(x => x == r)) return;
                cfg.Prefs.Set("jeu", "region", r); cfg.Prefs.Save();
                SendState();
                return;
            }
            if (key == "clientKind")
            {
                string kind = Convert.ToString(value);
                // One choice maps onto two flags: "hd" gives pack_hd=1 and basique=0, "basique"
                // gives 0 and 1, and "std" gives 0 and 0. The update then restarts so the files
                // match.
                if (kind != "basique" && kind != "std" && kind != "hd") return;
                cfg.Prefs.Set("affichage", "pack_hd", kind == "hd" ? "1" : "0");
                cfg.Prefs.Set("affichage", "basique", kind == "basique" ? "1" : "0");
                cfg.Prefs.Save();
                Log.Write("Version du client : " + kind);
                SendState();
                if (cfg.UpdateUrl.Length > 0) StartUpdate(false);
                return;
            }
            if (key == "packHd")
            {
                // Turning the pack on clears basique. Turning it off leaves basique as it was.
                bool hd = value is bool oui && oui;
                cfg.Prefs.Set("affichage", "pack_hd", hd ? "1" : "0");
                if (hd) cfg.Prefs.Set("affichage", "basique", "0");
                cfg.Prefs.Save();
                Log.Write("Pack HD : " + (hd ? "oui" : "non"));
                SendState();
                if (cfg.UpdateUrl.Length > 0) StartUpdate(false);
                return;
            }
            if (key == "after")
            {
                // Ce que fait le lanceur une fois le jeu démarré. "stay" garde la fenêtre ouverte
                // (de quoi relancer le jeu sans repasser par l'écran de connexion).
                string after = Convert.ToString(value);
                if (after != "min" && after != "close" && after != "stay") return;
                cfg.Prefs.Set("lanceur", "apres_lancement", after); cfg.Prefs.Save();
                SendState();
                return;
            }
            client.ApplySetting(key, value);
            SendState();
        }

        /// <summary>
        /// Lance le jeu en verifiant d'abord qu'il est complet. On ne lance JAMAIS le jeu en plein
        /// telechargement de ses fichiers. L'utilisateur peut attendre (u_wait) ou reessayer.
        /// </summary>
        private void Play(string password)
        {
            // With an update server, play is refused while an update runs. If CanPlay fails, its
            // state key becomes the toast and an update starts.
            if (cfg.UpdateUrl.Length > 0)
            {
                if (updating) { Toast("u_wait"); return; }
                if (!Updater.CanPlay(client.Dir, out string stateKey)) { Toast(stateKey); StartUpdate(false); return; }
            }

            // Without accounts, the game starts directly with no name or token.
            if (!accounts.Enabled) { client.Launch(null, null); AfterLaunch(); return; }
            // Accounts are on but nobody is signed in, so the page is told to show the login
            // screen.
            if (accounts.Name == null) { Post(new Dictionary<string, object> { ["type"] = "needLogin" }); return; }

            // Un login ou un changement de compte est encore en cours : la demande est rejouee a sa
            // fin, sinon le bouton ne fait rien (cas classique apres avoir tape un mot de passe).
            if (accountBusy) { playQueued = true; return; }

            // The name is captured before the async call, so the launch uses the account the token
            // was asked for.
            string name = accounts.Name;
            string token = null;
            // The token is written on a pool thread. It is read in the callback, which RunAccount
            // runs only after the task has completed.
            RunAccount(async () =>
            {
                var (t, result) = await accounts.LaunchToken(password);
                token = t;
                return result;
            }, r =>
            {
                // Guard is needed because this callback runs from BeginInvoke, outside the try in
                // Handle.
                if (token != null) { Guard("play", () => { client.Launch(name, token); AfterLaunch(); }); return; }
                // The server wants the password again, so the page is asked for it for this
                // account.
                if (r.Error == "needPassword") { Post(new Dictionary<string, object> { ["type"] = "needPassword", ["name"] = name }); return; }
                Log.Write($"Jouer : pas de jeton pour {name} ({r.Error ?? "reponse"}, HTTP {r.Status}), jeu non lancé");
                // A null error is reported as "reponse", and the retry delay from the result is
                // passed on.
                Post(new Dictionary<string, object> { ["type"] = "playError", ["error"] = r.Error ?? "reponse", ["retryIn"] = r.RetryIn });
            });
        }

        private void AfterLaunch()
        {
            Toast("t_launched");
            // "min" is the default. Any value other than "min" or "close" leaves the window as it
            // is.
            string after = cfg.Prefs.Get("lanceur", "apres_lancement", "min");
            if (after == "min") form.WindowState = FormWindowState.Minimized;
            else if (after == "close")
            {
                // The 1.2 second delay leaves the launch toast on screen before closing. The tick
                // stops the timer first, so Close runs once.
                var t = new Timer { Interval = 1200 };
                t.Tick += (s, e) => { t.Stop(); form.Close(); };
                t.Start();
            }
        }

        /// <summary>
        /// Lance une action decidee par l'utilisateur : affiche l'erreur s'il y en a une au lieu
        /// de la laisser tuer le lanceur. Pas pour les evenements passifs.
        /// </summary>
        private void Guard(string cmd, Action action)
        {
            // Handles errors like Handle's catches, but without the running-client and
            // setup/replay cases.
            try { action(); }
            catch (FileNotFoundException e) { Toast("t_exe", e.Message); }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            { Toast("t_uac"); }
            catch (Exception e)
            {
                Log.Write($"Commande {cmd} : {e}");
                Toast("t_error", e.Message);
            }
        }

        // --- Compte ---------------------------------------------------------

        /// <summary>Accepte uniquement un code à 6 lettres ou chiffres, espaces et tirets ignorés ;
        /// null sinon.</summary>
        private static string CleanCode(string s)
        {
            // Whitespace and dashes are removed, then letters are upper-cased. For example, "ab
            // 12-cd" gives "AB12CD", which passes; "AB12C" has five characters and gives null; a
            // null input becomes "" and also gives null.
            s = System.Text.RegularExpressions.Regex.Replace(s ?? "", "[\\s-]+", "").ToUpperInvariant();
            return System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Z0-9]{6}$") ? s : null;
        }

        /// <summary>
        /// A missing pref counts as allowed; only an explicit "0" turns SSO off.
        /// </summary>
        private bool SsoAllowed => cfg.Prefs.Get("compte", "steam_discord", "1") != "0";

        /// <summary>Lance une action liée au compte dans l'arrière-plan, signale l'attente
        /// à l'interface, puis annonce le résultat et remet les boutons à leur place.</summary>
        private void RunAccount(Func<Task<AuthResult>> work, Action<AuthResult> done)
        {
            // A call made while busy or with accounts off is dropped: neither the work nor done
            // runs, and the page gets no reply.
            if (accountBusy || !accounts.Enabled) return;
            accountBusy = true;
            ssoCancel = false;
            Post(new Dictionary<string, object> { ["type"] = "busy", ["on"] = true });

            // Task.Run unwraps the async work. The continuation runs on a pool thread, whatever
            // the outcome.
            Task.Run(work).ContinueWith(t =>
            {
                // A faulted or canceled task, or a null result, becomes Fail("reponse"). Result is
                // read only after RanToCompletion, so it cannot rethrow here.
                var r = t.Status == TaskStatus.RanToCompletion && t.Result != null
                    ? t.Result : AuthResult.Fail("reponse");
                if (t.IsFaulted) Log.Write("Compte : " + t.Exception);
                // Busy is cleared before done runs, so done may start another account action. A
                // queued play is replayed only if nothing new took the slot; otherwise it waits
                // for that action to end.
                form.BeginInvoke((Action)(() =>
                {
                    accountBusy = false;
                    Post(new Dictionary<string, object> { ["type"] = "busy", ["on"] = false });
                    SendState();
                    done(r);
                    if (playQueued && !accountBusy) { playQueued = false; Play(null); }
                }));
            });
        }

        private void Login(string id, string password, bool remember)
        {
            // The id is trimmed. An empty id or password is answered with "vide" without any
            // network call.
            id = (id ?? "").Trim();
            if (id.Length == 0 || string.IsNullOrEmpty(password))
            { Post(new Dictionary<string, object> { ["type"] = "login", ["ok"] = false, ["error"] = "vide" }); return; }
            RunAccount(() => accounts.Login(id, password, remember), LoginResult);
        }

        /// <summary>
        /// Shared by password login and SSO, so the page gets the same "login" message from both.
        /// </summary>
        private void LoginResult(AuthResult r)
        {
            Post(new Dictionary<string, object>
            { ["type"] = "login", ["ok"] = r.Ok, ["error"] = r.Error, ["retryIn"] = r.RetryIn });
        }

        private void Sso(string provider, bool remember)
        {
            // Wrong provider, SSO turned off, busy, or accounts disabled: the call is ignored
            // without a reply.
            if ((provider != "steam" && provider != "discord") || !SsoAllowed || accountBusy || !accounts.Enabled) return;
            // The challenge goes into the browser URL, and the state is kept for polling the
            // result.
            var (state, challenge) = AccountManager.NewState();
            string lang = client.GetLanguage() ?? Lang.FromWindows();
            Process.Start(new ProcessStartInfo(accounts.Auth.ExternalStartUrl(provider, challenge, lang))
            { UseShellExecute = true });
            Post(new Dictionary<string, object> { ["type"] = "ssoWait", ["provider"] = provider });

            // Remis à zéro pour la connexion en cours : un code resté d'une tentative précédente
            // aurait été envoyé aussitôt.
            ssoCode = null;
            RunAccount(async () =>
            {
                // The attempt ends after five minutes, or sooner when ssoCancel is set.
                DateTime end = DateTime.UtcNow.AddMinutes(5);
                bool asked = false;
                int triesLeft = -1;
                while (DateTime.UtcNow < end && !ssoCancel)
                {
                    string typed = null;
                    // Before a code is asked for, the server is polled every 2 s. After that, the
                    // loop checks every 250 ms for a typed code and calls the server only once one
                    // has arrived.
                    if (asked)
                    {
                        typed = Interlocked.Exchange(ref ssoCode, null);
                        if (typed == null) { await Task.Delay(250); continue; }
                    }
                    else
                    {
                        await Task.Delay(2000);
                    }
                    var r = await accounts.Auth.ExternalResult(state, remember, typed);
                    // Network errors are retried. If a typed code was just consumed, the page is
                    // told so the player can enter it again.
                    if (r.Error == "reseau")
                    {
                        if (typed != null) Post(new Dictionary<string, object>
                            { ["type"] = "ssoCode", ["error"] = "reseau" });
                        continue;
                    }
                    // On the first pending reply that needs a code, the loop switches to waiting
                    // for typed codes and asks the page to show the code field.
                    if (r.Pending && r.CodeRequired && !asked)
                    {
                        asked = true; // le joueur tape le code à la main
                        Post(new Dictionary<string, object>
                        { ["type"] = "ssoCode", ["provider"] = provider });
                        continue;
                    }
                    if (r.Pending) continue;
                    // A wrong code keeps the server's tries-left count for the rule below and
                    // reports it to the page.
                    if (r.Error == "code")
                    {
                        triesLeft = r.TriesLeft;
                        Post(new Dictionary<string, object>
                        { ["type"] = "ssoCode", ["error"] = "code", ["triesLeft"] = triesLeft });
                        continue;
                    }
                    // Une annulation juste après le dernier essai permis vient d'un code faux de trop,
                    // pas d'un délai dépassé.
                    if (r.Error == "annule" && typed != null && triesLeft == 1)
                        return AuthResult.Fail("code_trop");
                    // Une réponse sans compte que personne ne saura lire : un échec visible plutôt
                    // qu'un message vide.
                    if (r.Ok && (r.Account == null || !r.Account.ContainsKey("nom")))
                        return AuthResult.Fail("reponse");
                    // Only a reply with an account carrying "nom" gets here as a success, and it
                    // is stored with the remember choice.
                    if (r.Ok) accounts.Accept(r, null, remember);
                    return r;
                }
                // Reached on timeout or cancel.
                return AuthResult.Fail("annule");
            }, LoginResult);
        }

        private void Link(string provider)
        {
            // Linking needs a signed-in session; otherwise the call is ignored.
            if ((provider != "steam" && provider != "discord") || accounts.CurrentSession == null) return;
            RunAccount(async () =>
            {
                var start = await accounts.Auth.Link(accounts.CurrentSession, provider);
                // A failed start is returned as is. A success without a URL becomes "reponse".
                if (!start.Ok || start.Url == null) return start.Ok ? AuthResult.Fail("reponse") : start;
                Process.Start(new ProcessStartInfo(start.Url) { UseShellExecute = true });

                // On relit le compte regulierement jusqu'a voir le lien apparaitre.
                DateTime end = DateTime.UtcNow.AddMinutes(3);
                // The account is refreshed every 3 s for up to three minutes. It succeeds once
                // PageView shows an entry for the provider, and ssoCancel stops it early.
                while (DateTime.UtcNow < end && !ssoCancel)
                {
                    await Task.Delay(3000);
                    var r = await accounts.Refresh();
                    if (r.Ok && accounts.PageView()?[provider] != null) return r;
                }
                return AuthResult.Fail("annule");
            }, r => Toast(r.Ok ? "t_linked" : "l_err_" + r.Error));
        }

        // --- Liens ---------------------------------------------------------

        private void Open(Dictionary<string, object> m)
        {
            string url = null;
            // A configured link key wins. A raw url is used only if IsSiteUrl accepts it, and an
            // unknown key falls back to that url check.
            if (m.TryGetValue("key", out object k) && cfg.Links.TryGetValue(Convert.ToString(k), out string byKey)) url = byKey;
            else if (m.TryGetValue("url", out object u) && Config.IsSiteUrl(Convert.ToString(u))) url = Convert.ToString(u);

            // Only http and https addresses are opened; empty configured links end here too.
            if (string.IsNullOrEmpty(url) || !(url.StartsWith("https://") || url.StartsWith("http://"))) return;
            string lang = client.GetLanguage() ?? Lang.FromWindows();

            // Seules les URL du site sont adaptées à la langue : rediriger GitHub ou la page
            // de don du jeu vers un préfixe de langue casserait de vrais liens externes.
            if (Config.IsSiteUrl(url) && (lang == "fr" || lang == "es" || lang == "pt"))
                url = System.Text.RegularExpressions.Regex.Replace(url, @"^(https?://[^/]+)/en/", "$1/" + lang + "/");

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>Envoie l'état courant à l'interface : langue, thème, paramètres du jeu, état.</summary>
        public void SendState()
        {
            // Built fresh on every call from client settings and prefs, with "after" added into
            // the settings map.
            string lang = client.GetLanguage();
            var settings = client.ReadSettings();
            settings["after"] = cfg.Prefs.Get("lanceur", "apres_lancement", "min");
            // With no language chosen, both lang and suggestedLang fall back to the Windows
            // language. firstRun stays true until the pref is "1".
            Post(new Dictionary<string, object>
            {
                ["type"] = "state",
                ["version"] = Version,
                ["lang"] = lang ?? Lang.FromWindows(),
                ["suggestedLang"] = lang ?? Lang.FromWindows(),
                ["firstRun"] = cfg.Prefs.Get("lanceur", "langue_choisie", null) != "1",
                ["theme"] = cfg.Theme,
                ["loginEnabled"] = accounts.Enabled,
                ["showAccountTab"] = accounts.Enabled,
                ["account"] = accounts.PageView(),
                ["accounts"] = accounts.SavedList(),
                ["ssoAllowed"] = SsoAllowed,
                ["accountBusy"] = accountBusy,
                ["regions"] = cfg.Regions,
                ["region"] = cfg.Region ?? "auto",
                ["rememberedId"] = client.RememberedId(),
                ["clientDir"] = client.Dir,
                ["exePath"] = Application.ExecutablePath,
                ["clientExe"] = client.Exe,
                ["clientFound"] = client.ExeFound,
                ["dllDate"] = client.DllDate(),
                ["webview"] = webview,
                ["packAvailable"] = client.PackAvailable,
                ["langFiles"] = client.LanguageFiles(),
                ["settings"] = settings,
                ["links"] = AvailableLinks(),
                ["hd"] = HdState(),
                ["install"] = Program.InstallMode,
                ["oldClient"] = Program.OldClientDir != null,
            });
        }

        private void SendProgress()
        {
            // Sans serveur de mise à jour il n'y a rien a telecharger : la barre est remplie si
            // le jeu est present, vide sinon.
            bool engine = client.ExeFound;
            Post(new Dictionary<string, object>
            {
                ["type"] = "progress",
                ["p"] = engine ? 100 : 0,
                ["ready"] = engine,
                ["detailKey"] = engine ? "p_noengine" : "t_exe",
                ["detail"] = engine ? "v" + Version : client.Exe,
            });
        }

        private void StartUpdate(bool repair)
        {
            // A call during an update only records a rerun. The running update picks it up when it
            // ends.
            if (updating) { rerun = true; rerunRepair |= repair; return; }
            updating = true; rerun = false; rerunRepair = false;
            // Each run gets a new Updater. Its manifest callback may fire on a pool thread, so it
            // is marshalled to the UI thread.
            var up = new Updater(cfg, client);
            up.OnManifest = info => form.BeginInvoke((Action)(() => OnHdInfo(info)));
            // Optional pack work is canceled, and the task below awaits it before updating, so
            // both never touch the files at once.
            CancelBackground();
            var previous = backgroundTask; // le travail de fond ne doit pas prendre le pas sur la mise à jour
            // Progress is created on the UI thread, so reports are posted there. Phase "check"
            // maps to p_check, "apply" to p_apply, anything else to p_dl, and the percent is
            // rounded to one decimal.
            IProgress<UpdateProgress> report = new Progress<UpdateProgress>(p => Post(new Dictionary<string, object>
            {
                ["type"] = "progress",
                ["p"] = Math.Round(p.Percent, 1),
                ["ready"] = false,
                ["labelKey"] = p.Phase == "check" ? "p_check" : p.Phase == "apply" ? "p_apply" : "p_dl",
                ["detail"] = p.Detail,
            }));
            updateTask = Task.Run(async () =>
            {
                // The earlier task's outcome, including cancellation, is ignored; only its
                // completion matters.
                try { if (previous != null) await previous; } catch { }
                try
                {
                    await up.RunAsync(repair, report.Report, CancellationToken.None);
                    form.BeginInvoke((Action)(() =>
                    {
                        updating = false;
                        // A launcher restart comes first. Otherwise the update reruns if one was
                        // requested or if the language changed since this run started; if neither
                        // applies, the final state is posted.
                        if (up.RestartNeeded) RestartAfterUpdate();
                        else if (rerun || (client.GetLanguage() ?? Lang.FromWindows()) != up.Language)
                            StartUpdate(rerunRepair);
                        else
                        {
                            Post(new Dictionary<string, object>
                            {
                                ["type"] = "progress",
                                ["p"] = 100,
                                ["ready"] = client.ExeFound,
                                ["detailKey"] = repair ? "u_repaired" : null,
                                ["detail"] = "v" + up.Version,
                            });
                            SendState();
                            // The first successful update of an installation run finishes the
                            // install, once.
                            if (Program.Opts.Installation && !installDone) FinishInstall();
                            OfferOldClient();
                            // Optional pack files are handled only after the main files are in
                            // place.
                            if (up.HasBackground) StartBackground(up);
                        }
                    }));
                }
                catch (Exception e)
                {
                    var ue = e as UpdateException;
                    // Errors that are not UpdateException are shown as u_net.
                    string key = ue?.Key ?? "u_net";
                    Log.Write("Mise à jour : " + e);
                    form.BeginInvoke((Action)(() =>
                    {
                        updating = false;
                        // Keys with variables go out as a toast carrying vars; the others use a
                        // plain Toast.
                        if (ue?.Vars != null) Post(new Dictionary<string, object>
                            { ["type"] = "toast", ["key"] = key, ["vars"] = ue.Vars });
                        else Toast(key);
                        // On ne perd pas le joueur : bouton Jouer et Réparer actifs, barre figée.
                        Post(new Dictionary<string, object>
                        {
                            ["type"] = "progress",
                            ["p"] = client.ExeFound ? 100 : 0,
                            ["ready"] = client.ExeFound && key != "u_sig" && Updater.CanPlay(client.Dir, out _),
                            ["detailKey"] = key == "u_space" ? "u_space_s" : key,
                        });
                    }));
                }
            });
        }

        /// <summary>Le launcher s'est mis à jour : on redémarre sur le nouveau binaire.</summary>
        private void RestartAfterUpdate()
        {
            Toast("u_restart");
            // The current arguments are kept, and --apres-maj is added once. --installation is
            // kept while an install is unfinished.
            var args = new List<string>(Program.Args);
            if (!args.Contains("--apres-maj")) args.Add("--apres-maj");
            if (Program.Opts.Installation && !args.Contains("--installation")) args.Add("--installation");
            if (Program.InstallMode && installDir != null)
            {
                // Une copie en cours arrêtée par une mise à jour se reprend au même endroit.
                args.RemoveAll(a => a.StartsWith("--dossier="));
                // Any old --dossier= is replaced with the current folder, without a trailing
                // backslash.
                args.Add("--dossier=" + installDir.TrimEnd('\\'));
            }
            // Each argument is quoted with Program.Quote. The window closes right after the new
            // process starts.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                string.Join(" ", args.ConvertAll(Program.Quote))) { UseShellExecute = false });
            form.Close();
        }

        // --- Installation (launcher.exe lancé de lui-même depuis sa page) ------

        /// <summary>
        /// Dossier proposé pour la copie : le chemin deja choisi par le joueur (reprise d'une copie
        /// arretee), sinon le dossier de reprise, sinon celui deduit de l'ancien client, sinon le
        /// chemin usuel.
        /// </summary>
        private string InstallProposal()
        {
            // A folder from the options is used only if it resolves, is not protected, and does
            // not overlap the old client. A bad path throws and falls through to the next choice.
            string wanted = Program.Opts.Dossier;
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                try
                {
                    wanted = Path.GetFullPath(wanted.Trim());
                    if (!Installer.IsProtected(wanted) &&
                        (Program.OldClientDir == null || !Installer.Overlaps(wanted, Program.OldClientDir)))
                        return wanted;
                }
                catch (Exception) { }
            }
            // The resume folder is used under the same overlap rule.
            if (Program.ResumeDir != null &&
                (Program.OldClientDir == null || !Installer.Overlaps(Program.ResumeDir, Program.OldClientDir)))
                return Program.ResumeDir;
            // With no old client the usual folder is suggested; otherwise it is derived from the
            // old client and the saved game folder.
            return Program.OldClientDir == null ? Installer.SuggestedDir()
                : Installer.MigrationDir(Program.OldClientDir, cfg.Prefs.Get("lanceur", "dossier_jeu", ""));
        }

        /// <summary>
        /// Taille exacte du client : lit le manifeste sur le serveur (aucun telechargement) et la
        /// pousse a l'interface des qu'elle est connue.
        /// </summary>
        private void PeekInstall(string dir)
        {
            // Cached sizes are reused without calling PeekAsync, and RestartNeeded is then checked
            // on an updater that never read anything.
            var updater = new Updater(cfg, client);
            Task.Run(async () =>
            {
                try
                {
                    var info = installSizes ?? await updater.PeekAsync(CancellationToken.None,
                        Program.OldClientDir == null);
                    if (updater.RestartNeeded)
                    {
                        // Le manifeste demande un lanceur plus recent : on redemarre.
                        form.BeginInvoke((Action)RestartAfterUpdate);
                        return;
                    }
                    // Both caches are set on the UI thread. The post prefers installDir, so a
                    // folder picked meanwhile stays.
                    form.BeginInvoke((Action)(() =>
                    {
                        installSizes = info; hdInfo = info;
                        PostInstallInfo(installDir ?? dir);
                    }));
                }
                catch (Exception e)
                {
                    // Only the message is logged, and the page gets an error with no sizes.
                    Log.Write("Installation, taille du jeu : " + e.Message);
                    // Sans taille connue, l'ecran doit empecher de cliquer sur Installer.
                    form.BeginInvoke((Action)(() => Post(new Dictionary<string, object>
                    {
                        ["type"] = "installInfo", ["dir"] = installDir ?? dir,
                        // Un manifeste avec une autre signature n'est JAMAIS accepté : c'est dit
                        // clairement ici, pas masqué par le message des erreurs d'accès.
                        ["error"] = e is UpdateException ue && ue.Key == "u_sig" ? "u_sig" : "in_err_net",
                    })));
                }
            });
        }

        /// <summary>Place libre sur le disque du dossier et tailles du client, pour l'interface.</summary>
        private void PostInstallInfo(string dir)
        {
            // Stored here, so retries and restarts reuse the folder last shown.
            installDir = dir;
            // A negative value means free space is unknown: freeGo becomes null and the checks
            // below skip the space test.
            long free = Installer.FreeSpace(dir);
            var info = installSizes;
            // Le pack HD n'est suggéré que si le client HD complet tient, avec 2 Go de marge.
            bool suggest = info != null && info.Available && (free < 0 || free >= info.ClientSize + info.ExtraSize + (long)2 * 1024 * 1024 * 1024);
            Post(new Dictionary<string, object>
            {
                ["type"] = "installInfo",
                ["dir"] = dir,
                ["drive"] = Installer.DriveName(dir),
                ["freeGo"] = free < 0 ? null : (object)Math.Round(free / 1e9, 1),
                ["needGo"] = info == null ? null : (object)Math.Round(info.ClientSize / 1e9, 1),
                ["extraGo"] = info == null || !info.Available ? null : (object)Math.Round(info.ExtraSize / 1e9, 1),
                ["basicGo"] = info == null || !info.BasicAvailable ? null : (object)Math.Round(info.BasicSaving / 1e9, 1),
                ["suggest"] = suggest,
                // Avertissement seulement.
                ["protected"] = Installer.IsProtected(dir),
            });
        }

        /// <summary>Dossier d'installation choisi par le joueur.</summary>
        private void PickFolder(string current)
        {
            using (var dlg = new FolderBrowserDialog { ShowNewFolderButton = true })
            {
                // The dialog starts at the current folder only if it exists.
                dlg.SelectedPath = Directory.Exists(current ?? "") ? current : "";
                if (dlg.ShowDialog(form) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
                // The chosen path is normalized first. A folder overlapping the old client is
                // refused with in_old_folder.
                string chosen = Installer.Normalize(dlg.SelectedPath);
                if (Program.OldClientDir != null && Installer.Overlaps(chosen, Program.OldClientDir))
                { Post(new Dictionary<string, object> { ["type"] = "installError", ["key"] = "in_old_folder" }); return; }
                PostInstallInfo(chosen);
            }
        }

        /// <summary>
        /// Installer choisi : le lanceur note les choix du joueur (pack HD, dossier, raccourci),
        /// se copie dans le nouveau dossier puis s'y lance avec --installation pour enchaîner
        /// la copie du jeu.
        /// </summary>
        private void Install(string dir, bool hd, bool shortcut, bool basique = false)
        {
            // A blank folder is ignored without a reply. An unresolvable path reports a write
            // error.
            if (string.IsNullOrWhiteSpace(dir)) return;
            try { dir = Path.GetFullPath(dir.Trim()); }
            catch (Exception) { Error("in_err_write"); return; }
            // Bloqués : les dossiers systeme et celui de l'ancien client.
            if (Installer.IsProtected(dir)) { Error("in_protected"); return; }
            if (Program.OldClientDir != null && Installer.Overlaps(dir, Program.OldClientDir))
            { Error("in_old_folder"); return; }
            // Null means the folder is writable; any other value is the reason, which is logged.
            string refus = Installer.CheckWritable(dir);
            if (refus != null) { Log.Write("Installation : " + dir + " : " + refus); Error("in_err_write"); return; }
            // Un jeu complet (base, HD eventuel et 1 Go de marge) qui ne tient pas casserait la copie
            // en plein milieu, bien apres la fin du telechargement.
            if (installSizes != null)
            {
                // The basic saving applies only when hd is off. Example: ClientSize 8e9, basique,
                // BasicSaving 2e9 gives 8e9 - 2e9 + 1073741824 = 7073741824, so 6e9 free fails
                // with need 7.1 and free 6.
                long need = installSizes.ClientSize + (hd ? installSizes.ExtraSize : 0)
                            - (basique && !hd ? installSizes.BasicSaving : 0) + (long)1024 * 1024 * 1024;
                long free = Installer.FreeSpace(dir);
                // Unknown free space, or sizes not yet loaded, skip the check.
                if (free >= 0 && free < need)
                {
                    Error("in_space_low", new Dictionary<string, object>
                    { ["need"] = Math.Round(need / 1e9, 1), ["free"] = Math.Round(free / 1e9, 1),
                      ["drive"] = Installer.DriveName(dir) });
                    return;
                }
            }

            // Choices are saved before either branch, so both the in-place run and the copied
            // launcher follow them. basique is stored only when hd is off.
            cfg.Prefs.Set("affichage", "pack_hd", hd ? "1" : "0");
            cfg.Prefs.Set("affichage", "basique", basique && !hd ? "1" : "0");
            cfg.Prefs.Set("lanceur", "dossier_jeu", dir);
            cfg.Prefs.Set("lanceur", "raccourci", shortcut ? "1" : "0");
            if (Program.OldClientDir != null) cfg.Prefs.Set("lanceur", "ancien_client", Program.OldClientDir);
            cfg.Prefs.Save();

            // Installer sur place, comme en mode normal : rien à copier. Sans ce cas particulier le
            // lanceur se copierait PAR-DESSUS lui-même et se relancerait sans fin.
            if (string.Equals(dir.TrimEnd('\\'), Path.GetFullPath(client.Dir).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Installation sur place : " + dir);
                // The same process switches to normal mode. The Installation flag makes the first
                // successful update call FinishInstall.
                Program.InstallMode = false;
                Program.Opts.Installation = true;
                SendState();
                StartPing();
                StartUpdate(false);
                return;
            }

            try
            {
                // CopySelf returns the path of the copied executable, which then runs from the new
                // folder.
                string exe = Installer.CopySelf(dir);
                var args = new List<string> { "--installation" };
                string lg = client.GetLanguage();
                if (lg != null) args.Add("--lang=" + lg);
                if (Program.Opts.Dev) args.Add("--dev");
                // Le lanceur copié finit la copie du jeu, puis crée le raccourci quand
                // l'utilisateur l'a demandé.
                Process.Start(new ProcessStartInfo(exe, string.Join(" ", args)) { WorkingDirectory = dir, UseShellExecute = false });
                form.Close();
            }
            catch (Exception e)
            {
                Log.Write("Installation : " + e);
                Error("in_err_write");
            }
        }

        /// <summary>Fin de l'installation : raccourci si demandé, puis message au joueur.</summary>
        private void FinishInstall()
        {
            // Set first, so reruns of the update do not repeat the shortcut or the message.
            installDone = true;
            shortcutWanted = cfg.Prefs.Get("lanceur", "raccourci", "1") == "1";
            // Dev runs never create or remove shortcuts.
            if (shortcutWanted && !Program.Opts.Dev)
            {
                try { Installer.CreateShortcut(Application.ExecutablePath); }
                catch (Exception e) { Log.Write("Raccourci : " + e.Message); }
                string old = cfg.Prefs.Get("lanceur", "ancien_client", "");
                // Old shortcuts are removed only when the new one was wanted.
                if (old.Length > 0) try { Installer.RemoveOldShortcuts(old, null); }
                    catch (Exception e) { Log.Write("Anciens raccourcis : " + e.Message); }
            }
            Log.Write("Installation terminée dans " + client.Dir);
            Toast(shortcutWanted ? "inst_done" : "inst_done_noshortcut");
        }

        /// <summary>
        /// Le nouveau client est en place et joue : proposer de retirer l'ancien dossier (souvent
        /// plusieurs Go). Une seule fois et jamais en mode installation.
        /// </summary>
        private void OfferOldClient()
        {
            string old = cfg.Prefs.Get("lanceur", "ancien_client", "");
            // Nothing is offered in install mode, without a recorded old folder, or while the new
            // client cannot play.
            if (oldOffered || old.Length == 0 || Program.InstallMode || !Updater.CanPlay(client.Dir, out _)) return;
            // Set before the checks, so the offer happens at most once per run.
            oldOffered = true;
            if (!Installer.CanDeleteOld(old, client.Dir))
            {
                // Déjà supprimé, remplacé, ou jamais vraiment ancien : plus rien à proposer.
                Log.Write("Ancien client " + old + " : rien à proposer (absent, déjà remplacé ou dossier refusé)");
                // The pref is cleared so later runs stop looking at that folder.
                cfg.Prefs.Set("lanceur", "ancien_client", ""); cfg.Prefs.Save();
                return;
            }
            // The folder size is computed on a pool thread. A failure is shown as 0 rather than an
            // error.
            Task.Run(() => Installer.FolderSize(old)).ContinueWith(t => form.BeginInvoke((Action)(() =>
                Post(new Dictionary<string, object>
                {
                    ["type"] = "oldClient", ["dir"] = old,
                    ["sizeGo"] = Math.Round((t.IsFaulted ? 0 : t.Result) / 1e9, 1),
                }))));
        }

        /// <summary>Suppression de l'ancien client demandée par l'utilisateur, dans l'arrière-plan.</summary>
        private void DeleteOldClient(string dir)
        {
            string old = cfg.Prefs.Get("lanceur", "ancien_client", "");
            // The page's folder must match the recorded one, ignoring case, and still pass
            // CanDeleteOld; otherwise the page gets a refusal.
            if (oldDeleting || old.Length == 0 || !string.Equals(dir, old, StringComparison.OrdinalIgnoreCase)
                || !Installer.CanDeleteOld(old, client.Dir))
            { Post(new Dictionary<string, object> { ["type"] = "oldClientDone", ["ok"] = false, ["refused"] = true }); return; }
            oldDeleting = true;
            string newDir = client.Dir;
            Task.Run(() =>
            {
                int rest;
                // A return of 0 counts as success below. An exception is logged and becomes -1.
                try { rest = Installer.DeleteOld(old, newDir); }
                catch (Exception e) { Log.Write("Ancien client : " + e.Message); rest = -1; }
                // Old shortcuts are removed whether or not the folder deletion worked.
                try { Installer.RemoveOldShortcuts(old, null); } catch (Exception e) { Log.Write("Anciens raccourcis : " + e.Message); }
                return rest;
            }).ContinueWith(t => form.BeginInvoke((Action)(() =>
            {
                oldDeleting = false;
                bool ok = t.Result == 0;
                // The pref is cleared only on success, so a partial deletion can be offered again
                // on a later run.
                if (ok) { cfg.Prefs.Set("lanceur", "ancien_client", ""); cfg.Prefs.Save(); }
                Post(new Dictionary<string, object> { ["type"] = "oldClientDone", ["ok"] = ok });
            })));
        }

        /// <summary>Les informations du pack HD sont arrivées : proposition du pack HD tant que
        /// le joueur n'a rien choisi.</summary>
        private void OnHdInfo(HdInfo info)
        {
            hdInfo = info;
            // The question is posted only while pack_hd was never set and not yet asked this run.
            if (info.Available && cfg.Prefs.Get("affichage", "pack_hd", "") == "" && !hdAsked)
            {
                hdAsked = true;
                Post(new Dictionary<string, object> { ["type"] = "hdAsk", ["hd"] = HdState() });
            }
            SendState();
        }

        private Dictionary<string, object> HdState()
        {
            // Null means no pack section, and the page then hides it.
            if (hdInfo == null || !hdInfo.Available) return null;
            long free = -1;
            // Free space on the client's drive stays -1 if it cannot be read, which turns the
            // suggestion off.
            try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(client.Dir))).AvailableFreeSpace; }
            catch (Exception) { }
            // Example: a 2560×1440 screen counts as tall; 1920×1080 does not.
            bool tallScreen = Client.ScreenSize.Height >= 1440;
            return new Dictionary<string, object>
            {
                ["on"] = cfg.Prefs.Get("affichage", "pack_hd", "") == "1",
                ["kind"] = cfg.Prefs.Get("affichage", "pack_hd", "") == "1" ? "hd"
                    : cfg.Prefs.Get("affichage", "basique", "") == "1" ? "basique" : "std",
                ["basicGo"] = hdInfo.BasicAvailable ? (object)Math.Round(hdInfo.BasicSaving / 1e9, 1) : null,
                ["asked"] = cfg.Prefs.Get("affichage", "pack_hd", "") != "",
                ["clientGo"] = Math.Round(hdInfo.ClientSize / 1e9, 1),
                ["extraGo"] = Math.Round(hdInfo.ExtraSize / 1e9, 1),
                // Le pack n'est suggéré qu'avec un écran d'au moins 1440 pixels de haut et
                // assez de place libre connue sur le disque.
                ["suggest"] = tallScreen && free >= hdInfo.ExtraSize + (long)2 * 1024 * 1024 * 1024,
            };
        }

        private void CancelBackground()
        {
            // Nothing happens when no background work has started.
            try { backgroundCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Fichiers facultatifs (pack HD) ajoutés ou retirés en arrière-plan pendant que le joueur
        /// joue, avec une progression à l'interface. Coupé à chaque mise à jour.
        /// </summary>
        private void StartBackground(Updater updater)
        {
            // The new source replaces the previous one, so a later CancelBackground cancels this
            // run.
            var cts = backgroundCts = new CancellationTokenSource();
            IProgress<UpdateProgress> report = new Progress<UpdateProgress>(p => Post(new Dictionary<string, object>
            {
                ["type"] = "hdProgress",
                ["p"] = Math.Round(p.Percent, 1),
                ["detail"] = p.Detail,
            }));
            backgroundTask = Task.Run(async () =>
            {
                try
                {
                    await updater.RunBackgroundAsync(report.Report, cts.Token);
                    form.BeginInvoke((Action)(() =>
                    {
                        // The toast follows the saved choice: hd_ready when the pack is on,
                        // hd_removed otherwise.
                        Toast(cfg.Prefs.Get("affichage", "pack_hd", "") == "1" ? "hd_ready" : "hd_removed");
                        Post(new Dictionary<string, object> { ["type"] = "hdProgress", ["done"] = true });
                    }));
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    var ue = e as UpdateException;
                    string key = ue?.Key ?? "hd_error";
                    Log.Write("Pack HD : " + e.Message);
                    form.BeginInvoke((Action)(() =>
                    {
                        if (ue?.Vars != null) Post(new Dictionary<string, object>
                            { ["type"] = "toast", ["key"] = key, ["vars"] = ue.Vars });
                        else Toast(key);
                        Post(new Dictionary<string, object> { ["type"] = "hdProgress", ["error"] = true });
                    }));
                }
            });
        }

        /// <summary>Ping régulier du serveur de jeu, tant que la fenêtre est ouverte.</summary>
        private void StartPing()
        {
            var pinger = new Pinger(cfg);
            // Nothing starts without a ping target, and a second call while the timer exists does
            // nothing.
            if (!pinger.Configured || pingTimer != null) return;

            // The measurement runs on a pool thread. Its result, null when none, is posted from
            // the UI thread.
            Action measure = () => Task.Run(async () =>
            {
                int? ms = await pinger.MeasureAsync();
                form.BeginInvoke((Action)(() => Post(new Dictionary<string, object> { ["type"] = "ping", ["ms"] = ms })));
            });

            pingTimer = new Timer { Interval = 30000 };
            pingTimer.Tick += (s, e) => measure();
            pingTimer.Start();
            // The first measure runs at once rather than after the first 30 s tick.
            measure();
        }

        /// <summary>Actualités et état du serveur, relus toutes les cinq minutes.
        /// Un flux absent ou illisible donne une liste vide, jamais une erreur dans le lanceur.</summary>
        private void SendFeed()
        {
            // Without a feed URL the page gets null news and server, and no timer is created.
            if (cfg.FeedUrl.Length == 0) { Post(new Dictionary<string, object> { ["type"] = "feed", ["news"] = null, ["server"] = null }); return; }
            // One timer, created on the first call, calls SendFeed again every five minutes.
            if (feedTimer == null) { feedTimer = new Timer { Interval = 300000 }; feedTimer.Tick += (s, e) => SendFeed(); feedTimer.Start(); }
            Task.Run(async () =>
            {
                try
                {
                    string text = await Feed.Http.GetStringAsync(cfg.FeedUrl);
                    var msg = Feed.ToPage(text, cfg);
                    feedShown = true;
                    // The page gets the parsed feed, then a fresh state.
                    form.BeginInvoke((Action)(() => { Post(msg); SendState(); }));
                }
                catch (Exception e)
                {
                    Log.Write("Flux du site : " + e.Message);
                    // After one feed has loaded, later failures are only logged.
                    if (feedShown) return; // on garde ce qui est déjà affiché
                    form.BeginInvoke((Action)(() => Post(new Dictionary<string, object>
                    {
                        ["type"] = "feed", ["news"] = new List<object>(), ["server"] = null,
                    })));
                }
            });
        }

        /// <summary>
        /// Page toast by message key, with optional raw text such as an exception message.
        /// </summary>
        private void Toast(string key, string text = null)
            => Post(new Dictionary<string, object> { ["type"] = "toast", ["key"] = key, ["text"] = text });

        /// <summary>
        /// Errors on the install screen, with optional variables for the message.
        /// </summary>
        private void Error(string key, Dictionary<string, object> vars = null)
            => Post(new Dictionary<string, object> { ["type"] = "installError", ["key"] = key, ["vars"] = vars });

        /// <summary>
        /// Every message goes through the shared serializer and then to the form.
        /// </summary>
        private void Post(object o) => form.PostJson(json.Serialize(o));

        /// <summary>Les liens effectivement configurés, pour n'afficher que les vrais.</summary>
        private List<string> AvailableLinks()
        {
            var list = new List<string>();
            // Only keys with a non-empty URL are listed, so the page shows only links that Open
            // can follow.
            foreach (var k in cfg.Links) if (!string.IsNullOrEmpty(k.Value)) list.Add(k.Key);
            return list;
        }
    }
}
