/*
 * Runs Updater, and the launcher as a process, against a local server that publishes a Sandbox
 * folder, then checks the client folder, maj.json and the _maj staging folder. Publish spreads
 * files over several groups (game exe, base data, std and hd data, two languages), so each case
 * can show which group a setting pulls in. Run drives a foreground update synchronously and
 * collects progress as "phase detail" strings, while Key turns an UpdateException into its key.
 * The failure case uses its own HttpListener so it can serve a signed manifest of its choosing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MelvaVia.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Paths and contents alternate; each content is a short, distinct string so a test can
        /// tell which copy ended up on disk.
        /// </summary>
        private static string Publish(Sandbox box)
        {
            return box.Folder("publie", "BrisaVioRO.exe", "jeu", "data/a.grf", "aaaa", "data/std/b.grf", "bbbb",
                "data/hd/c.grf", "cccc", "System/lang/fr/msg.txt", "bonjour", "System/lang/es/msg.txt", "hola");
        }

        private static string Url(Stubs.Serveur server) { return "http://127.0.0.1:" + server.Port + "/maj/"; }

        private static List<string> Run(Config cfg, bool repair = false)
        {
            var phases = new List<string>();
            // GetAwaiter().GetResult() rethrows the UpdateException itself rather than an
            // AggregateException, which Key depends on.
            new Updater(cfg, new Client(cfg)).RunAsync(repair, p => phases.Add(p.Phase + " " + p.Detail), CancellationToken.None).GetAwaiter().GetResult();
            return phases;
        }

        private static string Key(Action a)
        {
            // Null means the action finished. Exceptions other than UpdateException pass through
            // and fail the test.
            try { a(); return null; }
            catch (UpdateException e) { return e.Key; }
        }

        [Fact]
        public void AFirstUpdateFillsAnEmptyClientAndASecondFetchesNothing()
        {
            var box = new Sandbox();
            using (var server = Sandbox.Server(Publish(box)))
            {
                box.AddIni("[site]\r\nmaj=" + Url(server) + "\r\n");
                var cfg = box.Config();
                // Each download is reported with phase dl and the relative path as detail.
                Assert.Contains("dl data/a.grf", Run(cfg));
                Assert.Equal("aaaa", File.ReadAllText(Path.Combine(box.ClientDir, "data", "a.grf")));
                Assert.True(File.Exists(Path.Combine(box.ClientDir, "BrisaVioRO.exe")));
                Assert.True(File.Exists(Path.Combine(box.ClientDir, "maj.json")));
                // The staging folder is gone after success, and Installer.IsComplete accepts the
                // result.
                Assert.False(Directory.Exists(Path.Combine(box.ClientDir, "_maj")));
                Assert.True(Installer.IsComplete(box.ClientDir));
                // With maj.json now matching the manifest, a second run downloads nothing.
                Assert.DoesNotContain(Run(cfg), p => p.StartsWith("dl"));
            }
        }

        [Fact]
        public void TheHeadlessUpdateFillsTheClientAndEndsWithZero()
        {
            var box = new Sandbox();
            using (var server = Sandbox.Server(Publish(box)))
            {
                box.AddIni("[site]\r\nmaj=" + Url(server) + "\r\n");
                // The headless switch makes the launcher update and exit with 0 without a window.
                Assert.Equal(0, box.RunLauncher("--maj-sans-fenetre"));
                Assert.True(File.Exists(Path.Combine(box.ClientDir, "data", "std", "b.grf")));
            }
        }

        [Fact]
        public void ANewerLauncherReplacesTheExeAndTakesOver()
        {
            var box = new Sandbox();
            string pub = Publish(box);
            // A launcher 9.9.9 whose Main just returns 0.
            var name = new AssemblyName("MelvaVia") { Version = new Version(9, 9, 9) };
            // Saved into the published folder, the built exe becomes part of what the server
            // publishes, carrying version 9.9.9.
            var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, pub);
            var type = asm.DefineDynamicModule("MelvaVia", "MelvaVia.exe").DefineType("Program");
            var main = type.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(int), new[] { typeof(string[]) });
            var il = main.GetILGenerator(); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ret);
            type.CreateType();
            asm.SetEntryPoint(main);
            asm.Save("MelvaVia.exe");
            using (var server = Sandbox.Server(pub))
            {
                box.AddIni("[site]\r\nmaj=" + Url(server) + "\r\n");
                Assert.Equal(0, box.RunLauncher("--maj-sans-fenetre"));
                // The launcher file now carries 9.9.9, and the previous one is kept as .old. The
                // game exe is not fetched, because the run ends once the exe is replaced.
                Assert.Equal(new Version(9, 9, 9, 0), AssemblyName.GetAssemblyName(Path.Combine(box.ExeDir, "MelvaVia.exe")).Version);
                Assert.True(File.Exists(Path.Combine(box.ExeDir, "MelvaVia.exe.old")));
                Assert.False(File.Exists(Path.Combine(box.ClientDir, "BrisaVioRO.exe")));
                File.WriteAllText(Path.Combine(box.ExeDir, "notes.old"), "");
                // CleanLeftovers removes MelvaVia.exe.old but not other .old files such as
                // notes.old.
                Updater.CleanLeftovers(box.ExeDir);
                Assert.False(File.Exists(Path.Combine(box.ExeDir, "MelvaVia.exe.old")));
                Assert.True(File.Exists(Path.Combine(box.ExeDir, "notes.old")));
            }
        }

        [Fact]
        public void ABadSignatureTooLittleSpaceOrNoServerWriteNothing()
        {
            var box = new Sandbox();
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cle-privee.xml")));
            // Each file is declared 1 TiB (1 << 40 bytes) larger than the free space, so the space
            // check cannot pass.
            long huge = Installer.FreeSpace(box.ClientDir) + (1L << 40);
            byte[] manifest = Encoding.UTF8.GetBytes("{\"version\":\"1\",\"fichiers\":[{\"chemin\":\"data/gros.grf\",\"taille\":" + huge + ",\"sha256\":\"00\"},"
                + "{\"chemin\":\"data/hd/gros.grf\",\"taille\":" + huge + ",\"sha256\":\"00\",\"groupe\":\"hd\"}]}");
            // The signature is made with the test's private key over the exact manifest bytes and
            // served base64-encoded beside the manifest.
            var served = new Dictionary<string, byte[]> { ["/maj/manifest.json"] = manifest, ["/maj/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(manifest, "SHA256"))) };
            int port = Sandbox.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var c = listener.GetContext();
                        // Known paths return their bytes with status 200. Anything else gets 404
                        // and an empty body, since b is null on a miss.
                        byte[] body = served.TryGetValue(c.Request.Url.AbsolutePath, out byte[] b) ? b : new byte[0];
                        c.Response.StatusCode = b == null ? 404 : 200;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
                box.AddIni("[site]\r\nmaj=http://127.0.0.1:" + port + "/maj/\r\n");
                var cfg = box.Config();
                // The space check fails before anything is written.
                Assert.Equal("u_space", Key(() => Run(cfg)));
                cfg.Prefs.Set("affichage", "pack_hd", "1");
                // With pack_hd on, the background pass also reports u_space.
                Assert.Equal("u_space", Key(() => new Updater(cfg, new Client(cfg)).RunBackgroundAsync(_ => { }, CancellationToken.None).GetAwaiter().GetResult()));
                // served holds this same array, so changing a byte after signing changes what is
                // served. Three bytes from the end is the } closing the hd entry; replacing it
                // with 1 breaks the JSON, yet the expected key is u_sig.
                manifest[manifest.Length - 3] = (byte)'1';
                Assert.Equal("u_sig", Key(() => Run(cfg)));
                listener.Stop();
                // With the listener stopped the connection fails, and u_net is reported.
                Assert.Equal("u_net", Key(() => Run(cfg)));
            }
            // None of the failures left anything in the client folder.
            Assert.Empty(Directory.GetFileSystemEntries(box.ClientDir));
        }

        [Fact]
        public void AFailingAddressFallsBackToTheMirror()
        {
            var box = new Sandbox();
            using (var server = Sandbox.Server(Publish(box)))
            {
                // The main address uses a free port with nothing listening; maj_secours points at
                // the running server, which must be used instead.
                box.AddIni("[site]\r\nmaj=http://127.0.0.1:" + Sandbox.FreePort() + "/maj/\r\nmaj_secours=" + Url(server) + "\r\n");
                Run(box.Config());
                Assert.True(File.Exists(Path.Combine(box.ClientDir, "data", "a.grf")));
            }
        }

        /// <summary>An update followed, as Bridge does, by its background pass when it has one.</summary>
        private static Updater RunWithBackground(Config cfg, bool repair)
        {
            var up = new Updater(cfg, new Client(cfg));
            up.RunAsync(repair, _ => { }, CancellationToken.None).Wait();
            // The background pass runs only when the foreground one left work for it.
            if (up.HasBackground) up.RunBackgroundAsync(_ => { }, CancellationToken.None).Wait();
            return up;
        }

        [Fact]
        public void RepairFetchesSameSizeCorruptedFilesThatANormalRunKeepsHdIncluded()
        {
            var box = new Sandbox();
            using (var server = Sandbox.Server(Publish(box)))
            {
                box.AddIni("[site]\r\nmaj=" + Url(server) + "\r\n");
                var cfg = box.Config();
                cfg.Prefs.Set("affichage", "pack_hd", "1");
                // The first pass fills everything, hd files included, because pack_hd is on.
                RunWithBackground(cfg, false);
                string a = Path.Combine(box.ClientDir, "data", "a.grf"), c = Path.Combine(box.ClientDir, "data", "hd", "c.grf");
                // zzzz has the same four bytes as aaaa and cccc, so only the content differs.
                File.WriteAllText(a, "zzzz");
                File.WriteAllText(c, "zzzz");
                // A normal run keeps both corrupted files and leaves no background work.
                Assert.False(RunWithBackground(cfg, false).HasBackground);
                Assert.Equal("zzzz", File.ReadAllText(a));
                Assert.Equal("zzzz", File.ReadAllText(c));
                // Repair restores both, the hd file through the background pass it now reports.
                Assert.True(RunWithBackground(cfg, true).HasBackground);
                Assert.Equal("aaaa", File.ReadAllText(a));
                Assert.Equal("cccc", File.ReadAllText(c));
            }
        }

        [Fact]
        public void KindAndLanguageChooseTheFiles()
        {
            var box = new Sandbox();
            using (var server = Sandbox.Server(Publish(box)))
            {
                box.AddIni("[site]\r\nmaj=" + Url(server) + "\r\n");
                var cfg = box.Config();
                // Only the fr language files are fetched and es never appears. Without pack_hd the
                // hd file is skipped, while std data comes down.
                new Client(cfg).SetLanguage("fr");
                Run(cfg);
                Assert.True(File.Exists(Path.Combine(box.ClientDir, "System", "lang", "fr", "msg.txt")));
                Assert.False(Directory.Exists(Path.Combine(box.ClientDir, "System", "lang", "es")));
                Assert.False(File.Exists(Path.Combine(box.ClientDir, "data", "hd", "c.grf")));
                string std = Path.Combine(box.ClientDir, "data", "std", "b.grf");
                Assert.True(File.Exists(std));

                // basique switches std data off: b.grf is deleted and dropped from maj.json, while
                // base data stays.
                cfg.Prefs.Set("affichage", "basique", "1");
                Run(cfg);
                Assert.False(File.Exists(std));
                Assert.True(File.Exists(Path.Combine(box.ClientDir, "data", "a.grf")));
                Assert.DoesNotContain("data/std/b.grf", File.ReadAllText(Path.Combine(box.ClientDir, "maj.json")));
            }
        }

        [Fact]
        public void HdFilesComeAndGoInTheBackgroundAndStopOnCancel()
        {
            var box = new Sandbox();
            using (var server = Sandbox.Server(Publish(box)))
            {
                box.AddIni("[site]\r\nmaj=" + Url(server) + "\r\n");
                var cfg = box.Config();
                var client = new Client(cfg);
                string hd = Path.Combine(box.ClientDir, "data", "hd", "c.grf");
                cfg.Prefs.Set("affichage", "pack_hd", "1");
                HdInfo info = null;
                // OnManifest hands over the hd details once the manifest is read.
                var up = new Updater(cfg, client) { OnManifest = i => info = i };
                up.RunAsync(false, _ => { }, CancellationToken.None).Wait();
                Assert.True(info.Available);
                // ExtraSize 4 is the length of cccc, the only hd file.
                Assert.Equal(4, info.ExtraSize);
                Assert.True(up.HasBackground);
                // The foreground run leaves the hd file to the background pass.
                Assert.False(File.Exists(hd));
                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // An already cancelled token throws OperationCanceledException and writes nothing.
                Assert.ThrowsAny<OperationCanceledException>(() => up.RunBackgroundAsync(_ => { }, cancelled.Token).GetAwaiter().GetResult());
                Assert.False(File.Exists(hd));
                up.RunBackgroundAsync(_ => { }, CancellationToken.None).Wait();
                Assert.Equal("cccc", File.ReadAllText(hd));

                // With pack_hd turned off, the next update's background work is removing the hd
                // file.
                cfg.Prefs.Set("affichage", "pack_hd", "0");
                up = new Updater(cfg, client);
                up.RunAsync(false, _ => { }, CancellationToken.None).Wait();
                Assert.True(up.HasBackground);
                // A partial download left in _maj must be cleared along with the folder.
                box.Write("_maj/data/hd/c.grf.part", "cc");
                up.RunBackgroundAsync(_ => { }, CancellationToken.None).Wait();
                Assert.False(File.Exists(hd));
                Assert.False(Directory.Exists(Path.Combine(box.ClientDir, "_maj")));
            }
        }

        [Fact]
        public void AnInterruptedApplyBlocksPlayUntilRecoverFinishesIt()
        {
            var box = new Sandbox();
            // The state an apply leaves when stopped midway: a staged a.grf and a new maj.json in
            // _maj, and an appliquer list naming data/vieux.grf.
            box.Write("data/vieux.grf", "v");
            box.Write("_maj/data/a.grf", "aaaa");
            box.Write("_maj/maj.json", "{\"version\":\"2\",\"fichiers\":{}}");
            box.Write("_maj/appliquer", "data/vieux.grf\r\n");
            // Play stays blocked with key u_incomplete until the apply is finished.
            Assert.False(Updater.CanPlay(box.ClientDir, out string key));
            Assert.Equal("u_incomplete", key);
            // With the callback returning true, Recover leaves play blocked; with false it
            // finishes the apply.
            Updater.Recover(box.ClientDir, () => true);
            Assert.False(Updater.CanPlay(box.ClientDir, out _));
            Updater.Recover(box.ClientDir, () => false);
            Assert.True(Updater.CanPlay(box.ClientDir, out key));
            Assert.Null(key);
            // Finishing moved the staged file in, deleted the listed vieux.grf, installed version
            // 2 of maj.json and removed _maj.
            Assert.Equal("aaaa", File.ReadAllText(Path.Combine(box.ClientDir, "data", "a.grf")));
            Assert.False(File.Exists(Path.Combine(box.ClientDir, "data", "vieux.grf")));
            Assert.Contains("\"2\"", File.ReadAllText(Path.Combine(box.ClientDir, "maj.json")));
            Assert.False(Directory.Exists(Path.Combine(box.ClientDir, "_maj")));
        }
    }
}
