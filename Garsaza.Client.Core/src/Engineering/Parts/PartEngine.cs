using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Engineering.Drawings;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Parts;

/// <summary>
/// Plans and runs one part operation of a definition on the native host. A plan writes its request
/// to data/&lt;Folder&gt;/operations/op-&lt;id&gt;/request.json as <c>{operation, source, parameters}</c>
/// (source: the source receipt's native version, or null for a new part; a change adds the
/// definition's target). A document's revision is the id of the plan that saved it.
/// </summary>
public sealed class PartEngine(WorkspaceScope scope, string configuration, string host, PartDefinition definition, INativeRunner runner)
{
    private readonly PlatePlanStore store = new(scope);
    private string RequestFile(string id) => Path.Combine("data", definition.Folder, "operations", "op-" + id, "request.json");

    /// <summary>
    /// Create takes the parameters as given; change takes the source's with the one value changed
    /// and needs the source to be the head; restore brings back the source's parameters, from any
    /// revision of a registered part.
    /// </summary>
    public PartPlan Prepare(string action, JsonElement parameters, string? source, double? value, DrawingPlanBinding? drawing = null)
    {
        using var _ = store.Lock();
        store.AssertNoUnresolvedExecution();
        PartReceipt? from = null; string? expected = null;
        if (action == definition.CreateAction) { if (source is not null) throw new IOException("PART_ACTION_INVALID"); }
        else if (action == definition.ChangeAction || action == "restore")
        {
            from = Source(source ?? throw new IOException("PART_ACTION_INVALID"));
            expected = store.Head(from.DocumentId) ?? throw new IOException("PART_NOT_REGISTERED");
            if (action != "restore" && from.Revision != expected) throw new IOException("REVISION_CONFLICT");
            parameters = action == "restore" ? from.Parameters : definition.Change(from.Parameters, value ?? throw new IOException("PART_ACTION_INVALID"));
        }
        else throw new IOException("PART_ACTION_INVALID");
        definition.Validate(parameters);
        if (drawing is not null) DrawingPlanGuard.ValidatePlan(scope, drawing, definition.Kind, action, parameters);
        var id = Guid.NewGuid().ToString("N"); var requestFile = RequestFile(id);
        var request = new JsonObject { ["operation"] = action, ["source"] = from is null ? null : JsonNode.Parse(from.Native.GetProperty("version").GetRawText()), ["parameters"] = JsonNode.Parse(parameters.GetRawText()) };
        if (action == definition.ChangeAction) definition.AddChangeTarget(request, parameters);
        store.WriteNew(scope.Resolve(requestFile), request);
        var plan = new PartPlan(id, definition.Kind, action, from?.DocumentId ?? Guid.NewGuid().ToString("N"), expected!, source!, parameters.Clone(), requestFile,
            PlatePlanStore.HashFile(scope.Resolve(requestFile)), ConfigurationFingerprint.Compute(configuration), PlatePlanStore.HashFile(host), DateTimeOffset.UtcNow.AddMinutes(15), drawing);
        store.WriteNew(store.FileFor(id, ".plan.json"), plan);
        return plan;
    }

    public string ApprovalHash(string planId) => PlatePlanStore.HashFile(store.FileFor(planId, ".plan.json"));

    public PartPlan ValidatePending(string planId, string planHash) { using var _ = store.Lock(); return Pending(planId, planHash); }

    public async Task<PartReceipt> ExecuteAsync(string planId, string planHash, CancellationToken cancellation = default)
    {
        PartPlan plan;
        using (store.Lock())
        {
            plan = Pending(planId, planHash);
            store.AssertNoUnresolvedExecution();
            store.WriteNew(store.FileFor(planId, ".started.json"), new { id = planId, requestHash = plan.RequestHash, startedAt = DateTimeOffset.UtcNow });
        }
        var native = await runner.RunAsync(configuration, scope.Resolve(plan.RequestFile), plan.RequestHash, cancellation);
        using (store.Lock()) return Complete(plan, native);
    }

    /// <summary>
    /// Cancelling twice is tolerated; a plan that has started can no longer be cancelled.
    /// </summary>
    public void Cancel(string planId, string planHash)
    {
        using var _ = store.Lock();
        Approved(planId, planHash);
        if (File.Exists(store.FileFor(planId, ".cancelled.json"))) return;
        if (File.Exists(store.FileFor(planId, ".started.json"))) throw new IOException("PLAN_ALREADY_STARTED");
        store.WriteNew(store.FileFor(planId, ".cancelled.json"), new { id = planId, cancelledAt = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// A started run whose receipt is missing is completed from the host's native-result.json, if
    /// the host wrote one; a completed run returns its verified receipt.
    /// </summary>
    public PartReceipt Recover(string planId, string planHash)
    {
        using var _ = store.Lock();
        var plan = Approved(planId, planHash);
        if (File.Exists(store.FileFor(planId, ".receipt.json"))) return ReadVerifiedResult(plan);
        if (!File.Exists(store.FileFor(planId, ".started.json"))) throw new IOException("EXECUTION_NOT_STARTED");
        var result = Path.Combine(Path.GetDirectoryName(scope.Resolve(plan.RequestFile))!, "native-result.json");
        if (!File.Exists(result)) throw new IOException("NATIVE_RESULT_MISSING");
        using var native = JsonDocument.Parse(File.ReadAllBytes(result));
        return Complete(plan, native.RootElement.Clone());
    }

    public PartReceipt ReadVerifiedResult(PartPlan plan)
    {
        var receipt = store.Read<PartReceipt>(store.FileFor(plan.Id, ".receipt.json"));
        if (receipt.PlanId != plan.Id || receipt.Kind != plan.Kind || receipt.DocumentId != plan.DocumentId || receipt.Revision != plan.Id
            || receipt.PreviousRevision != plan.ExpectedRevision || !JsonElement.DeepEquals(receipt.Parameters, plan.Parameters))
            throw new IOException("RECEIPT_PLAN_MISMATCH");
        definition.ValidateEvidence(receipt.Native, plan.Parameters, scope);
        return receipt;
    }

    /// <summary>
    /// Called under the store lock: a pending plan needs its configuration, host, request, head and
    /// drawing review unchanged; a completed one needs its receipt verified.
    /// </summary>
    public void CheckAgentPlan(string planId, bool completed) { var plan = Check(planId, completed); if (completed) ReadVerifiedResult(plan); }

    private PartPlan Check(string planId, bool completed)
    {
        var plan = store.Read<PartPlan>(store.FileFor(planId, ".plan.json"));
        if (plan.Id != planId || plan.Kind != definition.Kind || plan.RequestFile != RequestFile(planId)) throw new IOException("AGENT_PLAN_MISMATCH");
        if (completed) return plan;
        if (plan.ConfigHash != ConfigurationFingerprint.Compute(configuration) || plan.NativeHostHash != PlatePlanStore.HashFile(host)
            || plan.RequestHash != PlatePlanStore.HashFile(scope.Resolve(plan.RequestFile))) throw new IOException("PLAN_DEPENDENCY_CHANGED");
        if (store.Head(plan.DocumentId) != plan.ExpectedRevision) throw new IOException("REVISION_CONFLICT");
        if (plan.Drawing is not null) DrawingPlanGuard.ValidatePlan(scope, plan.Drawing, plan.Kind, plan.Action, plan.Parameters);
        return plan;
    }

    private PartPlan Approved(string planId, string planHash) =>
        ApprovalHash(planId) == planHash ? Check(planId, true) : throw new IOException("APPROVAL_HASH_MISMATCH");

    private PartPlan Pending(string planId, string planHash)
    {
        var plan = Approved(planId, planHash);
        if (File.Exists(store.FileFor(planId, ".started.json"))) throw new IOException("PLAN_ALREADY_STARTED");
        if (File.Exists(store.FileFor(planId, ".cancelled.json"))) throw new IOException("PLAN_CANCELLED");
        if (plan.ExpiresAt <= DateTimeOffset.UtcNow) throw new IOException("PLAN_EXPIRED");
        return Check(planId, false);
    }

    private PartReceipt Complete(PartPlan plan, JsonElement native)
    {
        definition.ValidateEvidence(native, plan.Parameters, scope);
        if (store.Head(plan.DocumentId) != plan.ExpectedRevision) throw new IOException("REVISION_CONFLICT");
        var receipt = new PartReceipt(plan.Id, plan.Kind, plan.DocumentId, plan.Id, plan.ExpectedRevision, plan.Parameters, native);
        store.WriteNew(store.FileFor(plan.Id, ".receipt.json"), receipt);
        store.SetHead(plan.DocumentId, plan.Id);
        return receipt;
    }

    /// <summary>
    /// A source receipt must sit at its own plan's receipt path and its part must still pass the
    /// definition's evidence rules.
    /// </summary>
    private PartReceipt Source(string source)
    {
        var file = scope.Resolve(source);
        var receipt = store.Read<PartReceipt>(file);
        if (file != store.FileFor(receipt.PlanId, ".receipt.json")) throw new IOException("PART_SOURCE_INVALID");
        definition.ValidateEvidence(receipt.Native, receipt.Parameters, scope);
        return receipt;
    }
}
