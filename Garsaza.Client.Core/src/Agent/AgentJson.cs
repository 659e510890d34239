/*
 * Parses agent JSON strictly and computes SHA-256 hex digests of requests and results. Parse caps
 * text at 64 KiB and rejects duplicate keys, then deserializes with web defaults, exact-case names
 * and no unknown members. Hash joins versioned, newline-separated fields for AgentRequest and
 * AgentResult, and serialized JSON for any other type. Failures throw IOException with a code
 * string.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Core.Agent;

public static class AgentJson { public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = false };
/// <summary>
/// Needs exactly size lowercase hex characters, so uppercase fails; 64 is the length of a SHA-256
/// hex digest.
/// </summary>
public static void Hex(string? value, int size = 64) { if (value == null || value.Length != size || value.Any(c => !"0123456789abcdef".Contains(c))) throw new IOException("AGENT_ID_INVALID"); }
/// <summary>
/// \z anchors at the true end, so a trailing newline fails where $ would accept it.
/// </summary>
public static void Key(string? value) { if (value == null || !Regex.IsMatch(value, "^[a-zA-Z0-9_-]{1,128}\\z")) throw new IOException("AGENT_CALL_ID_INVALID"); }
/// <summary>
/// Depth starts at 0, so a value nested 25 levels down throws; names are compared per object only.
/// </summary>
public static void Unique(JsonElement value, int depth = 0) { if (depth > 24) throw new IOException("JSON_DEPTH_LIMIT"); if (value.ValueKind == JsonValueKind.Object) { HashSet<string> names = []; foreach (var property in value.EnumerateObject()) { if (!names.Add(property.Name)) throw new IOException("JSON_DUPLICATE_FIELD"); Unique(property.Value, depth + 1); } } else if (value.ValueKind == JsonValueKind.Array) { foreach (var item in value.EnumerateArray()) Unique(item, depth + 1); } }
/// <summary>
/// A literal JSON null deserializes to null and becomes JSON_INVALID.
/// </summary>
public static T Parse<T>(string? text) { if ((text ?? "").Length > 64 * 1024) throw new IOException("JSON_SIZE_LIMIT"); using var doc = JsonDocument.Parse(text!); Unique(doc.RootElement); return JsonSerializer.Deserialize<T>(doc.RootElement, Options) ?? throw new IOException("JSON_INVALID"); }
/// <summary>
/// Raw IEEE bit patterns keep the digest exact, for example 1.0 becomes 3ff0000000000000; missing
/// parameters hash as "null".
/// </summary>
static string Numbers(PlateParameters? p) => p is null ? "null" : string.Join(",", new[] { p.WidthMm, p.HeightMm, p.ThicknessMm, p.HoleMm, p.MarginMm }.Select(v => BitConverter.DoubleToUInt64Bits(v).ToString("x16", System.Globalization.CultureInfo.InvariantCulture)));
/// <summary>
/// CAD input enters the digest only through its own SHA-256, and absent CAD adds nothing.
/// </summary>
static string CadWire(CadTask? cad) => cad is null ? "" : "\ngarsaza-cad-task-v1\n" + cad.Operation + "\n" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cad.Input))).ToLowerInvariant();
public static string Hash<T>(T value) { string? wire = value switch { AgentRequest request => string.Join("\n", "garsaza-agent-request-v1", request.CallId, request.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture), request.InputHash, request.Tool, Numbers(request.Parameters), request.PrepareCallId, request.ModelRound.ToString(System.Globalization.CultureInfo.InvariantCulture)) + CadWire(request.Cad),
AgentResult result => string.Join("\n", "garsaza-agent-result-v1", result.Status, result.PlanId, result.PlanHash, Numbers(result.Parameters), result.ExecutionAuthorized ? "true" : "false", result.ErrorCode)
+ (result.Evidence == null ? "" : string.Join("\n", "", "garsaza-agent-evidence-v1", result.Evidence.DocumentId, result.Evidence.Revision, result.Evidence.ReceiptHash, result.Evidence.ArtifactHash, result.Evidence.GeometryValidatedLocally ? "true" : "false")) + CadWire(result.Cad),
_ => null };
// Both branches yield lowercase hex.
return Convert.ToHexString(SHA256.HashData(wire == null ? JsonSerializer.SerializeToUtf8Bytes(value, Options) : Encoding.UTF8.GetBytes(wire))).ToLowerInvariant(); }
}
