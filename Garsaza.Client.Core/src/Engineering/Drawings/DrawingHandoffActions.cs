/*
 * Gates local actions on a web drawing handoff. Each public method first re-reads the handoff
 * through the service, confirms it still names the caller's plan id and hash, and checks its
 * reported status before delegating to the part engine. Execution needs an explicit authorization
 * flag plus a passing preflight, while cancel and recover accept only the statuses listed in each
 * method.
 */
using System.IO;
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Parts;

namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed class DrawingHandoffActions
{
    private DrawingHandoffService handoffs;
    private PartEngine engine;

    public DrawingHandoffActions(DrawingHandoffService handoffs, PartEngine engine)
    {
        this.handoffs = handoffs;
        this.engine = engine;
    }

    private string ValidateSelection(HandoffSelection selection)
    {
        // Read returns an untyped object, so it is serialized to JSON to inspect its fields; a
        // preparation_uncertain handoff has no planId and fails here as a changed selection.
        var handoff = JsonSerializer.SerializeToElement(handoffs.Read(selection.DrawingId, selection.RequestId));
        if (!handoff.TryGetProperty("planId", out var planId) || planId.GetString() != selection.PlanId ||
            handoff.GetProperty("planHash").GetString() != selection.PlanHash)
        {
            throw new IOException("HANDOFF_SELECTION_CHANGED");
        }
        return handoff.GetProperty("status").GetString()!;
    }

    public PartPlan Preflight(HandoffSelection selection, HandoffConfirmation confirmation)
    {
        if (!confirmation.Complete) throw new IOException("LOCAL_CONFIRMATION_INCOMPLETE");
        if (ValidateSelection(selection) != "awaiting_local_confirmation") throw new IOException("HANDOFF_NOT_EXECUTABLE");
        return engine.ValidatePending(selection.PlanId, selection.PlanHash);
    }

    public async Task<PartReceipt> ExecuteAsync(HandoffSelection selection, HandoffConfirmation confirmation, bool authorizeNativeExecution, CancellationToken cancellation = default)
    {
        if (!authorizeNativeExecution) throw new IOException("LOCAL_EXECUTION_NOT_AUTHORIZED");
        // The plan Preflight returns is discarded; the call runs only so that its checks throw
        // before the engine executes.
        Preflight(selection, confirmation);
        return await engine.ExecuteAsync(selection.PlanId, selection.PlanHash, cancellation);
    }

    public void Cancel(HandoffSelection selection)
    {
        var status = ValidateSelection(selection);
        if (status is not ("awaiting_local_confirmation" or "expired" or "source_or_review_changed" or "cancelled"))
        {
            throw new IOException("HANDOFF_NOT_CANCELLABLE");
        }
        engine.Cancel(selection.PlanId, selection.PlanHash);
    }

    public PartReceipt Recover(HandoffSelection selection, bool authorizeEvidenceRecovery)
    {
        if (!authorizeEvidenceRecovery) throw new IOException("LOCAL_RECOVERY_NOT_CONFIRMED");
        var status = ValidateSelection(selection);
        // Only started or completed plans reach recovery; awaiting, cancelled or expired ones are
        // refused.
        if (status is not ("review_required" or "completed")) throw new IOException("HANDOFF_NOT_RECOVERABLE");
        return engine.Recover(selection.PlanId, selection.PlanHash);
    }
}
