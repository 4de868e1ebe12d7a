using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace MelvaVia
{
    /// Actualités et état du serveur lus sur le site, mis en forme pour la page.
    public static class Feed
    {
        public static readonly HttpClient Http = AuthClient.CreateHttp();

        /// <summary>{"news": [{titre, date, url}], "serveur": {etat, joueurs}} devient le message
        /// "feed" de la page ; un texte qui n'est pas ce JSON lève une exception.</summary>
        public static Dictionary<string, object> ToPage(string text, Config cfg)
        {
            var data = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            if (data == null) throw new FormatException("flux : objet JSON attendu");
            var news = new List<object>();
            if (data.TryGetValue("news", out object list) && list is IEnumerable items)
            {
                foreach (object o in items)
                {
                    if (news.Count == 5) break;
                    if (!(o is Dictionary<string, object> n)) continue;
                    string url = Str(n, "url");
                    // Un lien qui sort du site mène à la page des actualités.
                    news.Add(new Dictionary<string, object>
                    {
                        ["title"] = Str(n, "titre"),
                        ["date"] = Str(n, "date"),
                        ["url"] = url != null && Config.IsSiteUrl(url) ? url : cfg.Links["news"],
                    });
                }
            }
            Dictionary<string, object> server = null;
            if (data.TryGetValue("serveur", out object s) && s is Dictionary<string, object> srv)
                server = new Dictionary<string, object> { ["state"] = Str(srv, "etat"), ["players"] = srv.TryGetValue("joueurs", out object p) ? p : null };
            return new Dictionary<string, object> { ["type"] = "feed", ["news"] = news, ["server"] = server };
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            return d.TryGetValue(key, out object v) && v != null ? Convert.ToString(v) : null;
        }
    }
}
