/*
 * Declares two immutable positional records for workflows: one holds a plan's parameters and
 * expiry, and one holds a result with revisions and raw JSON payloads.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.Workflows;

/// <summary>
/// Record equality compares Dependencies by array reference, not by its elements, so two plans with
/// equal contents can compare unequal.
/// </summary>
public sealed record WorkflowPlan(
    string Id,
    string Kind,
    string Tool,
    string DocumentId,
    string ExpectedRevision,
    bool PublishVersion,
    string Directory,
    string RequestHash,
    FileDependency[] Dependencies,
    string ConfigurationHash,
    string HostHash,
    DateTimeOffset ExpiresAt);

public sealed record WorkflowReceipt(
    string PlanId,
    string Kind,
    string DocumentId,
    string PreviousRevision,
    string Revision,
    string Directory,
    JsonElement Request,
    JsonElement Native,
    JsonElement Report);
