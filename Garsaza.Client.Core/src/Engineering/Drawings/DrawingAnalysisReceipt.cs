namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>
/// Immutable metadata linking a source drawing to an analysis artifact.
/// </summary>
public sealed record DrawingAnalysisReceipt(
    string Id,
    string SourceFile,
    string SourceHash,
    string AnalysisFile,
    string AnalysisHash,
    DateTimeOffset CreatedAt);
