using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MelvaVia
{
    public sealed class AuthResult
    {
        public int Status;                 // 0 = on n'a pas pu joindre le serveur
        public string Error;               // code d'erreur du serveur, ou "reseau" / "reponse"
        public int RetryIn;                // secondes avant de réessayer (429)
        public string LaunchToken;         // jeton de lancement
        public string SessionToken;        // la clé que le lanceur conserve
        public string Url;                 // où ouvrir le navigateur (externe)
        public Dictionary<string, object> Account;   // profil renvoyé par le serveur
        public bool CodeRequired;          // le serveur demande un code que le joueur saisit dans le lanceur

        // 202 : la demande a été reçue mais pas tranchée — ni un refus, ni un succès
        public bool Ok { get { return Status == 200 && Error == null; } }
        public bool Pending { get { return Status == 202; } }
        /// <summary>
        /// Fail leaves Status at 0, the same as an unreachable server.
        /// </summary>
        public static AuthResult Fail(string error) { return new AuthResult { Error = error }; }
        /// essais restants quand le serveur les dit ; -1 sinon
        public int TriesLeft = -1;
    }

    /// Relaie les appels de la fenêtre vers les pages d'Authentification. C'est le serveur qui décide,
    /// le lanceur ne fait qu'acheminer.
    public sealed class AuthClient
    {
        /// <summary>
        /// One client is shared by every call; its 15-second timeout surfaces as a
        /// TaskCanceledException, which Post reports as "reseau".
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        internal static HttpClient CreateHttp()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MelvaVia/" + Bridge.Version);
            return http;
        }

        // Le motif du jeton n'autorise ni espace ni guillemet.
        public static readonly Regex LaunchTokenFormat = new Regex(@"^~[A-Za-z0-9_-]{22}$");
        /// <summary>
        /// Session tokens are 16 to 128 characters, drawn only from letters, digits and _ . ~ -.
        /// </summary>
        private static readonly Regex SessionFormat = new Regex(@"^[A-Za-z0-9_.~-]{16,128}$");
        private readonly string baseUrl;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public AuthClient(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public Task<AuthResult> Login(string id, string password, bool remember)
        {
            return Post("login.php", new Dictionary<string, object>
            {
                { "identifiant", id }, { "mot_de_passe", password }, { "rester", remember }, { "appareil", Environment.MachineName }
            });
        }

        public Task<AuthResult> Session(string session)
        {
            return Post("session.php", new Dictionary<string, object> { { "jeton_session", session } });
        }

        /// profil et solde seulement : aucun jeton délivré
        public Task<AuthResult> Me(string session)
        {
            return Post("me.php", new Dictionary<string, object> { { "jeton_session", session } });
        }

        public Task<AuthResult> Logout(string session, bool everywhere)
        {
            return Post("logout.php", new Dictionary<string, object> { { "jeton_session", session }, { "partout", everywhere } });
        }

        /// Aboutissement du passage par le navigateur.
        public Task<AuthResult> ExternalResult(string state, bool remember, string code = null)
        {
            var body = new Dictionary<string, object> { { "etat", state }, { "rester", remember }, { "appareil", Environment.MachineName } };
            if (code != null)
            {
                body["code"] = code;
            }
            return Post("externe_resultat.php", body);
        }

        /// attacher le fournisseur porté par le navigateur à la session déjà connectée.
        public Task<AuthResult> Link(string session, string provider)
        {
            return Post("lier.php", new Dictionary<string, object> { { "jeton_session", session }, { "fournisseur", provider } });
        }

        public Task<AuthResult> Unlink(string session, string provider)
        {
            return Post("delier.php", new Dictionary<string, object> { { "jeton_session", session }, { "fournisseur", provider } });
        }

        public string ExternalStartUrl(string provider, string stateHash, string lang)
        {
            return baseUrl + "externe.php?fournisseur=" + provider + "&etat=" + stateHash + "&langue=" + lang;
        }

        private async Task<AuthResult> Post(string page, Dictionary<string, object> body)
        {
            var result = new AuthResult();
            StringContent content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            try
            {
                using (HttpResponseMessage response = await Http.PostAsync(baseUrl + page, content).ConfigureAwait(false))
                {
                    result.Status = (int)response.StatusCode;
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> data = null;
                    // A body starting with "<" is an HTML page, such as a proxy or server error
                    // page, and is not parsed.
                    if (!text.TrimStart().StartsWith("<"))
                    {
                        try { data = json.Deserialize<Dictionary<string, object>>(text); } catch (Exception) { data = null; }
                    }
                    if (data == null)
                    {
                        // Le serveur est joignable mais ne parle pas JSON : on ne le dit pas au joueur, on le trace.
                        Log.Write("Connexion " + page + " : réponse illisible (HTTP " + result.Status + ")");
                        result.Error = "reponse";
                        return result;
                    }
                    result.Error = Str(data, "erreur");
                    // Server error codes are limited to 1–32 lowercase letters or underscores;
                    // anything else becomes "reponse".
                    if (result.Error != null && !Regex.IsMatch(result.Error, @"^[a-z_]{1,32}$"))
                    {
                        result.Error = "reponse";
                    }
                    // Un statut d'échec sans code d'erreur n'est pas une réponse attendue :
                    // sans Ok, tout ce qui suit reste refusé.
                    if (result.Error == null && result.Status != 200 && result.Status != 202)
                    {
                        result.Error = "reponse";
                    }
                    object retry;
                    if (data.TryGetValue("reessayer_dans", out retry) && retry != null)
                    {
                        // A value that does not parse leaves RetryIn at 0.
                        int.TryParse(Convert.ToString(retry), out result.RetryIn);
                    }
                    object ask;
                    // This is honoured only on a 202 and only for a real JSON boolean; a string
                    // "true" does not count.
                    result.CodeRequired = result.Status == 202 && data.TryGetValue("code_requis", out ask) && ask is bool && (bool)ask;
                    object left;
                    // When the field is absent or not numeric, TriesLeft keeps its -1.
                    if (data.TryGetValue("essais_restants", out left) && left != null && int.TryParse(Convert.ToString(left), out int tries))
                    {
                        result.TriesLeft = tries;
                    }
                    result.LaunchToken = Str(data, "jeton_lancement");
                    // A malformed launch token also sets an error, so Ok turns false; a server
                    // error code that was already set is kept.
                    if (result.LaunchToken != null && !LaunchTokenFormat.IsMatch(result.LaunchToken))
                    {
                        result.LaunchToken = null;
                        result.Error = result.Error ?? "reponse";
                    }
                    result.SessionToken = Str(data, "jeton_session");
                    // A malformed session token is dropped without an error, so the call can still
                    // be Ok with no token to save.
                    if (result.SessionToken != null && !SessionFormat.IsMatch(result.SessionToken))
                    {
                        result.SessionToken = null;
                    }
                    result.Url = Str(data, "url");
                    // L'URL sert à ouvrir un navigateur sur le poste : son hôte est la seule chose à vérifier.
                    if (result.Url != null && !Config.IsSiteUrl(result.Url) && !SameOrigin(result.Url))
                    {
                        result.Url = null;
                    }
                    object a;
                    // If "compte" is not a JSON object, Account is null.
                    result.Account = data.TryGetValue("compte", out a) ? a as Dictionary<string, object> : null;
                    return result;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is System.IO.IOException)
            {
                // Le détail reste dans le journal, le joueur lit une phrase.
                Log.Write("Connexion " + page + " : " + e.Message);
                // Status 0 marks a network failure, whatever status may have been read before the
                // exception.
                result.Status = 0;
                result.Error = "reseau";
                return result;
            }
            finally
            {
                // The request content is disposed on every path, including early returns and
                // caught exceptions.
                content.Dispose();
            }
        }

        private bool SameOrigin(string url)
        {
            Uri a, b;
            // Port takes part in the check, so the same host on another port is not treated as the
            // same origin.
            return Uri.TryCreate(url, UriKind.Absolute, out a) && Uri.TryCreate(baseUrl, UriKind.Absolute, out b)
                && a.Scheme == b.Scheme && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object value;
            // An empty string counts as absent, and numbers or booleans come back as their string
            // form, e.g. 42 gives "42".
            return d.TryGetValue(key, out value) && value != null && Convert.ToString(value).Length > 0 ? Convert.ToString(value) : null;
        }
    }
}
