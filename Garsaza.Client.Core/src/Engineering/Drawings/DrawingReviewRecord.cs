using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>Review history entry for a drawing revision.</summary>
public sealed record DrawingReviewRecord(
    string Id,
    string Revision,
    string PreviousRevision,
    string Operation,
    string Actor,
    DateTimeOffset At,
    string SourceHash,
    string AnalysisHash,
    JsonElement Detail);
