using System.Text.Json;

namespace Garsaza.Client.Core.Engineering;

/// <summary>
/// A rectangular plate with one round hole; HoleMm is the hole's radius and MarginMm the distance
/// from its centre to the nearest edges.
/// </summary>
public sealed record PlateParameters(double WidthMm, double HeightMm, double ThicknessMm, double HoleMm, double MarginMm)
{
    public void Validate()
    {
        double[] all = [WidthMm, HeightMm, ThicknessMm, HoleMm, MarginMm];
        if (all.Any(v => !double.IsFinite(v) || v <= 0) || WidthMm > 1000 || HeightMm > 1000 || ThicknessMm > 100) throw new IOException("PLATE_DIMENSION_INVALID");
        if (HoleMm >= MarginMm || MarginMm + HoleMm >= Math.Min(WidthMm, HeightMm)) throw new IOException("PLATE_GEOMETRY_INVALID");
    }
}

public sealed record PlatePlan(
    string Id,
    string Action,
    string DocumentId,
    string? ExpectedRevision,
    string? SourceReceipt,
    PlateParameters Parameters,
    string RequestFile,
    string RequestHash,
    string ConfigHash,
    string NativeHostHash,
    DateTimeOffset ExpiresAt);

public sealed record PlateReceipt(string PlanId, string DocumentId, string Revision, string? PreviousRevision, PlateParameters Parameters, JsonElement Native);
