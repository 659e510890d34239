/*
 * Builds a read-only inventory of legacy history ledgers in a workspace and can save it as JSON.
 * Inspect reads an optional project registry, then looks for a state.json ledger under each of
 * four kind folders for the root project and every registered project. For each stored version it
 * resolves the referenced file, keeps it inside its project's folder and checks its size and
 * SHA-256. Each ledger's hash is taken before parsing and compared again afterwards, so a ledger
 * that changes during the scan aborts the inventory.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.History;

public sealed record LegacySnapshot(string SchemaVersion, DateTimeOffset At, LegacyLedger[] Ledgers,
    LegacyVersion[] Versions, string[] MissingLedgers, bool ExecutionAuthorized = false);

public sealed class LegacyCatalog
{
    /// <summary>
    /// Every project is probed once per kind, so each project yields four ledger paths, found or
    /// reported as missing.
    /// </summary>
    private static readonly string[] Kinds = ["workspace", "blank-plate-workspace", "revolved-workspace", "reconstruction-assembly"];
    private WorkspaceScope scope;
    public LegacyCatalog(WorkspaceScope scope) => this.scope = scope;

    public LegacySnapshot Inspect()
    {
        // The empty value makes the root project's ledgers resolve directly under the root, as
        // data/<kind>/state.json. It counts toward the 1000-project limit, so at most 999 registry
        // entries fit.
        var projects = new Dictionary<string, string> { ["legacy"] = "" };
        var registry = scope.Resolve(Path.Combine("data", "project-registry", "projects.json"));
        var ledgers = new List<LegacyLedger>(); var versions = new List<LegacyVersion>(); var missing = new List<string>();
        if (File.Exists(registry))
        {
            using var document = ReadBounded(registry); var root = document.RootElement;
            if (root.GetProperty("version").GetInt32() != 1) throw new IOException("LEGACY_SCHEMA_UNSUPPORTED");
            foreach (var item in root.GetProperty("projects").EnumerateObject())
            {
                // A registry entry called legacy is skipped so it cannot replace the root
                // project's empty path.
                if (item.Name == "legacy") continue;
                // Names must be project- followed by a lowercase version-4 UUID, which also keeps
                // them safe to use as a single folder name.
                if (!Regex.IsMatch(item.Name, "^project-[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$"))
                    throw new IOException("LEGACY_PROJECT_INVALID");
                if (projects.Count >= 1000) throw new IOException("LEGACY_PROJECT_LIMIT");
                projects.Add(item.Name, Path.Combine("data", "projects", item.Name));
            }
        }
        foreach (var project in projects) foreach (var kind in Kinds)
        {
            var relative = Path.Combine(project.Value, "data", kind, "state.json"); var path = scope.Resolve(relative);
            if (!File.Exists(path)) { missing.Add(relative); continue; }
            // The hash taken before parsing is compared after this ledger's versions are processed
            // and again for all ledgers at the end.
            var before = PlatePlanStore.HashFile(path); using var document = ReadBounded(path); var root = document.RootElement;
            if (root.GetProperty("version").GetInt32() != 1) throw new IOException("LEGACY_SCHEMA_UNSUPPORTED");
            var documents = root.GetProperty("documents").EnumerateObject().ToArray();
            if (documents.Length > 10000) throw new IOException("LEGACY_DOCUMENT_LIMIT");
            ledgers.Add(new LegacyLedger(relative, before, project.Key, kind, documents.Length,
                root.GetProperty("plans").EnumerateObject().Count(), root.GetProperty("events").GetArrayLength()));
            foreach (var item in documents)
            {
                var head = item.Value.TryGetProperty("head", out var node) ? node.GetString() : null;
                foreach (var version in item.Value.GetProperty("versions").EnumerateObject())
                {
                    if (versions.Count >= 100000) throw new IOException("LEGACY_VERSION_LIMIT");
                    string? file = version.Value.TryGetProperty("filePath", out var f) ? f.GetString() : null;
                    string? hash = version.Value.TryGetProperty("sha256", out var h) ? h.GetString() : null;
                    // Versions lacking filePath or sha256 keep this status and a null or partial
                    // file reference.
                    string status = "missing_evidence";
                    if (file != null && hash != null)
                    {
                        // Stored paths may be absolute or relative to the root, so they are made
                        // root-relative and resolved through the scope again.
                        var candidate = scope.Resolve(Path.GetRelativePath(scope.Root, Path.Combine(scope.Root, file)));
                        // For the root project the owner is the whole root, so its files may sit
                        // anywhere under it. Registered projects are confined to
                        // data/projects/<name>.
                        var owner = project.Value.Length == 0 ? scope.Root : scope.Resolve(project.Value);
                        if (!candidate.StartsWith(Path.TrimEndingDirectorySeparator(owner) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)) throw new IOException("LEGACY_CROSS_PROJECT_REFERENCE");
                        // Checks run in order: existence, then size above 512L << 20 (536,870,912
                        // bytes), then a case-insensitive hash comparison. Only a matching hash is
                        // marked verified pending review.
                        status = !File.Exists(candidate) ? "missing_file" : new FileInfo(candidate).Length > 512L << 20 ? "file_limit"
                            : PlatePlanStore.HashFile(candidate).Equals(hash, StringComparison.OrdinalIgnoreCase)
                                ? "hash_verified_pending_native_review" : "hash_mismatch";
                        // The stored path is normalised to root-relative, whatever form it had in
                        // the ledger.
                        file = Path.GetRelativePath(scope.Root, candidate);
                    }
                    // IsHead is true only when the document's head property names this version
                    // key.
                    versions.Add(new LegacyVersion(project.Key, kind, item.Name, version.Name, head == version.Name, file, hash, status));
                }
            }
            if (PlatePlanStore.HashFile(path) != before) throw new IOException("LEGACY_LEDGER_CHANGED_RETRY");
        }
        foreach (var ledger in ledgers)
            if (PlatePlanStore.HashFile(scope.Resolve(ledger.File)) != ledger.Sha256) throw new IOException("LEGACY_LEDGER_CHANGED_RETRY");
        return new LegacySnapshot("1.0", DateTimeOffset.UtcNow, ledgers.ToArray(), versions.ToArray(), missing.ToArray());
    }

    public string SaveInventory(WorkspaceScope destination)
    {
        var snapshot = Inspect();
        // The GUID in N format gives 32 hex digits, so each saved inventory gets a new file name.
        var path = destination.Resolve(Path.Combine(".garsaza", "history", "inventory-" + Guid.NewGuid().ToString("N") + ".json"));
        new PlatePlanStore(destination).WriteNew(path, snapshot); return path;
    }

    private static JsonDocument ReadBounded(string path)
    {
        // 64L << 20 is 67,108,864 bytes. The length is checked again after reading in case the
        // file grew in between.
        if (new FileInfo(path).Length > 64L << 20) throw new IOException("LEGACY_LEDGER_LIMIT");
        var bytes = File.ReadAllBytes(path); if (bytes.Length > 64L << 20) throw new IOException("LEGACY_LEDGER_LIMIT");
        return JsonDocument.Parse(bytes);
    }
}
