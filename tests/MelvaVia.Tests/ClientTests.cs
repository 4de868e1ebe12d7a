using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MelvaVia.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ChoosingALanguageInTheFallbackWindowWritesDorriraIni()
        {
            var box = new Sandbox();
            var cfg = box.Config();
            var client = new Client(cfg);
            using (var form = new FallbackForm(cfg, client, new Options()))
            {
                // The combo box is private, so it is read by reflection. Setting SelectedIndex is
                // what makes the window store the language, and the file is read only after the
                // form is disposed.
                var langBox = (ComboBox)typeof(FallbackForm).GetField("langBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                langBox.SelectedIndex = Array.IndexOf(Lang.Codes, "fr");
            }
            Assert.Contains("[langue]\r\ncode=fr", File.ReadAllText(Path.Combine(box.ClientDir, "dorrira.ini")));
            Assert.Equal("fr", client.GetLanguage());
            // An unknown code must throw and leave the stored language as it was, which the next
            // assertion checks.
            Assert.Throws<ArgumentException>(() => client.SetLanguage("xx"));
            Assert.Equal("fr", client.GetLanguage());
        }

        [Fact]
        public void PlayPreparesTheDisplayThenStartsTheGameWithTokenRegionAndArguments()
        {
            // The extra text is appended after the dossier line, so arguments=-x lands in the
            // [client] section and regions in [serveur].
            var box = new Sandbox("arguments=-x\r\n[serveur]\r\nregions=eu,na\r\n");
            box.AddGame();
            box.Write("DDraw.dll", ""); box.Write("D3DImm.dll", "");
            string conf = box.Write("dgVoodoo.conf", "[GeneralExt]\r\nFullscreenAttributes = \r\n\r\n[DirectX]\r\nResolution                          = unforced\r\n");
            string lua = box.Write("savedata/OptionInfo.lua", "-- DORRIRA : reglages d'origine\r\nOptionInfoList[\"WIDTH\"] = 640\r\nOptionInfoList[\"HEIGHT\"] = 480\r\n");
            var cfg = box.Config();
            // The region chosen here must be one of those listed in the ini and is the one
            // expected on the command line.
            cfg.Prefs.Set("jeu", "region", "na");
            cfg.Prefs.Set("affichage", "qualite", "haute");
            new Client(cfg).Launch("bob", "~abcdefghijklmnopqrstuv");

            string run = box.Launches();
            // Expected order: the token after -t:, the user name, the word server, the ini
            // arguments, then the region from prefs. A tab separates the command line from what
            // follows, which must include the client folder.
            Assert.StartsWith("-t:~abcdefghijklmnopqrstuv bob server -x -region:na\t", run);
            Assert.Contains(box.ClientDir, run);
            // Only the values change: FullscreenAttributes gets fake and Resolution gets 2x, while
            // the wide spacing before the equals sign survives.
            Assert.Equal("[GeneralExt]\r\nFullscreenAttributes = fake\r\n\r\n[DirectX]\r\nResolution                          = 2x\r\n", File.ReadAllText(conf));
            var screen = Client.ScreenSize;
            // The comment line is dropped, width and height become the screen size, and OLD_WIDTH
            // and OLD_HEIGHT are appended with the same numbers.
            Assert.Equal("OptionInfoList[\"WIDTH\"] = " + screen.Width + "\r\nOptionInfoList[\"HEIGHT\"] = " + screen.Height
                + "\r\nOptionInfoList[\"OLD_WIDTH\"] = " + screen.Width + "\r\nOptionInfoList[\"OLD_HEIGHT\"] = " + screen.Height + "\r\n", File.ReadAllText(lua));
        }

        [Fact]
        public void AGameSettingShowsInReadSettings()
        {
            var box = new Sandbox();
            box.Write("DDraw.dll", ""); box.Write("D3DImm.dll", ""); box.Write("dxgi.dll", "");
            var client = new Client(box.Config());
            client.ApplySetting("dlg.taille", 25);
            client.ApplySetting("res", "1280x720");
            client.ApplySetting("ui.chat", false);
            client.ApplySetting("pack", false);
            var s = client.ReadSettings();
            // 25 is written but 18 is read back, so the stored value is not always the one passed
            // in.
            Assert.Equal(18, s["dlg.taille"]);
            Assert.Equal("1280x720", s["res"]);
            Assert.Equal(false, s["ui.chat"]);
            Assert.Equal(false, s["pack"]);
            // reshade was never set and still reads false.
            Assert.Equal(false, s["reshade"]);
            Assert.True(client.PackAvailable);
            // A resolution not shaped like 1280x720 is rejected.
            Assert.Throws<ArgumentException>(() => client.ApplySetting("res", "big"));
        }

        [Fact]
        public void AChosenThemeWinsOverTheIniDefault()
        {
            var box = new Sandbox("[lanceur]\r\napparence=a\r\n");
            var cfg = box.Config();
            Assert.Equal("a", cfg.Theme);
            cfg.Prefs.Set("lanceur", "apparence", "g"); cfg.Prefs.Save();
            // A new Config rereads the saved preference, so g overrides the ini's a.
            Assert.Equal("g", box.Config().Theme);
        }
    }
}
