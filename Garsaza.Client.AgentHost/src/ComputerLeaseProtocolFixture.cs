/*
 * Acts as a scripted JSON-RPC peer on standard input and output, reading one JSON request per line
 * and writing one JSON reply or notification per line. It tracks at most one active turn in state
 * shared by the local handler functions. Turn start, completion and interruption send
 * `turn/started` and `turn/completed` notifications. Steering is accepted only against the active
 * turn's id. The `fixture/state` method reports the counters and the active turn so a client can
 * check what happened.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ComputerLeaseProtocolFixture
{
    internal static async Task RunAsync(string? applicationWorker = null)
    {
        if (applicationWorker is not null)
        {
            // The validated directory goes to a second run of this same executable with the worker
            // fixture flag, and the fixture does not wait for that process.
            string validated = ApplicationLaunchFixture.ValidateDirectory(applicationWorker);
            using Process? worker = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                ArgumentList = { "--application-worker-fixture", validated }
            });
        }

        // `active` holds the current turn id, or null once the turn completes or is interrupted.
        string? active = null;
        int nextTurn = 0, steerCount = 0, interruptCount = 0;
        while (await Console.In.ReadLineAsync() is { } line)
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            // Messages without an `id` are skipped and get no reply.
            if (!root.TryGetProperty("id", out JsonElement id)) continue;
            JsonElement parameters = root.GetProperty("params");
            string method = root.GetProperty("method").GetString()!;
            // An unknown method throws, which ends `RunAsync` instead of sending an error reply.
            object? data = method switch
            {
                "initialize" => new { },
                "skills/list" => new { data = Array.Empty<object>() },
                "thread/start" or "thread/resume" => new { thread = new { id = "fixture-thread" } },
                "turn/start" => await StartAsync(parameters).ConfigureAwait(false),
                "turn/steer" => await SteerAsync(parameters, id).ConfigureAwait(false),
                "turn/interrupt" => await InterruptAsync().ConfigureAwait(false),
                "fixture/complete" => await CompleteAsync("completed").ConfigureAwait(false),
                "fixture/state" => new { starts = nextTurn, steers = steerCount, interrupts = interruptCount, active },
                _ => throw new IOException("LEASE_FIXTURE_UNKNOWN_METHOD")
            };
            // Null means the handler has already written an error reply for this id.
            if (data is null) continue;
            await WriteAsync(new { jsonrpc = "2.0", id = id.Clone(), result = data }).ConfigureAwait(false);
        }

        async Task<object> StartAsync(JsonElement value)
        {
            // The counter is incremented before use, so the first turn is `fixture-turn-1`.
            active = "fixture-turn-" + (++nextTurn);
            string turn = active;
            await NotifyAsync("turn/started", new { threadId = "fixture-thread", turn = new { id = turn, status = "inProgress" } }).ConfigureAwait(false);
            // With the fast-complete marker, `turn/completed` is written before the `turn/start`
            // reply, and `active` is already null when the client gets that reply.
            if (value.GetProperty("input")[0].GetProperty("text").GetString()!.Contains("fixture:fast-complete", StringComparison.Ordinal))
            {
                await CompleteAsync("completed").ConfigureAwait(false);
            }
            return new { turn = new { id = turn, status = "inProgress" } };
        }
        async Task<object?> SteerAsync(JsonElement value, JsonElement id)
        {
            // A missing or mismatched `expectedTurnId` gets a -32000 error and is not counted as a
            // steer.
            if (active is null || value.GetProperty("expectedTurnId").GetString() != active)
            {
                await WriteAsync(new { jsonrpc = "2.0", id = id.Clone(), error = new { code = -32000, message = "fixture turn no longer active" } }).ConfigureAwait(false);
                return null;
            }
            // The reject marker sends an `item/started` notification before the error and leaves
            // the turn active.
            if (value.GetProperty("input")[0].GetProperty("text").GetString()!.Contains("fixture:reject-steer", StringComparison.Ordinal))
            {
                await NotifyAsync("item/started", new { threadId = "fixture-thread", turnId = active, item = new { id = "fixture-rejected-item", type = "mcpToolCall" } }).ConfigureAwait(false);
                await WriteAsync(new { jsonrpc = "2.0", id = id.Clone(), error = new { code = -32000, message = "synthetic rejected correction" } }).ConfigureAwait(false);
                return null;
            }
            steerCount++;
            return new { turnId = active };
        }
        async Task<object> InterruptAsync()
        {
            // This is counted even with no active turn, and in that case no `turn/completed` is
            // sent.
            interruptCount++;
            await CompleteAsync("interrupted").ConfigureAwait(false);
            return new { };
        }
        async Task<object> CompleteAsync(string status)
        {
            string? turn = active;
            // `active` is cleared first, so later steers for this turn are refused.
            active = null;
            if (turn is not null) await NotifyAsync("turn/completed", new { threadId = "fixture-thread", turn = new { id = turn, status } }).ConfigureAwait(false);
            return new { };
        }
    }
    /// <summary>
    /// Flushing after each line lets a reader on the pipe see every message at once.
    /// </summary>
    internal static async Task WriteAsync(object value) { await Console.Out.WriteLineAsync(JsonSerializer.Serialize(value)); await Console.Out.FlushAsync(); }
    internal static Task NotifyAsync(string method, object value) => WriteAsync(new { jsonrpc = "2.0", method, @params = value });
}
