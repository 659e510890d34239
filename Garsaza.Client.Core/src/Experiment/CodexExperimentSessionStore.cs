/*
 * Saves each chat session of the client as a JSON record and an event log side by side in root,
 * both named after the session id. Save writes the whole record to a dot-prefixed temp file and
 * moves it over the old one. AppendEvent adds one JSON line per event after stripping inline image
 * data from its payload, and ReadEvents reads those lines back in order.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garsaza.Client.Core.Experiment;

/// <summary>
/// One chat session per id under root: &lt;id&gt;.session.json (replaced atomically) and
/// &lt;id&gt;.events.jsonl (appended). Stored events keep no image bytes.
/// </summary>
public sealed class CodexExperimentSessionStore(string root)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Allows ids of 1 to 128 letters, digits, underscores or hyphens, so no id can point outside
    /// root; a null id fails like an invalid one.
    /// </summary>
    private string FileFor(string id, string suffix) =>
        Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,128}$") ? Path.Combine(root, id + suffix) : throw new IOException("SESSION_ID_INVALID");

    public CodexExperimentSession Read(string id) =>
        JsonSerializer.Deserialize<CodexExperimentSession>(File.ReadAllBytes(FileFor(id, ".session.json")), Json) ?? throw new IOException("SESSION_RECORD_INVALID");

    public void Save(CodexExperimentSession session)
    {
        var file = FileFor(session.Id, ".session.json");
        Directory.CreateDirectory(root);
        // The temp file sits in root so the move stays on one volume, and its leading dot and .tmp
        // suffix keep it from matching any session file name.
        var temp = Path.Combine(root, $".{session.Id}.{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(session, Json));
        File.Move(temp, file, true);
    }

    public void AppendEvent(string id, CodexExperimentEvent value)
    {
        var file = FileFor(id, ".events.jsonl");
        Directory.CreateDirectory(root);
        var payload = JsonSerializer.SerializeToNode(value.Payload);
        WithoutImageBytes(payload);
        var line = JsonSerializer.Serialize(value with { Payload = JsonSerializer.SerializeToElement(payload) }, Json) + "\n";
        // The file is opened in append mode for each event; FileShare.Read lets ReadEvents read
        // while a line is being written.
        using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(Encoding.UTF8.GetBytes(line));
    }

    public IReadOnlyList<CodexExperimentEvent> ReadEvents(string id)
    {
        var file = FileFor(id, ".events.jsonl");
        // A missing log reads as no events, and blank lines are skipped.
        return File.Exists(file)
            ? [.. File.ReadLines(file).Where(static l => l.Length > 0).Select(static l => JsonSerializer.Deserialize<CodexExperimentEvent>(l, Json)!)]
            : [];
    }

    // Screens and attached images reach events as base64 in "data", "image_url" or "inlineData";
    // the stored copy drops them and keeps every other value.
    private static void WithoutImageBytes(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // data is dropped only when its value is a scalar; an object or array under data is
            // kept and searched. The names are copied first because the object cannot change while
            // it is enumerated.
            foreach (var name in obj.Where(static p => p.Key is "image_url" or "inlineData" || p.Key == "data" && p.Value is JsonValue).Select(static p => p.Key).ToArray())
                obj.Remove(name);
            foreach (var child in obj) WithoutImageBytes(child.Value);
        }
        else if (node is JsonArray array)
            foreach (var child in array) WithoutImageBytes(child);
    }
}
