/*
 * Immutable records for platform work: a workspace scope with its configuration file, the
 * identifiers and hashes that bind a plan to a job, a completion report made of hashes, and the
 * acknowledgement of an agent report.
 */
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Platform;

public sealed record CloudWorkspace(WorkspaceScope Scope, string Configuration);

public sealed record CloudPlanBinding(string JobId, string ProjectId, string DeviceId, string InputHash, string PlanId, string ApprovalHash);

public sealed record CompletionReport(string InputHash, string PlanId, string Revision, string EvidenceHash, string ReceiptHash);

/// <summary>Echoes the reported call; the platform never authorises execution through it.</summary>
public sealed record AgentReportAck(string Id, AgentResult Result, bool ExecutionAuthorized);
