/*
 * Keeps the launcher's remembered accounts and the name of the current one in a file encrypted
 * with DPAPI for the current Windows user. Reload and Update take a named mutex shared by every
 * process using the same path, then a lock shared by this instance's threads. Update rereads the
 * file, runs the caller's change, then writes the result back. Put and Remove change only the
 * in-memory list, so they reach disk only when called inside an Update callback. Find, Put and
 * Remove compare names ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelvaVia
{
    public sealed class SavedAccount
    {
        public string Name { get; set; }

        /// opaque pour le lanceur.
        public string Session { get; set; }

        public bool AskPassword { get; set; }
        public DateTime LastUsed { get; set; }
    }

    public sealed class AccountFile
    {
        public List<SavedAccount> Comptes { get; set; }
        public string Actuel { get; set; }
    }

    /// Même session DPAPI, plusieurs instances : on sérialise par fichier, sinon deux lanceurs s'écrasent.
    /// Mutex nommé d'après le chemin : deux dossiers d'installation ne se marchent pas dessus.
    public sealed class AccountStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so a file protected with other entropy fails to
        /// decrypt and Load skips it.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DORRIRA-lanceur-comptes-v1");
        private readonly string path;
        private readonly Mutex fileLock;
        public List<SavedAccount> Accounts { get; private set; } = new List<SavedAccount>();
        public string Current { get; set; }
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly object gate = new object();

        public AccountStore(string path)
        {
            this.path = path;
            // The path is lowercased before hashing, so two spellings of the same path that differ
            // only in case share one mutex; the hash appears as eight hex digits.
            fileLock = new Mutex(false, "MelvaVia-comptes-" + path.ToLowerInvariant().GetHashCode().ToString("x8"));
            Reload();
        }

        // On relit le fichier : un autre lanceur a pu l'écrire entre-temps.
        public void Reload()
        {
            // If the wait times out, the work still runs under the in-process lock alone, and the
            // mutex is released only when it was actually held.
            bool held = Acquire();
            try
            {
                lock (gate)
                {
                    Load();
                }
            }
            finally
            {
                if (held)
                {
                    fileLock.ReleaseMutex();
                }
            }
        }

        // Lit, modifie et écrit d'une traite : au-dessus de Put/Remove une perte de mise à jour reste possible.
        public void Update(Action change)
        {
            bool held = Acquire();
            try
            {
                lock (gate)
                {
                    Load();
                    // The change runs between Load and Write so it edits the state just read from
                    // disk, not a stale copy.
                    change();
                    Write();
                }
            }
            finally
            {
                if (held)
                {
                    fileLock.ReleaseMutex();
                }
            }
        }

        private bool Acquire()
        {
            try
            {
                // Returns false after five seconds without the mutex.
                return fileLock.WaitOne(5000);
            }
            catch (AbandonedMutexException)
            {
                // Un lanceur est tombé en tenant le verrou : rien d'autre à protéger que l'état, on le reprend.
                return true;
            }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(path))
                {
                    // A missing file means no saved accounts and no current account.
                    Accounts = new List<SavedAccount>();
                    Current = null;
                    return;
                }
                byte[] blob = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                var file = json.Deserialize<AccountFile>(Encoding.UTF8.GetString(blob));
                // Entries with a null or empty name are dropped when read.
                Accounts = file?.Comptes?.FindAll(a => !string.IsNullOrEmpty(a.Name)) ?? new List<SavedAccount>();
                Current = file?.Actuel;
            }
            catch (Exception e)
            {
                // Session d'un autre utilisateur ou d'un autre poste : le fichier est ignoré.
                Log.Write("Comptes : " + path + " illisible (" + e.Message + "), ignoré");
            }
        }

        public SavedAccount Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (gate)
            {
                return Accounts.Find(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public List<SavedAccount> Snapshot()
        {
            lock (gate)
            {
                // The copy holds the same SavedAccount objects, so changing one of them changes
                // the stored entry too.
                return new List<SavedAccount>(Accounts);
            }
        }

        public void Put(SavedAccount a)
        {
            lock (gate)
            {
                // If "Alice" is stored and "alice" is added, the old entry is removed and the new
                // one goes to index 0, so the most recently added account comes first.
                Accounts.RemoveAll(x => string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                Accounts.Insert(0, a);
            }
        }

        public void Remove(string name)
        {
            lock (gate)
            {
                Accounts.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                // Le compte courant ne doit pas pointer sur un compte disparu.
                if (string.Equals(Current, name, StringComparison.OrdinalIgnoreCase))
                {
                    Current = null;
                }
            }
        }

        private void Write()
        {
            byte[] clear = Encoding.UTF8.GetBytes(json.Serialize(new AccountFile { Comptes = Accounts, Actuel = Current }));
            // Encryption happens outside the try below, so its exceptions reach the caller rather
            // than the log.
            byte[] blob = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                // The full blob is written to a temporary file first; Replace or Move then puts it
                // in place of the old file in one step, with no backup kept.
                File.WriteAllBytes(tmp, blob);
                if (File.Exists(path))
                {
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Write errors are only logged; the in-memory state stays changed even though the
                // file is not.
                Log.Write("Comptes : écriture impossible (" + e.Message + ")");
            }
        }
    }
}
