using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.AutoCad;

/// <summary>
/// Plans and runs one read of a workspace DWG in AutoCAD. The plugin input is <c>request.json</c>
/// in the operation folder: <c>{operation:"read_dwg", sourceFile, sourceSha256, dxfFile}</c> with
/// absolute paths. The plugin opens the drawing read-only, saves it as ASCII DXF to dxfFile and
/// writes <c>result.json</c>: <c>{ok, status:"succeeded", sourceSha256, dxfFile, dxfSha256, entities}</c>,
/// entities counting the model-space entities by DXF name. The engine counts the DXF's own
/// model-space entities and keeps both counts as the comparison.
/// </summary>
public sealed class DwgReaderEngine(WorkspaceScope scope, AutoCadRuntime runtime)
{
    private readonly PlatePlanStore store = new(scope);

    public DwgReadPlan Prepare(string sourceFile)
    {
        var source = scope.Resolve(sourceFile);
        if (!source.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) throw new IOException("DWG_SOURCE_INVALID");
        using var _ = store.Lock();
        var id = Guid.NewGuid().ToString("N");
        var plan = new DwgReadPlan(id, Path.GetRelativePath(scope.Root, source), PlatePlanStore.HashFile(source), Folder(id), runtime.Fingerprint(), DateTimeOffset.UtcNow.AddMinutes(15));
        store.AssertNoUnresolvedExecution();
        store.WriteNew(store.FileFor(plan.Id, ".plan.json"), plan);
        return plan;
    }

    public async Task<DwgReadReceipt> ExecuteAsync(string planId, string planHash, CancellationToken cancellation = default)
    {
        DwgReadPlan plan;
        using (store.Lock())
        {
            plan = Check(planId, false);
            RectangleEngine.Start(store, planId, planHash, plan.ExpiresAt, new { id = planId, sourceHash = plan.SourceHash });
            store.WriteNew(scope.Resolve(Path.Combine(plan.Directory, "request.json")), new { operation = "read_dwg", sourceFile = scope.Resolve(plan.SourceFile), sourceSha256 = plan.SourceHash, dxfFile = scope.Resolve(Dxf(plan)) });
        }
        var native = await runtime.RunAsync(scope.Resolve(plan.Directory), true, plan.CapabilityHash, cancellation);
        using (store.Lock())
        {
            // The source is hashed again, so a drawing edited while AutoCAD read it is refused.
            Check(planId, true);
            var comparison = Result(plan, native);
            var receipt = new DwgReadReceipt(plan.Id, plan.SourceFile, plan.SourceHash, Dxf(plan), native.GetProperty("dxfSha256").GetString()!, native, comparison);
            store.WriteNew(store.FileFor(plan.Id, ".receipt.json"), receipt);
            return receipt;
        }
    }

    /// <summary>
    /// Called under the store lock. The source must be unchanged; a pending plan also needs
    /// AutoCAD unchanged, a completed one a receipt that matches the plan and its DXF.
    /// </summary>
    public void CheckAgentPlan(string planId, bool completed)
    {
        var plan = Check(planId, completed);
        if (!completed) return;
        var receipt = store.Read<DwgReadReceipt>(store.FileFor(planId, ".receipt.json"));
        if (receipt.PlanId != plan.Id || receipt.SourceFile != plan.SourceFile || receipt.SourceHash != plan.SourceHash || receipt.DxfFile != Dxf(plan)
            || receipt.DxfHash != receipt.Native.GetProperty("dxfSha256").GetString() || Result(plan, receipt.Native).GetRawText() != receipt.Comparison.GetRawText())
            throw new IOException("DWG_RECEIPT_MISMATCH");
    }

    private static string Folder(string id) => Path.Combine("data", "autocad", "operations", "op-" + id);
    private static string Dxf(DwgReadPlan plan) => Path.Combine(plan.Directory, "drawing.dxf");

    private DwgReadPlan Check(string planId, bool completed)
    {
        var plan = store.Read<DwgReadPlan>(store.FileFor(planId, ".plan.json"));
        if (plan.Id != planId || plan.Directory != Folder(planId)) throw new IOException("AGENT_PLAN_MISMATCH");
        if (PlatePlanStore.HashFile(scope.Resolve(plan.SourceFile)) != plan.SourceHash) throw new IOException("SOURCE_CHANGED");
        if (!completed && runtime.Fingerprint() != plan.CapabilityHash) throw new IOException("ADAPTER_DEPENDENCY_CHANGED");
        return plan;
    }

    /// <summary>
    /// Checks the plugin's result against the plan and the DXF on disk, and returns the comparison
    /// of the entity counts AutoCAD reported with those in the DXF.
    /// </summary>
    private JsonElement Result(DwgReadPlan plan, JsonElement native)
    {
        if (!native.GetProperty("ok").GetBoolean() || native.GetProperty("status").GetString() != "succeeded" || native.GetProperty("sourceSha256").GetString() != plan.SourceHash)
            throw new IOException("AUTOCAD_EVIDENCE_INVALID");
        var dxf = scope.Resolve(Dxf(plan));
        if (!scope.Resolve(Path.GetRelativePath(scope.Root, native.GetProperty("dxfFile").GetString()!)).Equals(dxf, StringComparison.OrdinalIgnoreCase)
            || PlatePlanStore.HashFile(dxf) != native.GetProperty("dxfSha256").GetString()) throw new IOException("AUTOCAD_ARTIFACT_INVALID");
        var reported = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var entity in native.GetProperty("entities").EnumerateObject()) reported[entity.Name] = entity.Value.GetInt32();
        var counted = Entities(dxf);
        if (!reported.SequenceEqual(counted)) throw new IOException("DWG_DXF_MISMATCH");
        return JsonSerializer.SerializeToElement(new { dwg = reported, dxf = counted }, PlatePlanStore.Json);
    }

    /// <summary>
    /// Counts the ENTITIES section of an ASCII DXF by type. Group code 67 with value 1 marks a
    /// paper-space entity, which is left out; vertices, attributes and sequence ends belong to
    /// the entity before them.
    /// </summary>
    private static SortedDictionary<string, int> Entities(string file)
    {
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal); var lines = File.ReadAllLines(file);
        string? section = null, current = null; var paper = false;
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            var (code, value) = (lines[i].Trim(), lines[i + 1].Trim());
            if (code == "0")
            {
                if (current is not null && !paper) counts[current] = counts.GetValueOrDefault(current) + 1;
                current = null; paper = false;
                if (value == "SECTION") section = "";
                else if (value == "ENDSEC") section = null;
                else if (section == "ENTITIES" && value is not ("VERTEX" or "ATTRIB" or "SEQEND")) current = value;
            }
            else if (code == "2" && section == "") section = value;
            else if (code == "67" && value == "1") paper = true;
        }
        return counts;
    }
}
