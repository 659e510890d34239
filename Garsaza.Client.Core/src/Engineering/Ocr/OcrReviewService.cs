using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.Ocr;

/// <summary>One dimension reading of an OCR report, in millimetres.</summary>
public sealed record OcrDimensionCandidate(string Field, double ValueMm);

/// <summary>
/// Reads the dimension candidates of a VLM+OCR report <c>{candidates: [{field, value, unit}]}</c>;
/// a reading without a string field, a finite positive value or a known unit (mm, cm, m, in) is no
/// evidence and is left out.
/// </summary>
public static class OcrReviewService
{
    private static readonly Dictionary<string, double> Units = new() { ["mm"] = 1, ["cm"] = 10, ["m"] = 1000, ["in"] = 25.4 };
    public static OcrDimensionCandidate[] Candidates(JsonElement report) =>
        [.. report.GetProperty("candidates").EnumerateArray()
            .Where(c => c.TryGetProperty("field", out var f) && f.ValueKind == JsonValueKind.String && c.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number
                && double.IsFinite(v.GetDouble()) && v.GetDouble() > 0 && c.TryGetProperty("unit", out var u) && u.ValueKind == JsonValueKind.String && Units.ContainsKey(u.GetString()!))
            .Select(c => new OcrDimensionCandidate(c.GetProperty("field").GetString()!, c.GetProperty("value").GetDouble() * Units[c.GetProperty("unit").GetString()!]))];
}
