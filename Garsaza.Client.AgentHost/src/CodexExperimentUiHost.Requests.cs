using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Requests to the user: what the engine asks during a turn (a command or file change to approve,
/// questions) and the engineering task's open questions reach the UI as "request" events and are
/// remembered per session until answered; the engine's end with its turn.
/// </summary>
internal sealed partial class CodexExperimentUiHost
{
    private readonly Dictionary<(string Session, string Id), ExperimentUiRequest> requests = [];

    /// <summary>
    /// Answers a request of the session: an approval with approve (accept or decline), questions with
    /// an answer for each, an engineering question through the engineering task's answer path. An
    /// unknown or answered request, or one of another session, is refused with EXPERIMENT_REQUEST_UNKNOWN.
    /// </summary>
    internal async Task AnswerRequestAsync(string sessionId, string requestId, bool? approve, IReadOnlyDictionary<string, string[]>? answers, CancellationToken cancellationToken = default)
    {
        var session = Read(sessionId);
        ExperimentUiRequest? request;
        lock (requests) requests.TryGetValue((sessionId, requestId), out request);
        if (request is null) throw new IOException("EXPERIMENT_REQUEST_UNKNOWN");
        object result;
        if (request.Kind == "approval") result = new { decision = approve ?? throw new IOException("PROTOCOL_PARAMS_INVALID") ? "accept" : "decline" };
        else
        {
            var given = AsyncQuestionCards.Answered(request.Questions!, answers ?? new Dictionary<string, string[]>());
            // The engineering task's change that follows forgets the answered question.
            if (request.Kind == "engineering")
            {
                await Engineering.AnswerAsync(session, requestId, request.Questions![0].Id, given[0][0], cancellationToken);
                return;
            }
            result = new { answers = request.Questions!.Zip(given).ToDictionary(pair => pair.First.Id, pair => new { answers = pair.Second }) };
        }
        if (engine is not { } client || client.Session?.Id != sessionId) throw new IOException("EXPERIMENT_REQUEST_UNKNOWN");
        lock (requests) if (!requests.Remove((sessionId, requestId))) throw new IOException("EXPERIMENT_REQUEST_UNKNOWN");
        await client.ReplyAsync(requestId, result);
    }

    /// <summary>An engine request (approval or questions) of the session's running turn.</summary>
    private void Ask(string sessionId, string requestId, CodexExperimentEvent value)
    {
        var payload = value.Payload;
        var reason = Text(payload, "reason");
        Remember(sessionId, value.Method switch
        {
            "item/commandExecution/requestApproval" => new(requestId, "approval", "是否允许运行命令？", string.Join("\n", new[] { reason, Text(payload, "command") }.OfType<string>())),
            "item/fileChange/requestApproval" => new(requestId, "approval", "是否允许修改文件？", reason ?? ""),
            _ => new(requestId, "question", "需要您的回答", string.Join("\n", Member(payload, "questions").EnumerateArray().Select(question => Text(question, "question")).OfType<string>()),
                AsyncQuestionCards.Parse(payload)!.Questions)
        });
    }

    /// <summary>The engine's requests of the session end with its turn or its engine.</summary>
    private void ForgetEngineRequests(string sessionId)
    {
        lock (requests)
            foreach (var key in requests.Where(pair => pair.Key.Session == sessionId && pair.Value.Kind != "engineering").Select(pair => pair.Key).ToList()) requests.Remove(key);
    }

    /// <summary>After each change of the engineering task: each open question is a request "engineering:{questionId}"; the others are forgotten.</summary>
    private void AskEngineering(string sessionId)
    {
        List<ExperimentUiRequest> open = Member(EngineeringState(sessionId) ?? default, "questions") is { ValueKind: JsonValueKind.Array } questions
            ? [.. questions.EnumerateArray().Where(question => Text(question, "status") == "open").Select(question => new ExperimentUiRequest(
                "engineering:" + Text(question, "questionId"), "engineering", "请确认工程参数", Text(question, "text") ?? "",
                [new(Text(question, "questionId")!, Text(question, "text") ?? "", [.. question.GetProperty("options").EnumerateArray().Select(option => option.GetString()!)])]))]
            : [];
        lock (requests)
        {
            foreach (var key in requests.Where(pair => pair.Key.Session == sessionId && pair.Value.Kind == "engineering" && open.All(request => request.Id != pair.Key.Id)).Select(pair => pair.Key).ToList())
                requests.Remove(key);
            open.RemoveAll(request => requests.ContainsKey((sessionId, request.Id)));
        }
        foreach (var request in open) Remember(sessionId, request);
    }

    private void Remember(string sessionId, ExperimentUiRequest request)
    {
        lock (requests) requests[(sessionId, request.Id)] = request;
        Updated?.Invoke(new(sessionId, "request", request.Title, request));
    }

    private static string? Text(JsonElement value, string name) => Member(value, name) is { ValueKind: JsonValueKind.String } found ? found.GetString() : null;
}
