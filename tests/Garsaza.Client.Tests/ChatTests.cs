/*
 * Drives the desktop agent bridge through its dispatch methods, with a real codex process talking
 * to a local model-server process started for each test. BridgeTests builds a fresh data folder,
 * host and bridge per test and queues every event the bridge raises. Connected saves provider
 * settings and creates a session, which the chat tests need before sending. ChatTests reads the
 * queue through Until to check the order and text of events for answered, interrupted, failed and
 * refused turns, and checks how model failures map to codes and user messages.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Garsaza.Client.Core.Experiment;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

/// <summary>The agent bridge over a fresh data folder, with the real codex CLI and stubs/model-server; its events queued.</summary>
public abstract class BridgeTests : IAsyncLifetime
{
    protected readonly TempWorkspace temp = new();
    private readonly Process model;
    protected readonly string baseUrl;
    private protected readonly CodexExperimentUiHost host;
    private protected readonly AgentBridge bridge;
    /// <summary>
    /// A concurrent queue lets the bridge enqueue while a test is dequeuing.
    /// </summary>
    private protected readonly ConcurrentQueue<ExperimentUiEvent> events = new();

    /// <summary>
    /// The model server starts first because its URL is what Connected later saves into the
    /// bridge's settings.
    /// </summary>
    protected BridgeTests()
    {
        (model, baseUrl) = StandIns.Start("model-server");
        host = new(temp.Root, Path.Combine(temp.Root, "projects"), "codex");
        bridge = new(new(temp.Root, "codex", "", false), host);
        bridge.Updated += events.Enqueue;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The bridge is disposed first, then the model-server process is killed, and the temp folder
    /// is removed last, once nothing uses it.
    /// </summary>
    public async Task DisposeAsync()
    {
        await bridge.DisposeAsync();
        model.Kill();
        model.Dispose();
        temp.Dispose();
    }

    /// <summary>
    /// Parameters go in as a JsonElement and the result comes back untyped, so callers cast it to
    /// the type they expect.
    /// </summary>
    protected Task<object?> Call(string method, object parameters) => bridge.DispatchAsync(method, JsonSerializer.SerializeToElement(parameters));

    protected async Task<string> Connected()
    {
        // Without these provider_key settings a send is refused with MODEL_NOT_CONNECTED, as
        // RefusalsComeBeforeAnyEngine shows.
        await Call("settings/save", new { codexExecutable = "codex", credentialKind = "provider_key", baseUrl, model = "stub-model", apiKey = "test-key" });
        return ((ExperimentUiSession)(await Call("sessions/create", new { }))!).Id;
    }
}

/// <summary>Chat through the agent bridge against the real codex CLI and stubs/model-server.</summary>
public sealed class ChatTests : BridgeTests
{

    /// <summary>Waits for the next event of that kind and returns the kinds and texts up to it, taking them off the queue.</summary>
    private async Task<List<(string Kind, string Text)>> Until(string kind)
    {
        // Events of other kinds are kept in arrival order. The 20 ms poll waits on a 60 second
        // token, so a missing event ends in a cancellation exception rather than a hang.
        var seen = new List<(string, string)>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            while (events.TryDequeue(out var value))
            {
                seen.Add((value.Kind, value.Text));
                if (value.Kind == kind) return seen;
            }
            await Task.Delay(20, timeout.Token);
        }
    }

    [Fact]
    public async Task ATurnAnswersTheNextKeepsTheThreadAndAFailedTurnSaysWhy()
    {
        var id = await Connected();
        await Call("chat/send", new { sessionId = id, text = "你好" });
        // The stub replies with a fixed prefix and the user's text, so the progress text is known
        // exactly.
        Assert.Equal([("user_message", "你好"), ("progress", "收到：你好"), ("completed", "completed")], await Until("completed"));
        var store = new CodexExperimentSessionStore(Path.Combine(temp.Root, "sessions"));
        var thread = store.Read(id).ThreadId;

        await Call("chat/send", new { sessionId = id, text = "再来" });
        Assert.Contains(("progress", "收到：再来"), await Until("completed"));
        // The second turn must keep the thread id stored after the first, so a session stays on
        // one thread across turns.
        Assert.Equal(thread, store.Read(id).ThreadId);

        await Call("chat/send", new { sessionId = id, text = "stub:fail" });
        // A failed turn ends with an error event and no completed one. Its last text is the user
        // message for MODEL_FAILED and contains the session id followed by a slash.
        var failed = await Until("error");
        Assert.DoesNotContain(failed, e => e.Kind == "completed");
        Assert.Contains(("failed", "MODEL_FAILED"), failed);
        Assert.StartsWith("模型服务未能完成本次回复", failed[^1].Text);
        Assert.Contains(id + "/", failed[^1].Text);
        var messages = host.LoadSession(id).Messages.Select(m => (m.Role, m.Text)).ToArray();
        // The transcript keeps the failed user message and follows it with a system entry instead
        // of an assistant reply.
        Assert.Equal([("user", "你好"), ("assistant", "收到：你好"), ("user", "再来"), ("assistant", "收到：再来"), ("user", "stub:fail")], messages[..5]);
        Assert.Equal("system", messages[5].Role);
    }

    [Fact]
    public async Task StopInterruptsTheRunningTurn()
    {
        var id = await Connected();
        await Call("chat/send", new { sessionId = id, text = "stub:slow 30" });
        // The slow stub keeps the turn running long enough to stop it. Running is already false
        // when chat/stop returns, and the interrupted completion arrives afterwards.
        Assert.True(host.Running);
        await Call("chat/stop", new { sessionId = id });
        Assert.False(host.Running);
        Assert.Equal(("completed", "interrupted"), (await Until("completed"))[^1]);
    }

    [Fact]
    public async Task RefusalsComeBeforeAnyEngine()
    {
        // The session is created without Connected, so no model settings exist yet.
        var id = ((ExperimentUiSession)(await Call("sessions/create", new { }))!).Id;
        // Refusals are thrown from dispatch itself: the unconnected model as a
        // CustomerAccountException carrying a code, and blank text and 21 images as IOExceptions.
        var refused = await Assert.ThrowsAsync<CustomerAccountException>(() => Call("chat/send", new { sessionId = id, text = "你好" }));
        Assert.Equal("MODEL_NOT_CONNECTED", refused.Code);
        Assert.StartsWith("模型尚未连接", refused.Message);
        Assert.Equal("MESSAGE_EMPTY", (await Assert.ThrowsAsync<IOException>(() => Call("chat/send", new { sessionId = id, text = " " }))).Message);
        Assert.Equal("MESSAGE_FILES_TOO_MANY", (await Assert.ThrowsAsync<IOException>(() =>
            Call("chat/send", new { sessionId = id, text = "图", images = Enumerable.Repeat("a.png", 21) }))).Message);
        // The archived session is sent to through the host directly. After all refusals, no engine
        // exists and no event was queued.
        host.ArchiveSession(id);
        Assert.Equal("SESSION_ARCHIVED", (await Assert.ThrowsAsync<IOException>(() => host.SendAsync(id, "你好"))).Message);
        Assert.False(host.HasEngine);
        Assert.Empty(events);
    }

    [Fact]
    public void ModelFailuresAreClassifiedWithoutRepeatingTheProviderText()
    {
        // Wraps the given object under an error property, the shape that Code reads.
        string Code(object error) => ModelFailure.Code(JsonSerializer.SerializeToElement(new { error }));
        Assert.Equal("UPSTREAM_RATE_LIMIT", Code(new { message = "exceeded retry limit", codexErrorInfo = new { responseTooManyFailedAttempts = new { httpStatusCode = 429 } } }));
        Assert.Equal("UPSTREAM_RATE_LIMIT", Code(new { message = "Rate limit reached" }));
        Assert.Equal("UPSTREAM_CHANGED", Code(new { message = "HTTP409: {\"error\":{\"code\":\"UPSTREAM_CHANGED\"}}" }));
        // A message that mentions both a rate limit and invalid_encrypted_content maps to the
        // history code, not the rate-limit code.
        Assert.Equal("UPSTREAM_HISTORY_REJECTED", Code(new { message = "rate limit after invalid_encrypted_content" }));
        // A 500 connection failure, an error that is an array and a payload with no error all fall
        // back to MODEL_FAILED.
        Assert.Equal("MODEL_FAILED", Code(new { message = "private provider text", codexErrorInfo = new { httpConnectionFailed = new { httpStatusCode = 500 } } }));
        Assert.Equal("MODEL_FAILED", ModelFailure.Code(JsonSerializer.SerializeToElement(new { error = new[] { 1 } })));
        Assert.Equal("MODEL_FAILED", ModelFailure.Code(JsonSerializer.SerializeToElement(new { status = "failed" })));
        Assert.Contains("速率限制", ModelFailure.Message("UPSTREAM_RATE_LIMIT"));
        Assert.Contains("新建对话", ModelFailure.Message("UPSTREAM_CHANGED"));
        Assert.Contains("新建对话", ModelFailure.Message("UPSTREAM_HISTORY_REJECTED"));
        Assert.DoesNotContain("private provider text", ModelFailure.Message("MODEL_FAILED"));
    }
}
