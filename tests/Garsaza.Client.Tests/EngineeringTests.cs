/*
 * Exercises the engineering adapter through an AgentBridge chat session backed by a model server,
 * and through direct adapter calls, checking revisions, drawing reads, a stopped native run and
 * refusal codes. Host bundles a UI host with its bridge, queues every UI event for polling, and
 * serializes dispatch replies with JsonLineServer.Json so tests can read them as JSON. Model tool
 * calls report failure as an error object in the reply, read by Code; customer commands throw, and
 * Refused returns the IOException message. Plan builds a drawing plan whose hole diameter is left
 * null and whose unresolved list tests can fill to make a different plan.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

public class EngineeringTests
{
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// null when the reply has no error property, otherwise the code inside it.
    /// </summary>
    static string? Code(JsonElement reply) => reply.TryGetProperty("error", out var error) ? error.GetProperty("code").GetString() : null;
    /// <summary>
    /// Returns the IOException message; a call that completes, or throws anything else, fails the
    /// test.
    /// </summary>
    static async Task<string> Refused(Func<Task> call)
    {
        try { await call(); }
        catch (IOException exception) { return exception.Message; }
        throw new Xunit.Sdk.XunitException("not refused");
    }

    /// <summary>A drawing plan of one plate with a hole whose diameter the drawing leaves open.</summary>
    static object Plan(string[]? unresolved = null) => new
    {
        application = "autocad", summary = "带中心孔的矩形板",
        parameters = new object[]
        {
            new { key = "width", label = "板宽", value = (double?)120, unit = "mm", sourceLocation = "主视图 120" },
            new { key = "hole", label = "孔径", value = (double?)null, unit = "mm", sourceLocation = "主视图 中心孔（未标注）" }
        },
        steps = new object[]
        {
            new { id = "outline", kind = "line", label = "底边", layer = "0", start = new object[] { 0, 0 }, end = new object[] { new { parameter = "width" }, 0 } },
            new { id = "hole1", kind = "circle", label = "中心孔", layer = "0", center = new object[] { 60, 40 }, radius = new { parameter = "hole", scale = 0.5 } }
        },
        expectedSolidCount = 0,
        sourceCoverage = new[] { new { sourceLocation = "主视图", featureIds = new[] { "outline", "hole1" }, description = "轮廓与孔" } },
        unresolved = unresolved ?? []
    };

    sealed class Host : IAsyncDisposable
    {
        internal readonly CodexExperimentUiHost Ui;
        internal readonly AgentBridge Bridge;
        internal readonly ConcurrentQueue<ExperimentUiEvent> Events = new();
        internal Host(string root)
        {
            Ui = new(root, Path.Combine(root, "projects"), "codex");
            Bridge = new(new(root, "codex", "", false), Ui);
            Bridge.Updated += Events.Enqueue;
        }
        /// <summary>
        /// Dispatch results are serialized with the server's own options so property names match
        /// what the UI receives.
        /// </summary>
        internal async Task<JsonElement> Call(string method, object parameters) => JsonSerializer.SerializeToElement(await Bridge.DispatchAsync(method, Json(parameters)), JsonLineServer.Json);
        internal async Task<string> Session() => (await Call("sessions/create", new { })).GetProperty("id").GetString()!;
        public ValueTask DisposeAsync() => Bridge.DisposeAsync();
    }

    [Fact]
    public async Task AChatTurnCallsAnEngineeringToolAndTheUiHearsTheNewRevision()
    {
        using var temp = new TempWorkspace();
        var (model, baseUrl) = StandIns.Start("model-server");
        try
        {
            await using var host = new Host(temp.Root);
            await host.Call("settings/save", new { credentialKind = "provider_key", baseUrl, model = "stub-model", apiKey = "test-key" });
            var id = await host.Session();
            // The text carries a stub:tool directive naming the tool and its JSON arguments, which
            // the turn executes.
            await host.Call("chat/send", new { sessionId = id, text = "请创建固定支架：长120 mm，孔距60 mm。stub:tool engineering_initialize_requirement {\"operationId\":\"init\",\"objectId\":\"bracket\",\"messageIndex\":0}" });
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            while (!host.Events.Any(e => e.Kind == "completed")) await Task.Delay(20, timeout.Token);

            var state = (await host.Call("engineering/read", new { sessionId = id })).GetProperty("state");
            // Exactly one engineering event was raised, carrying the revision the state now has.
            Assert.Equal(state.GetProperty("revision").GetString(), host.Events.Single(e => e.Kind == "engineering").EngineeringRevision);
            // One question for each value the message leaves open, in this order.
            Assert.Equal(["q-width", "q-thickness", "q-holeDiameter", "q-holeCount"], state.GetProperty("questions").EnumerateArray().Select(q => q.GetProperty("questionId").GetString()));
            // The reply is the tool's output: the state as the tool projected it.
            var reply = JsonDocument.Parse(host.Ui.LoadSession(id).Messages[^1].Text).RootElement.GetProperty("state");
            Assert.Equal(120, reply.GetProperty("parameters")[0].GetProperty("value").GetDouble());
            Assert.Equal(state.GetProperty("revision").GetString(), reply.GetProperty("revision").GetString());
        }
        finally { model.Kill(); }
    }

    [Fact]
    public async Task ARegisteredDrawingIsReadIntoAPageImageWithoutState()
    {
        using var temp = new TempWorkspace();
        await using var host = new Host(temp.Root);
        var id = await host.Session();
        var source = temp.File("plate.png", "");
        // A small real PNG, so the page image can be compared byte for byte.
        using (var bitmap = new System.Drawing.Bitmap(4, 2)) bitmap.Save(source, System.Drawing.Imaging.ImageFormat.Png);
        var bytes = File.ReadAllBytes(source);
        // Importing registers the file with the session; only registered paths can be read.
        var path = (await host.Call("attachments/import", new { sessionId = id, sourcePath = source })).GetProperty("fullPath").GetString()!;
        var session = host.Ui.LoadSession(id);
        Task<JsonElement> Read(string file) => host.Ui.Engineering.ModelCallAsync(session, "engineering_read_drawing", Json(new { operation = "read", path = file, pageIndex = 0, maxPages = 4 }));

        var read = await Read(path);
        var page = read.GetProperty("pages").EnumerateArray().Single();
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(session.Workspace, page.GetProperty("image").GetString()!)));
        // A single page leaves no next page start, and reading alone does not mark the drawing
        // understood.
        Assert.Equal((JsonValueKind.Null, false), (read.GetProperty("nextPageStart").ValueKind, read.GetProperty("drawingUnderstood").GetBoolean()));
        // The session-relative path to the imported file gives an identical answer.
        Assert.True(JsonElement.DeepEquals(read, await Read("input/plate.png")));
        // Reading a drawing creates no engineering state.
        Assert.Null(host.Ui.Engineering.Read(session));

        // A file placed in the project folder without import is refused as unregistered.
        File.WriteAllBytes(temp.File("projects/" + id + "/loose.png", ""), bytes);
        Assert.Equal("UNREGISTERED_PATH", Code(await Read("loose.png")));
        // Changing the imported file after registration is refused as a changed source.
        File.AppendAllText(path, "changed");
        Assert.Equal("SOURCE_CHANGED", Code(await Read(path)));
    }

    [Fact]
    public async Task AStopDuringANativeRunEndsItsHelperAndLeavesTheRunToRecovery()
    {
        using var temp = new TempWorkspace();
        var (model, baseUrl) = StandIns.Start("model-server");
        try
        {
            await using var host = new Host(temp.Root);
            // The CAD helper: the stand-in after two seconds.
            var helper = temp.File("slow-cad-host", $"#!/bin/sh\nsleep 2\nexec python3 {Path.Combine(StandIns.Repo, "stubs", "cad-host")} \"$@\"\n");
            // The script must be executable to be launched directly.
            File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            temp.File("native-configuration.json", JsonSerializer.Serialize(new { workspaceRoot = Path.Combine(temp.Root, "projects") }));
            await host.Call("settings/save", new { credentialKind = "provider_key", baseUrl, model = "stub-model", apiKey = "test-key", cadBridgeExecutable = helper });
            var id = await host.Session();
            // The recorded message states every value, so initialization leaves nothing to ask.
            host.Ui.RecordAcceptedMessage(id, "固定支架：长120 mm、宽80 mm、厚8 mm、孔径10 mm、孔数2个、孔距60 mm", host.Ui.PrepareMessage(id, "固定支架"));
            var session = host.Ui.LoadSession(id);
            var state = (await host.Ui.Engineering.ModelCallAsync(session, "engineering_initialize_requirement", Json(new { operationId = "init", objectId = "bracket", messageIndex = 0 }))).GetProperty("state");
            string Text(string name) => state.GetProperty(name).GetString()!;
            // Confirming with the current parameter and source revisions and every parameter key
            // is required before native code runs.
            state = (await host.Call("engineering/command", new { sessionId = id, objectId = "bracket", operationId = "confirm", expectedRevision = Text("revision"), action = "confirm_parameters",
                payload = new { parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), parameterKeys = ProductionEngineeringProjectAdapter.ParameterKeys } })).GetProperty("state");
            var run = JsonSerializer.Serialize(new { requestId = "run-1", objectId = "bracket", revision = Text("revision"), parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), application = "solidworks", code = "ctx.CreatePart();\nctx.CreateDrawing();\nctx.Verify();" });
            await host.Call("chat/send", new { sessionId = id, text = "stub:tool engineering_native_code " + run });
            // The helper's lifecycle file lives under the audit folder named from the hash of the
            // run's request id; its appearance means the helper started.
            var lifecycle = Path.Combine(temp.Root, "engineering-sessions", id, "mcp-audit", "op-" + ProductionEngineeringProjectAdapter.HashText("run-1"), "helper-process.json");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            while (!File.Exists(lifecycle)) await Task.Delay(20, timeout.Token);
            // Stopping while the helper is still in its sleep.
            await host.Call("chat/stop", new { sessionId = id });
            while (!host.Events.Any(e => e.Kind == "completed")) await Task.Delay(20, timeout.Token);
            Assert.Equal("interrupted", host.Events.Single(e => e.Kind == "completed").Text);

            // The helper was ended at the stop: it saved nothing, even after its time, and the run awaits recovery.
            var helperProcess = JsonDocument.Parse(File.ReadAllText(lifecycle)).RootElement;
            // The helper was ended rather than finishing: it exited with a nonzero code.
            Assert.True(helperProcess.GetProperty("exited").GetBoolean() && helperProcess.GetProperty("exitCode").GetInt32() != 0);
            // Waiting past the helper's two-second delay shows it never wrote outputs later.
            await Task.Delay(3000);
            Assert.False(Directory.Exists(Path.Combine(session.Workspace, "outputs", "native-actions", "run-1")));
            state = (await host.Call("engineering/read", new { sessionId = id })).GetProperty("state");
            Assert.Equal("recovery_required", Text("status"));
            // The stop ended the turn; with the turn disabled model calls answer CANCELLED, as the
            // last test shows, so it is enabled again first.
            host.Ui.Engineering.EnableTurn(session);
            // Recovery is inspected for the interrupted run by its operation id and waits for
            // confirmation.
            var inspected = await host.Ui.Engineering.ModelCallAsync(session, "engineering_inspect_recovery", Json(new { operationId = "inspect-1", objectId = "bracket", expectedRevision = Text("revision"), priorOperationId = "run-1" }));
            Assert.Equal("awaiting_confirmation", inspected.GetProperty("projection").GetProperty("recovery").GetProperty("status").GetString());
        }
        finally { model.Kill(); }
    }

    [Fact]
    public async Task TheDrawingPlanAcceptanceRunPassesOnAPlanWithAnOpenDimension()
    {
        using var temp = new TempWorkspace();
        var plan = temp.File("plan.json", JsonSerializer.Serialize(Plan()));
        var result = JsonSerializer.SerializeToElement(await DrawingPlanChecks.RunAsync(Path.Combine(temp.Root, "check"), plan));
        Assert.True(result.GetProperty("ok").GetBoolean());
        // The open hole dimension shows up as a check for a signed runtime answer.
        Assert.Contains("SIGNED_RUNTIME_ANSWER_hole", result.GetProperty("checks").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public async Task TheCustomersAnswersAndConfirmationMakeNewRevisions()
    {
        using var temp = new TempWorkspace();
        await using var host = new Host(temp.Root);
        var id = await host.Session();
        // The message leaves hole diameter and hole count open.
        host.Ui.RecordAcceptedMessage(id, "固定支架，长120 mm，宽80 mm，厚8 mm，孔距60 mm", host.Ui.PrepareMessage(id, "固定支架"));
        var state = (await host.Ui.Engineering.ModelCallAsync(host.Ui.LoadSession(id), "engineering_initialize_requirement", Json(new { operationId = "init", objectId = "bracket", messageIndex = 0 }))).GetProperty("state");
        string Text(string name) => state.GetProperty(name).GetString()!;
        var revisions = new List<string> { Text("revision") };
        // Each answer is a command against the current revision and yields a new one.
        foreach (var (question, value, unit) in new[] { ("q-holeDiameter", 10, "mm"), ("q-holeCount", 2, "count") })
        {
            state = (await host.Call("engineering/command", new { sessionId = id, objectId = "bracket", operationId = "answer-" + question, expectedRevision = Text("revision"), action = "answer_question",
                payload = new { questionId = question, answerId = "a-" + question, value, unit, sourceIds = Array.Empty<string>() } })).GetProperty("state");
            revisions.Add(Text("revision"));
        }
        Assert.Equal("awaiting_confirmation", Text("status"));
        var confirmed = await host.Call("engineering/command", new { sessionId = id, objectId = "bracket", operationId = "confirm", expectedRevision = Text("revision"), action = "confirm_parameters",
            payload = new { parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), parameterKeys = ProductionEngineeringProjectAdapter.ParameterKeys } });
        state = confirmed.GetProperty("state");
        revisions.Add(Text("revision"));
        Assert.Equal(("ready", "confirm"), (Text("status"), confirmed.GetProperty("operation").GetProperty("operationId").GetString()));
        Assert.All(state.GetProperty("parameters").EnumerateArray(), p => Assert.Equal("confirmed", p.GetProperty("status").GetString()));
        // Initialization, two answers and confirmation gave four different revisions.
        Assert.Equal(4, revisions.Distinct().Count());
        // The UI heard each revision once, in the same order.
        Assert.Equal(revisions, host.Events.Where(e => e.Kind == "engineering").Select(e => e.EngineeringRevision));
        Assert.Equal(Text("revision"), (await host.Call("engineering/read", new { sessionId = id })).GetProperty("state").GetProperty("revision").GetString());
    }

    [Fact]
    public async Task ModelToolsAndCustomerCommandsAreRefusedWithTheirCodes()
    {
        using var temp = new TempWorkspace();
        var workspace = Directory.CreateDirectory(Path.Combine(temp.Root, "project")).FullName;
        // Message 0 is the customer's and message 1 the assistant's, which the proposal's
        // messageIndex selects between.
        var session = new ExperimentUiSession("s1", "试验", workspace,
            [new("user", "请按图画安装板，板宽120 mm", DateTimeOffset.UtcNow), new("assistant", "好的", DateTimeOffset.UtcNow)], [], []);
        var adapter = new ProductionEngineeringProjectAdapter(Path.Combine(temp.Root, "host"), () => "");
        // Model calls need an enabled turn; without one they answer CANCELLED.
        adapter.EnableTurn(session);
        var proposal = new { operationId = "p1", objectId = "plate", messageIndex = 0, attachmentPaths = Array.Empty<string>(), plan = Plan() };

        // Only a customer's message founds a task, and a plan must hold to its contract.
        Assert.Equal("CUSTOMER_MESSAGE_REQUIRED", Code(await adapter.ModelCallAsync(session, "engineering_propose_drawing_plan", Json(proposal with { messageIndex = 1 }))));
        var uncovered = JsonSerializer.SerializeToNode(Plan())!;
        // Dropping hole1 from the coverage leaves a step no source covers.
        uncovered["sourceCoverage"]![0]!["featureIds"] = new System.Text.Json.Nodes.JsonArray("outline");
        Assert.Equal("PLAN_COVERAGE_INCOMPLETE", Code(await adapter.ModelCallAsync(session, "engineering_propose_drawing_plan", Json(new { proposal.operationId, proposal.objectId, proposal.messageIndex, proposal.attachmentPaths, plan = uncovered }))));
        // The refused proposals left no engineering state behind.
        Assert.Null(adapter.Read(session));
        Assert.Equal("TOOL_NOT_SUPPORTED", Code(await adapter.ModelCallAsync(session, "engineering_anything", Json(new { }))));

        var state = (await adapter.ModelCallAsync(session, "engineering_propose_drawing_plan", Json(proposal))).GetProperty("state");
        string Text(string name) => state.GetProperty(name).GetString()!;
        // A native code request bound to the current revision, parameter revision and source
        // revision; Text reads the latest state when called.
        object Code_(string requestId) => new { requestId, objectId = "plate", revision = Text("revision"), parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), application = "autocad", code = "ctx.BuildPlan();\nctx.CreateDrawing();\nctx.Verify();" };
        // The same operation id with another plan is a conflict, not a second task.
        Assert.Equal("IDEMPOTENCY_CONFLICT", Code(await adapter.ModelCallAsync(session, "engineering_propose_drawing_plan", Json(proposal with { plan = Plan(["侧视图缺失"]) }))));
        // Nothing native runs before the customer confirmed every parameter.
        Assert.Equal("PARAMETERS_NOT_CONFIRMED", Code(await adapter.ModelCallAsync(session, "engineering_native_code", Json(Code_("early")))));
        // This plan needs native code, so a named native action is refused.
        Assert.Equal("PLAN_REQUIRES_NATIVE_CODE", Code(await adapter.ModelCallAsync(session, "engineering_native_action", Json(new { requestId = "a1", objectId = "plate", revision = Text("revision"), parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), action = "create_model" }))));

        EngineeringCommand Command(string operationId, string action, object payload) => new("plate", operationId, Text("revision"), action, Json(payload));
        // The customer's commands: a stale revision, an unknown action and a value out of range are refused.
        var answered = await adapter.CommandAsync(session, Command("answer", "answer_question", new { questionId = "q-hole", answerId = "a-hole", value = 10, unit = "mm", sourceIds = Array.Empty<string>() }));
        Assert.Equal("REVISION_CONFLICT", await Refused(() => adapter.CommandAsync(session, Command("late", "update_parameter", new { key = "width", value = 130, unit = "mm", reason = "改宽", sourceIds = Array.Empty<string>() }))));
        state = answered.State;
        // 2,000,000 mm is refused as out of range.
        Assert.Equal("PARAMETER_OUT_OF_RANGE", await Refused(() => adapter.CommandAsync(session, Command("huge", "update_parameter", new { key = "width", value = 2_000_000, unit = "mm", reason = "改宽", sourceIds = Array.Empty<string>() }))));
        // Parse alone, with no adapter, refuses this confirm command with a parameter code.
        Assert.Equal("ENGINEERING_PARAMETER_INVALID", await Refused(() => Task.Run(() => EngineeringProtocol.Parse(Json(new { sessionId = "s1", objectId = "plate", operationId = "op.1", expectedRevision = Text("revision"), action = "confirm_parameters", payload = new { parameterRevision = "r", sourceRevision = "s", parameterKeys = new[] { "width" } } })))));

        // Confirmed, a stopped turn still runs nothing, and an unresolved plan never reaches the code gate.
        state = (await adapter.CommandAsync(session, Command("confirm", "confirm_parameters", new { parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), parameterKeys = new[] { "width", "hole" } }))).State;
        adapter.DisableTurn("s1");
        // With the turn disabled the call is cancelled before anything runs.
        Assert.Equal("CANCELLED", Code(await adapter.ModelCallAsync(session, "engineering_native_code", Json(Code_("stopped")))));
        adapter.EnableTurn(session);
        // Code that does not call the ctx actions is refused before any run.
        Assert.Equal("ACTION_CODE_NOT_SUPPORTED", Code(await adapter.ModelCallAsync(session, "engineering_native_code", Json(new { requestId = "c1", objectId = "plate", revision = Text("revision"), parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), application = "autocad", code = "System.IO.File.Delete(\"x\");" }))));
        // Revising the plan with an unresolved item keeps the answered hole value, but the
        // revisions change and the parameters must be confirmed again.
        state = (await adapter.ModelCallAsync(session, "engineering_revise_drawing_plan", Json(new { operationId = "p2", objectId = "plate", expectedRevision = Text("revision"), messageIndex = 0, attachmentPaths = Array.Empty<string>(), plan = Plan(["侧视图缺失"]) }))).GetProperty("state");
        Assert.Equal(10, state.GetProperty("parameters")[1].GetProperty("value").GetDouble());
        state = (await adapter.CommandAsync(session, Command("confirm2", "confirm_parameters", new { parameterRevision = Text("parameterRevision"), sourceRevision = Text("sourceRevision"), parameterKeys = new[] { "width", "hole" } }))).State;
        // Confirmed again, the plan still has an unresolved item, so native code is refused.
        Assert.Equal("PLAN_UNRESOLVED", Code(await adapter.ModelCallAsync(session, "engineering_native_code", Json(Code_("unresolved")))));
    }
}
