/*
 * Lists the supported client languages with their display names and holds the texts of the
 * fallback window. Codes, Names and each Texts array share one order, so an index found in Codes
 * picks the matching name or translation. FromWindows and Text both fall back to English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelvaVia
{
    /// Langues du client et textes de la fenêtre de secours.
    public static class Lang
    {
        /// <summary>
        /// A new language must be added at the same position in Codes, Names and every Texts array,
        /// or Text picks the wrong entry.
        /// </summary>
        public static readonly string[] Codes = { "en", "fr", "es", "pt" };
        public static readonly string[] Names = { "English", "Français", "Español", "Português" };

        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            // en, fr, es, pt
            { "fallback", new[] {
                "The full launcher needs Microsoft WebView2. You can still choose the language and play.",
                "Le lanceur complet a besoin de Microsoft WebView2. Vous pouvez quand même choisir la langue et jouer.",
                "El lanzador completo necesita Microsoft WebView2. Aun así puedes elegir el idioma y jugar.",
                "O lançador completo precisa do Microsoft WebView2. Você ainda pode escolher o idioma e jogar." } },
            { "install", new[] { "Install WebView2", "Installer WebView2", "Instalar WebView2", "Instalar o WebView2" } },
            { "language", new[] { "Game language:", "Langue du jeu :", "Idioma del juego:", "Idioma do jogo:" } },
            { "play", new[] { "PLAY", "JOUER", "JUGAR", "JOGAR" } },
            { "running", new[] {
                "The game is running: close it first.", "Le jeu est lancé : fermez-le d'abord.",
                "El juego está abierto: ciérralo primero.", "O jogo está aberto: feche-o primeiro." } },
            { "error", new[] { "Error: ", "Erreur : ", "Error: ", "Erro: " } },
            { "exe", new[] { "Game not found: ", "Jeu introuvable : ", "Juego no encontrado: ", "Jogo não encontrado: " } },
        };

        public static bool IsValid(string code) { return Array.IndexOf(Codes, code) >= 0; }

        public static string FromWindows()
        {
            // This is the two-letter code of the Windows display language. For example, "de" is
            // not listed and gives "en", and the match is exact and case-sensitive.
            string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return IsValid(code) ? code : "en";
        }

        public static string Text(string key, string lang)
        {
            // An unknown key throws KeyNotFoundException. An unknown or null lang gives index -1,
            // which Math.Max raises to 0, so English is used.
            string[] t = Texts[key];
            return t[Math.Max(0, Array.IndexOf(Codes, lang))];
        }
    }
}
