/*
 * Checks a plate-assembly action and its numeric limits, then builds a JSON request and a list of
 * the files it depends on for the NativeWorkflow to prepare. "create" starts from a validated
 * plate receipt whose revision must match the stored head. Other actions rebuild the request from
 * an earlier workflow receipt, carrying over its files and offset mate references. Both branches
 * then stamp the operation and a template hash.
 */
using System.Text.Json; using System.Text.Json.Nodes; using Garsaza.Client.Core.Engineering.Workflows; using Garsaza.Client.Core.Workspace;
namespace Garsaza.Client.Core.Engineering.Assemblies;
public sealed class PlateAssembly(WorkspaceScope scope, string configuration, string host)
{
    public NativeWorkflow Workflow { get; } = new(scope, configuration, host, new PlateAssemblyEvidence());

    public WorkflowPlan Prepare(string action, string sourceReceipt, double gapMm = 10, double upperThicknessMm = 10)
    {
        if (action is not ("create" or "update" or "inspect" or "restore")) throw new IOException("ASSEMBLY_OPERATION_INVALID");
        // The gap may be 0 to 100 and the thickness must be above 0 up to 100, with NaN and
        // infinities rejected; for example gapMm 0 passes but upperThicknessMm 0 fails.
        if (!double.IsFinite(gapMm) || gapMm is < 0 or > 100 || !double.IsFinite(upperThicknessMm) || upperThicknessMm is <= 0 or > 100) throw new IOException("ASSEMBLY_PARAMETERS_INVALID");
        var store = new PlatePlanStore(scope);
        var files = new List<string> { scope.Resolve(sourceReceipt) };
        string? documentId = null;
        string? expected = null;
        JsonObject request;
        if (action == "create")
        {
            var source = store.Read<PlateReceipt>(scope.Resolve(sourceReceipt));
            PlateEvidence.Validate(source.Native, source.Parameters, scope);
            // A receipt whose revision differs from the document's current head is stale and is
            // refused.
            if (store.Head(source.DocumentId) != source.Revision) throw new IOException("REVISION_CONFLICT");
            files.Add(store.FileFor(source.DocumentId, ".head.json"));
            files.Add(source.Native.GetProperty("version").GetProperty("filePath").GetString()!);
            request = new()
            {
                ["source"] = JsonNode.Parse(source.Native.GetProperty("version").GetRawText()),
                ["gapMm"] = gapMm,
                ["upperThicknessMm"] = upperThicknessMm
            };
        }
        else
        {
            var previous = Workflow.ReadReceipt(sourceReceipt);
            documentId = previous.DocumentId;
            expected = store.Head(documentId) ?? throw new IOException("ASSEMBLY_NOT_REGISTERED");
            // Restore skips this check, so an older receipt can still be prepared against the
            // current head.
            if (action != "restore" && previous.Revision != expected) throw new IOException("REVISION_CONFLICT");
            request = JsonNode.Parse(previous.Request.GetRawText())!.AsObject();
            // Only update takes the new gap; inspect and restore reuse the earlier one, and
            // upperThicknessMm is left as the copied request holds it.
            request["gapMm"] = action == "update" ? gapMm : previous.Request.GetProperty("gapMm").GetDouble();
            request["files"] = JsonNode.Parse(previous.Report.GetProperty("files").GetRawText());
            foreach (var file in previous.Report.GetProperty("files").EnumerateArray()) files.Add(file.GetProperty("path").GetString()!);
            // The ordinal sort by name keeps the reference order the same between runs.
            request["offsetReferences"] = new JsonArray(previous.Native.GetProperty("mates").EnumerateArray()
                .Where(m => m.GetProperty("name").GetString()!.StartsWith("XCAD_Offset", StringComparison.Ordinal))
                .OrderBy(m => m.GetProperty("name").GetString(), StringComparer.Ordinal)
                .Select(m => JsonValue.Create(m.GetProperty("reference").GetString()))
                .ToArray());
        }
        using var template = JsonDocument.Parse(File.ReadAllBytes(configuration));
        request["operation"] = action;
        request["templateHash"] = PlatePlanStore.HashFile(template.RootElement.GetProperty("assemblyTemplate").GetString()!);
        // The final argument is false only for inspect.
        return Workflow.Prepare(request, files, documentId, expected, action != "inspect");
    }
}
