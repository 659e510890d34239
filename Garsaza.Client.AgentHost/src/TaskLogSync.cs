using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>What one tool call or turn of a task came to; never its command text, output, arguments or messages.</summary>
internal sealed record TaskLogEntry(string eventId, string owner, string taskId, string kind, string? tool, string state, int? exitCode, string? errorCode, DateTimeOffset at);

/// <summary>
/// The task log the host uploads to the account service. Entries wait under root, one file per
/// event ({eventId}.json, never rewritten), so a repeat of an event is queued once and the queue
/// outlives a restart. A flush sends the current owner's entries as {events:[…]} with the saved
/// credential and deletes those the service lists in acceptedEventIds. The switch is the file
/// "disabled" under root; while it is off nothing is recorded or sent. With start, a flush runs at
/// once and then every Interval until disposed.
/// </summary>
internal sealed class TaskLogSync : IAsyncDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    /// <summary>The names a tool item may be logged under; any other tool is "other".</summary>
    private static readonly Dictionary<string, string> Tools = new() { ["commandExecution"] = "command", ["fileChange"] = "file_change", ["webSearch"] = "web_search", ["garsaza_computer"] = "computer" };
    private static readonly string[] ToolItems = ["commandExecution", "fileChange", "webSearch", "mcpToolCall", "dynamicToolCall"];
    private readonly string root;
    private readonly Func<ExperimentUiSettings> settings;
    private readonly Func<string, object, CancellationToken, Task<JsonElement>> transport;
    private readonly Dictionary<string, TaskLogEntry> queue = [];
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;
    private bool enabled;

    internal TaskLogSync(string root, Func<ExperimentUiSettings> settings, Func<string, object, CancellationToken, Task<JsonElement>> transport, bool start)
    {
        this.root = Directory.CreateDirectory(root).FullName;
        this.settings = settings; this.transport = transport;
        enabled = !File.Exists(Path.Combine(this.root, "disabled"));
        foreach (var file in Directory.EnumerateFiles(this.root, "*.json"))
            if (JsonSerializer.Deserialize<TaskLogEntry>(File.ReadAllText(file)) is { } entry) queue[entry.eventId] = entry;
        loop = start ? Task.Run(RunAsync) : Task.CompletedTask;
    }

    /// <summary>32 lowercase hex naming the account; entries of one owner are never sent for another.</summary>
    internal static string Owner(ExperimentUiSettings settings) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(settings.Account)))[..32];

    /// <summary>The entry for a completed tool item or turn; null for everything else, chat included.</summary>
    internal static TaskLogEntry? Project(string owner, string taskId, CodexExperimentEvent value)
    {
        var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", owner, taskId, value.Method, value.ThreadId, value.TurnId, value.ItemId))))[..32];
        if (value.Method == "turn/completed" && value.Payload.TryGetProperty("turn", out var turn))
        {
            var status = Text(turn, "status");
            var state = status is "completed" or "interrupted" or "failed" ? status : "other";
            var error = turn.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? Text(e, "message") ?? "" : null;
            return new(id, owner, taskId, "turn", null, state, null,
                error?.Contains("QUOTA_INSUFFICIENT", StringComparison.Ordinal) == true ? "ACCOUNT_QUOTA" : state == "failed" ? "TURN_FAILED" : null, value.At);
        }
        if (value.Method != "item/completed" || !value.Payload.TryGetProperty("item", out var item) || !ToolItems.Contains(Text(item, "type"))) return null;
        var type = Text(item, "type")!;
        var exitCode = item.TryGetProperty("exitCode", out var code) && code.ValueKind == JsonValueKind.Number ? code.GetInt32() : (int?)null;
        var failed = Text(item, "status") is "failed" or "declined" || exitCode is not (null or 0)
            || item.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object && result.TryGetProperty("isError", out var isError) && isError.ValueKind == JsonValueKind.True
            || item.TryGetProperty("error", out var itemError) && itemError.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
        var tool = Tools.GetValueOrDefault(type == "mcpToolCall" ? Text(item, "server") ?? "" : type, "other");
        return new(id, owner, taskId, "tool", tool, failed ? "failed" : "completed", exitCode,
            !failed ? null : exitCode is not (null or 0) ? "COMMAND_FAILED" : "TOOL_FAILED", value.At);
    }

    internal void Record(string owner, string task, CodexExperimentEvent value)
    {
        if (Project(owner, task, value) is not { } entry) return;
        lock (queue)
        {
            if (!enabled || queue.ContainsKey(entry.eventId)) return;
            var path = Path.Combine(root, entry.eventId + ".json");
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(entry));
            File.Move(temp, path);
            queue[entry.eventId] = entry;
        }
    }

    internal object Status() { lock (queue) return new { enabled, pending = queue.Count }; }

    internal void SetEnabled(bool value)
    {
        lock (queue)
        {
            var marker = Path.Combine(root, "disabled");
            if (value) File.Delete(marker); else File.WriteAllText(marker, "");
            enabled = value;
        }
    }

    /// <summary>An unreachable service leaves the queue as it is for the next flush.</summary>
    internal async Task FlushAsync(CancellationToken cancellationToken)
    {
        var current = settings();
        var owner = Owner(current);
        TaskLogEntry[] events;
        lock (queue) events = enabled ? [.. queue.Values.Where(entry => entry.owner == owner).OrderBy(entry => entry.at)] : [];
        if (events.Length == 0) return;
        JsonElement reply;
        try { reply = await transport(current.ApiKey, new { events }, cancellationToken); }
        catch (HttpRequestException) { return; }
        lock (queue)
            foreach (var accepted in reply.GetProperty("acceptedEventIds").EnumerateArray())
                if (accepted.GetString() is { } id && queue.Remove(id)) File.Delete(Path.Combine(root, id + ".json"));
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            // A refused or garbled reply keeps the entries; the next tick tries again.
            try { await FlushAsync(stop.Token); }
            catch (Exception) when (!stop.IsCancellationRequested) { }
        }
        while (await timer.WaitForNextTickAsync(stop.Token));
    }

    private static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;

    public async ValueTask DisposeAsync()
    {
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        try { await loop; } catch (OperationCanceledException) { }
        stop.Dispose();
    }
}
