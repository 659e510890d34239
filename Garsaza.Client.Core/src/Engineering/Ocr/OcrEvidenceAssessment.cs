/*
 * Derives a review verdict from an OCR report: expected dimensions with no candidate count as
 * missing, and those with several distinct millimetre values count as ambiguous.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.Ocr;

/// <summary>Режим контролируемого VLM+OCR отчёта. Класс только нормализует evidence и не трогает чертёж.</summary>
public sealed record OcrEvidenceAssessment(string Status, string[] MissingFields, string[] AmbiguousFields, bool CanSaveDimensions)
{
    private static readonly string[] Fields = ["length","width","thickness"];
    public static OcrEvidenceAssessment Evaluate(JsonElement report)
    {
        var candidates = OcrReviewService.Candidates(report);
        var missing = Fields.Where(field => !candidates.Any(c=>c.Field==field)).ToArray();
        // For example, length candidates of 120 and 125 make length ambiguous.
        var ambiguous = Fields.Where(field => candidates.Where(c=>c.Field==field).Select(c=>c.ValueMm).Distinct().Count()>1).ToArray();
        // Ambiguity never blocks saving, but any missing field sets the insufficient status and
        // forbids saving.
        return new(missing.Length != 0 ? "insufficient_dimension_evidence" : "requires_human_review", missing, ambiguous, missing.Length == 0);
    }
}
