using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.AutoCad;

/// <summary>
/// Plans and runs one rectangle job in AutoCAD. A document's revision is the id of the plan that
/// saved it, so the head names the receipt of the current drawing. The plugin input is
/// <c>request.json</c> in the operation folder:
/// <c>{operation, documentId, entityId, widthMm, heightMm, source, output}</c>, where source is null
/// for a new document, else <c>{file, sha256, widthMm, heightMm}</c> of the head drawing, and
/// output is the absolute <c>rectangle.dwg</c> to save (null for inspect, which saves nothing).
/// The plugin tags the polyline with entityId and writes <c>result.json</c>:
/// <c>{ok, status:"succeeded", operation, documentId, entityId, widthMm, heightMm, file, sha256}</c>,
/// the size read back from the saved drawing and the file it was read from.
/// </summary>
public sealed class RectangleEngine(WorkspaceScope scope, AutoCadRuntime runtime)
{
    private readonly PlatePlanStore store = new(scope);

    public RectanglePlan Prepare(string action, RectangleSize size, string? source)
    {
        if (action is not ("create_rectangle" or "resize_rectangle" or "inspect_rectangle" or "restore_rectangle")) throw new IOException("RECTANGLE_ACTION_INVALID");
        // The same bounds as the catalog's rectangle kind: 1 to 10000 mm on each side.
        if (new[] { size.WidthMm, size.HeightMm }.Any(v => !double.IsFinite(v) || v is < 1 or > 10000)) throw new IOException("RECTANGLE_SIZE_INVALID");
        if ((action == "create_rectangle") != (source is null)) throw new IOException("RECTANGLE_SOURCE_INVALID");
        using var _ = store.Lock();
        string documentId = "cad-" + Guid.NewGuid(), entityId = Guid.NewGuid().ToString("N"); string? expected = null; RectangleReceipt? head = null;
        if (source is not null)
        {
            var from = Source(source); documentId = from.DocumentId; entityId = from.EntityId;
            expected = store.Head(documentId) ?? throw new IOException("RECTANGLE_NOT_REGISTERED");
            // Restore may start from an older revision; resize and inspect act on the head only.
            if (action != "restore_rectangle" && from.Revision != expected) throw new IOException("REVISION_CONFLICT");
            // Inspect and restore keep the size their source receipt records.
            if (action != "resize_rectangle" && size != from.Size) throw new IOException("RECTANGLE_SIZE_MISMATCH");
            head = Head(documentId, expected);
        }
        var capability = runtime.Fingerprint();
        store.AssertNoUnresolvedExecution();
        var id = Guid.NewGuid().ToString("N"); var directory = Path.Combine("data", "autocad", "operations", "op-" + id);
        var request = scope.Resolve(Path.Combine(directory, "request.json"));
        store.WriteNew(request, new
        {
            operation = action, documentId, entityId, widthMm = size.WidthMm, heightMm = size.HeightMm,
            source = head is null ? null : new { file = scope.Resolve(head.File), sha256 = head.Sha256, widthMm = head.Size.WidthMm, heightMm = head.Size.HeightMm },
            output = action == "inspect_rectangle" ? null : Path.Combine(scope.Resolve(directory), "rectangle.dwg")
        });
        var plan = new RectanglePlan(id, action, documentId, entityId, expected!, source!, size, head?.Size!, directory, PlatePlanStore.HashFile(request), capability, DateTimeOffset.UtcNow.AddMinutes(15));
        store.WriteNew(store.FileFor(id, ".plan.json"), plan);
        return plan;
    }

    public async Task<RectangleReceipt> ExecuteAsync(string planId, string planHash, CancellationToken cancellation = default)
    {
        RectanglePlan plan;
        using (store.Lock()) { plan = Check(planId, false); Start(store, planId, planHash, plan.ExpiresAt, new { id = planId, requestHash = plan.RequestHash }); }
        var native = await runtime.RunAsync(scope.Resolve(plan.Directory), false, plan.CapabilityHash, cancellation);
        using (store.Lock())
        {
            var (file, sha256) = Result(plan, native);
            if (store.Head(plan.DocumentId) != plan.ExpectedRevision) throw new IOException("REVISION_CONFLICT");
            var inspect = plan.Action == "inspect_rectangle";
            var receipt = new RectangleReceipt(plan.Id, plan.Action, plan.DocumentId, plan.EntityId, inspect ? plan.ExpectedRevision : plan.Id, plan.ExpectedRevision, plan.Size, plan.SourceSize, file, sha256, native);
            store.WriteNew(store.FileFor(plan.Id, ".receipt.json"), receipt);
            if (!inspect) store.SetHead(plan.DocumentId, plan.Id);
            return receipt;
        }
    }

    /// <summary>
    /// Under the store lock: the plan must be the approved one, unexpired and never started, and no
    /// other execution unresolved; its start is then recorded.
    /// </summary>
    internal static void Start(PlatePlanStore store, string planId, string planHash, DateTimeOffset expiresAt, object marker)
    {
        if (PlatePlanStore.HashFile(store.FileFor(planId, ".plan.json")) != planHash) throw new IOException("APPROVAL_HASH_MISMATCH");
        if (expiresAt <= DateTimeOffset.UtcNow) throw new IOException("PLAN_EXPIRED");
        if (File.Exists(store.FileFor(planId, ".started.json"))) throw new IOException("PLAN_ALREADY_STARTED");
        store.AssertNoUnresolvedExecution();
        store.WriteNew(store.FileFor(planId, ".started.json"), marker);
    }

    /// <summary>
    /// Called under the store lock. A pending plan needs its head and AutoCAD unchanged; a
    /// completed one needs its receipt to match the plan and its drawing to be intact.
    /// </summary>
    public void CheckAgentPlan(string planId, bool completed)
    {
        var plan = Check(planId, completed);
        if (!completed) return;
        var receipt = store.Read<RectangleReceipt>(store.FileFor(planId, ".receipt.json"));
        var inspect = plan.Action == "inspect_rectangle";
        if (receipt.PlanId != plan.Id || receipt.Action != plan.Action || receipt.DocumentId != plan.DocumentId || receipt.EntityId != plan.EntityId
            || receipt.Revision != (inspect ? plan.ExpectedRevision : plan.Id) || receipt.PreviousRevision != plan.ExpectedRevision
            || receipt.Size != plan.Size || receipt.SourceSize != plan.SourceSize || Result(plan, receipt.Native) != (receipt.File, receipt.Sha256))
            throw new IOException("AUTOCAD_RECEIPT_MISMATCH");
    }

    private RectanglePlan Check(string planId, bool completed)
    {
        var plan = store.Read<RectanglePlan>(store.FileFor(planId, ".plan.json"));
        if (plan.Id != planId || plan.Directory != Path.Combine("data", "autocad", "operations", "op-" + planId)) throw new IOException("AGENT_PLAN_MISMATCH");
        if (PlatePlanStore.HashFile(scope.Resolve(Path.Combine(plan.Directory, "request.json"))) != plan.RequestHash) throw new IOException("EXECUTION_REQUEST_CHANGED");
        if (plan.SourceReceipt is not null) Source(plan.SourceReceipt);
        if (completed) return plan;
        if (store.Head(plan.DocumentId) != plan.ExpectedRevision) throw new IOException("REVISION_CONFLICT");
        if (plan.ExpectedRevision is not null) Head(plan.DocumentId, plan.ExpectedRevision);
        if (runtime.Fingerprint() != plan.CapabilityHash) throw new IOException("ADAPTER_DEPENDENCY_CHANGED");
        return plan;
    }

    /// <summary>
    /// A source receipt must sit at its own plan's receipt path and its drawing must be intact.
    /// </summary>
    private RectangleReceipt Source(string source)
    {
        var file = scope.Resolve(source);
        if (!File.Exists(file)) throw new IOException("RECTANGLE_SOURCE_INVALID");
        var receipt = store.Read<RectangleReceipt>(file);
        if (file != store.FileFor(receipt.PlanId, ".receipt.json")) throw new IOException("RECTANGLE_SOURCE_INVALID");
        if (PlatePlanStore.HashFile(scope.Resolve(receipt.File)) != receipt.Sha256) throw new IOException("SOURCE_CHANGED");
        return receipt;
    }

    private RectangleReceipt Head(string documentId, string revision)
    {
        var head = Source(Path.GetRelativePath(scope.Root, store.FileFor(revision, ".receipt.json")));
        if (head.DocumentId != documentId || head.Revision != revision) throw new IOException("RECTANGLE_NOT_REGISTERED");
        return head;
    }

    /// <summary>
    /// Checks the plugin's result against the plan and returns the drawing it vouches for, workspace
    /// relative, with its hash: the saved rectangle.dwg, or the unchanged head drawing for inspect.
    /// </summary>
    private (string File, string Sha256) Result(RectanglePlan plan, JsonElement native)
    {
        if (!native.GetProperty("ok").GetBoolean() || native.GetProperty("status").GetString() != "succeeded" || native.GetProperty("operation").GetString() != plan.Action
            || native.GetProperty("documentId").GetString() != plan.DocumentId || native.GetProperty("entityId").GetString() != plan.EntityId)
            throw new IOException("AUTOCAD_EVIDENCE_INVALID");
        if (Math.Abs(native.GetProperty("widthMm").GetDouble() - plan.Size.WidthMm) > .01 || Math.Abs(native.GetProperty("heightMm").GetDouble() - plan.Size.HeightMm) > .01)
            throw new IOException("AUTOCAD_EVIDENCE_MISMATCH");
        var head = plan.Action == "inspect_rectangle" ? store.Read<RectangleReceipt>(store.FileFor(plan.ExpectedRevision, ".receipt.json")) : null;
        var expected = head?.File ?? Path.Combine(plan.Directory, "rectangle.dwg");
        var file = scope.Resolve(Path.GetRelativePath(scope.Root, native.GetProperty("file").GetString()!)); var sha256 = native.GetProperty("sha256").GetString()!;
        if (!file.Equals(scope.Resolve(expected), StringComparison.OrdinalIgnoreCase) || PlatePlanStore.HashFile(file) != sha256 || (head is not null && head.Sha256 != sha256)) throw new IOException("AUTOCAD_ARTIFACT_INVALID");
        return (expected, sha256);
    }
}
