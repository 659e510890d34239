/*
 * Wires CadWorkspace settings into a drawing pipeline and runs a DXF plate through analysis,
 * guided review, build planning, web hand-off and outbox capture, then checks the ways each step
 * refuses. DrawingWorkspace builds the scope, analyzer, review store, part engine and hand-off
 * service in dependency order and writes the plate drawing. ReviewAsync walks one receipt through
 * the review's revision chain, each step passing the revision the previous step returned.
 * HandOffAsync reads the head revision and the preview's context hash, so the hand-off is tied to
 * exactly what the preview showed. OCR triage is checked on its own with in-memory candidate
 * lists.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.Drawings;
using Garsaza.Client.Core.Engineering.Ocr;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Tests;

/// <summary>
/// The drawing services of a CadWorkspace joined as their constructors ask: the reader and reviewer
/// stand-ins (stubs/garsaza_analysis) under python3, and the blank plate on the stand-in host.
/// </summary>
public sealed class DrawingWorkspace : IDisposable
{
    /// <summary>A 200 x 100 rectangle of four lines in mm with a dimension on each side; no thickness.</summary>
    static readonly string Dxf = "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n"
        + string.Concat(new[] { (0, 0, 200, 0), (200, 0, 200, 100), (200, 100, 0, 100), (0, 100, 0, 0) }.Select((l, i) => $"0\nLINE\n5\n1{i}\n8\nOUTLINE\n10\n{l.Item1}\n20\n{l.Item2}\n11\n{l.Item3}\n21\n{l.Item4}\n"))
        + "0\nDIMENSION\n5\n20\n8\nDIM\n42\n200\n0\nDIMENSION\n5\n21\n8\nDIM\n42\n100\n0\nENDSEC\n0\nEOF\n";
    /// <summary>
    /// Owns the temporary root and settings; Dispose disposes it, ending the workspace.
    /// </summary>
    public CadWorkspace Cad { get; } = new();
    public WorkspaceScope Scope { get; }
    public DrawingAnalyzer Analyzer { get; }
    public DrawingReviewStore Reviews { get; }
    public PartEngine Engine { get; }
    public DrawingHandoffService Handoffs { get; }
    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    public DrawingWorkspace()
    {
        // Looks for python3 in /usr/bin first, then in each PATH entry split on ':'; First throws
        // if none holds it.
        var python = Environment.GetEnvironmentVariable("PATH")!.Split(':').Prepend("/usr/bin").Select(d => Path.Combine(d, "python3")).First(File.Exists);
        // The analysis scripts are taken from the folder of the host path in the workspace
        // settings.
        var stubs = Path.GetDirectoryName(Cad.Settings.SolidWorksHost)!;
        Scope = new(Cad.Temp.Root);
        Analyzer = new(Scope, python, stubs);
        Reviews = new(Scope, Analyzer, new IsolatedAnalysisProcess(python, stubs));
        var definition = new BlankPlateDefinition();
        Engine = new(Scope, Cad.Settings.SolidWorksConfiguration, Cad.Settings.SolidWorksHost, definition, new NativeRunner(Cad.Settings.SolidWorksHost, definition.Tool));
        Handoffs = new(Scope, Reviews, Engine);
        // Written relative to the scope root, which is why analysis is asked for
        // drawings/plate.dxf.
        Cad.Temp.File("drawings/plate.dxf", Dxf);
    }

    /// <summary>The guided single-plate review: scope (unit from the drawing), mapping of the outline, the three dimensions.</summary>
    public async Task<DrawingReviewRecord> ReviewAsync(DrawingAnalysisReceipt receipt)
    {
        // The first review step has no prior revision, so null stands for it.
        var scope = await Reviews.ApplyAsync(receipt, null!, "scope", Json(new { scope = "single_plate" }));
        SinglePlateReview.CheckScope(scope);
        // Maps entity ids 10 to 13, the handles the DXF gives its four outline lines.
        var mapping = await Reviews.ApplyAsync(receipt, scope.Revision, "mapping", SinglePlateReview.Mapping(Analyzer.ReadAnalysis(receipt), ["10", "11", "12", "13"], "底板", "外轮廓"));
        SinglePlateReview.CheckScope(mapping);
        // Length and width cite the dimension handles 20 and 21; thickness has no source entity.
        return await Reviews.ApplyAsync(receipt, mapping.Revision, "parameters", SinglePlateReview.Parameters(
            [new("length", 200, "mm", "20", "长边标注"), new("width", 100, "mm", "21", "短边标注"), new("thickness", 5, "mm", "", "图纸未注，设计给定")]));
    }

    /// <summary>The web hand-off of the head review with the context hash its preview showed.</summary>
    public async Task<(DrawingHandoffRequest Request, HandoffSelection Selection, JsonElement View)> HandOffAsync(DrawingAnalysisReceipt receipt)
    {
        // Hands off the current head revision; the preview is asked for that same revision.
        var head = Reviews.Read(receipt)!.Revision;
        var preview = JsonSerializer.SerializeToElement(await Reviews.PreviewAsync(receipt, receipt.SourceHash, receipt.AnalysisHash, head, SinglePlateReview.PartId, "plate_geometry"));
        var request = new DrawingHandoffRequest(Guid.NewGuid().ToString("N"), receipt.Id, receipt.SourceHash, receipt.AnalysisHash, head, SinglePlateReview.PartId,
            preview.GetProperty("plan").GetProperty("contextHash").GetString()!);
        var view = JsonSerializer.SerializeToElement(await Handoffs.CreateAsync(receipt, request));
        // The selection names the plan id and hash the hand-off view returned, which later actions
        // check.
        return (request, new(receipt.Id, request.RequestId, view.GetProperty("planId").GetString()!, view.GetProperty("planHash").GetString()!), view);
    }

    public void Dispose() => Cad.Dispose();
}

public class DrawingTests
{
    /// <summary>
    /// Every confirmation flag set, for the preflight and execute calls.
    /// </summary>
    static readonly HandoffConfirmation All = new(true, true, true, true, true);

    [Fact]
    public async Task DxfIsAnalysedReviewedBuiltAndHandedOffToTheLocalHost()
    {
        using var d = new DrawingWorkspace();
        var receipt = await d.Analyzer.AnalyzeAsync("drawings/plate.dxf");
        // The receipt's source hash is the hash of the drawing file in the workspace.
        Assert.Equal(PlatePlanStore.HashFile(Path.Combine(d.Scope.Root, "drawings", "plate.dxf")), receipt.SourceHash);
        // The receipt can be reopened from its stored receipt.json under .garsaza/drawings.
        Assert.Equal(receipt, d.Analyzer.OpenReceipt(Path.Combine(".garsaza", "drawings", receipt.Id, "receipt.json")));
        Assert.Equal(receipt.Id, Assert.Single(new DrawingCatalog(d.Scope).Read()).Id);

        var reviewed = await d.ReviewAsync(receipt);
        Assert.Equal(reviewed.Revision, d.Reviews.Read(receipt)!.Revision);
        Assert.All(reviewed.Detail.GetProperty("questions").EnumerateArray(), q => Assert.Equal("answered", q.GetProperty("status").GetString()));
        var preview = JsonSerializer.SerializeToElement(await d.Reviews.PreviewAsync(receipt, receipt.SourceHash, receipt.AnalysisHash, reviewed.Revision, SinglePlateReview.PartId, "plate_geometry"));
        // Saving the reconstruction with the preview's context hash is what lets the build
        // prepare; without it the build is refused.
        var saved = await d.Reviews.ApplyAsync(receipt, reviewed.Revision, "reconstruction_save", DrawingWorkspace.Json(new
        {
            partId = SinglePlateReview.PartId, kind = "plate_geometry", contextHash = preview.GetProperty("plan").GetProperty("contextHash").GetString(),
        }));
        var plan = await new DrawingBuildService(d.Scope, d.Reviews, d.Engine).PrepareAsync(receipt, saved.Revision, SinglePlateReview.PartId);
        Assert.Equal((receipt, SinglePlateReview.PartId), (plan.Drawing!.Receipt, plan.Drawing.PartId));
        // Review parameters reach the build renamed: length 200 becomes widthMm, width 100
        // heightMm, thickness 5 thicknessMm.
        Assert.True(JsonElement.DeepEquals(DrawingWorkspace.Json(new { widthMm = 200.0, heightMm = 100.0, thicknessMm = 5.0 }), plan.Parameters));

        var (request, selection, view) = await d.HandOffAsync(receipt);
        Assert.Equal("awaiting_local_confirmation", view.GetProperty("status").GetString());
        Assert.Equal(request, Assert.Single(d.Handoffs.List(receipt.Id)));
        var actions = new DrawingHandoffActions(d.Handoffs, d.Engine);
        // Preflight runs before execution with the same selection and confirmations.
        actions.Preflight(selection, All);
        var result = await actions.ExecuteAsync(selection, All, true);
        var done = JsonSerializer.SerializeToElement(d.Handoffs.Read(receipt.Id, request.RequestId));
        Assert.Equal("completed", done.GetProperty("status").GetString());
        Assert.Equal(result.DocumentId, done.GetProperty("result").GetProperty("DocumentId").GetString());
        // The outbox captures the completed hand-off as a summary for the platform.
        var outbox = new Garsaza.Client.Core.Platform.HandoffOutbox(d.Scope);
        outbox.Capture(d.Handoffs);
        var sent = new List<Garsaza.Client.Core.Platform.HandoffSummary>();
        // One summary flushed; each summary is acknowledged with false.
        Assert.Equal(1, await outbox.FlushAsync((summary, _) => { sent.Add(summary); return Task.FromResult(new Garsaza.Client.Core.Platform.HandoffSummaryAck(summary, false)); }));
        Assert.Equal(("completed", selection.PlanId, result.Revision), (sent[0].Status, sent[0].PlanId, sent[0].Result!.Revision));
        Assert.Equal(done.GetProperty("result").GetProperty("resultHash").GetString(), sent[0].Result!.ReceiptHash);
        // A replay of the request reports the same plan.
        Assert.Equal(selection.PlanId, JsonSerializer.SerializeToElement(await d.Handoffs.CreateAsync(receipt, request)).GetProperty("planId").GetString());
    }

    [Fact]
    public void OcrReportsAreTriagedByTheirDimensionEvidence()
    {
        var full = OcrEvidenceAssessment.Evaluate(DrawingWorkspace.Json(new { candidates = new object[] {
            new { field = "length", value = 20.0, unit = "cm" }, new { field = "length", value = 200.0, unit = "mm" }, new { field = "width", value = 100.0, unit = "mm" },
            new { field = "thickness", value = 5.0, unit = "mm" }, new { field = "thickness", value = 6.0, unit = "mm" } } }));
        // Two length readings, 20 cm and 200 mm, agree and are not ambiguous; thickness 5 against
        // 6 mm is, yet dimensions can still be saved for review.
        Assert.Equal(("requires_human_review", true), (full.Status, full.CanSaveDimensions));
        Assert.Equal(["thickness"], full.AmbiguousFields);
        var partial = OcrEvidenceAssessment.Evaluate(DrawingWorkspace.Json(new { candidates = new object[] {
            new { field = "length", value = 200.0, unit = "mm" }, new { field = "width", value = 100.0, unit = "px" } } }));
        Assert.Equal(("insufficient_dimension_evidence", false), (partial.Status, partial.CanSaveDimensions));
        // A width in px is not counted as dimension evidence, so width and thickness are missing
        // and saving is refused.
        Assert.Equal(["width", "thickness"], partial.MissingFields);
    }

    [Fact]
    public async Task DrawingMistakesAreRefused()
    {
        using var d = new DrawingWorkspace();
        async Task<string> Refused(Func<Task> action) => (await Assert.ThrowsAnyAsync<IOException>(action)).Message;
        var receipt = await d.Analyzer.AnalyzeAsync("drawings/plate.dxf");
        var head = await d.ReviewAsync(receipt);
        // Applying against the previous revision instead of the head is a revision conflict.
        Assert.Equal("REVIEW_REVISION_CONFLICT", await Refused(() => d.Reviews.ApplyAsync(receipt, head.PreviousRevision, "detail", DrawingWorkspace.Json(new { }))));
        // A reviewer that fails without a JSON answer is a coded refusal, not a parse error.
        Assert.Equal("REVIEW_FAILED", await Refused(() => d.Reviews.ApplyAsync(receipt, head.Revision, "mapping", DrawingWorkspace.Json(new { }))));
        // Without a saved reconstruction the review is no build authority.
        Assert.Equal("DRAWING_GEOMETRY_NOT_READY", await Refused(() => new DrawingBuildService(d.Scope, d.Reviews, d.Engine).PrepareAsync(receipt, head.Revision, SinglePlateReview.PartId)));

        // A second analysis of the same file gives another receipt, with a fresh review that takes
        // a multi-part mapping.
        var other = await d.Analyzer.AnalyzeAsync("drawings/plate.dxf");
        var multi = await d.Reviews.ApplyAsync(other, null!, "mapping", DrawingWorkspace.Json(new { parts = new[] { new { id = "bracket", sourceEntityIds = new[] { "10" } } }, regions = Array.Empty<object>() }));
        Assert.Equal("EXISTING_MULTI_PART_REVIEW_USE_ORIGINAL_WORKFLOW", Assert.Throws<IOException>(() => SinglePlateReview.CheckScope(multi)).Message);

        var (request, selection, _) = await d.HandOffAsync(receipt);
        // The same hand-off request id with a different context hash is refused rather than
        // replayed.
        Assert.Equal("HANDOFF_IDEMPOTENCY_CONFLICT", await Refused(() => d.Handoffs.CreateAsync(receipt, request with { ContextHash = CadWorkspace.Hex() })));
        // Changing the stored copy of the source moves the hand-off's status and makes it
        // non-executable.
        File.AppendAllText(Path.Combine(d.Scope.Root, ".garsaza", "drawings", receipt.Id, "source.dxf"), "999\nedited\n");
        Assert.Equal("source_or_review_changed", JsonSerializer.SerializeToElement(d.Handoffs.Read(receipt.Id, request.RequestId)).GetProperty("status").GetString());
        Assert.Equal("HANDOFF_NOT_EXECUTABLE", Assert.Throws<IOException>(() => new DrawingHandoffActions(d.Handoffs, d.Engine).Preflight(selection, All)).Message);
    }
}
