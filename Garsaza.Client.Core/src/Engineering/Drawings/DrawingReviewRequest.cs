using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>One call of the review module: the operation, the reviewed source, the analysis and the operation's input.</summary>
public sealed record DrawingReviewRequest(
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("source")] JsonElement Source,
    [property: JsonPropertyName("analysis")] JsonElement Analysis,
    [property: JsonPropertyName("input")] object Input);
