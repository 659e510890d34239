/*
 * Drives a `codex app-server` child process as newline-delimited JSON-RPC over its stdin and
 * stdout, and keeps a saved session record of which thread and turn are live. StartOrResumeAsync
 * must run first: it starts the process and the read loop, performs the initialize handshake, and
 * opens or resumes a thread. RequestAsync registers a waiter under a fresh numeric id, and the
 * read loop's Receive completes it from the matching response, while notifications and server
 * requests become events instead. Turn state changes only through TurnStarted and TurnEnded under
 * sync, and each change is saved to the session store, as is every raised event once a session
 * exists.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace Garsaza.Client.Core.Experiment;

/// <summary>
/// JSON-RPC client of one `codex app-server` over stdio. One read loop raises every notification
/// and server request as an event, in arrival order; server requests carry RequestId and wait for
/// ReplyAsync. Sends are serialized by operationGate; an interrupt does not wait for it.
/// </summary>
public sealed class CodexExperimentClient(CodexExperimentOptions options, Func<string> apiKeyProvider) : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Held for a whole SendAsync, so one send's choice between steer and start, and the turn/start
    /// reply it waits for, don't interleave with another send.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Keeps whole lines from interleaving on stdin when a send, a reply and an interrupt write at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Maps an outgoing request id to its waiter; the entry is removed however the request ends, so
    /// a late response finds nothing and is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> waiting = new();
    /// <summary>
    /// Maps a server request id, as text, to its raw id, which ReplyAsync echoes back so that a
    /// numeric id goes out as a number.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonElement> requests = new();
    private readonly CodexExperimentSessionStore store = new(options.SessionStoreRoot);
    private readonly Lock sync = new();
    private Process? process;
    private CodexExperimentSession? session;
    private Task? reader;
    /// <summary>
    /// The last turn that ended, so a turn/start reply arriving after that turn's turn/completed
    /// cannot mark it running again.
    /// </summary>
    private string? endedTurn;
    /// <summary>
    /// Completed by the turn/started notification and replaced before each turn/start, so
    /// InterruptAsync waits on the newest turn.
    /// </summary>
    private TaskCompletionSource turnStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Incremented before use, so the first request id is 1.
    /// </summary>
    private long nextId;

    public event Action<CodexExperimentEvent>? EventReceived;
    public CodexExperimentSession? Session => session;
    public bool IsBusy => session?.ActiveTurnId != null;

    public IDictionary<string, object?> BuildThreadParameters(CodexExperimentSession? resumed)
    {
        var parameters = new Dictionary<string, object?> { ["developerInstructions"] = options.DeveloperInstructions };
        // A thread id means resume, with the thread's existing turns left out of the reply;
        // dynamic tools are sent only when a thread is created.
        if (resumed?.ThreadId is { } threadId)
        {
            parameters["threadId"] = threadId;
            parameters["excludeTurns"] = true;
        }
        else
        {
            // Persisted, so another engine process can resume the thread later.
            parameters["ephemeral"] = false;
            if (options.DynamicTools is { } tools) parameters["dynamicTools"] = tools;
        }
        return parameters;
    }

    public async Task StartOrResumeAsync(CodexExperimentSession? resumed, string title)
    {
        var start = options.CreateProcessStartInfo(apiKeyProvider());
        // codex refuses a CODEX_HOME that does not exist yet, and cannot start in a missing working folder.
        Directory.CreateDirectory(options.CodexHome);
        Directory.CreateDirectory(options.WorkspaceRoot);
        process = Process.Start(start) ?? throw new IOException("EXPERIMENT_ENGINE_START_FAILED");
        // Stderr is drained and discarded so the child cannot stall on a full stderr pipe.
        _ = process.StandardError.ReadToEndAsync();
        // The read loop must run before the first request, since only it completes the waiters
        // that RequestAsync awaits.
        reader = Task.Run(ReadLoopAsync);
        // experimentalApi is requested only when dynamic tools are configured.
        await RequestAsync("initialize", new
        {
            clientInfo = new { name = "garsaza-client", version = "0.1.0" },
            capabilities = new { experimentalApi = options.DynamicTools is not null }
        }, CancellationToken.None);
        // initialized is a notification with no id, so nothing waits for an answer to it.
        await WriteAsync(new { jsonrpc = "2.0", method = "initialized" });
        await RequestAsync("skills/list", new { cwds = new[] { options.WorkspaceRoot } }, CancellationToken.None);
        // Whether to start or resume depends only on the thread id; a resumed record without one
        // gets a new thread but keeps its session id.
        var result = await RequestAsync(resumed?.ThreadId is null ? "thread/start" : "thread/resume", BuildThreadParameters(resumed), CancellationToken.None);
        var threadId = result.GetProperty("thread").GetProperty("id").GetString()!;
        var now = DateTimeOffset.UtcNow;
        // A new session gets a fresh id; a resumed one keeps its id and title and starts over as
        // idle with no active turn.
        session = resumed is null
            ? new(Guid.NewGuid().ToString("N"), title, options.WorkspaceRoot, threadId, null, "idle", now, now)
            : resumed with { ThreadId = threadId, ActiveTurnId = null, Status = "idle", UpdatedAt = now };
        store.Save(session);
    }

    public Task SendAsync(string text) => SendAsync(text, []);

    /// <summary>
    /// dispatching runs once the send holds operationGate, just before the request goes out, with
    /// true for a steer; what it throws ends the send undispatched.
    /// </summary>
    public async Task SendAsync(string text, string[] imagePaths, Action<bool>? dispatching = null)
    {
        // The text comes first, then one localImage entry for each path, in the given order.
        object[] input = [new { type = "text", text }, .. imagePaths.Select(static path => new { type = "localImage", path })];
        await operationGate.WaitAsync();
        try
        {
            var current = session ?? throw new IOException("EXPERIMENT_SESSION_NOT_STARTED");
            dispatching?.Invoke(current.ActiveTurnId is not null);
            // While a turn runs, the text is steered into it, and expectedTurnId names the turn
            // the session holds as active.
            if (current.ActiveTurnId is { } active)
            {
                await RequestAsync("turn/steer", new { threadId = current.ThreadId, expectedTurnId = active, input }, CancellationToken.None);
                return;
            }
            // Reset before turn/start, so a turn/started notification that arrives ahead of the
            // reply completes this turn's source.
            turnStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var result = await RequestAsync("turn/start", new { threadId = current.ThreadId, input }, CancellationToken.None);
            // The reply's turn id marks the session running, unless turn/started already did or
            // the turn has already completed.
            TurnStarted(result.GetProperty("turn").GetProperty("id").GetString()!);
        }
        finally { operationGate.Release(); }
    }

    public async Task InterruptAsync()
    {
        // current and turn are captured once, so a turn that ends during the wait still gets this
        // interrupt request.
        if (session is not { ActiveTurnId: { } turn } current) return;
        // codex replies to turn/start before the turn runs, and refuses to interrupt it until then.
        await turnStarted.Task.WaitAsync(TimeSpan.FromSeconds(options.RequestTimeoutSeconds));
        await RequestAsync("turn/interrupt", new { threadId = current.ThreadId, turnId = turn }, CancellationToken.None);
        // The turn ends locally as interrupted at once; its later turn/completed finds it no
        // longer active and changes nothing.
        TurnEnded(turn, "interrupted", null);
    }

    /// <summary>Answers a pending server request with a result, or refuses it when error is set.</summary>
    public async Task ReplyAsync(string requestId, object? result, string? error = null)
    {
        // Removing the id first lets each server request be answered only once; a second reply, or
        // one after serverRequest/resolved, fails.
        if (!requests.TryRemove(requestId, out var id)) throw new IOException("EXPERIMENT_REQUEST_UNKNOWN");
        await WriteAsync(error is null
            ? new { jsonrpc = "2.0", id, result }
            : (object)new { jsonrpc = "2.0", id, error = new { code = -32000, message = error } });
        // A synthetic event records the answer in the event log under the same requestId as the
        // server request.
        Raise(error is null ? "garsaza/request/answered" : "garsaza/request/rejected", null, null, null, error, requestId,
            JsonSerializer.SerializeToElement(new { requestId, result, error }, Json));
    }

    public void AbortForSafety()
    {
        // Kill(true) also ends the child's descendants; an InvalidOperationException from the
        // check or the kill is ignored.
        try { if (process is { HasExited: false }) process.Kill(true); } catch (InvalidOperationException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (process is null) return;
        AbortForSafety();
        // Killing the process closes stdout, so the read loop ends, fails pending waiters and
        // raises the disconnect before the process is disposed.
        if (reader is not null) await reader;
        process.Dispose();
    }

    private async Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken cancellation)
    {
        if (process is null) throw new IOException("EXPERIMENT_ENGINE_NOT_STARTED");
        var id = Interlocked.Increment(ref nextId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that comes back at once still finds its waiter.
        waiting[id] = reply;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Every caller passes CancellationToken.None, so any cancellation here comes from this
        // timer and is reported as EXPERIMENT_ENGINE_TIMEOUT.
        timeout.CancelAfter(TimeSpan.FromSeconds(options.RequestTimeoutSeconds));
        try
        {
            await WriteAsync(new { jsonrpc = "2.0", id, method, @params = parameters });
            return await reply.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("EXPERIMENT_ENGINE_TIMEOUT"); }
        finally { waiting.TryRemove(id, out _); }
    }

    private async Task WriteAsync(object message)
    {
        // One serialized message per line, flushed at once so the server receives it without
        // waiting for more output.
        var line = JsonSerializer.Serialize(message, Json);
        await writeGate.WaitAsync();
        try
        {
            await process!.StandardInput.WriteLineAsync(line);
            await process.StandardInput.FlushAsync();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { throw new IOException("EXPERIMENT_ENGINE_DISCONNECTED"); }
        finally { writeGate.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // A null line means stdout has closed. Blank lines are skipped, and each message is
            // handled before the next is read, so a slow event handler delays every later message.
            while (await process!.StandardOutput.ReadLineAsync() is { } line)
                if (line.Length > 0) Receive(JsonDocument.Parse(line).RootElement);
        }
        // A broken pipe, a malformed line or a failing handler all end the connection for good.
        catch (Exception) { AbortForSafety(); }
        // However the loop ended, an active turn is cleared under sync and the session is marked
        // disconnected.
        string? turn;
        lock (sync)
        {
            turn = session?.ActiveTurnId;
            if (turn is not null) session = session! with { ActiveTurnId = null, Status = "disconnected", UpdatedAt = DateTimeOffset.UtcNow };
        }
        // Waiters that are still pending fail at once instead of running out their timeout.
        foreach (var pending in waiting.Values) pending.TrySetException(new IOException("EXPERIMENT_ENGINE_DISCONNECTED"));
        Raise("garsaza/engine/disconnected", session?.ThreadId, turn, null, null, null, JsonSerializer.SerializeToElement(new { }));
    }

    private void Receive(JsonElement message)
    {
        // A message without method is a response to one of this client's requests; one with method
        // and id is a server request, and one with method only is a notification.
        var hasMethod = message.TryGetProperty("method", out var method);
        var hasId = message.TryGetProperty("id", out var id);
        if (!hasMethod)
        {
            // Only numeric ids are matched, since RequestAsync issues numbers.
            if (hasId && id.ValueKind == JsonValueKind.Number && waiting.TryGetValue(id.GetInt64(), out var reply))
            {
                // Any error member fails the request. The result is cloned because the parsed
                // document is not kept, and a response without result completes with a default
                // element.
                if (message.TryGetProperty("error", out _)) reply.TrySetException(new IOException("EXPERIMENT_ENGINE_REQUEST_FAILED"));
                else reply.TrySetResult(message.TryGetProperty("result", out var result) ? result.Clone() : default);
            }
            return;
        }
        var name = method.GetString()!;
        // Params are cloned for the same reason, and a message without params gets an empty
        // object.
        var payload = message.TryGetProperty("params", out var p) ? p.Clone() : JsonSerializer.SerializeToElement(new { });
        string? requestId = null;
        if (hasId)
        {
            // Keyed by text: id 7 becomes "7" and id "abc" becomes abc. A later
            // serverRequest/resolved removes the entry, and ReplyAsync then refuses it.
            requestId = IdText(id);
            requests[requestId] = id.Clone();
        }
        else if (name == "serverRequest/resolved" && payload.TryGetProperty("requestId", out var resolved)) requests.TryRemove(IdText(resolved), out _);
        // The turn id comes from params.turnId, or else from params.turn.id.
        var turnId = Text(payload, "turnId") ?? Text(payload, "turn", "id");
        if (name == "turn/started" && turnId is not null)
        {
            TurnStarted(turnId);
            turnStarted.TrySetResult();
        }
        // A completed turn takes turn.status, or completed when that is absent, and
        // turn.error.message as its error.
        if (name == "turn/completed" && turnId is not null) TurnEnded(turnId, Text(payload, "turn", "status") ?? "completed", Text(payload, "turn", "error", "message"));
        // The event text is the first string found among delta, item.text and error.message.
        Raise(name, Text(payload, "threadId"), turnId, Text(payload, "itemId") ?? Text(payload, "item", "id"),
            Text(payload, "delta") ?? Text(payload, "item", "text") ?? Text(payload, "error", "message"), requestId, payload);
    }

    private void TurnStarted(string turn)
    {
        lock (sync)
        {
            // A turn that already completed (its turn/completed came before the turn/start reply)
            // stays ended.
            if (session is null || turn == endedTurn || session.ActiveTurnId == turn) return;
            // Starting a turn clears the last error and is saved at once.
            session = session with { ActiveTurnId = turn, Status = "running", LastError = null, UpdatedAt = DateTimeOffset.UtcNow };
            store.Save(session);
        }
    }

    private void TurnEnded(string turn, string status, string? error)
    {
        lock (sync)
        {
            endedTurn = turn;
            if (session is null || session.ActiveTurnId != turn) return;
            // completed maps to idle; any other status string becomes the session status as given.
            session = session with { ActiveTurnId = null, Status = status == "completed" ? "idle" : status, LastError = error, UpdatedAt = DateTimeOffset.UtcNow };
            store.Save(session);
        }
    }

    private void Raise(string method, string? threadId, string? turnId, string? itemId, string? text, string? requestId, JsonElement payload)
    {
        var value = new CodexExperimentEvent(method, threadId!, turnId!, itemId!, text!, requestId!, payload, DateTimeOffset.UtcNow);
        // Events raised before a session exists, such as notifications during StartOrResumeAsync,
        // go only to handlers and are not stored.
        if (session is { } current) store.AppendEvent(current.Id, value);
        // Handlers run on the read loop for server messages and on the caller's thread for
        // ReplyAsync's event.
        EventReceived?.Invoke(value);
    }

    private static string IdText(JsonElement id) => id.ValueKind == JsonValueKind.String ? id.GetString()! : id.GetRawText();

    /// <summary>
    /// Walks the path. Any step that is not an object or lacks the name, or a final value that is
    /// not a string, gives null; for {"turn":{"id":"t1"}}, Text(p, "turn", "id") is t1.
    /// </summary>
    private static string? Text(JsonElement value, params string[] path)
    {
        foreach (var name in path)
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out value)) return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
