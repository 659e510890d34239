using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Chat: one engine (codex app-server) at a time, made on demand for the session a message goes
/// to. Its events reach the UI through sendEvents, which holds them while a message is dispatched,
/// so the user's message shows before the turn it starts; a turn's end is taken at once.
/// </summary>
internal sealed partial class CodexExperimentUiHost
{
    /// <summary>The settings revision the engine was made under; -1 once its process is gone.</summary>
    private long engineSettingsRevision;
    private readonly SendEventGate sendEvents;
    /// <summary>True from the moment a message holds the engine's dispatch until its held events are released.</summary>
    private volatile bool dispatchingMessage;
    /// <summary>Counts stops; a send that sees the count change before it dispatches is dropped.</summary>
    private long stops;
    private readonly Lock turns = new();
    private string? endedTurn;
    private readonly HashSet<string> terminals = [];

    /// <summary>
    /// Starts a turn in the session, or steers the running one; the user message is recorded
    /// and shown only once the engine accepted it. Holds lifecycle from start to dispatch.
    /// </summary>
    internal async Task SendAsync(string id, string text, string[]? images = null)
    {
        var stop = Interlocked.Read(ref stops);
        void NotStopped() { if (Interlocked.Read(ref stops) != stop) throw new IOException("MESSAGE_STOPPED"); }
        await lifecycle.WaitAsync();
        try
        {
            NotStopped();
            if (Read(id).Archived) throw new IOException("SESSION_ARCHIVED");
            var prepared = PrepareMessage(id, text, images);
            var client = await EngineAsync(id);
            var steered = false;
            try
            {
                await client.SendAsync(prepared.Text, prepared.ImagePaths, steer =>
                {
                    NotStopped();
                    sendEvents.Begin(id);
                    dispatchingMessage = true; steered = steer;
                });
                lock (turns)
                    if (!steered && client.Session?.ActiveTurnId is { } turn && turn != endedTurn) TurnStarted(id, turn);
                RecordAcceptedMessage(id, text, prepared);
            }
            catch
            {
                TurnEnded(id);
                throw;
            }
            finally
            {
                if (dispatchingMessage) { dispatchingMessage = false; sendEvents.Release(); }
            }
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>Drops sends not yet dispatched, ends what the turn was granted, then interrupts it; waits for no send.</summary>
    internal async Task StopAsync(string id)
    {
        Existing(id);
        Interlocked.Increment(ref stops);
        TurnEnded(id);
        if (engine is { } client && client.Session?.Id == id) await client.InterruptAsync();
    }

    /// <summary>Keeps the accepted message with its attachments, takes its images off the pending list and shows it.</summary>
    internal void RecordAcceptedMessage(string id, string text, PreparedMessage prepared)
    {
        var attachments = prepared.Attachments is { Count: > 0 } list ? list : null;
        AddMessage(id, new("user", text, DateTimeOffset.UtcNow, attachments), prepared.ImagePaths);
        Updated?.Invoke(new(id, "user_message", text, Attachments: attachments));
    }

    /// <summary>
    /// The engine for this session under the saved settings: the running one while it still
    /// matches, else a new one (an idle engine of another session or older settings is closed
    /// first) that starts the session's thread or resumes it.
    /// </summary>
    private async Task<CodexExperimentClient> EngineAsync(string id)
    {
        ExperimentUiSettings current; long revision;
        lock (gate) (current, revision) = (settings, settingsRevision);
        if (engine is { } running && running.Session?.Id == id && Interlocked.Read(ref engineSettingsRevision) == revision) return running;
        if (string.IsNullOrEmpty(current.ApiKey)) throw new CustomerAccountException("MODEL_NOT_CONNECTED", "模型尚未连接，请先在设置中保存模型连接。");
        if (engine?.IsBusy == true) throw new IOException("SESSION_BUSY");
        if (Interlocked.Exchange(ref engine, null) is { } old)
        {
            old.EventReceived -= EngineEvent;
            await old.DisposeAsync();
        }
        var session = Read(id);
        var options = EngineOptions(current, session);
        // The product's skill pack goes into the engine's home first; a skill the user changed keeps the user's version.
        if (Directory.Exists(skillSource) && ProductSkills.Install(skillSource, options.CodexHome) is { Ready: false } skills)
        {
            var notice = $"产品技能未更新：以下技能含有您的修改，已保留您的版本：{string.Join("、", skills.Conflicts)}。";
            AddMessage(id, new("system", notice, DateTimeOffset.UtcNow));
            Emit(id, "progress", notice);
        }
        var client = new CodexExperimentClient(options, () => Settings.ApiKey);
        client.EventReceived += EngineEvent;
        try { await client.StartOrResumeAsync(store.Read(id), session.Title); }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
        Interlocked.Exchange(ref engineSettingsRevision, revision);
        return engine = client;
    }

    /// <summary>
    /// Join point for what the engine is given: the saved connection ("provider_key": the
    /// provider's own endpoint and model; otherwise the service's alias) and the engineering rules
    /// as the thread's developer instructions.
    /// </summary>
    private CodexExperimentOptions EngineOptions(ExperimentUiSettings current, ExperimentUiSession session)
    {
        var options = new CodexExperimentOptions(current.CodexExecutable, Path.Combine(stateRoot, "runtime-home"), session.Workspace, sessions)
        {
            DeveloperInstructions = EngineeringInstructions.Build(""), DynamicTools = ProductionEngineeringProjectAdapter.Tools,
            AdditionalConfig = session.Id == activeSession ? computer?.AdditionalConfig : null
        };
        return current.CredentialKind == "provider_key" ? options with { Model = current.Model, BaseUrl = current.BaseUrl, DirectProvider = true } : options;
    }

    /// <summary>
    /// Join point: a new turn runs (a steer joins the running one). Called under turns, never after that turn's end.
    /// The turn gets its cancellation, the session's engineering tools are allowed, and the current session's lease gets a new generation.
    /// </summary>
    private void TurnStarted(string sessionId, string turnId)
    {
        turnCancellations[sessionId] = new();
        Engineering.EnableTurn(Read(sessionId));
        if (sessionId == activeSession) computer?.Enable();
    }

    /// <summary>
    /// Join point: what a turn of the session was granted ends here: on its terminal event, before
    /// the UI hears of it; on a stop or a takeover, before the interrupt; and when a send fails. The turn's
    /// cancellation is cancelled, and an enabled lease is revoked (a control-write failure ends the engine and is thrown).
    /// </summary>
    private void TurnEnded(string sessionId)
    {
        if (turnCancellations.TryRemove(sessionId, out var turn)) turn.Cancel();
        Engineering.DisableTurn(sessionId);
        if (computer?.Current.Enabled == true) RevokeComputerAsync("已停止电脑操作").GetAwaiter().GetResult();
    }

    /// <summary>The engine's events, on its read loop, for the session it runs.</summary>
    private void EngineEvent(CodexExperimentEvent value)
    {
        if (engine?.Session?.Id is not { } id) return;
        if (value.Method is "turn/completed" or "garsaza/engine/disconnected")
            lock (turns)
            {
                endedTurn = value.TurnId;
                if (value.Method == "garsaza/engine/disconnected") Interlocked.Exchange(ref engineSettingsRevision, -1);
                TurnEnded(id);
            }
        sendEvents.Receive(id, value);
    }

    /// <summary>
    /// One engine event for the UI: text deltas and tool items as progress, the reply kept as a
    /// message, and a turn's end as completed, or as failed plus error with the customer's message
    /// and a diagnostic id (kept as a system message). Each turn ends once. Every event goes to the task log first.
    /// </summary>
    private void ProcessEngineEvent(string sessionId, CodexExperimentEvent value)
    {
        RecordTaskLog(sessionId, value);
        var itemType = Member(Member(value.Payload, "item"), "type") is { ValueKind: JsonValueKind.String } type ? type.GetString() : null;
        switch (value.Method)
        {
            case "item/tool/call" when value.RequestId is { } request:
                _ = EngineeringToolAsync(sessionId, request, value.Payload);
                break;
            case "item/commandExecution/requestApproval" or "item/fileChange/requestApproval" or "item/tool/requestUserInput" when value.RequestId is { } asked:
                Ask(sessionId, asked, value);
                break;
            case "item/agentMessage/delta":
                Emit(sessionId, "progress", value.Text);
                break;
            case "item/started" when itemType is not (null or "userMessage" or "agentMessage" or "reasoning"):
                Emit(sessionId, "progress", itemType switch { "commandExecution" => "正在运行命令", "fileChange" => "正在修改文件", _ => "正在使用工具" });
                break;
            case "item/completed" when itemType == "agentMessage" && !string.IsNullOrEmpty(value.Text):
                AddMessage(sessionId, new("assistant", value.Text, DateTimeOffset.UtcNow));
                break;
            case "turn/completed" or "garsaza/engine/disconnected" when value.TurnId is { } turnId:
                ForgetEngineRequests(sessionId);
                var diagnostic = sessionId + "/" + turnId;
                lock (terminals)
                    if (!terminals.Add(diagnostic)) return;
                var turn = Member(value.Payload, "turn");
                if (value.Method == "turn/completed" && Member(turn, "status") is { ValueKind: JsonValueKind.String } status && status.GetString() != "failed")
                {
                    Emit(sessionId, "completed", status.GetString()!);
                    break;
                }
                var code = value.Method == "turn/completed" ? ModelFailure.Code(turn) : "ENGINE_DISCONNECTED";
                var message = $"{ModelFailure.Message(code)}（诊断编号：{diagnostic}）";
                AddMessage(sessionId, new("system", message, DateTimeOffset.UtcNow));
                Emit(sessionId, "failed", code);
                Emit(sessionId, "error", message);
                break;
        }
    }

    private static JsonElement Member(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var found) ? found : default;

    private void Emit(string sessionId, string kind, string text) => Updated?.Invoke(new(sessionId, kind, text));

    /// <summary>Appends a message to the session's .ui.json; sent paths leave the pending list.</summary>
    private void AddMessage(string id, ExperimentUiMessage message, string[]? sent = null)
    {
        lock (gate)
        {
            var metadata = Metadata(id);
            Write(MetadataPath(id), JsonSerializer.Serialize(metadata with
            {
                Messages = [.. metadata.Messages ?? [], message], UpdatedAt = message.At,
                PendingAttachmentPaths = [.. (metadata.PendingAttachmentPaths ?? []).Except(sent ?? [])]
            }));
        }
    }
}
