/*
 * Keeps a game client folder in line with a signed manifest from the update server. RunAsync
 * verifies the manifest and may replace the launcher and stop there. Otherwise it compares the
 * wanted files with the records in maj.json, downloads what differs into _maj/, then writes the
 * new records and a deletion list there and moves everything into the client in one Apply. The
 * marker file in _maj/ means an Apply is unfinished: CanPlay refuses play and Recover completes
 * it. RunBackgroundAsync later adds or removes the HD pack file by file, and PeekAsync only reads
 * the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MelvaVia
{
    /// Tailles lues dans le manifeste, pour le choix du pack HD et l'installation.
    public sealed class HdInfo
    {
        public bool Available;       // au moins un fichier HD
        public long ExtraSize;       // octets des fichiers HD
        /// <summary>
        /// Summed over BaseFiles("std"), so HD files and other languages' lang folders are left
        /// out.
        /// </summary>
        public long ClientSize;      // octets d'un client std dans la langue actuelle
        /// <summary>
        /// Only the group "std" files among those count; a total of zero makes BasicAvailable
        /// false.
        /// </summary>
        public long BasicSaving;     // octets des fichiers std, absents d'un client basique
        public bool BasicAvailable { get { return BasicSaving > 0; } }
    }

    /// Erreur de mise à jour : une clé de texte de la page et ses variables.
    public sealed class UpdateException : Exception
    {
        public string Key { get; }
        public Dictionary<string, object> Vars { get; }

        /// <summary>
        /// The key also becomes the exception message. Vars stays null unless the caller passes
        /// values.
        /// </summary>
        public UpdateException(string key, Dictionary<string, object> vars = null) : base(key)
        {
            Key = key;
            Vars = vars;
        }
    }

    /// Mise à jour du client et du lanceur depuis le serveur de mise à jour : manifeste signé,
    /// fichiers préparés dans _maj/ puis mis en place d'un bloc, état local dans maj.json.
    public sealed class Updater
    {
        /// <summary>Clé publique du serveur de mise à jour : manifest.sig est une signature
        /// RSA PKCS#1 v1.5 SHA-256 des octets exacts de manifest.json.</summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>ySn/AoukNYR04+IAaVHAtdxNVhEKCVLtKbqYnSfUlCoupbIMX119CJJdgXYS82Nq8zgJrtiHHXoJxOPl1sRxd71LE7VXWksDdnWASvV1ApBnPMHaDfrwzXasy7Sy2mH8zvzsMBltEFT2mZ1ofBgGuTj1N0E+6okcDtf+pOfFiEAz+7W840FQ86Qlk2IH9BSQrnfB7NmWDdSt/F7hmLiS2nd3OiW6TjG5mOijWYUtk281GnZUyjvBrjqwTcCGUILD9f395eSlpsoapVAw15AA9r4PLEKC8LSbz2hGcGDfnUN/742vl5+RTMOcVKGkfb/+ynQda+EuYMX7CwKaRWSIHw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string Staging = "_maj";
        /// <summary>
        /// Name of the file in _maj/ whose presence means an Apply is pending. It also lists, one
        /// per line, the client paths to delete.
        /// </summary>
        private const string Marker = "appliquer";
        /// <summary>
        /// Client state: the manifest version plus a map from each file path to the sha256 last
        /// verified for it.
        /// </summary>
        private const string State = "maj.json";

        /// <summary>
        /// A single HttpClient is shared by every Updater instance.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();
        private readonly Config cfg;
        private readonly Client client;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Manifest entries; null until ManifestAsync has run on this instance.
        /// </summary>
        private List<Entry> files;
        /// <summary>
        /// Set when the last successful request came from the mirror, so later requests skip the
        /// main address.
        /// </summary>
        private bool useMirror;
        private bool repairing;     // la passe HD qui suit une réparation vérifie aussi les sha256

        public Updater(Config cfg, Client client)
        {
            this.cfg = cfg;
            this.client = client;
        }

        public string Version { get; private set; }
        public string Language { get; private set; }
        public bool RestartNeeded { get; private set; }
        public bool HasBackground { get; private set; }
        /// <summary>
        /// RunAsync calls this with the manifest sizes once the manifest is verified, before any
        /// download.
        /// </summary>
        public Action<HdInfo> OnManifest;

        private sealed class Entry
        {
            public string Path; public long Size; public string Sha; public string Group;
        }

        private static HttpClient CreateHttp()
        {
            HttpClient http = AuthClient.CreateHttp();
            // Un fichier du jeu peut peser des Go : pas de délai global, l'annulation suffit.
            http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            return http;
        }

        private string Dir { get { return client.Dir; } }
        private string StagingDir { get { return Path.Combine(Dir, Staging); } }

        private string Kind
        {
            get
            {
                // The HD setting wins over the basic one, and each counts only when stored as "1".
                if (cfg.Prefs.Get("affichage", "pack_hd", "") == "1") return "hd";
                return cfg.Prefs.Get("affichage", "basique", "") == "1" ? "basique" : "std";
            }
        }

        /// <summary>Fichiers de langue : System/lang/&lt;code&gt;/ n'appartient qu'à cette langue.</summary>
        private bool InLanguage(Entry e)
        {
            // With Language "fr", "System/lang/fr/ui.txt" is kept and "System/lang/es/ui.txt" is
            // dropped. "System/lang/readme.txt" has only three parts and is kept for every
            // language.
            string[] parts = e.Path.Split('/');
            return parts.Length < 4 || !string.Equals(parts[0], "System", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(parts[1], "lang", StringComparison.OrdinalIgnoreCase)
                || string.Equals(parts[2], Language, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Fichiers du client de base pour un type de client (le pack HD vient à part).</summary>
        private IEnumerable<Entry> BaseFiles(string kind)
        {
            // Every kind drops HD files, and basique also drops group std. Entries without a group
            // stay whenever they fit the language.
            return files.Where(e => InLanguage(e) && e.Group != "hd" && (e.Group != "std" || kind != "basique"));
        }

        private IEnumerable<Entry> Hd { get { return files.Where(e => InLanguage(e) && e.Group == "hd"); } }

        private HdInfo Info()
        {
            return new HdInfo
            {
                Available = Hd.Any(),
                ExtraSize = Hd.Sum(e => e.Size),
                ClientSize = BaseFiles("std").Sum(e => e.Size),
                BasicSaving = BaseFiles("std").Where(e => e.Group == "std").Sum(e => e.Size),
            };
        }

        // ------------------------------------------------------------ réseau

        private string Url(string root, string path)
        {
            if (!root.EndsWith("/")) root += "/";
            // Each path segment is escaped on its own so the slashes stay separators. "Data/my
            // file.grf" becomes "Data/my%20file.grf".
            return root + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>Une requête sur l'adresse de mise à jour, refaite sur le miroir quand elle échoue.</summary>
        private async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
        {
            bool mirror = cfg.UpdateMirror.Length > 0;
            // Index 0 is the update address and index 1 the mirror. With no mirror only 0 is
            // tried, and after a mirror success only 1 is.
            for (int i = useMirror && mirror ? 1 : 0; i < (mirror ? 2 : 1); i++)
            {
                string url = Url(i == 0 ? cfg.UpdateUrl : cfg.UpdateMirror, path);
                try
                {
                    // Only the headers are awaited, so large bodies can be streamed. HTTP
                    // failures, network errors and timeouts move on to the next address, but once
                    // ct is cancelled the exception propagates as it is.
                    HttpResponseMessage r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // A success on the main address clears useMirror again.
                    if (r.IsSuccessStatusCode) { useMirror = i == 1; return r; }
                    Log.Write("Mise à jour : " + url + " : HTTP " + (int)r.StatusCode);
                    r.Dispose();
                }
                catch (Exception e) when (!ct.IsCancellationRequested && (e is HttpRequestException || e is IOException || e is TaskCanceledException))
                {
                    Log.Write("Mise à jour : " + url + " : " + e.Message);
                }
            }
            // Reached when every address tried has failed.
            throw new UpdateException("u_net");
        }

        private async Task<byte[]> GetBytesAsync(string path, CancellationToken ct)
        {
            using (HttpResponseMessage r = await GetAsync(path, ct).ConfigureAwait(false))
                return await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        /// <summary>Manifeste lu et vérifié : aucune autre signature n'est acceptée.</summary>
        private async Task<Dictionary<string, object>> ManifestAsync(CancellationToken ct)
        {
            byte[] data = await GetBytesAsync("manifest.json", ct).ConfigureAwait(false);
            byte[] sig;
            // The signature file holds base64 text. A failed fetch and invalid base64 both surface
            // as u_sig rather than u_net.
            try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(await GetBytesAsync("manifest.sig", ct).ConfigureAwait(false)).Trim()); }
            catch (UpdateException) { throw new UpdateException("u_sig"); }
            catch (FormatException) { throw new UpdateException("u_sig"); }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                // The check runs on the exact downloaded bytes before any parsing, so Version and
                // files are only replaced from a verified manifest.
                if (!rsa.VerifyData(data, "SHA256", sig)) throw new UpdateException("u_sig");
            }
            // Missing or wrongly typed keys throw here instead of leaving a partial file list.
            var m = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(data));
            Version = Convert.ToString(m["version"]);
            files = new List<Entry>();
            // Sha is lowercased to match the lowercase hex from Hash. The groupe field is
            // optional, and without it Group is null.
            foreach (Dictionary<string, object> f in (object[])m["fichiers"])
                files.Add(new Entry
                {
                    Path = Convert.ToString(f["chemin"]), Size = Convert.ToInt64(f["taille"]),
                    Sha = Convert.ToString(f["sha256"]).ToLowerInvariant(),
                    Group = f.TryGetValue("groupe", out object g) ? Convert.ToString(g) : null,
                });
            return m;
        }

        /// <summary>Télécharge un fichier vers target (via target.part), vérifie taille et sha256.</summary>
        private async Task DownloadAsync(string path, long size, string sha, string target, Action<long> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Data goes to target.part, so target only receives a file whose size and hash have
            // passed.
            string part = target + ".part";
            using (HttpResponseMessage r = await GetAsync(path, ct).ConfigureAwait(false))
            using (Stream input = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (FileStream output = File.Create(part))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                    // progress gets the byte count of each chunk, not a running total; callers add
                    // the counts up.
                    progress(n);
                }
            }
            // Checked after the streams are closed. A wrong size or hash deletes the part file and
            // fails with u_hash, leaving any existing target untouched.
            if (new FileInfo(part).Length != size || Hash(part) != sha)
            {
                File.Delete(part);
                throw new UpdateException("u_hash");
            }
            MoveOver(part, target);
        }

        // ------------------------------------------------------- état local

        private static string Hash(string file)
        {
            using (var sha = SHA256.Create())
            using (FileStream s = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Manifest paths use '/', which is turned into the local separator under the client
        /// folder.
        /// </summary>
        private string LocalPath(string path) { return Path.Combine(Dir, path.Replace('/', Path.DirectorySeparatorChar)); }
        private string StagedPath(string path) { return Path.Combine(StagingDir, path.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>Met un fichier à la place d'un autre (dossier créé, ancien fichier retiré).</summary>
        private static void MoveOver(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            // File.Move refuses an existing destination, so the old file is deleted first.
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }

        private Dictionary<string, string> ReadRecords(string file)
        {
            var records = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(file)) return records;
                // An unreadable or malformed state is logged and yields empty records, so UpToDate
                // hashes every file again.
                var state = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(file));
                if (state.TryGetValue("fichiers", out object f) && f is Dictionary<string, object> d)
                    foreach (var e in d) records[e.Key] = Convert.ToString(e.Value);
            }
            catch (Exception e) { Log.Write("Mise à jour : " + file + " illisible (" + e.Message + ")"); }
            return records;
        }

        private void WriteState(string file, Dictionary<string, string> records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The state is written to a .tmp file and moved over, so a failed write leaves the
            // previous state file as it was.
            File.WriteAllText(file + ".tmp", json.Serialize(new Dictionary<string, object> { ["version"] = Version, ["fichiers"] = records }));
            MoveOver(file + ".tmp", file);
        }

        /// <summary>À jour : présent à la bonne taille, et le bon sha256 (le sien en réparation,
        /// sinon celui noté dans maj.json, sinon calculé et noté).</summary>
        private bool UpToDate(Entry e, Dictionary<string, string> records, bool repair)
        {
            string p = LocalPath(e.Path);
            // Size is checked first because it costs nothing; a mismatch skips hashing.
            if (!File.Exists(p) || new FileInfo(p).Length != e.Size) return false;
            // Outside repair, a recorded sha decides on its own. Equal means up to date and
            // different means fetch, with no hashing either way.
            if (!repair && records.TryGetValue(e.Path, out string known)) return known == e.Sha;
            bool ok = Hash(p) == e.Sha;
            // A file that hashes correctly is recorded, so the next run skips hashing it; records
            // is changed in place.
            if (ok) records[e.Path] = e.Sha;
            return ok;
        }

        private bool Staged(Entry e)
        {
            string p = StagedPath(e.Path);
            // Verified copies left in _maj/ by an earlier interrupted run are reused instead of
            // downloaded again.
            return File.Exists(p) && new FileInfo(p).Length == e.Size && Hash(p) == e.Sha;
        }

        // ------------------------------------------------------ mise à jour

        /// <summary>Le lanceur du manifeste est plus récent : il remplace l'exe en cours (.new puis .old).</summary>
        private async Task<bool> UpdateLauncherAsync(Dictionary<string, object> m, CancellationToken ct)
        {
            if (!m.TryGetValue("lanceur", out object l) || !(l is Dictionary<string, object> launcher)) return false;
            Version mine = Assembly.GetExecutingAssembly().GetName().Version;
            if (!System.Version.TryParse(Convert.ToString(launcher["version"]), out Version offered)
                || offered <= new Version(mine.Major, mine.Minor, Math.Max(0, mine.Build))) return false;
            string exe = Assembly.GetExecutingAssembly().Location;
            Log.Write("Nouveau lanceur " + offered + " : remplacement de " + exe);
            // The new launcher is downloaded and verified as exe.new before the running exe is
            // touched.
            await DownloadAsync("MelvaVia.exe", Convert.ToInt64(launcher["taille"]), Convert.ToString(launcher["sha256"]).ToLowerInvariant(),
                exe + ".new", _ => { }, ct).ConfigureAwait(false);
            if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
            // The running exe is renamed aside, which Windows allows, and the new file then takes
            // its name. CleanLeftovers later removes the .old and .new names.
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
            RestartNeeded = true;
            return true;
        }

        /// <summary>Place libre du disque du client : u_space (Go, une décimale) quand elle manque.</summary>
        private void CheckSpace(long need)
        {
            long free = Installer.FreeSpace(Dir);
            // An unknown free space (-1) skips the check. For example, a need of 3 456 000 000
            // bytes with 1 200 000 000 free reports need 3.5 and free 1.2.
            if (free >= 0 && free < need)
                throw new UpdateException("u_space", new Dictionary<string, object> { ["need"] = Math.Round(need / 1e9, 1), ["free"] = Math.Round(free / 1e9, 1) });
        }

        public async Task RunAsync(bool repair, Action<UpdateProgress> report, CancellationToken ct)
        {
            // Kept for RunBackgroundAsync, whose HD pass then hashes files as well after a repair.
            repairing = repair;
            // Set before the manifest is read, since InLanguage depends on it.
            Language = client.GetLanguage() ?? Lang.FromWindows();
            Dictionary<string, object> m = await ManifestAsync(ct).ConfigureAwait(false);
            OnManifest?.Invoke(Info());
            // When the launcher was replaced, the run stops here, before any client file is
            // checked.
            if (await UpdateLauncherAsync(m, ct).ConfigureAwait(false)) return;

            string kind = Kind;
            Dictionary<string, string> records = ReadRecords(Path.Combine(Dir, State));
            var wanted = BaseFiles(kind).ToList();
            var fetch = new List<Entry>();
            for (int i = 0; i < wanted.Count; i++)
            {
                // Percent is taken before file i is checked, so the check phase runs from 0 up to
                // just under 100.
                report(new UpdateProgress { Phase = "check", Percent = 100.0 * i / wanted.Count, Detail = wanted[i].Path });
                if (!UpToDate(wanted[i], records, repair)) fetch.Add(wanted[i]);
            }
            // Entries already complete in _maj/ are neither downloaded nor counted in the space
            // needed.
            var staged = new HashSet<string>(fetch.Where(Staged).Select(e => e.Path));
            long need = fetch.Where(e => !staged.Contains(e.Path)).Sum(e => e.Size);
            CheckSpace(need);

            long done = 0;
            foreach (Entry e in fetch)
            {
                ct.ThrowIfCancellationRequested();
                if (!staged.Contains(e.Path))
                    await DownloadAsync(e.Path, e.Size, e.Sha, StagedPath(e.Path), n =>
                    {
                        // done adds up across all files, giving one overall percentage. A need of
                        // 0 is guarded to avoid dividing by zero.
                        done += n;
                        report(new UpdateProgress { Phase = "dl", Percent = need == 0 ? 100 : 100.0 * done / need, Detail = e.Path });
                    }, ct).ConfigureAwait(false);
            }

            // Un client basique n'a plus les fichiers std.
            var delete = kind == "basique" ? files.Where(e => e.Group == "std" && File.Exists(LocalPath(e.Path))).Select(e => e.Path).ToList() : new List<string>();
            var known = new HashSet<string>(files.Select(e => e.Path));
            // Records are dropped for paths the manifest no longer lists and for std files about
            // to be deleted.
            foreach (string gone in records.Keys.Where(k => !known.Contains(k) || delete.Contains(k)).ToList()) records.Remove(gone);
            // Fetched files get the manifest sha; they reach the client only through Apply below.
            foreach (Entry e in fetch) records[e.Path] = e.Sha;
            if (fetch.Count > 0 || delete.Count > 0)
            {
                report(new UpdateProgress { Phase = "apply", Percent = 100, Detail = "" });
                // A running game aborts the run before the client folder changes. The downloads
                // stay in _maj/ and Staged reuses them next time.
                if (client.IsRunning()) throw new UpdateException("t_running");
                // Rien d'autre que ce qui vient d'être vérifié ne passe de _maj/ au client.
                var keep = new HashSet<string>(fetch.Select(e => StagedPath(e.Path)));
                // Deletes the old marker, old state, .part files and files from earlier runs that
                // are no longer wanted.
                foreach (string f in Directory.Exists(StagingDir) ? Directory.GetFiles(StagingDir, "*", SearchOption.AllDirectories) : new string[0])
                    if (!keep.Contains(f)) File.Delete(f);
                WriteState(Path.Combine(StagingDir, State), records);
                // The marker is written after the verified files and the state, so its presence
                // means _maj/ is complete. An empty delete list gives an empty marker.
                File.WriteAllLines(Path.Combine(StagingDir, Marker), delete);
                Apply(Dir);
            }
            else WriteState(Path.Combine(Dir, State), records);

            // For HD, the pack is pending while any HD file is missing or stale. For other kinds,
            // it is pending while HD files remain on disk to be removed.
            HasBackground = kind == "hd" ? Hd.Any(e => !UpToDate(e, records, repair)) : Hd.Any(e => File.Exists(LocalPath(e.Path)));
            Log.Write("Mise à jour " + Version + " : " + fetch.Count + " fichiers reçus, " + delete.Count + " retirés");
        }

        /// <summary>Pack HD : ajouté fichier par fichier pour un client HD, retiré sinon.</summary>
        public async Task RunBackgroundAsync(Action<UpdateProgress> report, CancellationToken ct)
        {
            // An Updater that has not run RunAsync loads and verifies the manifest itself.
            if (files == null)
            {
                Language = client.GetLanguage() ?? Lang.FromWindows();
                await ManifestAsync(ct).ConfigureAwait(false);
            }
            string state = Path.Combine(Dir, State);
            Dictionary<string, string> records = ReadRecords(state);
            // For kinds other than HD, each HD file is deleted and dropped from the records, then
            // the state is saved.
            if (Kind != "hd")
            {
                foreach (Entry e in Hd)
                {
                    ct.ThrowIfCancellationRequested();
                    if (File.Exists(LocalPath(e.Path))) File.Delete(LocalPath(e.Path));
                    records.Remove(e.Path);
                }
                WriteState(state, records);
                ClearStaging();
                return;
            }
            // repairing comes from the last RunAsync on this instance, and is false if none has
            // run.
            var fetch = Hd.Where(e => !UpToDate(e, records, repairing)).ToList();
            // With nothing to fetch the loop never runs, so a need of 0 never reaches the
            // division.
            long need = fetch.Sum(e => e.Size), done = 0;
            CheckSpace(need);
            foreach (Entry e in fetch)
            {
                ct.ThrowIfCancellationRequested();
                string staged = StagedPath(e.Path);
                await DownloadAsync(e.Path, e.Size, e.Sha, staged, n =>
                {
                    done += n;
                    report(new UpdateProgress { Phase = "dl", Percent = 100.0 * done / need, Detail = e.Path });
                }, ct).ConfigureAwait(false);
                // Each file goes straight into the client and the state is saved at once, with no
                // marker. An interruption therefore loses at most the file in progress and does
                // not block play.
                MoveOver(staged, LocalPath(e.Path));
                records[e.Path] = e.Sha;
                WriteState(state, records);
            }
            ClearStaging();
        }

        /// <summary>Vide _maj/ (restes .part compris) quand aucune mise en place n'y attend.</summary>
        private void ClearStaging()
        {
            // A pending marker keeps _maj/ so that Recover can still finish that Apply.
            if (Directory.Exists(StagingDir) && !File.Exists(Path.Combine(StagingDir, Marker))) Directory.Delete(StagingDir, true);
        }

        /// <summary>Lit le manifeste vérifié ; ne télécharge que le lanceur, et seulement si demandé.</summary>
        public async Task<HdInfo> PeekAsync(CancellationToken ct, bool updateLauncher)
        {
            Language = client.GetLanguage() ?? Lang.FromWindows();
            Dictionary<string, object> m = await ManifestAsync(ct).ConfigureAwait(false);
            // When asked for, a launcher replacement sets RestartNeeded just as in RunAsync.
            if (updateLauncher) await UpdateLauncherAsync(m, ct).ConfigureAwait(false);
            return Info();
        }

        /// <summary>Jouer est refusé tant qu'une mise en place est inachevée.</summary>
        public static bool CanPlay(string dir, out string key)
        {
            // Only the marker inside _maj/ is checked.
            bool ok = !File.Exists(Path.Combine(dir, Staging, Marker));
            key = ok ? null : "u_incomplete";
            return ok;
        }

        /// <summary>Une mise en place interrompue se termine au démarrage, jeu fermé.</summary>
        public static void Recover(string dir, Func<bool> isRunning)
        {
            // Nothing is done while the game runs; the marker stays and play stays refused.
            if (!File.Exists(Path.Combine(dir, Staging, Marker)) || isRunning()) return;
            Log.Write("Mise à jour interrompue : fin de la mise en place");
            Apply(dir);
        }

        /// <summary>Met en place ce que _maj/ contient : fichiers vérifiés, fichiers à retirer
        /// (listés dans le marqueur), puis maj.json ; _maj/ disparaît à la fin.</summary>
        private static void Apply(string dir)
        {
            string staging = Path.Combine(dir, Staging);
            string marker = Path.Combine(staging, Marker), state = Path.Combine(staging, State);
            // Staged files keep their relative path, so _maj/Data/a.grf goes to Data/a.grf. Each
            // move takes the file out of _maj/, so a rerun after an interruption only moves what
            // is left.
            foreach (string f in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                if (f == marker || f == state || f.EndsWith(".part")) continue;
                MoveOver(f, Path.Combine(dir, f.Substring(staging.Length + 1)));
            }
            // Empty lines are skipped, and a path already gone is ignored.
            foreach (string gone in File.ReadAllLines(marker))
            {
                string p = Path.Combine(dir, gone.Replace('/', Path.DirectorySeparatorChar));
                if (gone.Length > 0 && File.Exists(p)) File.Delete(p);
            }
            // The state moves after every file, so maj.json only replaces the old one once the
            // files are in place.
            if (File.Exists(state)) MoveOver(state, Path.Combine(dir, State));
            // Deleting _maj/ removes the marker last of all; until then Recover runs Apply again.
            Directory.Delete(staging, true);
        }

        /// <summary>Restes d'un remplacement du lanceur (&lt;exe&gt;.old, &lt;exe&gt;.new), rien d'autre ;
        /// un fichier verrouillé attend le prochain passage.</summary>
        public static void CleanLeftovers(string exeDir)
        {
            // Both names are built from exeDir and the running assembly's file name. File.Delete
            // does not fail on a missing file, and other errors are ignored.
            string exe = Path.Combine(exeDir, Path.GetFileName(Assembly.GetExecutingAssembly().Location));
            foreach (string f in new[] { exe + ".old", exe + ".new" })
            {
                try { File.Delete(f); }
                catch (Exception) { }
            }
        }
    }
}
