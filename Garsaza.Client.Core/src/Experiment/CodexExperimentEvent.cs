/*
 * Immutable record bundling a method name, thread, turn, item and request identifiers, text, a raw
 * JSON payload and a timestamp.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Experiment;

public sealed record CodexExperimentEvent(
    string Method,
    string ThreadId,
    string TurnId,
    string ItemId,
    string Text,
    string RequestId,
    JsonElement Payload,
    DateTimeOffset At);
