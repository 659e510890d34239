/*
 * Immutable records describe a DWG read plan with an expiry, and the receipt that pairs its source
 * file with a DXF file, hashes and JSON.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.AutoCad;

public sealed record DwgReadPlan(
    string Id,
    string SourceFile,
    string SourceHash,
    string Directory,
    string CapabilityHash,
    DateTimeOffset ExpiresAt);

/// <summary>
/// PlanId refers back to a DwgReadPlan's Id.
/// </summary>
public sealed record DwgReadReceipt(
    string PlanId,
    string SourceFile,
    string SourceHash,
    string DxfFile,
    string DxfHash,
    JsonElement Native,
    JsonElement Comparison);
