using System.Collections.Concurrent;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// The engineering task in the host: its tools are the engine's dynamic tools, allowed while a turn
/// runs; the customer's commands come from the UI; each change reaches the UI as an "engineering"
/// event with the new revision.
/// </summary>
internal sealed partial class CodexExperimentUiHost
{
    private IEngineeringProjectAdapter? engineering;
    /// <summary>Each session's running turn: its end, a stop or a takeover cancels the turn's engineering tool calls (a native run's helper is ended).</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> turnCancellations = new();

    /// <summary>Made on first use; its trusted per-session state lives under stateRoot, outside the workspaces.</summary>
    internal IEngineeringProjectAdapter Engineering => LazyInitializer.EnsureInitialized(ref engineering, () =>
    {
        var adapter = new ProductionEngineeringProjectAdapter(stateRoot, () => Path.Combine(stateRoot, "native-configuration.json"));
        adapter.Changed += (id, revision) => Updated?.Invoke(new(id, "engineering", "工程状态已更新", EngineeringRevision: revision));
        adapter.Changed += (id, _) => AskEngineering(id);
        return adapter;
    });

    /// <summary>{sessionId, objectId, operationId, expectedRevision, action, payload}, checked by EngineeringProtocol before and after.</summary>
    internal async Task<EngineeringCommandOutcome> EngineeringCommandAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        var command = EngineeringProtocol.Parse(parameters);
        var session = Read(parameters.GetProperty("sessionId").GetString()!);
        var outcome = await Engineering.CommandAsync(session, command, cancellationToken);
        EngineeringProtocol.ValidateOutcome(session, command, outcome);
        return outcome;
    }

    internal JsonElement? EngineeringState(string sessionId) => Engineering.Read(Read(sessionId));

    /// <summary>
    /// The engine's call of a dynamic tool, answered with the tool's JSON as text; a tool's refusal
    /// is its answer too, so the model reads the code.
    /// </summary>
    private async Task EngineeringToolAsync(string sessionId, string requestId, JsonElement call)
    {
        var client = engine;
        try
        {
            var result = await Engineering.ModelCallAsync(Read(sessionId), call.GetProperty("tool").GetString()!, call.GetProperty("arguments"),
                turnCancellations.TryGetValue(sessionId, out var turn) ? turn.Token : CancellationToken.None);
            await client!.ReplyAsync(requestId, new { contentItems = new[] { new { type = "inputText", text = result.GetRawText() } }, success = !result.TryGetProperty("error", out _) });
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or KeyNotFoundException or OperationCanceledException)
        {
            try { await client!.ReplyAsync(requestId, null, "ENGINEERING_TOOL_FAILED"); }
            catch (IOException) { }
        }
    }
}
