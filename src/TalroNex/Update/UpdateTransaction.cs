using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TalroNex.Update
{
    /// <summary>
    /// Swaps a staged release into root under the journal .updates/journal.json; until ConfirmLaunch,
    /// Recover puts the previous release back exactly, even when it is itself interrupted and run again.
    /// The phase tells Recover what root holds: "backup", no new file yet; "install" and
    /// "awaiting-confirmation", every old file is in the backup; "restore", the new files are gone.
    /// </summary>
    public sealed class UpdateTransaction
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 12 };
        private readonly string root, journalPath, backup; private readonly Action<string> progress, phaseWritten;
        public UpdateTransaction(string root, Action<string> progress, Action<string> phaseWritten)
        {
            this.root = root; this.progress = progress; this.phaseWritten = phaseWritten;
            journalPath = Path.Combine(root, ".updates", "journal.json"); backup = Path.Combine(root, ".updates", "backup");
        }
        public static string Digest(string path) { using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Paths are relative, '/'-separated, with no empty, "." or ".." segment, so every file stays
        /// inside the folder it is combined with; two paths differing only in case are refused.
        /// </summary>
        public static void Validate(ReleaseManifest m)
        {
            if (m == null || m.schema != 1 || String.IsNullOrEmpty(m.product) || String.IsNullOrEmpty(m.version) || String.IsNullOrEmpty(m.entryPoint) || m.files == null || m.files.Length == 0) throw new InvalidDataException("MANIFEST_INVALID");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseFile f in m.files)
                if (f == null || f.path == null || f.path.IndexOfAny(new char[] { '\\', ':' }) >= 0 || f.path.Split('/').Any(s => s == "" || s == "." || s == "..") || f.bytes < 0 || f.sha256 == null || !Regex.IsMatch(f.sha256, "^[a-f0-9]{64}$") || !seen.Add(f.path)) throw new InvalidDataException("MANIFEST_FILE_INVALID");
            if (!m.files.Any(f => f.path == m.entryPoint)) throw new InvalidDataException("MANIFEST_ENTRY_INVALID");
        }
        public static ReleaseManifest ReadManifest(string path) { ReleaseManifest m = Json.Deserialize<ReleaseManifest>(File.ReadAllText(path)); Validate(m); return m; }
        public void Apply(string staging, ReleaseManifest next)
        {
            Journal journal = new Journal { previous = ReadManifest(Installed), next = next };
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Write(journal, "backup");
            foreach (string path in Paths(journal)) if (File.Exists(At(root, path))) Move(At(root, path), At(backup, path));
            Write(journal, "install");
            foreach (ReleaseFile f in next.files) { progress(At(root, f.path)); Move(At(staging, f.path), At(root, f.path)); }
            Save(Installed, next);
            Write(journal, "awaiting-confirmation");
            Directory.Delete(staging, true);
        }
        public void ConfirmLaunch() { File.Delete(journalPath); if (Directory.Exists(backup)) Directory.Delete(backup, true); }
        public void Recover()
        {
            if (!File.Exists(journalPath)) return;
            Journal journal = Json.Deserialize<Journal>(File.ReadAllText(journalPath));
            if (journal.phase == "install" || journal.phase == "awaiting-confirmation")
            {
                foreach (ReleaseFile f in journal.next.files) if (File.Exists(At(root, f.path))) File.Delete(At(root, f.path));
                Write(journal, "restore");
            }
            foreach (string path in Paths(journal)) if (File.Exists(At(backup, path))) Move(At(backup, path), At(root, path));
            Save(Installed, journal.previous);
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            File.Delete(journalPath);
        }
        private string Installed { get { return Path.Combine(root, "installed-release.json"); } }
        private static IEnumerable<string> Paths(Journal j) { return j.previous.files.Concat(j.next.files).Select(f => f.path).Distinct(); }
        private static string At(string folder, string path) { return Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar)); }
        private static void Move(string from, string to) { Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Move(from, to); }
        private void Write(Journal journal, string phase) { journal.phase = phase; Save(journalPath, journal); if (phaseWritten != null) phaseWritten(phase); }
        /// <summary>
        /// Writes through a temporary file that then replaces the target, so it is never half written.
        /// </summary>
        private static void Save(string path, object value)
        {
            string temp = path + ".tmp"; Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(temp, Json.Serialize(value));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
