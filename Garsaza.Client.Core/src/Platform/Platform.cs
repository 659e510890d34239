/*
 * Immutable records that carry a device's blocking jobs, a saved device's endpoint, workspace root
 * and binding, and handoff summary events with their results; they hold values only and send no
 * requests.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Garsaza.Client.Core.Platform;

public sealed record DeviceStatusJob(string Id, string DeviceId, string Status, string ProjectId, string InputHash);
public sealed record DeviceStatus(string DeviceId, DeviceStatusJob[] BlockingJobs);

public sealed record SavedDevice(string Endpoint, string WorkspaceRoot, DeviceBinding Binding);

public sealed record HandoffSummaryResult(string DocumentId, string Revision, string ReceiptHash, string EvidenceHash);

public sealed record HandoffSummary(string ProjectId, string DeviceId, string DrawingId, string RequestId, string PlanId, string PlanHash, int Sequence, string Status, HandoffSummaryResult Result);

/// <summary>
/// Pairs a handoff summary with a flag saying whether execution is authorized.
/// </summary>
public sealed record HandoffSummaryAck(HandoffSummary Event, bool ExecutionAuthorized);
