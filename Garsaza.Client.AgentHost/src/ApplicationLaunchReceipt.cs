/*
 * Declares an immutable record of request identifiers, owner process details, outcome flags and
 * the resulting process, with optional error fields.
 */
using System;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Callers may omit ErrorCode and Error, which then default to null; equality compares every member
/// by value.
/// </summary>
internal sealed record ApplicationLaunchReceipt(
    int Version,
    string RequestId,
    string ApplicationId,
    string SessionId,
    string Generation,
    int OwnerPid,
    long OwnerStartTicks,
    bool Ok,
    bool Started,
    bool Reused,
    int Pid,
    long ProcessStartTicks,
    string Status,
    DateTimeOffset RecordedAt,
    bool ValidatedWindow,
    string ExecutableSha256,
    string? ErrorCode = null,
    string? Error = null);
