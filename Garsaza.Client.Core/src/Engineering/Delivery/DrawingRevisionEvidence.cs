/*
 * Checks a CAD tool's report of a drawing update or migration against the request and the files on
 * disk, throwing IOException with one fixed code at the first failed check. Validate resolves
 * three expected artifacts through the workspace scope and hashes them, then compares the sheet,
 * the four views, the dimensions and the reported geometry with the previous drawing and the
 * source plate. The migrate flag set at construction chooses between keeping every value unchanged
 * and allowing dimensions to move from 0.010 to 0.012. On success it returns a JSON summary
 * listing the hashed files.
 */
using System.IO;
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Workflows;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Delivery;

/// <summary>Independent A-to-B drawing evidence: hashes, reopened views, dimensions, geometry, and immutable input reference.</summary>
public sealed class DrawingRevisionEvidence(bool migrate) : IWorkflowEvidence
{
    /// <summary>
    /// Tool returns Kind, so both names follow the mode.
    /// </summary>
    public string Kind => migrate ? "drawing_migration" : "drawing_update";
    public string Tool => Kind;
    /// <summary>
    /// Every check goes through Need, so any failure gives the same message with no detail of which
    /// test failed.
    /// </summary>
    private static void Need(bool value)
    {
        if (!value) throw new IOException("DRAWING_REVISION_EVIDENCE_INVALID");
    }

    /// <summary>
    /// Two arrays match when their lengths are equal and each pair is finite and differs by less
    /// than 1e-7; [0.1, 0.2] against [0.1, 0.20000005] passes, and two empty arrays pass.
    /// </summary>
    private static bool Vector(JsonElement a, JsonElement b) => a.GetArrayLength() == b.GetArrayLength() &&
        a.EnumerateArray().Zip(b.EnumerateArray()).All(p => double.IsFinite(p.First.GetDouble()) && double.IsFinite(p.Second.GetDouble()) &&
        Math.Abs(p.First.GetDouble() - p.Second.GetDouble()) < 1e-7);
    public JsonElement Validate(JsonElement request, JsonElement result, string directory, WorkspaceScope scope)
    {
        var source = request.GetProperty("source");
        var after = result.GetProperty("after");
        var previous = request.GetProperty("previous");
        // The expected status string depends on the mode.
        Need(result.GetProperty("ok").GetBoolean() && result.GetProperty("originalSessionPreserved").GetBoolean() &&
            after.GetProperty("reopened").GetBoolean() && result.GetProperty("sourceHash").GetString() == source.GetProperty("sha256").GetString() &&
            result.GetProperty("inputDrawingHash").GetString() == request.GetProperty("inputHash").GetString() &&
            result.GetProperty("status").GetString() == (migrate ? "migration_reference_validated" : "native_validated_pending_visual_review"));
        // Each name is joined to the directory, made relative to the scope root and resolved
        // again, so every path goes through scope.Resolve; index 0 is the drawing, 1 the model and
        // 2 the PDF, and later checks rely on this order.
        var artifacts = new[] { "XCAD-plate-test.SLDDRW", "XCAD-plate.SLDPRT", "XCAD-plate-test.pdf" }.Select(name =>
        {
            var path = scope.Resolve(Path.GetRelativePath(scope.Root, Path.Combine(directory, name)));
            var size = new FileInfo(path).Length;
            // Each file must be between 1 and 67,108,864 bytes (64 MiB).
            Need(size is > 0 and <= 67_108_864);
            return new { name, path, sha256 = PlatePlanStore.HashFile(path) };
        }).ToArray();
        Need(after.GetProperty("artifact").GetString() == artifacts[0].path && after.GetProperty("model").GetString() == artifacts[1].path);
        // In migration mode the model on disk must hash the same as the source, and the PDF must
        // match the request's pdfHash; in update mode only the reported PDF path is compared.
        if (migrate) Need(artifacts[1].sha256 == source.GetProperty("sha256").GetString() && artifacts[2].sha256 == request.GetProperty("pdfHash").GetString());
        else Need(after.GetProperty("pdf").GetString() == artifacts[2].path);
        Need(Vector(after.GetProperty("sheetProperties"), previous.GetProperty("sheetProperties")));
        Need(JsonElement.DeepEquals(after.GetProperty("sheetNotes"), previous.GetProperty("sheetNotes")));
        var views = after.GetProperty("views").EnumerateArray().ToArray();
        var prior = previous.GetProperty("views").EnumerateArray().ToArray();
        // Views are paired by index, so both lists must hold exactly four views in the same order.
        Need(views.Length == 4 && prior.Length == 4);
        for (var i = 0; i < views.Length; i++)
        {
            Need(views[i].GetProperty("name").GetString() == prior[i].GetProperty("name").GetString() &&
                views[i].GetProperty("configuration").GetString() == source.GetProperty("configuration").GetString() &&
                views[i].GetProperty("model").GetString() == artifacts[1].path);
            if (migrate) Need(Vector(views[i].GetProperty("outline"), prior[i].GetProperty("outline")));
            else
            {
                var outline = views[i].GetProperty("outline").EnumerateArray().Select(v => v.GetDouble()).ToArray();
                // In update mode a view may move, but its outline must have four finite values,
                // with the first two at least .025 and .055 and the last two at most .292 and
                // .185.
                Need(outline.Length == 4 && outline.All(double.IsFinite) && outline[0] >= .025 && outline[1] >= .055 && outline[2] <= .292 && outline[3] <= .185);
            }
        }
        var dimensions = after.GetProperty("dimensions").EnumerateArray().ToArray();
        var priorDimensions = previous.GetProperty("dimensions").EnumerateArray().ToArray();
        Need(dimensions.Length >= 3 && dimensions.Length == priorDimensions.Length);
        // Keys must be unique on both sides, because SingleOrDefault below throws when more than
        // one element matches.
        Need(priorDimensions.Select(Key).Distinct().Count() == priorDimensions.Length &&
            dimensions.Select(Key).Distinct().Count() == dimensions.Length);
        var changed = 0;
        foreach (var dimension in dimensions)
        {
            var original = priorDimensions.SingleOrDefault(d => Key(d) == Key(dimension));
            // A missing match leaves a default element whose ValueKind is Undefined, so the Object
            // test rejects a dimension that is new.
            Need(original.ValueKind == JsonValueKind.Object && !dimension.GetProperty("dangling").GetBoolean() &&
                !original.GetProperty("dangling").GetBoolean() &&
                dimension.GetProperty("visibility").GetInt32() == original.GetProperty("visibility").GetInt32());
            var current = original.GetProperty("value").GetDouble();
            var reported = dimension.GetProperty("value").GetDouble();
            Need(double.IsFinite(reported) && double.IsFinite(current));
            // A change is any difference over 1e-8, and it is allowed only in update mode from
            // exactly 0.010 to 0.012; prior 0.010 with reported 0.012 adds one to changed.
            if (Math.Abs(reported - current) > 1e-8)
            {
                Need(!migrate && Math.Abs(current - .010) < 1e-8 && Math.Abs(reported - .012) < 1e-8);
                changed++;
            }
            if (migrate) Need(Vector(dimension.GetProperty("position"), original.GetProperty("position")));
        }
        // An update must change at least one dimension.
        if (!migrate) Need(changed > 0);
        // The target thickness comes from the source in migration mode and is fixed at 12 mm in
        // update mode.
        var thickness = migrate ? source.GetProperty("thicknessMm").GetDouble() : 12d;
        var geometry = result.GetProperty("geometry");
        Need(geometry.GetProperty("stage").GetString() == (migrate ? "migration_model" : "updated_model_reopened") &&
            geometry.GetProperty("bodies").GetInt32() == 1 && geometry.GetProperty("cylinders").GetInt32() == 4 &&
            geometry.GetProperty("rebuildStatus").GetInt32() == 0 && geometry.GetProperty("persistentReferenceResolved").GetBoolean());
        foreach (var key in new[] { "widthMm", "heightMm", "thicknessMm" })
        {
            var target = key == "thicknessMm" ? thickness : source.GetProperty(key).GetDouble();
            Need(double.IsFinite(geometry.GetProperty(key).GetDouble()) &&
                Math.Abs(geometry.GetProperty(key).GetDouble() - target) < .01);
            // Each of width, height and thickness must also appear as a dimension with visibility
            // 1 whose value times 1000 lies within 0.01 of the target; 0.012 gives 12.0.
            Need(dimensions.Any(d => d.GetProperty("visibility").GetInt32() == 1 && Math.Abs(d.GetProperty("value").GetDouble() * 1000d - target) < .01));
        }
        // Area is width times height minus π·hole²; 100 × 50 with hole 5 gives 5000 − 78.54 =
        // 4921.46, and at 12 mm the volume is 59,057.5 mm³, which the geometry must match within
        // 0.1%.
        var area = source.GetProperty("widthMm").GetDouble() * source.GetProperty("heightMm").GetDouble() - Math.PI * Math.Pow(source.GetProperty("holeMm").GetDouble(), 2);
        var volume = area * thickness;
        Need(double.IsFinite(geometry.GetProperty("volumeMm3").GetDouble()) &&
            Math.Abs(geometry.GetProperty("volumeMm3").GetDouble() - volume) / volume < .001 &&
            Math.Abs(geometry.GetProperty("dimensionMm").GetDouble() - thickness) < .01);
        // Drawing fields are verified only when the request carries a non-null environment.
        if (request.TryGetProperty("environment", out var fields) && fields.ValueKind != JsonValueKind.Null)
            DrawingFields.Verify(after, fields);
        return JsonSerializer.SerializeToElement(new { status = "native_validated_pending_visual_review", files = artifacts, sourceHash = source.GetProperty("sha256").GetString(), templateChanged = false, updated = migrate, thicknessMm = thickness });
    }

    /// <summary>
    /// A dimension is identified by its view and its name joined with '|'.
    /// </summary>
    internal static string Key(JsonElement d) => $"{d.GetProperty("view").GetString()}|{d.GetProperty("name").GetString()}";
}
