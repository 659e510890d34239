/*
 * Immutable records describe an agent request, the durable call record that wraps it with status,
 * result and optional lease and provider identifiers, and the plan-package result with its
 * evidence. Optional CAD tasks and evidence are left out of JSON when null, and a result's
 * ExecutionAuthorized flag stays false unless it is set explicitly.
 */
using System.Text.Json.Serialization;
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Core.Agent;

/// <summary>Agent request from web tool-call or typed caller. No execution permission.</summary>
public sealed record AgentRequest(string CallId, int Revision, string InputHash, string Tool, PlateParameters Parameters, string PrepareCallId, int ModelRound, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadTask? Cad = null);

/// <summary>Durable Agent record projection.</summary>
public sealed record AgentCall(string Id, string RunId, string ProjectId, string DeviceId, AgentRequest Request, string RequestHash, string Status, AgentResult? Result, string? LeaseToken = null, DateTimeOffset? LeaseUntil = null, string? ModelTurnId = null, string? ProviderCallId = null);

/// <summary>Plan-package candidate. Not execution authorized.</summary>
public sealed record AgentResult(string Status, string PlanId, string PlanHash, PlateParameters Parameters, bool ExecutionAuthorized = false, string ErrorCode = "", [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AgentEvidence? Evidence = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadTask? Cad = null);

/// <summary>
/// Attached to AgentResult.Evidence, so it is left out of serialized results when absent.
/// </summary>
public sealed record AgentEvidence(string DocumentId, string Revision, string ReceiptHash, string ArtifactHash, bool GeometryValidatedLocally);
