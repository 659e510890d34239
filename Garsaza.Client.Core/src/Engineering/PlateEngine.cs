using System.Text.Json;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering;

/// <summary>
/// The holed plate on the native host, through PartEngine with the plate definition: a plan is
/// stored as a PlatePlan and its request at data/workspace/operations/op-&lt;id&gt;/request.json;
/// change_thickness keeps every other dimension of its source receipt.
/// </summary>
public sealed class PlateEngine(WorkspaceScope scope, string configuration, string host, INativeRunner runner)
{
    private readonly PartEngine part = new(scope, configuration, host, new PlateDefinition(), runner);
    private readonly PlatePlanStore store = new(scope);

    public PlatePlan Prepare(string action, PlateParameters parameters, string? sourceReceipt)
    {
        parameters.Validate();
        var plan = part.Prepare(action, JsonSerializer.SerializeToElement(parameters, PlatePlanStore.Json), sourceReceipt, action == "change_thickness" ? parameters.ThicknessMm : null);
        return store.Read<PlatePlan>(store.FileFor(plan.Id, ".plan.json"));
    }

    public string ApprovalHash(string planId) => part.ApprovalHash(planId);

    public async Task<PlateReceipt> ExecuteAsync(string planId, string planHash, CancellationToken cancellation = default)
    {
        var receipt = await part.ExecuteAsync(planId, planHash, cancellation);
        return store.Read<PlateReceipt>(store.FileFor(receipt.PlanId, ".receipt.json"));
    }

    public void CheckAgentPlan(string planId, bool completed) => part.CheckAgentPlan(planId, completed);
}
