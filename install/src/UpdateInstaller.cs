/*
 * Installs a signed release over an existing installation and rolls it back if applying fails.
 * Main verifies the RSA signature on the payload in release.json, then checks every listed file
 * against a path whitelist, its size and hash, and the hash already installed. Only then does it
 * wait for the application to exit, copy existing targets into a backup folder and swap each file
 * in through Atomic, journaling progress as it goes. Within guards every path, and the started,
 * complete and changed locals tell the catch block what to undo and what to report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class UpdateInstaller {
    /// <summary>
    /// The 8 MiB limit equals the package-manifest size cap checked in Main, so any manifest that
    /// passes that check can be parsed.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
    private const string PublicXml = "<RSAKeyValue><Modulus>nGQ//6GHDxtnSpP+7u9VyRi/Vq5HF+Pj9CwCpYOWiwQWKp1ktMnu6jU5thCW7XRFTYu8fs0tR1uCsJIcyFs1wy0UdE8WvioyFOhn1rdVNkwU9GXE0BBR65vqcIyp3WRJK4GD4tDJhuU8CeinIWbNt+LRNfr/hNbBGqJgVwjCV2Agb9y9VN7COZmHlLHzLNVhQeZZWRgqkqC4HVu54PpO5Gdw+hny51xsptVdPrkGE/tVFiuJzwS/z0sPrxBC0HF46fJk9CIc0S/V2EFUmiQg3eKnpsLKVaHu6cb00LtTQZgByjuQ4MUqj17Ae2dnnskQWjxWhVr8NBC1mvnaGiwBkS3pPVmTgOmB5rByMbk+r0XYpan1zANAGCC+MT/UqCPs6/wKU+YnkiGJDFRmcRPQHZh70Cw1GR7+kYf/kvF3c5sTVvDWd65y1DnGOUHloBsJe01aCcfEOtAkgDXJBCZdSuCNc899P9F9gV05aOjvRYmF3bi/mh35PmBE+sqEHexb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// These casts throw on a missing key or a wrong type, and Main's catch reports that as a
    /// failed update. Num goes through Convert.ToInt64, so integer values work whatever numeric
    /// type the serializer returns.
    /// </summary>
    private static Dictionary<string, object> Obj(object v) { return (Dictionary<string, object>)v; }
    private static string Str(Dictionary<string, object> v, string k) { return (string)v[k]; }
    private static long Num(Dictionary<string, object> v, string k) { return Convert.ToInt64(v[k]); }
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form the release's sha256 fields must match.
    /// </summary>
    private static string Hash(string p) { using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(p)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Resolves rel under root and throws if it escapes. For example, root C:\app with rel "../x"
    /// resolves to C:\x, which lacks the "C:\app\" prefix. An empty rel gives C:\app itself and is
    /// also rejected. Every existing ancestor up to the drive root is then checked, so a symlink or
    /// junction anywhere on the path is refused.
    /// </summary>
    private static string Within(string root, string rel) {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string p = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid update path");
        for (string q = p; !string.IsNullOrEmpty(q); q = Path.GetDirectoryName(q)) if ((File.Exists(q) || Directory.Exists(q)) && (File.GetAttributes(q) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked update path");
        // Returns the extended-length form so paths past the classic length limit still open;
        // relies on the switches set at startup. That form is Windows only: where the separator
        // is '/', the full path is returned as it is.
        return Path.DirectorySeparatorChar == '/' || p.StartsWith("\\\\?\\", StringComparison.Ordinal) ? p : "\\\\?\\" + p;
    }
    /// <summary>
    /// Copies into a sibling ".garsaza-update-new" file and then replaces or moves it over the
    /// target, so the target is never left half-written. A leftover temp file stops the call before
    /// the try, so it is kept for inspection. The finally block removes only the temp file this
    /// call created.
    /// </summary>
    private static void Atomic(string source, string target) {
        Directory.CreateDirectory(Path.GetDirectoryName(target)); string next = target + ".garsaza-update-new";
        if (File.Exists(next)) throw new IOException("Interrupted update file requires inspection");
        try { File.Copy(source, next); if (File.Exists(target)) File.Replace(next, target, null); else File.Move(next, target); } finally { if (File.Exists(next)) File.Delete(next); }
    }
    /// <summary>
    /// Writes BOM-free JSON to a uniquely named temp file beside the target and then swaps it in,
    /// so readers never see a partial file.
    /// </summary>
    private static void Save(string file, object value) { string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, Json.Serialize(value), new UTF8Encoding(false)); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); }
    /// <summary>
    /// Returns true while the given parent process exists, or while any other process runs an
    /// executable under root. A parent of 0 or less skips the id check. Processes whose main module
    /// cannot be read are ignored.
    /// </summary>
    private static bool Running(string root, int parent) {
        foreach (Process p in Process.GetProcesses()) using (p) {
            if (p.Id == Process.GetCurrentProcess().Id) continue;
            if (parent > 0 && p.Id == parent) return true;
            try { if (p.MainModule.FileName.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
        }
        return false;
    }
    public static int Main(string[] args) {
        // AppContext switches are read when path handling is first used, so they are set before
        // any path call; Within's extended-length prefix depends on them.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // These locals outlive the try so the catch can decide on rollback: started means the
        // backup exists, and changed lists applied files in order.
        string root = "", release = "", result = "", backup = ""; bool started = false, complete = false; List<string> changed = new List<string>(); Mutex gate = null; bool locked = false;
        HashSet<string> existingTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            // Expected arguments are root, release folder, parent process id and an optional flag.
            // A failure here happens before result is set, so no result file is written.
            if (args.Length < 3 || args.Length > 4) throw new IOException("Updater arguments invalid");
            root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            release = Path.GetFullPath(args[1]);
            int parent = int.Parse(args[2]);
            // The mutex name is a hash of the lowercased root, so two updaters for the same
            // installation exclude each other whatever the path's casing. WaitOne(0) fails at once
            // instead of waiting.
            using (SHA256 rootHash = SHA256.Create()) gate = new Mutex(false, "Local\\GarsazaUpdate-" + BitConverter.ToString(rootHash.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", ""));
            locked = gate.WaitOne(0);
            if (!locked) throw new IOException("Another updater is active");
            bool verifyOnly = args.Length == 4 && args[3] == "--verify-only";
            bool noRestart = args.Length == 4 && args[3] == "--no-restart";
            Within(release, "release.json");
            // Once this path is known, later failures can be written to a result file in the
            // release folder's parent.
            result = Within(Path.GetDirectoryName(release), "result.json");
            if (new FileInfo(Within(release, "release.json")).Length > 262144) throw new IOException("Release manifest too large");
            Dictionary<string, object> outer = Obj(Json.DeserializeObject(File.ReadAllText(Within(release, "release.json"))));
            byte[] payload = Convert.FromBase64String(Str(outer, "payload"));
            // Only the payload bytes are covered by the signature, so every release field that
            // Main trusts is read from the payload, not from the outer object.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PublicXml); if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(Str(outer, "signature")))) throw new IOException("Signature verification failed"); }

            Dictionary<string, object> releaseData = Obj(Json.DeserializeObject(Encoding.UTF8.GetString(payload)));
            long sequence = Num(releaseData, "sequence");
            if (new FileInfo(Within(root, "package-manifest.json")).Length > 8388608) throw new IOException("Package manifest too large");
            Dictionary<string, object> installed = Obj(Json.DeserializeObject(File.ReadAllText(Within(root, "package-manifest.json"))));
            // Both the release and the installed manifest must be version 0.5.0, the format must
            // be 1 and the sequence at least 1.
            if (Num(releaseData, "format") != 1 || Str(releaseData, "version") != "0.5.0" || Str(installed, "version") != "0.5.0" || sequence < 1) throw new IOException("Incompatible release");
            string statePath = Within(root, "desktop/resources/app/update-state.json");
            // Sequences must rise: with an installed state of 4, a release numbered 4 is rejected
            // and 5 is accepted.
            if (File.Exists(statePath) && Num(Obj(Json.DeserializeObject(File.ReadAllText(statePath))), "sequence") >= sequence) throw new IOException("Already installed or older release");
            Dictionary<string, object>[] files = ((object[])releaseData["files"]).Select(Obj).ToArray(); HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            if (files.Length < 1 || files.Length > 120) throw new IOException("Invalid file count");
            foreach (Dictionary<string,object> f in files) {
                string rel = Str(f, "path"); long bytes = Num(f, "bytes"); string hash = Str(f, "sha256");
                // Each path must match the fixed whitelist and appear only once, compared
                // case-insensitively. Sizes must be 1 byte to 16 MiB and hashes lowercase hex.
                if (!Regex.IsMatch(rel, @"\A(agent-host/Garsaza\.Client\.(AgentHost|Core)\.dll|desktop/resources/app/(main\.cjs|preload\.cjs|update-state\.json|updater/install\.exe|renderer/(index\.html|assets/[A-Za-z0-9_-]+\.(js|css|png))))\z") || !paths.Add(rel) || bytes < 1 || bytes > 16777216 || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z")) throw new IOException("Invalid release file");
                total += bytes; string src = Within(release, "payload/" + rel), dst = Within(root, rel);
                if (new FileInfo(src).Length != bytes || Hash(src) != hash) throw new IOException("Payload hash mismatch");
                string[] bases = ((object[])f["baselines"]).Select(x => (string)x).ToArray();
                // An existing target must already equal the new hash or one of the baselines. A
                // missing target passes only if it has no baselines or is a renderer asset.
                if (File.Exists(dst)) { existingTargets.Add(rel); string current = Hash(dst); if (current != hash && !bases.Contains(current)) throw new IOException("Installation baseline mismatch"); }
                else if (bases.Length > 0 && !rel.StartsWith("desktop/resources/app/renderer/assets/", StringComparison.Ordinal)) throw new IOException("Installation file missing");
            }
            // Total payload is capped at 50 MiB, and the release must carry its own
            // update-state.json, whose sequence must equal the signed one.
            if (total > 52428800 || !paths.Contains("desktop/resources/app/update-state.json")) throw new IOException("Release size or state invalid");
            if (Num(Obj(Json.DeserializeObject(File.ReadAllText(Within(release, "payload/desktop/resources/app/update-state.json")))), "sequence") != sequence) throw new IOException("Release sequence mismatch");
            // Verification-only runs stop here, before anything is written.
            if (verifyOnly) { Console.WriteLine("VERIFIED"); return 0; }
            Save(Within(release, "installer-ready.json"), new { parentPid = Process.GetCurrentProcess().Id });
            DateTime deadline = DateTime.UtcNow.AddSeconds(120);
            // Polls every 500 ms for up to 120 seconds. A cancel file or the timeout aborts before
            // started is set, so nothing is rolled back.
            while (Running(root, parent)) { if (File.Exists(Within(release, "cancel"))) throw new IOException("Update cancelled"); if (DateTime.UtcNow > deadline) throw new IOException("Application still running; no files changed"); Thread.Sleep(500); }
            // The random suffix keeps each run's backup folder fresh. Only files that already
            // existed are copied, and those are exactly what rollback restores.
            backup = Within(root, "patch-backups/auto-" + sequence + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup);
            foreach (Dictionary<string,object> f in files) { string rel = Str(f, "path"); if (!existingTargets.Contains(rel)) continue; string dst = Within(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.Copy(Within(root, rel), dst); }
            Save(Within(backup, "release.json"), outer);
            Save(Within(backup, "journal.json"), new { phase = "prepared", sequence });
            // Set only after every backup copy exists, so rollback always has a source for each
            // pre-existing target.
            started = true;
            // Stable ordering puts update-state.json last, so the new sequence is recorded only
            // after every other file is in place.
            foreach (Dictionary<string,object> f in files.OrderBy(f => Str(f, "path").EndsWith("update-state.json") ? 1 : 0)) {
                string rel = Str(f, "path"); Atomic(Within(release, "payload/" + rel), Within(root, rel)); changed.Add(rel);
                // Each installed file is re-hashed, and the journal then lists the paths changed
                // so far.
                if (Hash(Within(root, rel)) != Str(f, "sha256")) throw new IOException("Installed file hash mismatch");
                Save(Within(backup, "journal.json"), new { phase = "applying", sequence, files = changed });
            }
            Save(Within(backup, "journal.json"), new { phase = "complete", sequence });
            // The install is complete: a later failure (the result file, the restart) rolls nothing
            // back and does not overwrite the result.
            complete = true;
            Save(result, new { ok = true, sequence, backup, message = "更新已安装完成" });
            // Skipped with --no-restart; the executable path is fixed relative to root.
            if (!noRestart) Process.Start(new ProcessStartInfo(Path.Combine(root, "desktop\\GarsazaAI.exe")) { WorkingDirectory = root, UseShellExecute = false });
            Console.WriteLine("INSTALLED"); return 0;
        } catch (Exception ex) {
            // Undoes changed files newest first, restoring backups for files that existed and
            // deleting files that were new. A failed restore marks rollbackVerified false but does
            // not stop the loop.
            bool rollbackVerified = started;
            if (started && !complete) foreach (string rel in changed.AsEnumerable().Reverse()) try { string dst = Within(root, rel); if (existingTargets.Contains(rel)) Atomic(Within(backup, rel), dst); else if (File.Exists(dst)) File.Delete(dst); } catch (Exception) { rollbackVerified = false; }
            // The message depends on whether writing had started and whether rollback succeeded. A
            // failure to save it is swallowed so the exit code is still returned.
            if (!string.IsNullOrEmpty(result) && !complete) try { Save(result, new { ok = false, rollbackVerified, backup, error = ex.GetType().Name, message = started ? (rollbackVerified ? "更新未完成，已恢复原版本。" : "恢复未完成，请保留备份并联系管理员。") : "更新校验或等待退出未完成，安装文件未更改。" }); } catch {}
            Console.WriteLine("UPDATE_FAILED " + ex.GetType().Name); return 1;
        } finally { if (locked) gate.ReleaseMutex(); if (gate != null) gate.Dispose(); }
    }
}
