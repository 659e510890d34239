/*
 * Collects secret strings and masks them inside the string values of serialized JSON. Remember
 * adds values under a lock. Json snapshots them longest first and returns the input untouched when
 * no JSON-escaped secret occurs. Otherwise it parses the text, replaces each secret with a fixed
 * placeholder in every string value of nested objects and arrays, and reserializes the result.
 * Property names are not masked.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

internal sealed class SecretFilter {
    private readonly object gate = new();
    private readonly HashSet<string> values = new(StringComparer.Ordinal);

    internal void Remember(string value) {
        // Empty values are dropped; String.Replace throws on an empty search string.
        if (value.Length == 0) return;
        lock (gate) values.Add(value);
    }

    // Recursively filters structured JSON string values.
    internal string Json(string serialized) {
        string[] secrets;
        // Longest first, so a secret that contains a shorter one is replaced whole before the
        // fragment can split it.
        lock (gate) secrets = values.OrderByDescending(v => v.Length).ToArray();
        if (!secrets.Any(secret => serialized.Contains(JsonSerializer.Serialize(secret)[1..^1], StringComparison.Ordinal))) return serialized;
        JsonNode? node = JsonNode.Parse(serialized);
        Apply(node);
        // A parsed JSON null gives a null node, so the original text is returned.
        return node?.ToJsonString(JsonLineServer.Json) ?? serialized;
        string Mask(string value) {
            foreach (string secret in secrets) value = value.Replace(secret, "[密钥已遮蔽]", StringComparison.Ordinal);
            return value;
        }
        void Apply(JsonNode? current) {
            if (current is JsonObject obj) {
                // Enumerates a snapshot, since assigning obj[key] while enumerating the object
                // itself would modify it.
                foreach (var pair in obj.ToArray()) {
                    if (pair.Value is JsonValue v && v.TryGetValue<string>(out string? value)) obj[pair.Key] = Mask(value);
                    else Apply(pair.Value);
                }
            } else if (current is JsonArray array) {
                for (int i = 0; i < array.Count; i++) {
                    if (array[i] is JsonValue v && v.TryGetValue<string>(out string? value)) array[i] = Mask(value);
                    else Apply(array[i]);
                }
            }
        }
    }
}
