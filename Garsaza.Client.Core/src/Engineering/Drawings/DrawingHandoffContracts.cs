/*
 * Immutable records carrying a drawing handoff request, its resulting plan, and an analysis
 * receipt bound to a review revision.
 */
namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>
/// Being records, instances with equal field values compare as equal.
/// </summary>
public sealed record DrawingHandoffRequest(
    string RequestId, string Id, string SourceHash, string AnalysisHash,
    string ExpectedRevision, string PartId, string ContextHash);
public sealed record DrawingHandoffPlan(string PlanId, string PlanHash, string ReviewRevision);
public sealed record DrawingPlanBinding(
    DrawingAnalysisReceipt Receipt, string ReviewRevision, string ReviewHash, string PartId);
