/*
 * Helpers for setting up a fresh client and retiring an old one. Path tests built on Normalize and
 * Inside (Overlaps, IsProtected, MigrationDir, CanDeleteOld) decide where a new client may go and
 * whether an old folder may be removed. FreeSpace, DriveName and CheckWritable check the chosen
 * target. CopySelf and CreateShortcut put the launcher in place, and RemoveOldShortcuts and
 * DeleteOld clear away the old client. DeleteOld repeats the CanDeleteOld test itself before
 * removing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MelvaVia
{
    /// Installation d'un client neuf : dossiers, place libre, copie du lanceur, raccourcis et
    /// retrait de l'ancien client (patcheur Thor).
    public static class Installer
    {
        /// <summary>Ancien client : des fichiers du patcheur Thor et pas de maj.json.</summary>
        public static bool IsOldClient(string dir)
        {
            // An old client is recognised by at least one *.thor file in the top folder only. It
            // stops counting as old once a maj.json is present.
            return Directory.Exists(dir) && Directory.GetFiles(dir, "*.thor").Length > 0
                && !File.Exists(Path.Combine(dir, "maj.json"));
        }

        public static bool IsComplete(string dir)
        {
            // Complete means maj.json exists and no unfinished apply in _maj/ blocks play.
            return File.Exists(Path.Combine(dir, "maj.json")) && Updater.CanPlay(dir, out _);
        }

        public static string Normalize(string p)
        {
            string full = Path.GetFullPath(p);
            // Trailing separators are cut except on a root. "C:\Games\" gives "C:\Games", while
            // "C:\" stays as it is so it still names the drive root.
            return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd('\\', '/') : full;
        }

        private static bool Inside(string dir, string folder)
        {
            dir = Normalize(dir); folder = Normalize(folder);
            // The separator added to the prefix keeps "C:\Old2" from counting as inside "C:\Old".
            // A root such as "C:\" already ends in one and is used unchanged.
            string prefix = folder.EndsWith("\\") || folder.EndsWith("/") ? folder : folder + Path.DirectorySeparatorChar;
            return string.Equals(dir, folder, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Le même dossier, ou l'un dans l'autre (noms entiers, casse ignorée).</summary>
        public static bool Overlaps(string a, string b) { return Inside(a, b) || Inside(b, a); }

        /// <summary>Racine d'un disque, dossier Windows ou Program Files.</summary>
        public static bool IsProtected(string dir)
        {
            string full = Normalize(dir);
            // Normalize keeps a root's trailing separator, so "D:\" equals its own path root here.
            if (string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                // GetFolderPath gives an empty string for a folder that does not exist on this
                // system. Skipping it keeps Inside from normalizing an empty path.
                string special = Environment.GetFolderPath(f);
                if (special.Length > 0 && Inside(full, special)) return true;
            }
            return false;
        }

        public static string SuggestedDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DORRIRA");
        }

        /// <summary>Où installer le nouveau client à côté d'un ancien : jamais dans l'ancien.</summary>
        public static string MigrationDir(string old, string remembered)
        {
            // For example, with remembered empty and old being the suggested UserProfile\DORRIRA
            // itself, both tests fail. The result is then that folder's sibling "DORRIRA
            // (nouveau)".
            if (!string.IsNullOrEmpty(remembered) && !Overlaps(remembered, old)) return Normalize(remembered);
            string suggested = SuggestedDir();
            if (!Overlaps(suggested, old)) return suggested;
            old = Normalize(old);
            return Path.Combine(Path.GetDirectoryName(old), Path.GetFileName(old) + " (nouveau)");
        }

        /// <summary>Octets libres du disque du dossier existant le plus proche ; -1 si inconnu.</summary>
        public static long FreeSpace(string dir)
        {
            try
            {
                string d = Normalize(dir);
                while (d != null && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
                return new DriveInfo(Path.GetPathRoot(d)).AvailableFreeSpace;
            }
            catch (Exception) { return -1; }
        }

        public static string DriveName(string dir)
        {
            string root = Path.GetPathRoot(Normalize(dir));
            // The trailing separator is dropped for display, so "C:\" gives "C:".
            return root.Length > 1 ? root.TrimEnd('\\', '/') : root;
        }

        /// <summary>null si le dossier peut être créé et écrit, sinon le message d'erreur.</summary>
        public static string CheckWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Writing and deleting a real file proves write access, which an existing folder
                // alone does not.
                string probe = Path.Combine(dir, "_ecriture.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>Copie le lanceur, sous le nom MelvaVia.exe, et son MelvaVia.ini dans dir ; rend le chemin du nouvel exe.</summary>
        public static string CopySelf(string dir)
        {
            Directory.CreateDirectory(dir);
            string exe = Application.ExecutablePath;
            string target = Path.Combine(dir, "MelvaVia.exe");
            // An existing MelvaVia.exe in dir is overwritten. The ini is copied only when one sits
            // next to the running exe.
            File.Copy(exe, target, true);
            string ini = Path.Combine(Path.GetDirectoryName(exe), "MelvaVia.ini");
            if (File.Exists(ini)) File.Copy(ini, Path.Combine(dir, "MelvaVia.ini"), true);
            return target;
        }

        public static void CreateShortcut(string exe)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // The .url shortcut points at the exe's file URI and names it as IconFile, so the
            // desktop shows the exe's icon. It is written in the system ANSI code page.
            File.WriteAllText(Path.Combine(desktop, "DORRIRA.url"), "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri
                + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n", Encoding.Default);
        }

        /// <summary>Retire les raccourcis (.lnk, .url) qui mènent dans l'ancien dossier.</summary>
        public static void RemoveOldShortcuts(string old, string desktop)
        {
            // A null desktop means both the user's desktop and the all-users desktop are searched.
            var desktops = desktop != null ? new[] { desktop } : new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) };
            // The needle uses forward slashes because Names converts the text the same way, so
            // either separator style in a shortcut matches.
            string needle = Normalize(old).Replace('\\', '/');
            foreach (string d in desktops)
            {
                if (d.Length == 0 || !Directory.Exists(d)) continue;
                foreach (string f in Directory.GetFiles(d))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".lnk" && ext != ".url") continue;
                    try
                    {
                        byte[] data = File.ReadAllBytes(f);
                        // A .lnk can store its target as ANSI or UTF-16 text, so the bytes are
                        // searched under both decodings. Errors on one file are logged and the
                        // loop goes on.
                        if (Names(Encoding.Default.GetString(data), needle) || Names(Encoding.Unicode.GetString(data), needle))
                        {
                            File.Delete(f);
                            Log.Write("Ancien raccourci retiré : " + f);
                        }
                    }
                    catch (Exception e) { Log.Write("Raccourci " + f + " : " + e.Message); }
                }
            }
        }

        /// <summary>Le texte cite-t-il le dossier lui-même ou un chemin dedans (pas "Old2" pour "Old") ?</summary>
        private static bool Names(string text, string folder)
        {
            text = text.Replace('\\', '/');
            for (int i = text.IndexOf(folder, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(folder, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                int end = i + folder.Length;
                // A hit counts only where the folder name ends: end of text, '/', NUL, a quote or
                // a line break. With folder "C:/Old", "C:/Old/a.exe" matches. "C:/Old2" is
                // skipped, and the search resumes one character further on.
                if (end == text.Length || "/\0\"\r\n".IndexOf(text[end]) >= 0) return true;
            }
            return false;
        }

        public static bool CanDeleteOld(string old, string newDir)
        {
            // All four must hold: the folder exists, looks like an old client, is not a root or
            // system folder, and does not overlap the new client.
            return Directory.Exists(old) && IsOldClient(old) && !IsProtected(old) && !Overlaps(old, newDir);
        }

        public static long FolderSize(string dir)
        {
            long total = 0;
            // Sums the sizes of files in every subfolder; folders themselves add nothing.
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length;
            return total;
        }

        /// <summary>Supprime l'ancien client ; rend le nombre d'éléments restés en place (0 = tout est parti).</summary>
        public static int DeleteOld(string old, string newDir)
        {
            // A refused deletion reports one element left, so the result is non-zero as for a
            // partial failure.
            if (!CanDeleteOld(old, newDir)) return 1;
            int left = 0;
            foreach (string f in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
            {
                // Attributes are reset to Normal first so read-only files can be deleted. Failures
                // are counted, not thrown.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch (Exception) { left++; }
            }
            var dirs = new List<string>(Directory.GetDirectories(old, "*", SearchOption.AllDirectories));
            // Les plus profonds d'abord, puis l'ancien dossier lui-même.
            dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
            dirs.Add(old);
            foreach (string d in dirs)
            {
                try { Directory.Delete(d, false); }
                catch (Exception) { left++; }
            }
            Log.Write("Ancien client " + old + " : " + (left == 0 ? "supprimé" : left + " éléments restent"));
            return left;
        }
    }
}
