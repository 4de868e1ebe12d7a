/*
 * Keeps a .ini file as its raw lines so that edits change only the text of the touched value. The
 * constructor reads the file once and remembers its line ending. Get, GetInt and GetBool find a
 * key through Find, and Set changes or inserts a line in memory. Nothing reaches disk until Save.
 * Section and key names match without regard to case, and lines before any header belong to the
 * section named by the empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelvaVia
{
    /// Fichier .ini modifié en place : commentaires, lignes vides, ordre et espacement autour
    /// du "=" restent tels quels ; seules les valeurs touchées changent.
    public sealed class IniDoc
    {
        private readonly string path;
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Line ending used by Save. It stays CRLF unless the file read is non-empty and holds no
        /// CRLF at all; a missing file gets CRLF.
        /// </summary>
        private readonly string nl = "\r\n";

        public IniDoc(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path, Encoding.UTF8);
            if (text.Length > 0 && !text.Contains("\r\n")) nl = "\n";
            lines.AddRange(text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            // La fin de ligne finale ne fait pas une ligne de plus.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
        }

        public bool Exists { get { return File.Exists(path); } }

        private static string SectionOf(string line)
        {
            string t = line.Trim();
            // The name is the trimmed text between the leading '[' and the first ']', so "[ Audio
            // ]" gives "Audio". Any other line gives null and is treated as an ordinary line.
            return t.StartsWith("[") && t.IndexOf(']') > 0 ? t.Substring(1, t.IndexOf(']') - 1).Trim() : null;
        }

        private static string KeyOf(string line)
        {
            string t = line.TrimStart();
            // Comment lines never yield a key, even when they contain '='. A line whose '=' is at
            // index 0 has no key either.
            if (t.StartsWith(";") || t.StartsWith("#")) return null;
            int eq = line.IndexOf('=');
            return eq > 0 ? line.Substring(0, eq).Trim() : null;
        }

        /// <summary>Index de la ligne clé (ou -1) ; end : dernière ligne non vide de la section,
        /// -2 quand la section n'existe pas.</summary>
        private int Find(string section, string key, out int end)
        {
            string current = "";
            end = section.Length == 0 ? -1 : -2;
            int found = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string s = SectionOf(lines[i]);
                // A matching header sets end only once, so a new key lands right after the header
                // of an empty section. Content lines in that section, including those under a
                // repeated header of the same name, move end forward.
                if (s != null) { current = s; if (end == -2 && Same(s, section)) end = i; continue; }
                if (!Same(current, section)) continue;
                if (lines[i].Trim().Length > 0) end = i;
                // Only the first occurrence of a duplicated key is read or changed.
                if (found < 0 && Same(KeyOf(lines[i]), key)) found = i;
            }
            return found;
        }

        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        public string Get(string section, string key, string def)
        {
            int i = Find(section, key, out _);
            // The value is everything after the first '=', trimmed, so "a = b=c" gives "b=c".
            return i < 0 ? def : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public int GetInt(string section, string key, int def)
        {
            return int.TryParse(Get(section, key, null), out int v) ? v : def;
        }

        public bool GetBool(string section, string key, bool def)
        {
            // A missing key becomes the empty string, which falls to def along with any word not
            // listed.
            switch ((Get(section, key, null) ?? "").ToLowerInvariant())
            {
                case "1": case "true": case "oui": case "yes": case "on": return true;
                case "0": case "false": case "non": case "no": case "off": return false;
                default: return def;
            }
        }

        public void Set(string section, string key, string value)
        {
            int i = Find(section, key, out int end);
            if (i >= 0)
            {
                // Tout ce qui précède la valeur (clé, espaces, "=" et espaces) est gardé.
                string line = lines[i];
                int eq = line.IndexOf('=') + 1;
                while (eq < line.Length && (line[eq] == ' ' || line[eq] == '\t')) eq++;
                // For example, "Volume = 5" set to 8 keeps "Volume = " and becomes "Volume = 8".
                // Any text after the old value is replaced along with it.
                lines[i] = line.Substring(0, eq) + value;
            }
            else if (end > -2) lines.Insert(end + 1, key + "=" + value);
            else
            {
                // A blank line separates the new section from earlier content, unless the file
                // already ends with one.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
        }

        public void SetBool(string section, string key, bool value) { Set(section, key, value ? "1" : "0"); }

        public void Save()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            // The text goes to path.tmp in UTF-8 without a BOM, with a final line ending, and is
            // then swapped in. A failed write therefore leaves the existing file as it was.
            File.WriteAllText(tmp, string.Join(nl, lines) + nl, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
