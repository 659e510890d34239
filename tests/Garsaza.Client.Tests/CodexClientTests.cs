/*
 * Tests the codex client directly, without the bridge, against a codex process and a local
 * model-server process. Each test gets its own temp folder, and Options places the client's home,
 * workspace and session store inside it. Turns subscribes to the client's events before a session
 * starts, resolves one completion per turn/completed event, and reads a turn's agent reply. The
 * tests cover text and image turns, failures, interruption, resuming a saved thread with a second
 * client, refusals raised before any process starts, and how the session store strips image bytes
 * and rejects unsafe ids.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Tests;

/// <summary>The codex client against the real codex CLI and stubs/model-server.</summary>
public sealed class CodexClientTests : IDisposable
{
    private readonly TempWorkspace temp = new();
    private readonly Process model;
    private readonly string baseUrl;

    public CodexClientTests()
    {
        (model, baseUrl) = StandIns.Start("model-server");
        // Only the workspace is created up front. codex-home is left to the client, so the refusal
        // test can assert it never appeared.
        Directory.CreateDirectory(Path.Combine(temp.Root, "workspace"));
    }

    public void Dispose()
    {
        model.Kill();
        model.Dispose();
        temp.Dispose();
    }

    /// <summary>
    /// Every path except an overridden workspace sits under the temp root, so no state is shared
    /// between tests.
    /// </summary>
    private CodexExperimentOptions Options(string? workspace = null) =>
        new("codex", Path.Combine(temp.Root, "codex-home"), workspace ?? Path.Combine(temp.Root, "workspace"),
            Path.Combine(temp.Root, "sessions"), "stub-model", baseUrl) { DirectProvider = true, DeveloperInstructions = "测试" };

    private sealed class Turns
    {
        public readonly ConcurrentQueue<CodexExperimentEvent> Events = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
        /// event handler that sets the result.
        /// </summary>
        private TaskCompletionSource<CodexExperimentEvent> next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The subscription happens in the constructor, so a Turns must exist before the client
        /// starts or sends for no event to be missed.
        /// </summary>
        public Turns(CodexExperimentClient client) => client.EventReceived += value =>
        {
            Events.Enqueue(value);
            if (value.Method == "turn/completed") next.TrySetResult(value);
        };
        public async Task<CodexExperimentEvent> Completed()
        {
            // The source is replaced only after a completion has been awaited. A second
            // turn/completed arriving before then is ignored by TrySetResult.
            var completed = await next.Task.WaitAsync(TimeSpan.FromSeconds(60));
            next = new(TaskCreationOptions.RunContinuationsAsynchronously);
            return completed;
        }
        /// <summary>
        /// Returns the text of the last agentMessage completed in that turn. Last throws if the
        /// turn produced none.
        /// </summary>
        public string Reply(string turnId) => Events.Last(e => e.Method == "item/completed" && e.TurnId == turnId && e.Payload.GetProperty("item").GetProperty("type").GetString() == "agentMessage").Text;
    }

    [Fact]
    public async Task WholeTurnsAnswerTextAndImagesAndReportAFailedTurn()
    {
        await using var client = new CodexExperimentClient(Options(), () => "test-key");
        var turns = new Turns(client);
        await client.StartOrResumeAsync(null, "试验");
        // Starting a new session saves it at once, with the same thread id the client holds.
        var stored = new CodexExperimentSessionStore(Path.Combine(temp.Root, "sessions")).Read(client.Session!.Id);
        Assert.Equal(client.Session.ThreadId, stored.ThreadId);

        await client.SendAsync("你好");
        var done = await turns.Completed();
        Assert.Equal("completed", done.Payload.GetProperty("turn").GetProperty("status").GetString());
        Assert.False(client.IsBusy);
        Assert.Equal("收到：你好", turns.Reply(done.TurnId));

        var image = Path.Combine(temp.Root, "red.png");
        // Writes the bytes of the base64 literal to red.png. The stub's reply to the image turn
        // must mention that file name.
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGP4z8AARwzEcQCukw/x0F8jngAAAABJRU5ErkJggg=="));
        await client.SendAsync("看图", [image]);
        Assert.Contains("red.png", turns.Reply((await turns.Completed()).TurnId));

        await client.SendAsync("stub:fail");
        var failed = await turns.Completed();
        // A failed turn still completes, with status failed, and the session status follows it
        // while IsBusy clears.
        Assert.Equal("failed", failed.Payload.GetProperty("turn").GetProperty("status").GetString());
        Assert.Equal("failed", client.Session.Status);
        Assert.False(client.IsBusy);
    }

    [Fact]
    public async Task InterruptEndsTheRunningTurn()
    {
        await using var client = new CodexExperimentClient(Options(), () => "test-key");
        var turns = new Turns(client);
        await client.StartOrResumeAsync(null, "试验");
        await client.SendAsync("stub:slow 30");
        Assert.True(client.IsBusy);
        // A second send during the slow turn does not throw. InterruptAsync has cleared IsBusy by
        // the time it returns, and the completion then reports interrupted.
        await client.SendAsync("补充");
        await client.InterruptAsync();
        Assert.False(client.IsBusy);
        Assert.Equal("interrupted", (await turns.Completed()).Payload.GetProperty("turn").GetProperty("status").GetString());
    }

    [Fact]
    public async Task ASecondClientResumesTheSavedThread()
    {
        CodexExperimentSession first;
        // The first client is disposed at the end of this block, so the resume below works from
        // stored state only.
        await using (var client = new CodexExperimentClient(Options(), () => "test-key"))
        {
            var turns = new Turns(client);
            await client.StartOrResumeAsync(null, "试验");
            await client.SendAsync("第一句");
            await turns.Completed();
            first = client.Session!;
        }
        var store = new CodexExperimentSessionStore(Path.Combine(temp.Root, "sessions"));
        await using var resumed = new CodexExperimentClient(Options(), () => "test-key");
        var again = new Turns(resumed);
        // Resuming from the stored session keeps the thread id. The new turn's completion carries
        // that thread and is also in the store's event log.
        await resumed.StartOrResumeAsync(store.Read(first.Id), "试验");
        Assert.Equal(first.ThreadId, resumed.Session!.ThreadId);
        await resumed.SendAsync("第二句");
        var done = await again.Completed();
        Assert.Equal(first.ThreadId, done.Payload.GetProperty("threadId").GetString());
        Assert.Equal("收到：第二句", again.Reply(done.TurnId));
        Assert.Contains(store.ReadEvents(first.Id), e => e.Method == "turn/completed" && e.TurnId == done.TurnId);
    }

    [Fact]
    public async Task RefusalsComeBeforeAnyProcessAndStoredEventsDropImageBytes()
    {
        // A relative workspace and an empty key are both refused before any codex home directory
        // is created.
        await using var relative = new CodexExperimentClient(Options("relative/workspace"), () => "test-key");
        Assert.Equal("EXPERIMENT_PATH_REQUIRES_ABSOLUTE", (await Assert.ThrowsAsync<IOException>(() => relative.StartOrResumeAsync(null, "x"))).Message);
        await using var keyless = new CodexExperimentClient(Options(), () => "");
        Assert.Equal("EXPERIMENT_SERVICE_SESSION_REQUIRED", (await Assert.ThrowsAsync<IOException>(() => keyless.StartOrResumeAsync(null, "x"))).Message);
        Assert.False(Directory.Exists(Path.Combine(temp.Root, "codex-home")));

        var store = new CodexExperimentSessionStore(Path.Combine(temp.Root, "sessions"));
        // The payload mixes three forms of inline image data with one text part. After a round
        // trip through the store, no image data remains and the text does.
        store.AppendEvent("s1", new("item/completed", "t", "u", "i", "", null!, JsonSerializer.SerializeToElement(new
        {
            content = new object[] { new { type = "image", data = "BYTES" }, new { type = "input_image", image_url = "data:BYTES" }, new { inlineData = new { data = "BYTES" } }, new { type = "text", text = "kept" } }
        }), DateTimeOffset.UtcNow));
        var text = store.ReadEvents("s1").Single().Payload.GetRawText();
        Assert.DoesNotContain("BYTES", text);
        Assert.Contains("kept", text);
        // An id that would climb out of the sessions folder is refused.
        Assert.Equal("SESSION_ID_INVALID", Assert.Throws<IOException>(() => store.Read("../outside")).Message);
    }
}
