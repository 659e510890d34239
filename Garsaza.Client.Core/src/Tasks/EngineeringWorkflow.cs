/*
 * Declares immutable records for an engineering workflow: questions that may carry an answer,
 * produced artifacts, and operations that may carry an error. Artifacts and operations each hold
 * parameter, source and document revision strings.
 */
using System;

namespace Garsaza.Client.Core.Tasks;

/// <summary>
/// Answer defaults to null, so a question can be created before it is answered; record equality
/// compares the array members by reference, not contents.
/// </summary>
public sealed record EngineeringQuestion(
    string QuestionId,
    string[] ParameterKeys,
    string Text,
    string[] Options,
    string[] SourceIds,
    string[] RequiredFor,
    string Status,
    EngineeringAnswer? Answer = null);

public sealed record EngineeringArtifact(
    string ArtifactId,
    string ObjectId,
    string Kind,
    string Path,
    string Sha256,
    string ParameterRevision,
    string SourceRevision,
    string DocumentRevision,
    string Status,
    string[] DependsOn);

public sealed record EngineeringError(
    string Code,
    string Message,
    string OperationId,
    bool Retryable,
    bool RequiresReadback);

/// <summary>
/// Error and Reason default to null when omitted.
/// </summary>
public sealed record EngineeringOperation(
    string OperationId,
    string Action,
    string Status,
    string ParameterRevision,
    string SourceRevision,
    string DocumentRevision,
    DateTimeOffset AtUtc,
    EngineeringError? Error = null,
    string? Reason = null);
