using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

/// <summary>The engine's requests answered through the agent bridge, against the real codex CLI and stubs/model-server.</summary>
public sealed class RequestTests : BridgeTests
{
    // codex 0.169.0 offers request_user_input outside plan mode only with this feature of its own.
    public RequestTests() => temp.File("runtime-home/config.toml", "[features]\ndefault_mode_request_user_input = true\n");

    /// <summary>
    /// Creates a second session. It is used to show that a request id is known only in the session
    /// that raised it.
    /// </summary>
    private async Task<string> Session() => ((ExperimentUiSession)(await Call("sessions/create", new { }))!).Id;

    /// <summary>Takes events off the queue up to the next of that kind.</summary>
    private async Task<ExperimentUiEvent> Next(string kind)
    {
        // A 60-second limit: Task.Delay throws when the token cancels, so a missing event fails
        // the test instead of hanging it. Events of other kinds are dequeued and dropped on the
        // way.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            while (events.TryDequeue(out var value))
                if (value.Kind == kind) return value;
            await Task.Delay(20, timeout.Token);
        }
    }

    /// <summary>
    /// Returns the error code, which travels as the IOException message.
    /// </summary>
    private async Task<string> Refused(object parameters) => (await Assert.ThrowsAsync<IOException>(() => Call("requests/answer", parameters))).Message;

    [Fact]
    public async Task AnApprovedCommandRunsAndADeniedOneDoesNot()
    {
        var id = await Connected();
        var workspace = ((ExperimentUiSession)(await Call("sessions/load", new { id }))!).Workspace;
        // The same escalated command runs twice. Only the approved run may create its file in the
        // session workspace.
        foreach (var (file, approve) in new[] { ("approved.txt", true), ("denied.txt", false) })
        {
            await Call("chat/send", new { sessionId = id, text = $$"""stub:tool exec_command {"cmd":"touch {{file}}","sandbox_permissions":"require_escalated","justification":"写入文件"}""" });
            var request = (await Next("request")).Request!;
            // Detail is the justification, then the command line as codex wraps it in bash -lc.
            Assert.Equal(("approval", "写入文件\n/bin/bash -lc 'touch " + file + "'"), (request.Kind, request.Detail));
            await Call("requests/answer", new { sessionId = id, requestId = request.Id, approve });
            Assert.Equal("completed", (await Next("completed")).Text);
            Assert.Equal(approve, File.Exists(Path.Combine(workspace, file)));
        }
    }

    [Fact]
    public async Task QuestionsAreAnsweredAllAtOnceInTheirOwnSession()
    {
        var id = await Connected();
        await Call("chat/send", new { sessionId = id, text = """stub:tool request_user_input {"questions":[{"id":"use","header":"用途","question":"零件做什么用？","options":[{"label":"安装","description":"装到设备上"},{"label":"制造","description":"送去加工"}]},{"id":"note","header":"备注","question":"还有什么要求？","options":[{"label":"无","description":"没有"}]}]}""" });
        var request = (await Next("request")).Request!;
        Assert.Equal(("question", "零件做什么用？\n还有什么要求？"), (request.Kind, request.Detail));
        Assert.Equal([("use", "用途", "安装,制造"), ("note", "备注", "无")], request.Questions!.Select(q => (q.Id, q.Header, string.Join(",", q.Options))));

        var answers = new Dictionary<string, string[]> { ["use"] = ["安装"] };
        // The request is unknown from another session and under an id never issued. With only
        // "use" answered, it is refused as unanswered.
        Assert.Equal("EXPERIMENT_REQUEST_UNKNOWN", await Refused(new { sessionId = await Session(), requestId = request.Id, answers }));
        Assert.Equal("EXPERIMENT_REQUEST_UNKNOWN", await Refused(new { sessionId = id, requestId = "999", answers }));
        Assert.Equal("QUESTION_UNANSWERED", await Refused(new { sessionId = id, requestId = request.Id, answers }));
        answers["note"] = ["表面喷漆"];
        await Call("requests/answer", new { sessionId = id, requestId = request.Id, answers });
        await Next("completed");
        // The reply reaches the engine as the session's last message, whose JSON carries the
        // answers per question id.
        var reply = JsonDocument.Parse(((ExperimentUiSession)(await Call("sessions/load", new { id }))!).Messages[^1].Text).RootElement.GetProperty("answers");
        Assert.Equal(["表面喷漆"], reply.GetProperty("note").GetProperty("answers").Deserialize<string[]>()!);
        // Once answered, the same request id is unknown.
        Assert.Equal("EXPERIMENT_REQUEST_UNKNOWN", await Refused(new { sessionId = id, requestId = request.Id, answers }));
    }

    [Fact]
    public async Task AnEngineeringQuestionIsAnsweredThroughTheTask()
    {
        var id = await Connected();
        await Call("chat/send", new { sessionId = id, text = """请创建固定支架：长120 mm，孔距60 mm。stub:tool engineering_initialize_requirement {"operationId":"init","objectId":"bracket","messageIndex":0}""" });
        var request = (await Next("request")).Request!;
        // Engineering questions use the id "engineering:" followed by the question id, and are not
        // the engine's own requests.
        Assert.Equal(("engineering:q-width", "engineering", "q-width"), (request.Id, request.Kind, request.Questions!.Single().Id));
        // The turn completes while the question stays open, so the answer goes to the engineering
        // task rather than the engine.
        await Next("completed");
        // A refused answer leaves the question open.
        Assert.Equal("ENGINEERING_PARAMETER_INVALID", await Refused(new { sessionId = id, requestId = request.Id, answers = new Dictionary<string, string[]> { ["q-width"] = ["八十"] } }));
        // Cleared so the Single below counts only the events caused by the accepted answer.
        events.Clear();
        await Call("requests/answer", new { sessionId = id, requestId = request.Id, answers = new Dictionary<string, string[]> { ["q-width"] = ["80 mm"] } });
        var state = JsonSerializer.SerializeToElement(await Call("engineering/read", new { sessionId = id }), JsonLineServer.Json).GetProperty("state");
        // One event for the change.
        Assert.Equal(state.GetProperty("revision").GetString(), Assert.Single(events, e => e.Kind == "engineering").EngineeringRevision);
        Assert.Equal("answered", state.GetProperty("questions").EnumerateArray().Single(q => q.GetProperty("questionId").GetString() == "q-width").GetProperty("status").GetString());
        Assert.Equal("EXPERIMENT_REQUEST_UNKNOWN", await Refused(new { sessionId = id, requestId = request.Id, answers = new Dictionary<string, string[]> { ["q-width"] = ["80 mm"] } }));
    }

    [Fact]
    public void QuestionCardsBindEachAnswerToItsQuestionAndRefuseAPartialReply()
    {
        var card = AsyncQuestionCards.Parse(JsonSerializer.SerializeToElement(new { callId = "call-1", name = "async", questions = new object[] { new { header = "用途", options = new[] { "安装", "制造" } }, new { header = "备注" } } }))!;
        Assert.True(card.IsAsync);
        // Async question ids are JSON arrays of the marker, the call id and the question's index.
        // A question without options gets none.
        Assert.Equal([("[\"request_user_input_async\",\"call-1\",0]", "安装,制造"), ("[\"request_user_input_async\",\"call-1\",1]", "")],
            card.Questions.Select(q => (q.Id, string.Join(",", q.Options))));
        var answers = new Dictionary<string, string[]> { [card.Questions[0].Id] = ["安装"], [card.Questions[1].Id] = ["无"] };
        var reply = AsyncQuestionCards.Reply(card, answers);
        Assert.StartsWith("<send_user_message_question_reply>", reply);
        Assert.Contains("\"questionItemId\":\"[\\\"request_user_input_async\\\",\\\"call-1\\\",1]\",\"header\":\"备注\",\"answers\":[\"无\"]", reply);
        // A whitespace-only answer counts as unanswered, just like a missing one.
        answers[card.Questions[1].Id] = [" "];
        Assert.Equal("QUESTION_UNANSWERED", Assert.Throws<IOException>(() => AsyncQuestionCards.Reply(card, answers)).Message);
        answers.Remove(card.Questions[1].Id);
        Assert.Equal("QUESTION_UNANSWERED", Assert.Throws<IOException>(() => AsyncQuestionCards.Reply(card, answers)).Message);

        // The engine's question request waits for its answer and keeps its own ids and option labels.
        var request = AsyncQuestionCards.Parse(JsonSerializer.SerializeToElement(new { itemId = "call-2", questions = new[] { new { id = "use", header = "用途", options = new[] { new { label = "安装" } } } } }))!;
        Assert.Equal((false, "call-2", "use", "安装"), (request.IsAsync, request.CallId, request.Questions[0].Id, request.Questions[0].Options[0]));
        // An item that is not a question card parses to null.
        Assert.Null(AsyncQuestionCards.Parse(JsonSerializer.SerializeToElement(new { name = "normal", text = "normal" })));
    }
}
