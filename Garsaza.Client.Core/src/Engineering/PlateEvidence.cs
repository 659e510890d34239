using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering;

/// <summary>
/// Checks the native host's answer for a holed plate against its parameters: the saved part under
/// data/workspace/operations hashes as reported, and the dimensions, volume and extents read back
/// from it are the requested ones.
/// </summary>
public static class PlateEvidence
{
    public static void Validate(JsonElement native, PlateParameters p, WorkspaceScope scope) =>
        new PlateDefinition().ValidateEvidence(native, JsonSerializer.SerializeToElement(p, PlatePlanStore.Json), scope);
}

/// <summary>
/// The plate agent's holed plate as a part definition, so that PartEngine plans and runs it. Its
/// parameters are those of PlateParameters, and its plans and receipts read as PlatePlan and
/// PlateReceipt.
/// </summary>
public sealed class PlateDefinition : PartDefinition
{
    public override string Kind => "plate"; public override string Tool => "plate"; public override string Folder => "workspace";
    public override string CreateAction => "create_plate"; public override string ChangeAction => "change_thickness";
    private static PlateParameters Read(JsonElement p) { Exact(p, "widthMm", "heightMm", "thicknessMm", "holeMm", "marginMm"); return p.Deserialize<PlateParameters>(PlatePlanStore.Json)!; }
    public override void Validate(JsonElement p) => Read(p).Validate();
    public override JsonElement Change(JsonElement s, double v) => JsonSerializer.SerializeToElement(Read(s) with { ThicknessMm = v }, PlatePlanStore.Json);
    public override void AddChangeTarget(JsonObject request, JsonElement p) => request["targetThicknessMm"] = p.GetProperty("thicknessMm").GetDouble();
    public override void ValidateEvidence(JsonElement native, JsonElement parameters, WorkspaceScope scope)
    {
        var p = Read(parameters); p.Validate();
        var (v, e) = Common(native, scope, "bossReference");
        foreach (var (key, value) in new[] { ("widthMm", p.WidthMm), ("heightMm", p.HeightMm), ("thicknessMm", p.ThicknessMm), ("holeMm", p.HoleMm), ("marginMm", p.MarginMm) })
        { Close(v, key, value); Close(e, key, value); }
        // The same volume rule as the assembly, STEP and drawing evidence: the plate less π·holeMm².
        var volume = (p.WidthMm * p.HeightMm - Math.PI * p.HoleMm * p.HoleMm) * p.ThicknessMm;
        Close(e, "volumeMm3", volume, volume * .001);
        // The hole is an inner loop of the one extruded sketch, so no cut or hole feature appears.
        Extrema(e, [-p.WidthMm / 2, -p.HeightMm / 2, 0, p.WidthMm / 2, p.HeightMm / 2, p.ThicknessMm]); Features(e, "Extrusion", ["Cut", "Imported", "Hole"]);
    }
}
