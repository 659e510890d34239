/*
 * Re-checks, just before a bound drawing plan is used, that everything behind it is unchanged and
 * approved, then turns the reviewed plate proposal into blank-plate parameters. Validate checks in
 * a chain: binding paths, the live receipt and review head, source and analysis hashes, the review
 * file's hash and identity, then the review JSON. Any mismatch throws an IOException carrying a
 * code. ValidatePlan runs Validate and requires the caller's parameters to equal the derived ones.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Drawings;

public static class DrawingPlanGuard
{
    public static JsonElement Validate(WorkspaceScope scope, DrawingPlanBinding binding)
    {
        var store = new PlatePlanStore(scope);
        store.FileFor(binding.Receipt.Id, ".head.json");
        store.FileFor(binding.ReviewRevision, ".head.json");
        // Source and analysis paths must exactly equal the relative paths under
        // .garsaza/drawings/<receipt id>.
        var root = Path.Combine(".garsaza", "drawings", binding.Receipt.Id);
        if (binding.Receipt.SourceFile != Path.Combine(root, "source.dxf") || binding.Receipt.AnalysisFile != Path.Combine(root, "analysis.json"))
            throw new IOException("DRAWING_BINDING_PATH_INVALID");
        var live = store.Read<DrawingAnalysisReceipt>(scope.Resolve(Path.Combine(root, "receipt.json")));
        // The receipt on disk must match the bound one, and the bound review revision must still
        // be the drawing's head, so a newer saved review invalidates the binding.
        if (live != binding.Receipt || store.Head(binding.Receipt.Id) != binding.ReviewRevision)
            throw new IOException("DRAWING_REVIEW_CHANGED");
        foreach (var file in new[] { (binding.Receipt.SourceFile, binding.Receipt.SourceHash), (binding.Receipt.AnalysisFile, binding.Receipt.AnalysisHash) })
            if (PlatePlanStore.HashFile(scope.Resolve(file.Item1)) != file.Item2) throw new IOException("DRAWING_SOURCE_CHANGED");
        var reviewPath = scope.Resolve(Path.Combine(root, "reviews", binding.ReviewRevision + ".json"));
        var info = new FileInfo(reviewPath);
        // The review file is capped at 16 MiB (16,777,216 bytes) before it is hashed and parsed,
        // and its hash must equal the one captured in the binding.
        if (info.Length > 16 * 1024 * 1024 || PlatePlanStore.HashFile(reviewPath) != binding.ReviewHash)
            throw new IOException("DRAWING_REVIEW_CHANGED");
        var review = store.Read<DrawingReviewRecord>(reviewPath);
        if (review.Id != binding.Receipt.Id || review.Revision != binding.ReviewRevision || review.SourceHash != binding.Receipt.SourceHash || review.AnalysisHash != binding.Receipt.AnalysisHash)
            throw new IOException("DRAWING_REVIEW_IDENTITY_INVALID");
        var document = review.Detail;
        var sourceReview = document.GetProperty("source").GetProperty("review");
        if (string.IsNullOrWhiteSpace(sourceReview.GetProperty("scope").GetString()) || string.IsNullOrWhiteSpace(sourceReview.GetProperty("unit").GetString()))
            throw new IOException("DRAWING_PURPOSE_REQUIRED");
        // A review already marked executionAuthorized is rejected, as is any question still
        // blocking create_blank_plate or one of its parameter keys.
        if (document.GetProperty("executionAuthorized").GetBoolean() ||
            DrawingQuestionDependencies.HasBlockers(document.GetProperty("questions"), "create_blank_plate", DrawingQuestionDependencies.BlankPlateParameters))
            throw new IOException("DRAWING_QUESTIONS_UNRESOLVED");
        var plan = document.GetProperty("reconstructionPlan");
        if (plan.GetProperty("partId").GetString() != binding.PartId || plan.GetProperty("sourceId").GetString() != binding.Receipt.Id ||
            plan.GetProperty("scope").GetString() != "plate_geometry" || plan.GetProperty("profile").GetString() != "rectangular_plate" ||
            plan.GetProperty("status").GetString() != "saved_draft" || !plan.GetProperty("engineeringReady").GetBoolean() ||
            plan.GetProperty("blockers").GetArrayLength() != 0 || plan.GetProperty("manufacturingApproved").GetBoolean())
            throw new IOException("DRAWING_GEOMETRY_NOT_READY");
        var dimensions = plan.GetProperty("proposal").GetProperty("dimensionsMm");
        // Length becomes widthMm and width becomes heightMm; e.g. length 200, width 100, thickness
        // 5 yields widthMm 200, heightMm 100, thicknessMm 5.
        var parameters = JsonSerializer.SerializeToElement(new { widthMm = dimensions.GetProperty("length").GetDouble(), heightMm = dimensions.GetProperty("width").GetDouble(), thicknessMm = dimensions.GetProperty("thickness").GetDouble() });
        new BlankPlateDefinition().Validate(parameters);
        return parameters;
    }

    public static void ValidatePlan(WorkspaceScope scope, DrawingPlanBinding binding, string kind, string action, JsonElement parameters)
    {
        if (kind != "blank_plate" || action != "create_blank_plate") throw new IOException("DRAWING_BOUND_OPERATION_INVALID");
        var approved = Validate(scope, binding);
        // Exact double equality: 5 against 5.0001 throws; keys beyond these three are not checked.
        foreach (var key in new[] { "widthMm", "heightMm", "thicknessMm" })
            if (parameters.GetProperty(key).GetDouble() != approved.GetProperty(key).GetDouble()) throw new IOException("DRAWING_PARAMETERS_CHANGED");
    }
}
