/*
 * Checks and rebuilds drawing workflow data. DrawingFields checks nine title-block text fields
 * against per-key length and character rules, then confirms each value appears in a result's sheet
 * notes. DrawingEvidence checks a drawing delivery result: status flags, hashes, sheet properties,
 * three output files inside the workspace, four view outlines, dimensions matching the source
 * sizes and any environment fields. It then returns a summary marked as still awaiting visual
 * review. DrawingRevision reads an earlier receipt, picks an evaluator by the receipt's kind, and
 * rebuilds a request from the files that receipt recorded. It checks the hashes of head
 * dependencies and prepares a new plan, copying the earlier PDF when migrating.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Engineering.Workflows;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Delivery;

public static class DrawingFields
{
    /// <summary>
    /// Each key is a required field and its number is the longest allowed value length.
    /// </summary>
    private static readonly Dictionary<string, int> Limits = new()
    {
        ["projectName"] = 20, ["projectNumber"] = 18, ["equipmentTag"] = 18, ["equipmentName"] = 16,
        ["drawingNumber"] = 18, ["medium"] = 16, ["material"] = 14, ["surfaceTreatment"] = 24, ["tolerance"] = 20,
    };

    public static void Validate(JsonElement fields)
    {
        // The count check plus the key check require exactly these nine names, with nothing extra.
        if (fields.ValueKind != JsonValueKind.Object || fields.EnumerateObject().Count() != Limits.Count ||
            fields.EnumerateObject().Any(p => !Limits.ContainsKey(p.Name)))
            throw new IOException("DRAWING_FIELDS_INVALID");
        foreach (var item in Limits)
        {
            // A JSON null yields null here and is rejected below. An empty string passes, and
            // Verify later turns it into placeholder text.
            var value = fields.GetProperty(item.Key).GetString();
            // Rejects control characters and any of < > $ " { }, so a value cannot carry markup or
            // template braces into a note.
            if (value is null || value.Length > item.Value || value.Any(c => char.IsControl(c) || "<>$\"{}".Contains(c)))
                throw new IOException("DRAWING_FIELDS_INVALID");
        }
    }

    public static void Verify(JsonElement result, JsonElement fields)
    {
        Validate(fields);
        // Every note is treated as a string; the checks below run over this array.
        var notes = result.GetProperty("sheetNotes").EnumerateArray().Select(n => n.GetString()!).ToArray();
        // Seven fields are expected behind a label, while equipmentName and drawingNumber are
        // matched bare.
        var prefixes = new Dictionary<string, string>
        {
            ["projectName"] = "项目：", ["projectNumber"] = "项目编号：", ["equipmentTag"] = "设备位号：",
            ["medium"] = "介质：", ["material"] = "材料：", ["surfaceTreatment"] = "防腐：", ["tolerance"] = "未注公差：",
        };
        foreach (var item in fields.EnumerateObject())
        {
            var raw = item.Value.GetString()!.Trim();
            // A blank or whitespace-only value is expected in the notes as placeholder text. For
            // example, "  " is trimmed to "", which becomes the placeholder.
            var value = raw.Length == 0 ? "待确认" : raw;
            var prefixed = prefixes.TryGetValue(item.Name, out var prefix);
            var expected = prefixed ? prefix + value : value;
            // A prefixed value must equal one whole line of some note after CRLF is normalised to
            // LF. An unprefixed value must equal an entire note, so "Pump" does not match a note
            // "Pump A".
            var ok = notes.Any(note => prefixed ? note.Replace("\r\n", "\n").Split('\n').Contains(expected) : note == expected);
            if (!ok) throw new IOException("DRAWING_FIELDS_NOT_VERIFIED");
        }
        // Any leftover "{{" in any note fails, even when every field was found.
        if (notes.Any(n => n.Contains("{{", StringComparison.Ordinal))) throw new IOException("DRAWING_FIELD_UNRESOLVED");
    }
}

public sealed class DrawingEvidence : IWorkflowEvidence
{
    public string Kind => "drawing_delivery";
    public string Tool => "drawing";

    private static void Need(bool condition)
    {
        if (!condition) throw new IOException("DRAWING_EVIDENCE_INVALID");
    }

    public JsonElement Validate(JsonElement request, JsonElement result, string directory, WorkspaceScope scope)
    {
        var source = request.GetProperty("source");
        // A missing member makes GetProperty throw KeyNotFoundException instead of the evidence
        // error.
        Need(result.GetProperty("ok").GetBoolean() && result.GetProperty("status").GetString() == "native_validated_pending_visual_review" &&
             result.GetProperty("originalSessionPreserved").GetBoolean() && result.GetProperty("reopened").GetBoolean());
        Need(result.GetProperty("sourceHash").GetString() == source.GetProperty("sha256").GetString() &&
             result.GetProperty("templateHash").GetString() == request.GetProperty("templateHash").GetString());
        var properties = result.GetProperty("sheetProperties").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        // Needs exactly eight numbers: indices 2, 3 and 4 equal to 1, and indices 5 and 6 within
        // 0.001 of 0.297 and 0.21.
        Need(properties.Length == 8 && properties[4] == 1 && Math.Abs(properties[5] - 0.297) < .001 && Math.Abs(properties[6] - .21) < .001 && properties[2] == 1 && properties[3] == 1);
        var artifacts = new Dictionary<string, string>
        {
            ["artifact"] = "XCAD-plate-test.SLDDRW",
            ["pdf"] = "XCAD-plate-test.pdf",
            ["model"] = "XCAD-plate.SLDPRT",
        }.Select(pair =>
        {
            // The path is made relative to the scope root and resolved again, and the result must
            // report that exact resolved path.
            var file = scope.Resolve(Path.GetRelativePath(scope.Root, Path.Combine(directory, pair.Value)));
            // The size must be between 1 byte and 64 MiB (67,108,864 = 64 × 1024 × 1024).
            Need(result.GetProperty(pair.Key).GetString() == file && new FileInfo(file).Length is > 0 and <= 67_108_864);
            var hash = PlatePlanStore.HashFile(file);
            // Only the model file is tied to the request's source hash.
            if (pair.Key == "model") Need(hash == source.GetProperty("sha256").GetString());
            return new { name = pair.Value, path = file, sha256 = hash };
        }).ToArray();
        var views = result.GetProperty("views").EnumerateArray().ToArray();
        Need(views.Length == 4);
        foreach (var view in views)
        {
            var outline = view.GetProperty("outline").EnumerateArray().Select(v => v.GetDouble()).ToArray();
            // Each view must use the result's model and the source configuration. Its four finite
            // outline values must keep the first two at or above 0.025 and 0.055, and the last two
            // at or below 0.292 and 0.185.
            Need(view.GetProperty("model").GetString() == result.GetProperty("model").GetString() &&
                 view.GetProperty("configuration").GetString() == source.GetProperty("configuration").GetString() && outline.Length == 4 &&
                 outline.All(double.IsFinite) && outline[0] >= 0.025 && outline[1] >= 0.055 && outline[2] <= 0.292 && outline[3] <= 0.185);
        }
        var dimensions = result.GetProperty("dimensions").EnumerateArray().ToArray();
        Need(dimensions.Length >= 3 && dimensions.All(d => !d.GetProperty("dangling").GetBoolean() && double.IsFinite(d.GetProperty("value").GetDouble())));
        // Dimension values are in metres and the source is in millimetres. A visible value of 0.06
        // gives 60, which matches heightMm 60 within 0.01.
        foreach (var key in new[] { "widthMm", "heightMm", "thicknessMm" })
            Need(dimensions.Any(d => d.GetProperty("visibility").GetInt32() == 1 && Math.Abs(d.GetProperty("value").GetDouble() * 1000 - source.GetProperty(key).GetDouble()) < .01));
        // With no environment, or a null one, the field checks are skipped.
        if (request.TryGetProperty("environment", out var fields) && fields.ValueKind != JsonValueKind.Null)
            DrawingFields.Verify(result, fields);
        // visualConfirmed stays false; this check covers only native data.
        return JsonSerializer.SerializeToElement(new
        {
            status = "native_validated_pending_visual_review",
            files = artifacts,
            sourceHash = source.GetProperty("sha256").GetString(),
            visualConfirmed = false,
        });
    }
}

public sealed class DrawingRevision(WorkspaceScope scope, string configuration, string host, bool migrate)
{
    /// <summary>
    /// The new plan is always evaluated as a revision, with the migrate flag passed through.
    /// </summary>
    public NativeWorkflow Workflow { get; } = new(scope, configuration, host, new DrawingRevisionEvidence(migrate));

    public WorkflowPlan Prepare(string receiptFile)
    {
        var store = new PlatePlanStore(scope);
        // Only the receipt's kind is read here, to pick the evaluator that the full read below
        // uses.
        IWorkflowEvidence evaluator = store.Read<WorkflowReceipt>(scope.Resolve(receiptFile)).Kind switch
        {
            "drawing_delivery" => new DrawingEvidence(),
            "drawing_update" => new DrawingRevisionEvidence(false),
            "drawing_migration" => new DrawingRevisionEvidence(true),
            _ => throw new IOException("DRAWING_SOURCE_REQUIRED"),
        };
        var receipt = new NativeWorkflow(scope, configuration, host, evaluator).ReadReceipt(receiptFile);
        // The raw text is parsed again to get a mutable copy of the source that can be edited.
        var source = JsonNode.Parse(receipt.Request.GetProperty("source").GetRawText())!.AsObject();
        var files = receipt.Report.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("name").GetString()!);
        var part = files["XCAD-plate.SLDPRT"];
        source["filePath"] = part.GetProperty("path").GetString();
        source["sha256"] = part.GetProperty("sha256").GetString();
        // An update receipt has its thickness set to 12 before the sample check below.
        if (receipt.Kind == "drawing_update") source["thicknessMm"] = 12;
        // Without migrate, only a delivery receipt with widthMm 100, heightMm 60, thicknessMm 10,
        // holeMm 8 and marginMm 10 passes. A width of 120, or any update receipt, throws.
        if (!migrate && (receipt.Kind != "drawing_delivery" ||
            new[] { "widthMm", "heightMm", "thicknessMm", "holeMm", "marginMm" }.Select(k => source[k]!.GetValue<double>()).Where((n, i) => n != new[] { 100d, 60d, 10d, 8d, 10d }[i]).Any()))
            throw new IOException("DRAWING_UPDATE_SAMPLE_ONLY");
        var inputs = files.Values.Select(f => f.GetProperty("path").GetString()!).ToList();
        inputs.Add(scope.Resolve(receiptFile));
        // Each head file recorded by the earlier plan must still hash as it did then. A changed
        // hash means that head has since moved on.
        foreach (var dependency in store.Read<WorkflowPlan>(store.FileFor(receipt.PlanId, ".plan.json")).Dependencies.Where(d => d.File.EndsWith(".head.json", StringComparison.Ordinal)))
        {
            var file = scope.Resolve(dependency.File);
            if (PlatePlanStore.HashFile(file) != dependency.Sha256) throw new IOException("REVISION_CONFLICT");
            inputs.Add(file);
        }
        var input = files["XCAD-plate-test.SLDDRW"];
        var pdf = files["XCAD-plate-test.pdf"];
        // A delivery receipt stores its native data directly, while revision receipts keep the new
        // state under "after".
        JsonElement previous = receipt.Kind == "drawing_delivery" ? receipt.Native : receipt.Native.GetProperty("after");
        var request = new JsonObject
        {
            ["source"] = source,
            ["inputDrawing"] = input.GetProperty("path").GetString(),
            ["inputHash"] = input.GetProperty("sha256").GetString(),
            ["previous"] = JsonNode.Parse(previous.GetRawText()),
            ["pdfHash"] = pdf.GetProperty("sha256").GetString(),
            ["environment"] = receipt.Request.TryGetProperty("environment", out var environment) ? JsonNode.Parse(environment.GetRawText()) : null,
        };
        var plan = Workflow.Prepare(request, inputs, null, null, true);
        if (migrate)
        {
            // With overwrite false, an existing PDF at the destination makes File.Copy throw. The
            // copy is then checked against the recorded hash.
            var destination = scope.Resolve(Path.Combine(plan.Directory, "XCAD-plate-test.pdf"));
            File.Copy(pdf.GetProperty("path").GetString()!, destination, overwrite: false);
            if (PlatePlanStore.HashFile(destination) != pdf.GetProperty("sha256").GetString()) throw new IOException("DRAWING_PDF_CHANGED");
        }
        return plan;
    }
}
