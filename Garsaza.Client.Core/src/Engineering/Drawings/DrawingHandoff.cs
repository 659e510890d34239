/*
 * Immutable records linking a drawing, request and hashed plan, plus a five-flag confirmation.
 */
namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed record HandoffSelection(
    string DrawingId,
    string RequestId,
    string PlanId,
    string PlanHash);

public sealed record HandoffConfirmation(
    bool SourceAndRevision,
    bool Length,
    bool Width,
    bool Thickness,
    bool GeometryOnly)
{
    /// <summary>
    /// True only when all five flags are set.
    /// </summary>
    public bool Complete => SourceAndRevision && Length && Width && Thickness && GeometryOnly;
}
