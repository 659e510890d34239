/*
 * Prepares a STEP export of a plate revision and checks the CAD tool's output.
 * StepDelivery.Prepare reads a plate receipt, validates its native evidence again and refuses it
 * unless it is the document's head revision. It then passes the version JSON and the receipt,
 * model and head file paths to a NativeWorkflow built with StepEvidence. StepEvidence.Validate
 * then compares the reported result with the source measurements and the exported file's hash,
 * throws an IOException code on any mismatch, and returns a summary naming the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Engineering.Workflows;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Delivery;

/// <summary>Exports one validated plate revision to a STEP file.</summary>
public sealed class StepDelivery
{
    private readonly WorkspaceScope scope;

    public StepDelivery(WorkspaceScope scope, string configuration, string host)
    {
        this.scope = scope;
        Workflow = new(scope, configuration, host, new StepEvidence());
    }

    public NativeWorkflow Workflow { get; }

    public WorkflowPlan Prepare(string sourceReceipt)
    {
        var store = new PlatePlanStore(scope);
        var receipt = store.Read<PlateReceipt>(scope.Resolve(sourceReceipt));
        PlateEvidence.Validate(receipt.Native, receipt.Parameters, scope);
        // A receipt for an older revision is rejected, so the export always follows the current
        // head.
        if (store.Head(receipt.DocumentId) != receipt.Revision) throw new IOException("REVISION_CONFLICT");
        var version = receipt.Native.GetProperty("version");
        // The version element is parsed again from its raw text to build the mutable source node
        // for the request.
        return Workflow.Prepare(new JsonObject { ["source"] = JsonNode.Parse(version.GetRawText()) },
            [scope.Resolve(sourceReceipt), version.GetProperty("filePath").GetString()!, store.FileFor(receipt.DocumentId, ".head.json")]);
    }
}

/// <summary>Independent STEP geometry verification from CAD facts and file integrity.</summary>
public sealed class StepEvidence : IWorkflowEvidence
{
    public string Kind => "step_delivery";
    public string Tool => "step";
    public JsonElement Validate(JsonElement request, JsonElement result, string directory, WorkspaceScope scope)
    {
        var source = request.GetProperty("source");
        if (!result.GetProperty("ok").GetBoolean() || result.GetProperty("status").GetString() != "validated" ||
            !result.GetProperty("originalSessionPreserved").GetBoolean() ||
            result.GetProperty("sourceHash").GetString() != source.GetProperty("sha256").GetString() || result.GetProperty("bodies").GetInt32() != 1)
            throw new IOException("STEP_EXPORT_FAILED");
        // The expected file is named after the directory's last segment plus .step, and it is
        // resolved through the scope like the other paths.
        var artifact = scope.Resolve(Path.GetRelativePath(scope.Root, Path.Combine(directory, Path.GetFileName(directory) + ".step")));
        // The reported path must equal the resolved path exactly, and the file must be non-empty
        // and hash to the reported sha256.
        if (result.GetProperty("artifact").GetString() != artifact || new FileInfo(artifact).Length <= 0 ||
            PlatePlanStore.HashFile(artifact) != result.GetProperty("sha256").GetString()) throw new IOException("EXPORT_HASH_MISMATCH");
        foreach (var key in new[] { "saveErrors", "saveWarnings", "importErrors" })
            if (result.GetProperty(key).GetInt32() != 0) throw new IOException("STEP_NATIVE_ERRORS");
        // Each measurement must lie within 0.01 mm of the source.
        foreach (var key in new[] { "widthMm", "heightMm", "thicknessMm" })
            Close(result.GetProperty(key).GetDouble(), source.GetProperty(key).GetDouble(), 0.01);
        var width = source.GetProperty("widthMm").GetDouble(); var height = source.GetProperty("heightMm").GetDouble();
        var thickness = source.GetProperty("thicknessMm").GetDouble(); var hole = source.GetProperty("holeMm").GetDouble();
        // Plate volume minus one circular hole of radius holeMm; the allowed deviation is 0.1% of
        // the expected value.
        var expected = (width * height - Math.PI * hole * hole) * thickness;
        Close(result.GetProperty("volumeMm3").GetDouble(), expected, expected * 0.001);
        return JsonSerializer.SerializeToElement(new
        {
            status = "validated",
            files = new[] { new { name = Path.GetFileName(artifact), path = artifact, sha256 = PlatePlanStore.HashFile(artifact) } },
            sourceHash = source.GetProperty("sha256").GetString()
        });
    }

    /// <summary>
    /// The tolerance is absolute, and a NaN or infinite actual value always fails.
    /// </summary>
    private static void Close(double actual, double expected, double tolerance)
    {
        if (!double.IsFinite(actual) || Math.Abs(actual - expected) > tolerance) throw new IOException("STEP_GEOMETRY_MISMATCH");
    }
}
