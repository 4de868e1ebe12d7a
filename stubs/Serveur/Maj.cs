// Stand-in for the update server: publishes a folder. manifest.json is built from the files
// there (sizes, sha256, group hd or std by path prefix, "lanceur" from a MelvaVia.exe at the
// root) and manifest.sig signs its exact bytes with the private key in cle-privee.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
    sealed class Maj
    {
        private readonly string root, hd, std, key;
        private readonly Dictionary<string, Tuple<DateTime, long, string>> hashes = new Dictionary<string, Tuple<DateTime, long, string>>();

        public Maj(string root, string hd, string std, string key)
        {
            this.root = Path.GetFullPath(root);
            this.hd = hd; this.std = std; this.key = key;
        }

        public void Serve(HttpListenerContext c, string path)
        {
            if (path == "manifest.json") { Serveur.Send(c, 200, Manifest(), "application/json"); return; }
            if (path == "manifest.sig")
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(File.ReadAllText(key));
                    Serveur.Send(c, 200, Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(Manifest(), "SHA256"))), "text/plain");
                }
                return;
            }
            string file = Path.GetFullPath(Path.Combine(root, path));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file)) { Serveur.Send(c, 404, new byte[0], "text/plain"); return; }
            Serveur.Send(c, 200, File.ReadAllBytes(file), "application/octet-stream");
        }

        private string Sha(string file)
        {
            var info = new FileInfo(file);
            lock (hashes)
            {
                if (hashes.TryGetValue(file, out var known) && known.Item1 == info.LastWriteTimeUtc && known.Item2 == info.Length) return known.Item3;
                using (var sha = SHA256.Create())
                using (var s = File.OpenRead(file))
                {
                    string h = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    hashes[file] = Tuple.Create(info.LastWriteTimeUtc, info.Length, h);
                    return h;
                }
            }
        }

        /// <summary>Le manifeste du dossier publié, toujours les mêmes octets pour les mêmes fichiers.</summary>
        private byte[] Manifest()
        {
            var files = new List<object>();
            var content = new StringBuilder();
            Dictionary<string, object> launcher = null;
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string path = f.Substring(root.Length + 1).Replace('\\', '/');
                var entry = new Dictionary<string, object> { ["chemin"] = path, ["taille"] = new FileInfo(f).Length, ["sha256"] = Sha(f) };
                content.Append(path).Append(':').Append(entry["sha256"]).Append('\n');
                if (path == "MelvaVia.exe")
                {
                    launcher = new Dictionary<string, object> { ["version"] = AssemblyName.GetAssemblyName(f).Version.ToString(3), ["taille"] = entry["taille"], ["sha256"] = entry["sha256"] };
                    continue;
                }
                if (path.StartsWith(hd)) entry["groupe"] = "hd";
                else if (path.StartsWith(std)) entry["groupe"] = "std";
                files.Add(entry);
            }
            string version;
            using (var sha = SHA256.Create())
                version = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content.ToString()))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            var manifest = new Dictionary<string, object> { ["version"] = version };
            if (launcher != null) manifest["lanceur"] = launcher;
            manifest["fichiers"] = files;
            return Encoding.UTF8.GetBytes(Serveur.Json.Serialize(manifest));
        }
    }
}
