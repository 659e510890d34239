/*
 * Lets a user manually close a new-plate plan whose execution started but left no receipt,
 * verification or document head. Closing first checks that the plan, the started marker and the
 * request file agree. Snapshot records the plan's marker files and every file under its operation
 * directory, with a hash for each. It sorts these by path and hashes the serialized list. Close
 * needs the snapshot hash the caller saw, so it fails if files changed after inspection.
 * ValidateClosure recomputes the snapshot, so any later file change invalidates a stored closure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering;

public sealed class LocalExecutionReview
{
    private readonly WorkspaceScope scope;
    private readonly PlatePlanStore store;

    public LocalExecutionReview(WorkspaceScope scope) { this.scope = scope; store = new(scope); }

    public ReviewSnapshot Inspect(string id)
    {
        using var _ = store.Lock();
        return Snapshot(id);
    }

    public LocalClosure Close(string id, string expectedSnapshotHash, string reason, bool executionStopped)
    {
        reason = reason.Trim();
        // The reason is trimmed first, so "   stopped   " counts as 7 characters and is rejected.
        if (!executionStopped || reason.Length is < 10 or > 1000)
            throw new IOException("LOCAL_REVIEW_CONFIRMATION_REQUIRED");
        using var _ = store.Lock();
        var snapshot = Snapshot(id);
        if (snapshot.Hash != expectedSnapshotHash)
            throw new IOException("LOCAL_REVIEW_FILES_CHANGED");
        var file = store.FileFor(id, ".manual-closure.json");
        // Repeating a close with the same hash and reason returns the stored closure. Anything
        // else means a different closure already exists.
        if (File.Exists(file))
        {
            var existing = ValidateClosure(id);
            if (existing.SnapshotHash != expectedSnapshotHash || existing.Reason != reason)
                throw new IOException("LOCAL_REVIEW_ALREADY_CLOSED");
            return existing;
        }
        // The closure records the current Windows user name and a UTC timestamp alongside the
        // snapshot hash it confirms.
        var closure = new LocalClosure(id, snapshot.Hash, reason, System.Environment.UserName, DateTimeOffset.UtcNow);
        store.WriteNew(file, closure);
        return closure;
    }

    public LocalClosure ValidateClosure(string id)
    {
        var file = store.FileFor(id, ".manual-closure.json");
        // The file size is capped at 16 KiB before the file is deserialized.
        if (new FileInfo(file).Length > 16 * 1024) throw new IOException("LOCAL_CLOSURE_INVALID");
        var closure = store.Read<LocalClosure>(file);
        if (closure.PlanId != id || string.IsNullOrWhiteSpace(closure.WindowsUser) ||
            string.IsNullOrWhiteSpace(closure.Reason) || closure.SnapshotHash != Snapshot(id).Hash)
            throw new IOException("LOCAL_CLOSURE_EVIDENCE_CHANGED");
        return closure;
    }

    private ReviewSnapshot Snapshot(string id)
    {
        var planFile = store.FileFor(id, ".plan.json");
        if (new FileInfo(planFile).Length > 64 * 1024) throw new IOException("PLAN_LIMIT");
        var plan = store.Read<PlatePlan>(planFile);
        // Only fresh create_plate plans qualify, with no expected revision and no source receipt.
        if (plan.Id != id || plan.Action != "create_plate" || plan.ExpectedRevision is not null ||
            plan.SourceReceipt is not null)
            throw new IOException("MANUAL_CLOSURE_ONLY_NEW_PLATE");
        if (!File.Exists(store.FileFor(id, ".started.json"))) throw new IOException("EXECUTION_NOT_STARTED");
        // If a receipt, a verification or a document head exists, the outcome is known, so the
        // plan goes to recovery rather than manual closure.
        if (File.Exists(store.FileFor(id, ".receipt.json")) || File.Exists(store.FileFor(id, ".verified.json")) ||
            store.Head(plan.DocumentId) is not null)
            throw new IOException("VERIFIED_RESULT_REQUIRES_RECOVERY");
        var operation = scope.Resolve(Path.Combine("data", "workspace", "operations", "op-" + id));
        // The request must be exactly operations/op-<id>/request.json inside the workspace,
        // compared without regard to case.
        if (!scope.Resolve(plan.RequestFile).Equals(Path.Combine(operation, "request.json"), StringComparison.OrdinalIgnoreCase))
            throw new IOException("OPERATION_PATH_MISMATCH");
        var requestFile = scope.Resolve(plan.RequestFile);
        // The hash and size are checked before the request is parsed, so an edited or oversized
        // request is rejected early.
        if (PlatePlanStore.HashFile(requestFile) != plan.RequestHash || new FileInfo(requestFile).Length > 64 * 1024)
            throw new IOException("EXECUTION_REQUEST_CHANGED");
        using var started = JsonDocument.Parse(File.ReadAllBytes(store.FileFor(id, ".started.json")));
        using var request = JsonDocument.Parse(File.ReadAllBytes(requestFile));
        if (started.RootElement.GetProperty("id").GetString() != id ||
            started.RootElement.GetProperty("requestHash").GetString() != plan.RequestHash ||
            request.RootElement.GetProperty("operation").GetString() != "create_plate" ||
            request.RootElement.GetProperty("source").ValueKind != JsonValueKind.Null)
            throw new IOException("EXECUTION_REQUEST_MISMATCH");
        var files = new List<ReviewFile>();
        long total = 0;
        var visited = 0;
        // Add stores paths relative to the workspace root and resolves each through the scope. A
        // missing file is kept with a null hash, so its later appearance changes the snapshot.
        // Limits are 256 MiB per file and 1 GiB in total, and an existing file is refused once the
        // list holds 1000 entries.
        void Add(string file)
        {
            var relative = Path.GetRelativePath(scope.Root, file);
            file = scope.Resolve(relative);
            if (!File.Exists(file)) { files.Add(new(relative, null)); return; }
            var length = new FileInfo(file).Length;
            total += length;
            if (length > 256L * 1024 * 1024 || total > 1024L * 1024 * 1024 || files.Count >= 1000)
                throw new IOException("REVIEW_SNAPSHOT_LIMIT");
            files.Add(new(relative, PlatePlanStore.HashFile(file)));
        }
        // Depth over 10 throws. The visited counter is shared across the whole recursion, so more
        // than 2000 entries in total also throws.
        void Walk(string directory, int depth)
        {
            directory = scope.Resolve(Path.GetRelativePath(scope.Root, directory));
            if (depth > 10) throw new IOException("REVIEW_DIRECTORY_LIMIT");
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++visited > 2000) throw new IOException("REVIEW_DIRECTORY_LIMIT");
                var resolved = scope.Resolve(Path.GetRelativePath(scope.Root, entry));
                if (Directory.Exists(resolved)) Walk(resolved, depth + 1);
                else Add(resolved);
            }
        }
        // All four marker files are always listed, whether they exist or not.
        foreach (var name in new[] { ".plan.json", ".started.json", ".review-required.json", ".cancelled.json" })
            Add(store.FileFor(id, name));
        Walk(operation, 0);
        // An ordinal sort makes the hash independent of directory enumeration order.
        var snapshot = files.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray();
        return new(id, plan.DocumentId, snapshot,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot)))).ToLowerInvariant());
    }
}
