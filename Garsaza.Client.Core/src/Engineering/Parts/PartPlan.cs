/*
 * Immutable positional record holding one plan's identifiers, revision, hashes, raw JSON
 * parameters and expiry time.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Drawings;

namespace Garsaza.Client.Core.Engineering.Parts;

/// <summary>
/// Drawing is the only optional parameter and is null when omitted, so check it before use.
/// </summary>
public sealed record PartPlan(
    string Id,
    string Kind,
    string Action,
    string DocumentId,
    string ExpectedRevision,
    string SourceReceipt,
    JsonElement Parameters,
    string RequestFile,
    string RequestHash,
    string ConfigHash,
    string NativeHostHash,
    DateTimeOffset ExpiresAt,
    DrawingPlanBinding? Drawing = null);
