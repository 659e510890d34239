using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// How the host was started: its data folder, the codex program, the engine's tool file and
/// whether computer use is offered (the last two are handed to CodexExperimentUiHost).
/// </summary>
internal sealed record AgentHostOptions(string Root, string Executable, string Tools, bool ComputerUse);

/// <summary>
/// The UI's methods over one host. Replies go out through JsonLineServer, which masks every value
/// Secrets holds, so the saved key is remembered before the first reply.
/// </summary>
internal sealed class AgentBridge : IAsyncDisposable
{
    private readonly CodexExperimentUiHost host;
    private readonly TaskLogSync taskLog;
    private int disposed;

    /// <summary>
    /// The task log lives under root/task-log; startTaskLog starts its periodic upload, through
    /// taskLogTransport or else the host's account service.
    /// </summary>
    internal AgentBridge(AgentHostOptions options, CodexExperimentUiHost host, bool startTaskLog = true,
        Func<string, object, CancellationToken, Task<JsonElement>>? taskLogTransport = null)
    {
        this.host = host;
        host.TaskLog = taskLog = new(Path.Combine(options.Root, "task-log"), () => host.Settings, taskLogTransport ?? host.UploadTaskLogAsync, startTaskLog);
        Secrets.Remember(host.Settings.ApiKey);
        host.Updated += Forward;
    }

    internal event Action<ExperimentUiEvent>? Updated;
    internal SecretFilter Secrets { get; } = new();

    internal async Task<object?> DispatchAsync(string method, JsonElement parameters, CancellationToken cancellationToken = default) =>
        method switch
        {
            "bootstrap" => new Bootstrap(host.Current, host.ListSessions(), host.Running, host.Settings),
            "settings/save" => Save(parameters),
            "sessions/create" => host.CreateSession(),
            "sessions/list" => host.ListSessions(parameters.TryGetProperty("includeArchived", out var archived)
                ? archived.ValueKind is JsonValueKind.True or JsonValueKind.False ? archived.GetBoolean() : throw new IOException("ARCHIVED_FILTER_INVALID")
                : false),
            "sessions/load" => host.LoadSession(Text(parameters, "id")),
            "sessions/archive" => host.ArchiveSession(Text(parameters, "id")),
            "sessions/restore" => host.RestoreSession(Text(parameters, "id")),
            "attachments/import" => host.ImportAttachment(Text(parameters, "sessionId"), Text(parameters, "sourcePath")),
            "attachments/importClipboardImage" => host.ImportClipboardImage(Text(parameters, "sessionId"), Text(parameters, "pngBase64")),
            "attachments/unqueue" => host.UnqueueAttachment(Text(parameters, "sessionId"), Text(parameters, "fullPath")),
            "attachments/open" => new { path = host.OpenAttachment(Text(parameters, "sessionId"), Text(parameters, "path")) },
            "attachments/preview" => await host.PreviewAttachmentAsync(Text(parameters, "sessionId"), Text(parameters, "path"), cancellationToken),
            "artifacts/list" => host.ListArtifacts(Text(parameters, "sessionId")),
            "computer/takeover" => await host.TakeoverAsync(Text(parameters, "sessionId")),
            "chat/send" => await Send(parameters),
            "chat/stop" => await Stop(parameters),
            "requests/answer" => await Answer(parameters, cancellationToken),
            "engineering/command" => await host.EngineeringCommandAsync(parameters, cancellationToken),
            "engineering/read" => new { state = host.EngineeringState(Text(parameters, "sessionId")) },
            "taskLog/status" => taskLog.Status(),
            "taskLog/setEnabled" => SetTaskLog(parameters),
            // The line server stops reading once this reply is written.
            "shutdown" => new { },
            _ => throw new IOException("PROTOCOL_REQUEST_INVALID")
        };

    /// <summary>{sessionId, text, images?}: images are full paths of the session's attachments.</summary>
    private async Task<object> Send(JsonElement parameters)
    {
        await host.SendAsync(Text(parameters, "sessionId"), Text(parameters, "text"),
            parameters.TryGetProperty("images", out var images) ? images.Deserialize<string[]>() : null);
        return new { };
    }

    private async Task<object> Stop(JsonElement parameters)
    {
        await host.StopAsync(Text(parameters, "sessionId"));
        return new { };
    }

    /// <summary>{sessionId, requestId, approve} answers an approval, {sessionId, requestId, answers: {questionId: [answer…]}} questions.</summary>
    private async Task<object> Answer(JsonElement parameters, CancellationToken cancellationToken)
    {
        await host.AnswerRequestAsync(Text(parameters, "sessionId"), Text(parameters, "requestId"),
            parameters.TryGetProperty("approve", out var approve) ? approve.GetBoolean() : null,
            parameters.TryGetProperty("answers", out var answers) ? answers.Deserialize<Dictionary<string, string[]>>() : null, cancellationToken);
        return new { };
    }

    /// <summary>The members given replace those of the saved settings; the others keep their saved values.</summary>
    private ExperimentUiSettings Save(JsonElement parameters)
    {
        var merged = JsonSerializer.SerializeToNode(host.Settings, JsonLineServer.Json)!.AsObject();
        foreach (var member in parameters.EnumerateObject()) merged[member.Name] = JsonNode.Parse(member.Value.GetRawText());
        var settings = merged.Deserialize<ExperimentUiSettings>(JsonLineServer.Json)!;
        Secrets.Remember(settings.ApiKey);
        host.SaveSettings(settings);
        return settings;
    }

    private object SetTaskLog(JsonElement parameters)
    {
        taskLog.SetEnabled(parameters.TryGetProperty("enabled", out var enabled) && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? enabled.GetBoolean() : throw new IOException("PROTOCOL_PARAMS_INVALID"));
        return taskLog.Status();
    }

    internal static string Text(JsonElement parameters, string name) =>
        parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : throw new IOException("PROTOCOL_PARAMS_INVALID");

    private void Forward(ExperimentUiEvent value) => Updated?.Invoke(value);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        host.Updated -= Forward;
        await taskLog.DisposeAsync();
        await host.DisposeAsync();
    }

    /// <summary>Session is written even when null: the UI reads "no session open" from it.</summary>
    private sealed record Bootstrap([property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] ExperimentUiSession? Session,
        IReadOnlyList<ExperimentUiSession> Sessions, bool Running, ExperimentUiSettings Settings);
}
