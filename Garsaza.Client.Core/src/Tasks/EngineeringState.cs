/*
 * Immutable records for an engineering session. There is a full state snapshot with revisions,
 * sources, parameters, questions, artifacts, the last operation or error, and a profile. There is
 * a command result pairing a new state with its operation. There is a readiness answer listing
 * what blocks an operation. There is a command that carries an expected revision and a JSON
 * payload.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Tasks;

public sealed record EngineeringState(
    int SchemaVersion,
    string SessionId,
    string ObjectId,
    string Revision,
    string ParameterRevision,
    string SourceRevision,
    string Status,
    EngineeringSource[] Sources,
    EngineeringParameter[] Parameters,
    EngineeringQuestion[] Questions,
    EngineeringArtifact[] Artifacts,
    EngineeringOperation? LastOperation,
    EngineeringError? Error,
    string Profile);

public sealed record EngineeringCommandResult(EngineeringState State, EngineeringOperation Operation);

public sealed record EngineeringReadiness(string Operation, bool Ready, string[] MissingParameters, string[] UnconfirmedParameters, string[] OpenQuestionIds, string[] ConflictingSourceIds);

public sealed record EngineeringCommand(string SessionId, string ObjectId, string OperationId, string ExpectedRevision, string Action, JsonElement Payload);
