/*
 * Keeps a revisioned history of drawing reviews: each change runs in an external review process
 * and is saved as a new record, with a per-drawing head naming the latest. The preview, inspect
 * and apply calls take the store lock, read the analysis, load the head record through Read, call
 * the process, then read the analysis again. ApplyAsync uses expectedRevision for optimistic
 * concurrency, and PathFor limits ids and revisions to 32 hex characters, the Guid "N" format used
 * for new revisions.
 */
using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed class DrawingReviewStore(
    WorkspaceScope scope,
    DrawingAnalyzer analyzer,
    IsolatedAnalysisProcess process)
{
    private readonly PlatePlanStore store = new(scope);

    public async Task<object> PreviewAsync(
        DrawingAnalysisReceipt receipt,
        string sourceHash,
        string analysisHash,
        string expectedRevision,
        string partId,
        string previewScope,
        CancellationToken cancellation = default)
    {
        using var lease = store.Lock();
        var fresh = analyzer.ReadAnalysis(receipt);
        // A preview is produced only for the exact source and analysis hashes the caller passes
        // in.
        if (receipt.SourceHash != sourceHash || receipt.AnalysisHash != analysisHash) throw new IOException("REVIEW_SOURCE_CHANGED");
        var prior = Read(receipt);
        // A preview needs a saved head equal to expectedRevision; with no saved review it always
        // conflicts.
        if (prior is null || prior.Revision != expectedRevision) throw new IOException("REVIEW_REVISION_CONFLICT");
        var source = prior.Detail.GetProperty("source");
        var preview = await process.ReviewAsync(new("reconstruction_preview", source, fresh, new
        {
            partId,
            @scope = previewScope
        }), cancellation);
        // Repeated after the external run with its result discarded, so ReadAnalysis checks the
        // state as it is after the await.
        analyzer.ReadAnalysis(receipt);
        // Nothing is written; saved = false marks the plan as a preview only.
        return new { expectedRevision = prior.Revision, receipt.SourceHash, receipt.AnalysisHash, plan = preview.GetProperty("reconstructionPlan"), saved = false };
    }

    public DrawingReviewRecord? Read(DrawingAnalysisReceipt receipt)
    {
        analyzer.ReadAnalysis(receipt);
        var head = store.Head(receipt.Id);
        // No head means no review has been saved yet; callers then see a null revision.
        if (head is null) return null;
        var review = store.Read<DrawingReviewRecord>(PathFor(receipt.Id, head));
        // A head record whose identity or hashes differ from the receipt is rejected as a changed
        // source.
        if (review.Id != receipt.Id || review.Revision != head || review.SourceHash != receipt.SourceHash || review.AnalysisHash != receipt.AnalysisHash)
            throw new IOException("REVIEW_SOURCE_CHANGED");
        return review;
    }

    public async Task<object> InspectAsync(DrawingAnalysisReceipt receipt, CancellationToken cancellation = default)
    {
        using var lease = store.Lock();
        var fresh = analyzer.ReadAnalysis(receipt);
        var head = Read(receipt);
        // Without a saved review, a placeholder source with version 0 and empty fields is sent
        // instead.
        var source = head?.Detail.GetProperty("source") ?? JsonSerializer.SerializeToElement(new { id = receipt.Id, sourceHash = receipt.SourceHash, analysisHash = receipt.AnalysisHash, analysis = new { version = 0, kind = "", domain = "", category = "" }, review = new { } });
        var data = await process.ReviewAsync(new("detail", source, fresh, new { }), cancellation);
        analyzer.ReadAnalysis(receipt);
        return new { head?.Revision, receipt.SourceHash, receipt.AnalysisHash, data };
    }

    public async Task<DrawingReviewRecord> ApplyAsync(
        DrawingAnalysisReceipt receipt,
        string expectedRevision,
        string operation,
        JsonElement input,
        CancellationToken cancellation = default)
    {
        if (operation is not ("scope" or "answer" or "detail" or "mapping" or "confirm_part" or "parameters" or "confirm_parameter" or "reconstruction_detail" or "reconstruction_save"))
            throw new IOException("REVIEW_OPERATION_NOT_EXPOSED");
        using var lease = store.Lock();
        var fresh = analyzer.ReadAnalysis(receipt);
        var current = Read(receipt);
        // For the first review there is no head, so expectedRevision must be null to proceed.
        if (current?.Revision != expectedRevision) throw new IOException("REVIEW_REVISION_CONFLICT");
        var source = current is null ? JsonSerializer.SerializeToElement(new { id = receipt.Id, sourceHash = receipt.SourceHash, analysisHash = receipt.AnalysisHash, analysis = new { version = 0, kind = "", domain = "", category = "" }, review = new { } }) : current.Detail.GetProperty("source");
        var review = await process.ReviewAsync(new(operation, source, fresh, input), cancellation);
        analyzer.ReadAnalysis(receipt);
        var revision = Guid.NewGuid().ToString("N");
        var record = new DrawingReviewRecord(
            receipt.Id,
            revision,
            expectedRevision,
            operation,
            System.Environment.UserName,
            DateTimeOffset.UtcNow,
            receipt.SourceHash,
            receipt.AnalysisHash,
            review);
        store.WriteNew(PathFor(receipt.Id, revision), record);
        // The head moves only after the record is written, so a failed write leaves the previous
        // head in place.
        store.SetHead(receipt.Id, revision);
        return record;
    }

    private string PathFor(string id, string revision)
    {
        foreach (var value in new[] { id, revision })
            if (value.Length != 32 || value.Any(c => !char.IsAsciiHexDigit(c))) throw new IOException("INVALID_REVIEW_ID");
        return scope.Resolve(
            Path.Combine(".garsaza", "drawings", id, "reviews", revision + ".json"));
    }
}
