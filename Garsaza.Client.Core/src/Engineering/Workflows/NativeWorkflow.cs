using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Workflows;

/// <summary>
/// Plans and runs one native workflow (assembly, STEP, drawing) on the native host, started with
/// the evidence's tool as NativeRunner describes. A plan's request is request.json in its
/// operation folder data/&lt;OperationFolder&gt;/operations/op-&lt;id&gt;; the plan pins the hashes of
/// the files the request was built from. The receipt keeps the request, the host's answer and the
/// report the evidence returns: every report names its status and its files
/// (<c>{status, files:[{name, path, sha256}], …}</c>). A published version moves the document's
/// head to the plan id; an unpublished run (inspect, STEP) leaves the head alone.
/// </summary>
public sealed class NativeWorkflow(WorkspaceScope scope, string configuration, string host, IWorkflowEvidence evidence)
{
    private readonly PlatePlanStore store = new(scope);
    private string Directory(string id) => Path.Combine("data", evidence.OperationFolder, "operations", "op-" + id);
    private static string Revision(WorkflowPlan plan) => plan.PublishVersion ? plan.Id : plan.ExpectedRevision ?? plan.Id;

    public WorkflowPlan Prepare(JsonObject request, IEnumerable<string> files, string? documentId = null, string? expectedRevision = null, bool publishVersion = false)
    {
        var dependencies = files.Select(file => Path.GetRelativePath(scope.Root, scope.Resolve(Path.GetRelativePath(scope.Root, file))))
            .Select(file => new FileDependency(file, PlatePlanStore.HashFile(scope.Resolve(file)))).ToArray();
        using var _ = store.Lock();
        store.AssertNoUnresolvedExecution();
        var id = Guid.NewGuid().ToString("N"); var requestFile = scope.Resolve(Path.Combine(Directory(id), "request.json"));
        store.WriteNew(requestFile, request);
        var plan = new WorkflowPlan(id, evidence.Kind, evidence.Tool, documentId ?? Guid.NewGuid().ToString("N"), expectedRevision!, publishVersion, Directory(id),
            PlatePlanStore.HashFile(requestFile), dependencies, ConfigurationFingerprint.Compute(configuration), PlatePlanStore.HashFile(host), DateTimeOffset.UtcNow.AddMinutes(15));
        store.WriteNew(store.FileFor(id, ".plan.json"), plan);
        return plan;
    }

    public async Task ExecuteAsync(string planId, string planHash, CancellationToken cancellation = default)
    {
        WorkflowPlan plan;
        using (store.Lock())
        {
            if (PlatePlanStore.HashFile(store.FileFor(planId, ".plan.json")) != planHash) throw new IOException("APPROVAL_HASH_MISMATCH");
            plan = Check(planId, false);
            if (File.Exists(store.FileFor(planId, ".started.json"))) throw new IOException("PLAN_ALREADY_STARTED");
            if (plan.ExpiresAt <= DateTimeOffset.UtcNow) throw new IOException("PLAN_EXPIRED");
            store.AssertNoUnresolvedExecution();
            store.WriteNew(store.FileFor(planId, ".started.json"), new { id = planId, requestHash = plan.RequestHash, startedAt = DateTimeOffset.UtcNow });
        }
        var directory = scope.Resolve(plan.Directory); var requestFile = Path.Combine(directory, "request.json");
        var native = await new NativeRunner(host, evidence.Tool).RunAsync(configuration, requestFile, plan.RequestHash, cancellation);
        using (store.Lock())
        {
            if (PlatePlanStore.HashFile(requestFile) != plan.RequestHash) throw new IOException("EXECUTION_REQUEST_CHANGED");
            using var request = JsonDocument.Parse(File.ReadAllBytes(requestFile));
            var report = evidence.Validate(request.RootElement, native, directory, scope);
            if (store.Head(plan.DocumentId) != plan.ExpectedRevision) throw new IOException("REVISION_CONFLICT");
            store.WriteNew(store.FileFor(planId, ".receipt.json"), new WorkflowReceipt(plan.Id, plan.Kind, plan.DocumentId, plan.ExpectedRevision, Revision(plan), plan.Directory, request.RootElement, native, report));
            if (plan.PublishVersion) store.SetHead(plan.DocumentId, plan.Id);
        }
    }

    /// <summary>
    /// Takes no lock. The receipt must be its plan's own, of this evidence's kind, and the evidence
    /// must still accept the host's answer and the files on disk and return the stored report.
    /// </summary>
    public WorkflowReceipt ReadReceipt(string receiptFile)
    {
        var file = scope.Resolve(receiptFile);
        var receipt = store.Read<WorkflowReceipt>(file);
        if (file != store.FileFor(receipt.PlanId, ".receipt.json") || receipt.Kind != evidence.Kind) throw new IOException("WORKFLOW_RECEIPT_INVALID");
        var plan = Check(receipt.PlanId, true);
        using var request = JsonDocument.Parse(File.ReadAllBytes(scope.Resolve(Path.Combine(plan.Directory, "request.json"))));
        if (receipt.DocumentId != plan.DocumentId || receipt.Revision != Revision(plan) || receipt.PreviousRevision != plan.ExpectedRevision || receipt.Directory != plan.Directory
            || !JsonElement.DeepEquals(request.RootElement, receipt.Request)) throw new IOException("WORKFLOW_RECEIPT_INVALID");
        if (!JsonElement.DeepEquals(evidence.Validate(receipt.Request, receipt.Native, scope.Resolve(plan.Directory), scope), receipt.Report)) throw new IOException("WORKFLOW_RECEIPT_CHANGED");
        return receipt;
    }

    /// <summary>
    /// Called under the store lock: a pending plan needs its configuration, host, request, source
    /// files and head unchanged; a completed one needs its receipt to read back.
    /// </summary>
    public void CheckAgentPlan(string planId, bool completed)
    {
        Check(planId, completed);
        if (completed) ReadReceipt(Path.GetRelativePath(scope.Root, store.FileFor(planId, ".receipt.json")));
    }

    private WorkflowPlan Check(string planId, bool completed)
    {
        var plan = store.Read<WorkflowPlan>(store.FileFor(planId, ".plan.json"));
        if (plan.Id != planId || plan.Kind != evidence.Kind || plan.Tool != evidence.Tool || plan.Directory != Directory(planId)) throw new IOException("AGENT_PLAN_MISMATCH");
        if (completed) return plan;
        if (plan.ConfigurationHash != ConfigurationFingerprint.Compute(configuration) || plan.HostHash != PlatePlanStore.HashFile(host)
            || plan.RequestHash != PlatePlanStore.HashFile(scope.Resolve(Path.Combine(plan.Directory, "request.json")))) throw new IOException("PLAN_DEPENDENCY_CHANGED");
        // A moved head shows in its head file first, so that change reads as the revision conflict it is.
        foreach (var dependency in plan.Dependencies)
            if (PlatePlanStore.HashFile(scope.Resolve(dependency.File)) != dependency.Sha256)
                throw new IOException(dependency.File.EndsWith(".head.json", StringComparison.Ordinal) ? "REVISION_CONFLICT" : "PLAN_DEPENDENCY_CHANGED");
        if (store.Head(plan.DocumentId) != plan.ExpectedRevision) throw new IOException("REVISION_CONFLICT");
        return plan;
    }
}
