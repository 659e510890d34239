/*
 * Prepares and reports web handoffs for drawings under .garsaza/handoffs. CreateAsync checks a
 * request against the current review preview, records the request, saves the review and builds a
 * part plan. It then writes a small marker linking the request to that plan and its hash, or an
 * uncertain marker if preparation throws. Read rebuilds a status for one request from the request
 * file, the marker and the part plan's sibling files, and the actions class gates on that status;
 * List returns every request for one drawing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>
/// Stores web handoffs under .garsaza/handoffs, one request file per request id plus a plan or
/// uncertain marker.
/// </summary>
public sealed class DrawingHandoffService
{
    private WorkspaceScope scope;
    private DrawingReviewStore reviews;
    private PartEngine engine;
    private readonly PlatePlanStore store;

    public DrawingHandoffService(WorkspaceScope scope, DrawingReviewStore reviews, PartEngine engine)
    {
        this.scope = scope;
        this.reviews = reviews;
        this.engine = engine;
        store = new PlatePlanStore(scope);
    }

    private string FileFor(string id, string suffix)
    {
        store.FileFor(id, ".plan.json");
        return scope.Resolve(Path.Combine(".garsaza", "handoffs", id + suffix));
    }

    public async Task<object> CreateAsync(DrawingAnalysisReceipt receipt, DrawingHandoffRequest input, CancellationToken cancellation = default)
    {
        var catalog = scope.Resolve(Path.Combine(".garsaza", "handoffs"));
        Directory.CreateDirectory(catalog);
        // The exclusive lock file is held until the method returns, so only one preparation runs
        // at a time in this workspace, including across processes.
        using var lease = new FileStream(Path.Combine(catalog, "preparation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var requestFile = FileFor(input.RequestId, ".request.json");
        if (File.Exists(requestFile))
        {
            // A repeated request id with the same input returns the current state instead of
            // preparing again; a different input under that id is rejected.
            if (store.Read<DrawingHandoffRequest>(requestFile) != input) throw new IOException("HANDOFF_IDEMPOTENCY_CONFLICT");
            return Read(input.Id, input.RequestId);
        }
        if (receipt.Id != input.Id) throw new IOException("HANDOFF_SOURCE_MISMATCH");
        var previewElement = JsonSerializer.SerializeToElement(await reviews.PreviewAsync(
            receipt, input.SourceHash, input.AnalysisHash, input.ExpectedRevision, input.PartId, "plate_geometry", cancellation));
        var plan = previewElement.GetProperty("plan");
        if (!plan.GetProperty("engineeringReady").GetBoolean() || plan.GetProperty("contextHash").GetString() != input.ContextHash)
        {
            throw new IOException("HANDOFF_PREVIEW_CHANGED_OR_BLOCKED");
        }
        var record = reviews.Read(receipt) ?? throw new IOException("REVIEW_REVISION_CONFLICT");
        if (record.Revision != input.ExpectedRevision || DrawingQuestionDependencies.HasBlockers(record.Detail.GetProperty("questions"), "create_blank_plate", DrawingQuestionDependencies.BlankPlateParameters))
        {
            throw new IOException("HANDOFF_REVIEW_NOT_READY");
        }
        // The request is written before any review change, so a failure below still leaves it
        // behind. With no plan marker, Read then reports preparation_uncertain, and a retry with
        // the same input returns that state rather than preparing again.
        store.WriteNew(requestFile, input);
        try
        {
            var updated = await reviews.ApplyAsync(receipt, input.ExpectedRevision, "reconstruction_save", JsonSerializer.SerializeToElement(new
            {
                input.PartId, kind = "plate_geometry", input.ContextHash, rationale = "指定版本的网页交接，仅准备待本机确认计划",
            }, PlatePlanStore.Json), cancellation);
            var built = await new DrawingBuildService(scope, reviews, engine).PrepareAsync(receipt, updated.Revision, input.PartId);
            store.WriteNew(FileFor(input.RequestId, ".plan.json"), new DrawingHandoffPlan(built.Id, engine.ApprovalHash(built.Id), built.Drawing!.ReviewRevision));
        }
        catch (Exception exception)
        {
            store.WriteNew(FileFor(input.RequestId, ".uncertain.json"), new
            {
                recordedAt = DateTimeOffset.UtcNow,
                errorClass = exception.GetType().Name,
                error = exception.Message.Length <= 100 && exception.Message.All(c => char.IsAsciiLetterUpper(c) || c == '_') ? exception.Message : "LOCAL_PREPARATION_FAILED",
            });
            throw;
        }
        return Read(input.Id, input.RequestId);
    }

    public IReadOnlyList<DrawingHandoffRequest> List(string drawingId)
    {
        store.FileFor(drawingId, ".head.json");
        var catalog = scope.Resolve(Path.Combine(".garsaza", "handoffs"));
        if (!Directory.Exists(catalog)) return Array.Empty<DrawingHandoffRequest>();
        // Taking 2001 names detects more than 2000 without enumerating the rest; the limit counts
        // requests for all drawings, since filtering by drawing happens only after each file is
        // read.
        var files = Directory.EnumerateFiles(catalog, "*.request.json").Take(2001).ToArray();
        if (files.Length > 2000) throw new IOException("HANDOFF_CATALOG_LIMIT");
        return files.Select(file => store.Read<DrawingHandoffRequest>(scope.Resolve(Path.GetRelativePath(scope.Root, file))))
            .Where(value => value.Id == drawingId).ToArray();
    }

    public object Read(string drawingId, string requestId)
    {
        var request = store.Read<DrawingHandoffRequest>(FileFor(requestId, ".request.json"));
        if (request.Id != drawingId || request.RequestId != requestId) throw new IOException("HANDOFF_SOURCE_MISMATCH");
        var planFile = FileFor(requestId, ".plan.json");
        // No marker means preparation is still running, failed or was interrupted; this status
        // cannot tell these cases apart.
        if (!File.Exists(planFile)) return new { requestId, drawingId, status = "preparation_uncertain", resultVerified = false };
        using var _ = store.Lock();
        var handoff = store.Read<DrawingHandoffPlan>(planFile);
        var partPlanFile = store.FileFor(handoff.PlanId, ".plan.json");
        // The part plan file must still hash to the value stored at preparation and must point to
        // the same drawing and review revision, or the handoff is treated as changed.
        if (PlatePlanStore.HashFile(partPlanFile) != handoff.PlanHash) throw new IOException("HANDOFF_PLAN_CHANGED");
        var plan = store.Read<PartPlan>(partPlanFile);
        if (plan.Drawing?.Receipt.Id != drawingId || plan.Drawing.ReviewRevision != handoff.ReviewRevision) throw new IOException("HANDOFF_PLAN_CHANGED");
        string status; object? result = null;
        // Status checks run in this order, so a plan with a receipt reports completed or
        // result_verification_failed even if it is also started, cancelled or expired, and a
        // started plan past its expiry still reports review_required.
        if (File.Exists(store.FileFor(plan.Id, ".receipt.json")))
        {
            try
            {
                var receipt = engine.ReadVerifiedResult(plan);
                result = new { receipt.DocumentId, receipt.Revision, parameters = receipt.Parameters, resultHash = PlatePlanStore.HashFile(store.FileFor(plan.Id, ".receipt.json")), resultVerified = true, evidenceHash = receipt.Native.GetProperty("evidence").GetProperty("sha256").GetString() };
                status = "completed";
            }
            catch { status = "result_verification_failed"; }
        }
        else if (File.Exists(store.FileFor(plan.Id, ".started.json"))) status = "review_required";
        else if (File.Exists(store.FileFor(plan.Id, ".cancelled.json"))) status = "cancelled";
        else if (plan.ExpiresAt <= DateTimeOffset.UtcNow) status = "expired";
        else
        {
            // Only an unstarted, uncancelled, unexpired plan is revalidated against the current
            // source and review; any exception from the guard maps to source_or_review_changed.
            try { DrawingPlanGuard.ValidatePlan(scope, plan.Drawing!, plan.Kind, plan.Action, plan.Parameters); status = "awaiting_local_confirmation"; }
            catch { status = "source_or_review_changed"; }
        }
        return new { requestId, drawingId, status, planId = plan.Id, planHash = handoff.PlanHash, review = request.ExpectedRevision, reviewRevision = handoff.ReviewRevision, parameters = plan.Parameters, expiresAt = plan.ExpiresAt, result, resultVerified = false };
    }
}
