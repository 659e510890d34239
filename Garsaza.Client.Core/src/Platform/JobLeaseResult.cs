/*
 * Immutable records for a device binding and for a device job that carries lease fields.
 */
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Core.Platform;

public sealed record DeviceBinding(string Id, string Name, string Token, DateTimeOffset ExpiresAt);

/// <summary>
/// PlateParameters comes from the imported Engineering namespace, and LeaseUntil is an absolute
/// DateTimeOffset rather than a duration.
/// </summary>
public sealed record DeviceJob(
    string Id,
    string ProjectId,
    string DeviceId,
    string Kind,
    PlateParameters Parameters,
    string Status,
    string InputHash,
    int EventSequence,
    string LeaseToken,
    DateTimeOffset LeaseUntil);
