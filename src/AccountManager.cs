using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelvaVia
{
    // Le compte du launcher : une session mémorisée dans le magasin de comptes, des réponses en dictionnaire pour la page
    public sealed class AccountManager
    {
        private static readonly Regex NameFormat = new Regex("^[A-Za-z0-9_.@-]{1,23}$");

        private readonly AuthClient auth;
        private string memorySession;
        private string launchToken;           // lien de jeu gardé une quarantaine de secondes (évite le double appel quand on lance juste après la connexion)
        private DateTime launchTokenAt;

        public AccountStore Store { get; }
        public bool Enabled { get { return auth != null; } }

        public string Name { get; private set; }
        public Dictionary<string, object> Info { get; private set; }
        public bool Offline { get; private set; }

        public AccountManager(string authUrl)
        {
            // A null or empty address turns network features off. Enabled is then false, and
            // sign-in calls fail with "reseau" or "session".
            auth = string.IsNullOrEmpty(authUrl) ? null : new AuthClient(authUrl);
            Store = new AccountStore(Path.Combine(Config.AppDataDir, "comptes.dat"));
        }

        public AuthClient Auth { get { return auth; } }
        private SavedAccount Saved { get { return Store.Find(Name); } }

        /// <summary>
        /// A saved session takes precedence over the one held in memory.
        /// </summary>
        public string CurrentSession { get { return Saved?.Session ?? memorySession; } }
        public bool AskPassword { get { return Saved != null && Saved.AskPassword; } }

        public async Task<AuthResult> Login(string id, string password, bool remember)
        {
            if (!Enabled) return AuthResult.Fail("reseau");
            AuthResult r = await auth.Login(id, password, remember).ConfigureAwait(false);
            if (r.Ok) Accept(r, id, remember);
            return r;
        }

        // Une connexion qui a marché : on note le compte (et sa session si la case Rester connecté est cochée)
        public void Accept(AuthResult r, string fallbackName, bool remember)
        {
            Info = r.Account;
            Name = Text(Info, "nom") ?? fallbackName;
            Offline = false;
            launchToken = r.LaunchToken;
            launchTokenAt = DateTime.UtcNow;
            if (remember && r.SessionToken != null)
            {
                Store.Update(delegate
                {
                    SavedAccount saved = Store.Find(Name);
                    Store.Put(new SavedAccount { Name = Name, Session = r.SessionToken,
                        AskPassword = saved != null && saved.AskPassword, LastUsed = DateTime.UtcNow });
                    Store.Current = Name;
                });
                memorySession = null;
            }
            else
            {
                memorySession = r.SessionToken;
                // Not remembering removes any earlier saved entry for this name, so an old session
                // cannot be resumed later.
                Store.Update(delegate { Store.Remove(Name); Store.Current = null; });
            }
        }

        // Ouverture du launcher : on reprend le dernier compte sur sa session, sans rien redemander
        // Si le serveur dit la session inconnue ou expirée, on regarde d'abord si un autre launcher n'en a pas pris une nouvelle
        public async Task<AuthResult> Resume(string name)
        {
            Store.Reload();
            SavedAccount acc = Store.Find(name);
            if (!Enabled || acc == null) return AuthResult.Fail("session");
            AuthResult r = await auth.Me(acc.Session).ConfigureAwait(false);
            if (r.Error == "session")
            {
                // Only a "session" error leads here. If another launcher stored a different
                // session for this name, that one is tried once with Me.
                string newer = await NewerSession(acc.Name, acc.Session).ConfigureAwait(false);
                if (newer != null) r = await auth.Me(newer).ConfigureAwait(false);
            }
            if (r.Ok)
            {
                Name = acc.Name;            // on garde le nom enregistré (la casse est celle de la première connexion)
                Info = r.Account;
                Offline = false;
                // The entry is looked up by the name passed in, while Current takes the stored
                // spelling.
                Store.Update(delegate { SavedAccount saved = Store.Find(name); if (saved != null) saved.LastUsed = DateTime.UtcNow; Store.Current = acc.Name; });
                return r;
            }
            // The offline fallback leaves the stored session untouched so the next start can try
            // it again. Info then carries only the name.
            if (r.Error == "reseau" || r.Error == "reponse")
            {
                // pas de réponse de l'accueil : on laisse jouer hors-ligne, la session reste rangée
                Name = acc.Name;
                Info = new Dictionary<string, object> { { "nom", acc.Name } };
                Offline = true;
                return r;
            }
            // Any error other than network or reply drops the saved account and asks the server to
            // close its session.
            Forget(acc.Name);
            return r;
        }

        // Lien signé pour lancer le jeu
        // Si un lien d'à peine une connexion existe déjà (la connexion vient d'avoir lieu), on le redonne sans rappeler l'accueil
        public async Task<(string, AuthResult)> LaunchToken(string password)
        {
            if (!Enabled || Name == null) return (null, AuthResult.Fail("session"));
            // A name must be 1 to 23 letters, digits, underscores, dots, at signs or hyphens
            // before it goes into a launch request.
            if (!NameFormat.IsMatch(Name)) return (null, AuthResult.Fail("nom"));
            if (password != null)
            {
                // With a password, a full sign-in is done without remembering, and the store is
                // not touched.
                AuthResult direct = await auth.Login(Name, password, false).ConfigureAwait(false);
                if (direct.Ok && direct.Account != null) Info = direct.Account;
                return (direct.Ok ? direct.LaunchToken : null, direct);
            }
            // A launch link from a sign-in just made is handed out once within 40 seconds, then
            // cleared so the same link is never given twice. Older links fall through to a fresh
            // session request.
            if (launchToken != null && (DateTime.UtcNow - launchTokenAt).TotalSeconds < 40)
            {
                string token = launchToken;
                launchToken = null;
                return (token, new AuthResult { Status = 200 });
            }
            launchToken = null;
            Store.Reload();                          // un autre lanceur a pu changer de session entre-temps
            string session = CurrentSession;
            if (AskPassword || session == null) return (null, AuthResult.Fail("needPassword"));
            bool saved = Saved != null;
            AuthResult r = await auth.Session(session).ConfigureAwait(false);
            // Retrying with a newer stored session only applies to saved accounts. A memory-only
            // session has nothing in the store to compare against.
            if (r.Error == "session" && saved)
            {
                // La session a sauté : on regarde d'abord si un autre launcher n'en a pas pris une nouvelle
                string newer = await NewerSession(Name, session).ConfigureAwait(false);
                if (newer != null) r = await auth.Session(newer).ConfigureAwait(false);
            }
            if (r.Ok)
            {
                if (r.SessionToken != null)
                {
                    if (saved) Store.Update(delegate { SavedAccount a = Saved; if (a != null) a.Session = r.SessionToken; });
                    else memorySession = r.SessionToken;   // session dans la mémoire : pas d'écriture qui effacerait un compte sauvé entre-temps
                }
                if (r.Account != null) Info = r.Account;
                Offline = false;
                return (r.LaunchToken, r);
            }
            // Network and unreadable-reply errors keep the account. Any other failure forgets it,
            // which also clears the state when it is the displayed account.
            if (r.Error != "reseau" && r.Error != "reponse") Forget(Name);
            return (null, r);
        }

        // S'il existe une session rangée plus récente que celle qu'on a utilisée : un autre launcher vient de s'y connecter
        // On patiente un instant avant de conclure, pour laisser le temps à l'écriture de l'autre launcher
        private async Task<string> NewerSession(string name, string used)
        {
            // The store is checked twice: right away, then again after 1.5 seconds. Returns null
            // if the stored session is missing or equals the one just rejected.
            for (int i = 0; i < 2; i++)
            {
                if (i > 0) await Task.Delay(1500).ConfigureAwait(false);
                Store.Reload();
                string fresh = Store.Find(name)?.Session;
                if (fresh != null && fresh != used)
                {
                    Log.Write("Comptes : session de " + name + " remplacée par un autre lanceur, on reprend la nouvelle");
                    return fresh;
                }
            }
            return null;
        }

        // Déconnexion : clôture la session côté serveur et l'efface de l'appareil. "everywhere" est transmis au serveur
        public async Task<AuthResult> Logout(bool everywhere)
        {
            Store.Reload();
            string session = CurrentSession;
            AuthResult r = (session != null && Enabled) ? await auth.Logout(session, everywhere).ConfigureAwait(false) : new AuthResult { Status = 200 };
            // When signing out everywhere fails, nothing is removed locally, so the user can
            // retry. A plain sign-out clears the device even if the server call failed.
            if (everywhere && !r.Ok) return r;
            string name = Name;
            if (name != null) Store.Update(delegate { Store.Remove(name); });
            Clear();
            return r;
        }

        // Fiche ✕ : on retire un compte des "Ouvrir avec" (et sa session de l'appareil)
        public void Forget(string name)
        {
            string session = null;
            Store.Update(delegate { session = Store.Find(name)?.Session; Store.Remove(name); });
            if (session != null && Enabled) auth.Logout(session, false);       // fire-and-forget, on ne bloque pas l'interface
            // The name comparison ignores case, matching the "current" flag in the list.
            if (string.Equals(Name, name, StringComparison.OrdinalIgnoreCase)) Clear();
        }

        // Bouton "+ Nouveau compte" : la fiche actuelle reste dans "Ouvrir avec", le formulaire de connexion revient
        public void ShowForm()
        {
            // Only Current is cleared; the entry stays in the "Ouvrir avec" list.
            Clear();
            Store.Update(delegate { Store.Current = null; });
        }

        // Vider l'état du compte
        private void Clear()
        {
            Name = null;
            Info = null;
            Offline = false;
            memorySession = null;
            launchToken = null;
        }

        // La case "Demander le mot de passe au démarrage"
        public void SetAskPassword(bool on)
        {
            Store.Update(delegate { SavedAccount saved = Saved; if (saved != null) saved.AskPassword = on; });
        }

        // Rafraîchit le profil : la session reste sur l'appareil
        public async Task<AuthResult> Refresh()
        {
            Store.Reload();
            string session = CurrentSession;
            if (!Enabled || session == null) return AuthResult.Fail("session");
            AuthResult r = await auth.Me(session).ConfigureAwait(false);
            if (r.Ok && r.Account != null) Info = r.Account;
            return r;
        }

        // Vue du compte pour la page "Compte"
        public Dictionary<string, object> PageView()
        {
            if (Name == null) return null;
            return new Dictionary<string, object> {
                { "name", Name },
                { "votes", Number(Info, "votes") },
                { "steam", Text(Info, "steam") },
                { "discord", Text(Info, "discord") },
                { "offline", Offline },
                { "saved", Saved != null },
                { "askPassword", AskPassword }
            };
        }

        // La liste "Ouvrir avec" : tous les comptes rencontrés sur l'appareil, avec le compte affiché marqué
        public List<object> SavedList()
        {
            var list = new List<object>();
            foreach (SavedAccount acc in Store.Snapshot())
                list.Add(new Dictionary<string, object> { { "name", acc.Name }, { "current", string.Equals(acc.Name, Name, StringComparison.OrdinalIgnoreCase) } });
            return list;
        }

        private static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            string s = Convert.ToString(v).Trim();
            // Trimmed text is cut to 32 characters. Empty or whitespace-only text becomes null.
            return s.Length == 0 ? null : (s.Length > 32 ? s.Substring(0, 32) : s);
        }

        private static long? Number(Dictionary<string, object> d, string key)
        {
            object v;
            long n;
            // Null when the key is missing or the value does not parse as a whole number; for
            // example "12.5" gives null.
            return d != null && d.TryGetValue(key, out v) && v != null && long.TryParse(Convert.ToString(v), out n) ? n : (long?)null;
        }

        // Paire anti-rejeu OAuth : le jeton, et son empreinte (SHA-256 en hexa minuscule)
        public static (string, string) NewState()
        {
            byte[] raw = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            // Base64url without padding: 32 random bytes give 43 characters.
            string state = Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using (var sha = SHA256.Create())
                return (state, BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(state))).Replace("-", "").ToLowerInvariant());
        }
    }
}
