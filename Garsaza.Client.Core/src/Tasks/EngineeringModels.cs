/*
 * Immutable records describing engineering sources, parameters whose value may be absent, and
 * answers that always carry a value, a confirmer and a timestamp.
 */
namespace Garsaza.Client.Core.Tasks;

public sealed record EngineeringSource(
    string SourceId,
    string Kind,
    string Sha256,
    string SourceRevision,
    string Locator,
    string Status,
    string? DerivedFromSourceId = null,
    string? Path = null);

/// <summary>
/// Record equality compares the SourceIds array by reference, so equal contents in separate arrays
/// are unequal.
/// </summary>
public sealed record EngineeringParameter(
    string Key,
    double? Value,
    string Unit,
    string[] SourceIds,
    string Status,
    string ParameterRevision,
    string? Label = null);

public sealed record EngineeringAnswer(
    string AnswerId,
    string QuestionId,
    double Value,
    string Unit,
    string[] SourceIds,
    string ConfirmedBy,
    DateTimeOffset AtUtc,
    string Revision);
