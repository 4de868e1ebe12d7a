// Stand-in for the sign-in server (/auth/): accounts from a small JSON file (nom, mot_de_passe,
// votes, steam, discord), random sessions and launch tokens, sign-in through the browser with a
// 6-character code, provider link and unlink, and a pause after repeated failures. Sessions are
// kept in a small file when one is given, so that they survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
    sealed class Auth
    {
        private sealed class Attempt { public string Provider, Code, Link; public int Tries = 3; }

        private readonly List<Dictionary<string, object>> accounts = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();        // session → compte
        private readonly Dictionary<string, Attempt> attempts = new Dictionary<string, Attempt>();      // empreinte de l'état → tentative
        private readonly Dictionary<string, List<DateTime>> failures = new Dictionary<string, List<DateTime>>();
        private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        private readonly string sessionsFile;

        public Auth(string accountsFile, string sessionsFile)
        {
            var file = (Dictionary<string, object>)Serveur.Json.DeserializeObject(File.ReadAllText(accountsFile));
            foreach (object a in (object[])file["comptes"]) accounts.Add((Dictionary<string, object>)a);
            this.sessionsFile = sessionsFile;
            if (sessionsFile != null && File.Exists(sessionsFile))
                foreach (var s in (Dictionary<string, object>)Serveur.Json.DeserializeObject(File.ReadAllText(sessionsFile)))
                    sessions[s.Key] = (string)s.Value;
        }

        private void SaveSessions()
        {
            if (sessionsFile != null) File.WriteAllText(sessionsFile, Serveur.Json.Serialize(sessions));
        }

        private string Random(int bytes)
        {
            byte[] raw = new byte[bytes];
            rng.GetBytes(raw);
            return Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Sha(string s)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        private Dictionary<string, object> Find(string name)
        {
            return accounts.FirstOrDefault(a => string.Equals((string)a["nom"], name, StringComparison.OrdinalIgnoreCase));
        }

        private static Dictionary<string, object> Profile(Dictionary<string, object> a)
        {
            return new Dictionary<string, object> { ["nom"] = a["nom"], ["votes"] = a.TryGetValue("votes", out object v) ? v : 0,
                ["steam"] = a.TryGetValue("steam", out object s) ? s : null, ["discord"] = a.TryGetValue("discord", out object d) ? d : null };
        }

        /// <summary>Une session neuve et un jeton de lancement pour ce compte.</summary>
        private Dictionary<string, object> SignedIn(Dictionary<string, object> a)
        {
            string session = Random(32);
            sessions[session] = (string)a["nom"];
            SaveSessions();
            return new Dictionary<string, object> { ["jeton_session"] = session, ["jeton_lancement"] = "~" + Random(16), ["compte"] = Profile(a) };
        }

        private static Dictionary<string, object> Error(string code) { return new Dictionary<string, object> { ["erreur"] = code }; }

        public void Serve(HttpListenerContext c, string page)
        {
            lock (this)
            {
                if (page == "externe.php") { Browser(c); return; }
                Dictionary<string, object> body;
                using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    body = Serveur.Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
                int status = 200;
                Dictionary<string, object> answer = Answer(page, body, new Uri(c.Request.Url, "externe.php").AbsoluteUri, ref status);
                Serveur.Send(c, status, Encoding.UTF8.GetBytes(Serveur.Json.Serialize(answer)), "application/json");
            }
        }

        private Dictionary<string, object> Answer(string page, Dictionary<string, object> body, string browser, ref int status)
        {
            string Text(string key) => body.TryGetValue(key, out object v) && v != null ? Convert.ToString(v) : "";
            if (page == "login.php")
            {
                string id = Text("identifiant").ToLowerInvariant();
                if (!failures.TryGetValue(id, out var times)) failures[id] = times = new List<DateTime>();
                times.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-1));
                if (times.Count >= 5)
                {
                    status = 429;
                    var wait = Error("trop_essais");
                    wait["reessayer_dans"] = (int)Math.Ceiling((times[0].AddMinutes(1) - DateTime.UtcNow).TotalSeconds);
                    return wait;
                }
                var a = Find(id);
                if (a == null || (string)a["mot_de_passe"] != Text("mot_de_passe")) { times.Add(DateTime.UtcNow); status = 401; return Error("identifiants"); }
                times.Clear();
                return SignedIn(a);
            }
            if (page == "externe_resultat.php")
            {
                string key = Sha(Text("etat"));
                if (!attempts.TryGetValue(key, out Attempt at) || at.Link != null) { status = 202; return new Dictionary<string, object>(); }
                if (Text("code").Length == 0) { status = 202; return new Dictionary<string, object> { ["code_requis"] = true }; }
                if (Text("code") != at.Code)
                {
                    status = 400;
                    if (--at.Tries == 0) { attempts.Remove(key); return Error("annule"); }
                    var wrong = Error("code");
                    wrong["essais_restants"] = at.Tries;
                    return wrong;
                }
                attempts.Remove(key);
                var linked = accounts.FirstOrDefault(a => a.TryGetValue(at.Provider, out object id) && id != null);
                if (linked == null) { status = 404; return Error("compte_inconnu"); }
                return SignedIn(linked);
            }
            // Le reste demande une session ouverte.
            if (!sessions.TryGetValue(Text("jeton_session"), out string name)) { status = 401; return Error("session"); }
            var account = Find(name);
            string provider = Text("fournisseur");
            switch (page)
            {
                case "session.php":
                    return new Dictionary<string, object> { ["jeton_lancement"] = "~" + Random(16), ["compte"] = Profile(account) };
                case "me.php":
                    return new Dictionary<string, object> { ["compte"] = Profile(account) };
                case "logout.php":
                    foreach (string s in sessions.Where(e => e.Key == Text("jeton_session") || (Text("partout") == "True" && e.Value == name)).Select(e => e.Key).ToList())
                        sessions.Remove(s);
                    SaveSessions();
                    return new Dictionary<string, object>();
                case "lier.php":
                    if (provider != "steam" && provider != "discord") { status = 400; return Error("fournisseur"); }
                    string link = Random(16);
                    attempts[Sha(link)] = new Attempt { Provider = provider, Link = name };
                    return new Dictionary<string, object> { ["url"] = browser + "?fournisseur=" + provider + "&lier=" + link };
                case "delier.php":
                    account.Remove(provider);
                    return new Dictionary<string, object>();
            }
            status = 404;
            return Error("page");
        }

        /// <summary>La page que le navigateur ouvre : le code à recopier dans le lanceur, ou la
        /// confirmation d'un fournisseur lié.</summary>
        private void Browser(HttpListenerContext c)
        {
            var q = c.Request.QueryString;
            string provider = q["fournisseur"] == "discord" ? "discord" : "steam", html;
            if (q["lier"] != null && attempts.TryGetValue(Sha(q["lier"]), out Attempt link) && link.Link != null)
            {
                attempts.Remove(Sha(q["lier"]));
                Find(link.Link)[provider] = provider + "-" + Random(6);
                html = "<p>" + provider + " est lié au compte " + WebUtility.HtmlEncode(link.Link) + ".</p>";
            }
            else if (q["etat"] != null)
            {
                if (!attempts.TryGetValue(q["etat"], out Attempt at))
                    attempts[q["etat"]] = at = new Attempt { Provider = provider, Code = Random(6).ToUpperInvariant().Replace('-', '7').Replace('_', '9').Substring(0, 6) };
                html = "<p>Code à saisir dans le lanceur : <b id=\"code\">" + at.Code + "</b></p>";
            }
            else html = "<p>Lien inconnu.</p>";
            Serveur.Send(c, 200, Encoding.UTF8.GetBytes("<!DOCTYPE html><meta charset=\"utf-8\"><title>DORRIRA</title>" + html), "text/html; charset=utf-8");
        }
    }
}
