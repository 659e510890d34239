/*
 * Immutable readback of an operation's results; its dictionaries and array remain mutable, and
 * record equality compares them by reference.
 */
using System.Collections.Concurrent;

namespace Garsaza.Client.Core.Tasks;

public sealed record EngineeringReadback(
    string OperationId,
    bool SavedAndReopened,
    string DocumentRevision,
    string DrawingModelRevision,
    Dictionary<string, double> Parameters,
    int HoleCount,
    int SolidCount,
    string[] NativeFeatureTypes,
    Dictionary<string, double>? DrawingParameters = null);
