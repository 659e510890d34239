/*
 * Declares result records for native intent and recovery readback, plus an IOException subtype
 * that carries an error code.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garsaza.Client.Core.Tasks;

public sealed record EngineeringNativeIntentResult(
    EngineeringState State,
    EngineeringOperation Operation,
    bool ShouldExecute);

/// <summary>
/// ExecutionStoppedConfirmed defaults to false when a caller omits it.
/// </summary>
public sealed record EngineeringRecoveryReadback(
    string OperationId,
    bool DocumentsObserved,
    bool NativeDocumentPresent,
    bool SavedAndReopened,
    string DocumentRevision,
    Dictionary<string, double> Parameters,
    int SolidCount,
    string[] NativeFeatureTypes,
    string EvidencePath,
    string EvidenceSha256,
    bool ExecutionStoppedConfirmed = false);

/// <summary>
/// The code serves both as the exception message and as Code, so handlers can match on Code without
/// parsing Message.
/// </summary>
public sealed class EngineeringStateException(string code) : IOException(code)
{
    public string Code { get; } = code;
}
