/*
 * Tests rules that need no server: IniDoc reading and in-place editing, Installer checks on
 * folders and on an old client's files and shortcuts, the pages each theme loads, and Feed's
 * conversion of a news document into page data. Each case works in a fresh Sandbox folder except
 * the resource check, which reads only the launcher assembly.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace MelvaVia.Tests
{
    public class RulesTests
    {
        [Fact]
        public void IniDocKeepsCommentsSpacingAndOrder()
        {
            var box = new Sandbox();
            string p = box.Write("x.ini", "; tête\r\n[A]\r\nClé   =  1\r\n# note\r\nclé=2\r\n\r\n[B]\r\nv=3\r\n");
            var ini = new IniDoc(p);
            // Section and key names match without regard to case, including the accented É.
            Assert.Equal("1", ini.Get("a", "CLÉ", null));
            Assert.Null(ini.Get("a", "absent", null));
            Assert.True(ini.GetBool("A", "Clé", false));
            Assert.Equal(7, ini.GetInt("B", "v2", 7));
            // Of the two keys that match clé, only the first, Clé, is changed, and its spacing
            // around the equals sign is kept.
            ini.Set("a", "clé", "9");
            ini.Set("A", "neuve", "x");
            ini.SetBool("C", "actif", false);
            ini.Save();
            // A new key goes after the last line of its section, before the blank line. A new
            // section is added at the end after a blank line, and false is written as 0.
            Assert.Equal("; tête\r\n[A]\r\nClé   =  9\r\n# note\r\nclé=2\r\nneuve=x\r\n\r\n[B]\r\nv=3\r\n\r\n[C]\r\nactif=0\r\n", File.ReadAllText(p));
        }

        [Fact]
        public void InstallerFolderRules()
        {
            var box = new Sandbox();
            string old = Path.Combine(box.Root, "Old");
            Assert.True(Installer.Overlaps(old, Path.Combine(old, "sub")));
            // Trailing separators and letter case do not matter. Old and Old2 share a text prefix
            // but not a folder, so they do not overlap.
            Assert.True(Installer.Overlaps(old + Path.DirectorySeparatorChar, old.ToUpperInvariant()));
            Assert.False(Installer.Overlaps(old, old + "2"));
            // The drive root of the temp folder counts as protected; an ordinary subfolder does
            // not.
            Assert.True(Installer.IsProtected(Path.GetPathRoot(box.Root)));
            Assert.False(Installer.IsProtected(old));
            // When the new folder lies inside the old one, the suggested folder is proposed
            // instead.
            Assert.Equal(Installer.SuggestedDir(), Installer.MigrationDir(old, Path.Combine(old, "x")));
            // When the old folder is already the suggested one, the suggested name gets "
            // (nouveau)" appended so the two differ.
            Assert.Equal(Installer.SuggestedDir() + " (nouveau)", Installer.MigrationDir(Installer.SuggestedDir(), null));
            // The copy lands in the given folder under the launcher's name, and its path is
            // returned.
            Assert.Equal(Path.Combine(old, "MelvaVia.exe"), Installer.CopySelf(old));
            Assert.True(File.Exists(Path.Combine(old, "MelvaVia.exe")));
        }

        [Fact]
        public void AnOldClientIsRecognisedAndDeletedWithItsShortcutsOnly()
        {
            var box = new Sandbox();
            string old = Path.Combine(box.Root, "Old");
            Directory.CreateDirectory(Path.Combine(old, "data"));
            File.WriteAllText(Path.Combine(old, "data", "a.grf"), "grf");
            // Game data alone is not enough to recognise an old client; patch.thor added next to
            // it is.
            Assert.False(Installer.IsOldClient(old));
            File.WriteAllText(Path.Combine(old, "patch.thor"), "");
            Assert.True(Installer.IsOldClient(old));
            // Deleting is refused when the new folder lies inside the old one.
            Assert.False(Installer.CanDeleteOld(old, Path.Combine(old, "neuf")));

            string desktop = Path.Combine(box.Root, "Bureau");
            Directory.CreateDirectory(desktop);
            // There are four desktop files: a .url whose IconFile is inside the old folder, a .lnk
            // holding the old path in UTF-16 upper case, a .url into the sibling Old2, and a text
            // file naming the old folder. Only the first two must go, so matching ignores case,
            // respects folder boundaries and looks at shortcut files only.
            File.WriteAllText(Path.Combine(desktop, "jeu.url"), "[InternetShortcut]\r\nIconFile=" + Path.Combine(old, "jeu.exe") + "\r\n", Encoding.Default);
            File.WriteAllBytes(Path.Combine(desktop, "jeu.lnk"), Encoding.Unicode.GetBytes("\0" + old.ToUpperInvariant() + "\0"));
            File.WriteAllText(Path.Combine(desktop, "autre.url"), "IconFile=" + Path.Combine(old + "2", "jeu.exe"));
            File.WriteAllText(Path.Combine(desktop, "note.txt"), old);
            Installer.RemoveOldShortcuts(old, desktop);
            var left = Array.ConvertAll(Directory.GetFiles(desktop), Path.GetFileName);
            Array.Sort(left);
            Assert.Equal(new[] { "autre.url", "note.txt" }, left);

            // DeleteOld reports 0, and the old folder is gone.
            Assert.Equal(0, Installer.DeleteOld(old, box.ClientDir));
            Assert.False(Directory.Exists(old));
        }

        [Fact]
        public void EveryThemePageAndWhatItLoadsIsEmbedded()
        {
            var asm = typeof(Config).Assembly;
            foreach (string theme in new[] { "s", "a", "g", "h" })
                using (var page = asm.GetManifestResourceStream("ui/" + theme + ".html"))
                {
                    Assert.NotNull(page);
                    // Every src or href value in a theme page must itself be an embedded resource
                    // under ui/.
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(new StreamReader(page).ReadToEnd(), "(?:src|href)=\"([^\"]+)\""))
                        Assert.NotNull(asm.GetManifestResourceStream("ui/" + m.Groups[1].Value));
                }
            // The WebView2 libraries must be embedded too, under lib/.
            Assert.NotNull(asm.GetManifestResourceStream("lib/Microsoft.Web.WebView2.Core.dll"));
            Assert.NotNull(asm.GetManifestResourceStream("lib/WebView2Loader.dll"));
        }

        [Fact]
        public void FeedKeepsFiveNewsAndOnlySiteLinks()
        {
            var cfg = new Sandbox().Config();
            var sb = new StringBuilder("{\"news\":[");
            // Builds seven news items; item 1 points at a different host from the others.
            for (int i = 0; i < 7; i++) sb.Append(i == 0 ? "" : ",").Append("{\"titre\":\"n" + i + "\",\"date\":\"2026-12-0" + (i + 1) + "\",\"url\":\"https://" + (i == 1 ? "evil" : "") + "game.example/n" + i + "\"}");
            sb.Append("],\"serveur\":{\"etat\":\"maintenance\",\"joueurs\":12}}");
            var page = Feed.ToPage(sb.ToString(), cfg);
            var news = (System.Collections.Generic.List<object>)page["news"];
            // Only the first five are kept, and the link on the foreign host is replaced by the
            // configured news link.
            Assert.Equal(5, news.Count);
            Assert.Equal("https://game.example/n0", ((System.Collections.Generic.Dictionary<string, object>)news[0])["url"]);
            Assert.Equal(cfg.Links["news"], ((System.Collections.Generic.Dictionary<string, object>)news[1])["url"]);
            var server = (System.Collections.Generic.Dictionary<string, object>)page["server"];
            // The etat and joueurs fields come out as state and players, with the count staying an
            // int.
            Assert.Equal("maintenance", server["state"]);
            Assert.Equal(12, server["players"]);
            // Text that is not JSON, or JSON whose top level is an array, must throw.
            Assert.ThrowsAny<Exception>(() => Feed.ToPage("<html>", cfg));
            Assert.ThrowsAny<Exception>(() => Feed.ToPage("[1]", cfg));
        }
    }
}
