/*
 * Checks the task log from three sides. The first test drives a real chat turn through AgentBridge
 * and CodexExperimentUiHost, with StandIns processes for the model and the log service. Along the
 * way it moves the saved base URL to a dead port, restarts the host, then turns the upload switch
 * off and on. The second test feeds hand-built events to TaskLogSync.Project to see which fields
 * survive and which events are dropped. The third delegates the queue rules to TaskLogChecks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Garsaza.Client.Core.Experiment;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

public class TaskLogTests
{
    /// <summary>
    /// Shared client that reads back what the log service received.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>
    /// A chat turn in which codex runs a command: its entries wait while the service is down and
    /// after a restart, none go while the switch is off, and then they reach the service at the
    /// saved base URL without the command or its output.
    /// </summary>
    [Fact]
    public async Task AChatTurnsCommandIsQueuedKeptAndUploadedWithoutItsTextOrOutput()
    {
        using var temp = new TempWorkspace();
        var (model, modelUrl) = StandIns.Start("model-server");
        Process? service = null;
        // Assigned by Open and reassigned on restart, so Call and Pending always reach the current
        // bridge.
        CodexExperimentUiHost host = null!;
        AgentBridge bridge = null!;
        // Each call builds a fresh host and bridge over the same temp root; the restart check
        // relies on the queue surviving that.
        void Open()
        {
            host = new(temp.Root, Path.Combine(temp.Root, "projects"), "codex");
            bridge = new(new(temp.Root, "codex", "", false), host, false);
        }
        async Task<JsonElement> Call(string method, object parameters) =>
            JsonSerializer.SerializeToElement(await bridge.DispatchAsync(method, JsonSerializer.SerializeToElement(parameters)), JsonLineServer.Json);
        async Task<int> Pending() => (await Call("taskLog/status", new { })).GetProperty("pending").GetInt32();
        try
        {
            Open();
            await Call("settings/save", new { codexExecutable = "codex", credentialKind = "provider_key", baseUrl = modelUrl, model = "stub-model", apiKey = "test-key", account = "a" });
            var id = (await Call("sessions/create", new { })).GetProperty("id").GetString()!;
            // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
            // thread that raises Updated.
            var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores any later completed or failed events after the first.
            bridge.Updated += e => { if (e.Kind is "completed" or "failed") ended.TrySetResult(e.Kind); };
            // codex 0.169 reports no command item for a command that ends at once, hence the sleep.
            await Call("chat/send", new { sessionId = id, text = "stub:run sleep 0.5; echo tasklog-private-output; exit 3" });
            Assert.Equal("completed", await ended.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            // The command and the turn.
            Assert.Equal(2, await Pending());

            // Binding to port 0 picks a free port, and stopping the listener leaves nothing on it,
            // so uploads to this URL fail.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start(); var port = ((IPEndPoint)closed.LocalEndpoint).Port; closed.Stop();
            await Call("settings/save", new { baseUrl = $"https://127.0.0.1:{port}/v1" });
            // This flush targets the dead port, so both entries must stay queued.
            await host.TaskLog!.FlushAsync(CancellationToken.None);
            await bridge.DisposeAsync();
            // A new host and bridge over the same root still report both entries, so the queue is
            // kept across the restart.
            Open();
            Assert.Equal(2, await Pending());

            (service, var serviceUrl) = StandIns.Start("task-log-service");
            await Call("settings/save", new { baseUrl = serviceUrl });
            // The reply echoes the new switch state.
            Assert.False((await Call("taskLog/setEnabled", new { enabled = false })).GetProperty("enabled").GetBoolean());
            // With the switch off this flush must send nothing, which the empty events array then
            // confirms.
            await host.TaskLog!.FlushAsync(CancellationToken.None);
            var held = async () => JsonDocument.Parse(await Http.GetStringAsync(serviceUrl + "/task-logs")).RootElement.GetProperty("events");
            Assert.Equal(0, (await held()).GetArrayLength());

            await Call("taskLog/setEnabled", new { enabled = true });
            await host.TaskLog!.FlushAsync(CancellationToken.None);
            Assert.Equal(0, await Pending());
            var events = await held();
            // Exit code 3 comes from the command's `exit 3`.
            Assert.Contains(events.EnumerateArray(), e => e.GetProperty("tool").GetString() == "command" && e.GetProperty("exitCode").GetInt32() == 3);
            // Neither the echoed output nor the command text (checked through "echo") may reach
            // the service.
            Assert.DoesNotContain("tasklog-private-output", events.GetRawText());
            Assert.DoesNotContain("echo", events.GetRawText());
        }
        finally
        {
            await bridge.DisposeAsync();
            // OfType skips the service process when the test failed before it started.
            foreach (var process in new[] { model, service }.OfType<Process>()) { process.Kill(); process.Dispose(); }
        }
    }

    /// <summary>
    /// Put into every free-text field, so one DoesNotContain over the serialised entries covers all
    /// of them.
    /// </summary>
    const string Secret = "sk-private-never-uploaded";
    const string Task = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Fixed thread and turn ids; the payload becomes a JsonElement as the event carries it.
    /// </summary>
    static CodexExperimentEvent Event(string method, object payload, string item = "item-1") =>
        new(method, "thread", "turn", item, Secret, null!, JsonSerializer.SerializeToElement(payload), DateTimeOffset.UtcNow);

    /// <summary>
    /// Wraps the item as `{ item }`, the shape Project reads item events from.
    /// </summary>
    static TaskLogEntry? Item(object item, string id = "item-1", string method = "item/completed") => TaskLogSync.Project("owner", Task, Event(method, new { item }, id));

    /// <summary>
    /// Adds error.message only when a message is given, and passes no item id.
    /// </summary>
    static TaskLogEntry? Turn(string status, string? message) =>
        TaskLogSync.Project("owner", Task, Event("turn/completed", new { turn = new { id = "turn", status, error = message is null ? null : new { message } } }, null!));

    [Fact]
    public void ProjectionKeepsOutcomesAndDropsCommandTextOutputNamesAndChat()
    {
        // Shaped as codex 0.169 reports them.
        var failed = Item(new { type = "commandExecution", command = "/bin/bash -lc 'cat " + Secret + "'", status = "failed", aggregatedOutput = Secret, exitCode = 3 })!;
        // A failed command keeps its tool kind, state and exit code, and gains COMMAND_FAILED.
        Assert.Equal(("command", "failed", 3, "COMMAND_FAILED"), (failed.tool, failed.state, failed.exitCode, failed.errorCode));
        var ran = Item(new { type = "commandExecution", command = Secret, status = "completed", aggregatedOutput = Secret, exitCode = 0 }, "call_2")!;
        // A completed command carries no error code.
        Assert.Equal(("completed", (string?)null), (ran.state, ran.errorCode));
        // An MCP call on garsaza_computer maps to the tool "computer".
        var computer = Item(new { type = "mcpToolCall", server = "garsaza_computer", tool = "click", status = "completed", result = new { isError = false } })!;
        Assert.Equal(("computer", "completed"), (computer.tool, computer.state));
        // Any other server maps to "other", and result.isError true turns a completed call into
        // failed with TOOL_FAILED.
        var privateTool = Item(new { type = "mcpToolCall", server = "private-" + Secret, tool = Secret, status = "completed", result = new { isError = true } })!;
        Assert.Equal(("other", "failed", "TOOL_FAILED"), (privateTool.tool, privateTool.state, privateTool.errorCode));
        Assert.DoesNotContain(Secret, JsonSerializer.Serialize(new[] { failed, ran, computer, privateTool }));
        // Two commands of one turn are two entries.
        Assert.NotEqual(failed.eventId, ran.eventId);

        // Agent messages, started items and message deltas all project to null, so none is queued.
        Assert.Null(Item(new { type = "agentMessage", text = Secret }));
        Assert.Null(Item(new { type = "commandExecution", command = Secret, status = "inProgress" }, method: "item/started"));
        Assert.Null(TaskLogSync.Project("owner", Task, Event("item/agentMessage/delta", new { delta = Secret })));

        // A message starting with QUOTA_INSUFFICIENT maps to ACCOUNT_QUOTA whatever text follows
        // it.
        Assert.Equal(("failed", "ACCOUNT_QUOTA"), (Turn("failed", "QUOTA_INSUFFICIENT " + Secret)!.state, Turn("failed", "QUOTA_INSUFFICIENT")!.errorCode));
        // Any other failure message maps to TURN_FAILED.
        Assert.Equal("TURN_FAILED", Turn("failed", "upstream closed")!.errorCode);
        // An interrupted turn keeps its state and carries no error code.
        Assert.Equal(("interrupted", (string?)null), (Turn("interrupted", null)!.state, Turn("interrupted", null)!.errorCode));
    }

    /// <summary>The host's own check: dedup, offline retention, restart, owner switch, switch off, acknowledgement.</summary>
    [Fact]
    public async Task QueueRulesHoldAcrossRestartsOwnersAndTheSwitch()
    {
        using var temp = new TempWorkspace();
        // The checks get their own subfolder of the workspace.
        await TaskLogChecks.RunAsync(Path.Combine(temp.Root, "task-log"));
    }
}
