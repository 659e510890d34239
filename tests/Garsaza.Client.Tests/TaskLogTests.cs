using System.Text.Json;
using Garsaza.Client.Core.Experiment;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

public class TaskLogTests
{
    const string Secret = "sk-private-never-uploaded";
    const string Task = "0123456789abcdef0123456789abcdef";

    static CodexExperimentEvent Event(string method, object payload, string item = "item-1") =>
        new(method, "thread", "turn", item, Secret, null!, JsonSerializer.SerializeToElement(payload), DateTimeOffset.UtcNow);

    static TaskLogEntry? Item(object item, string id = "item-1", string method = "item/completed") => TaskLogSync.Project("owner", Task, Event(method, new { item }, id));

    static TaskLogEntry? Turn(string status, string? message) =>
        TaskLogSync.Project("owner", Task, Event("turn/completed", new { turn = new { id = "turn", status, error = message is null ? null : new { message } } }, null!));

    [Fact]
    public void ProjectionKeepsOutcomesAndDropsCommandTextOutputNamesAndChat()
    {
        // Shaped as codex 0.169 reports them.
        var failed = Item(new { type = "commandExecution", command = "/bin/bash -lc 'cat " + Secret + "'", status = "failed", aggregatedOutput = Secret, exitCode = 3 })!;
        Assert.Equal(("command", "failed", 3, "COMMAND_FAILED"), (failed.tool, failed.state, failed.exitCode, failed.errorCode));
        var ran = Item(new { type = "commandExecution", command = Secret, status = "completed", aggregatedOutput = Secret, exitCode = 0 }, "call_2")!;
        Assert.Equal(("completed", (string?)null), (ran.state, ran.errorCode));
        var computer = Item(new { type = "mcpToolCall", server = "garsaza_computer", tool = "click", status = "completed", result = new { isError = false } })!;
        Assert.Equal(("computer", "completed"), (computer.tool, computer.state));
        var privateTool = Item(new { type = "mcpToolCall", server = "private-" + Secret, tool = Secret, status = "completed", result = new { isError = true } })!;
        Assert.Equal(("other", "failed", "TOOL_FAILED"), (privateTool.tool, privateTool.state, privateTool.errorCode));
        Assert.DoesNotContain(Secret, JsonSerializer.Serialize(new[] { failed, ran, computer, privateTool }));
        // Two commands of one turn are two entries.
        Assert.NotEqual(failed.eventId, ran.eventId);

        Assert.Null(Item(new { type = "agentMessage", text = Secret }));
        Assert.Null(Item(new { type = "commandExecution", command = Secret, status = "inProgress" }, method: "item/started"));
        Assert.Null(TaskLogSync.Project("owner", Task, Event("item/agentMessage/delta", new { delta = Secret })));

        Assert.Equal(("failed", "ACCOUNT_QUOTA"), (Turn("failed", "QUOTA_INSUFFICIENT " + Secret)!.state, Turn("failed", "QUOTA_INSUFFICIENT")!.errorCode));
        Assert.Equal("TURN_FAILED", Turn("failed", "upstream closed")!.errorCode);
        Assert.Equal(("interrupted", (string?)null), (Turn("interrupted", null)!.state, Turn("interrupted", null)!.errorCode));
    }

    /// <summary>The host's own check: dedup, offline retention, restart, owner switch, switch off, acknowledgement.</summary>
    [Fact]
    public async Task QueueRulesHoldAcrossRestartsOwnersAndTheSwitch()
    {
        using var temp = new TempWorkspace();
        await TaskLogChecks.RunAsync(Path.Combine(temp.Root, "task-log"));
    }
}
