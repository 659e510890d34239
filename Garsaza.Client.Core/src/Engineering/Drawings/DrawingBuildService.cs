/*
 * Turns an analysed drawing into a prepared plate part. A reconstruction_detail review naming the
 * part is applied, and the review file it produces is hashed into a DrawingPlanBinding. That
 * binding is validated into a spec while the plan store lock is held, and the part engine then
 * prepares create_blank_plate from the spec.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed class DrawingBuildService
{
    private readonly WorkspaceScope _scope;
    private readonly DrawingReviewStore _reviews;
    private readonly PartEngine _engine;
    public DrawingBuildService(WorkspaceScope scope, DrawingReviewStore reviews, PartEngine engine)
    { _scope = scope; _reviews = reviews; _engine = engine; }
    public async Task<PartPlan> PrepareAsync(DrawingAnalysisReceipt receipt, string expectedReview, string partId)
    {
        var review = await _reviews.ApplyAsync(receipt, expectedReview, "reconstruction_detail", JsonSerializer.SerializeToElement(new { partId }));
        var reviewFile = _scope.Resolve(Path.Combine(".garsaza", "drawings", receipt.Id, "reviews", review.Revision + ".json"));
        var drawingPlan = new DrawingPlanBinding(receipt, review.Revision, PlatePlanStore.HashFile(reviewFile), partId);
        JsonElement spec;
        // The lock is released before the engine runs.
        using (new PlatePlanStore(_scope).Lock()) spec = DrawingPlanGuard.Validate(_scope, drawingPlan);
        return _engine.Prepare("create_blank_plate", spec, null, null, drawingPlan);
    }
}
